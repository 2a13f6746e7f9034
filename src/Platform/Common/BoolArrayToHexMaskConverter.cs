namespace Brimerel.MIP.Platform.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// A cell (well) position on a plate: X is the column, Y the row, both from 0.
    /// </summary>
    public struct Point2D
    {
        public Point2D(int x, int y)
        {
            this.X = x;
            this.Y = y;
        }

        public int X { get; set; }

        public int Y { get; set; }
    }

    /// <summary>
    /// Turns the selected cells of a plate, each with its grid of points, into hex masks of the
    /// plate-wide point grid, and plate-wide point indices back into cell and point.
    /// </summary>
    public static class BoolArrayToHexMaskConverter
    {
        /// <summary>
        /// The plate-wide grid has columns * points-per-cell-in-x points in a row. Points are taken row by
        /// row (rowByRow) or column by column, four to a hex digit, the first point in the highest bit
        /// (highBitFirst). The mask is cut into pieces of at most maxLength digits. No cells give no mask.
        /// </summary>
        public static IEnumerable<string> BoolArrayToHexMasks(bool[,] cellPointGrid, uint maxLength, IEnumerable<Point2D> cells, uint columns, uint rows, bool rowByRow, bool highBitFirst)
        {
            var masks = new List<string>();
            if (cells == null || !cells.Any() || maxLength == 0)
            {
                return masks;
            }

            int pointsX = cellPointGrid.GetLength(0);
            int pointsY = cellPointGrid.GetLength(1);
            int width = (int)columns * pointsX;
            int height = (int)rows * pointsY;
            var plate = new bool[width, height];
            foreach (var cell in cells)
            {
                for (int x = 0; x < pointsX; x++)
                {
                    for (int y = 0; y < pointsY; y++)
                    {
                        plate[(cell.X * pointsX) + x, (cell.Y * pointsY) + y] = cellPointGrid[x, y];
                    }
                }
            }

            var bits = new List<bool>(width * height);
            for (int outer = 0; outer < (rowByRow ? height : width); outer++)
            {
                for (int inner = 0; inner < (rowByRow ? width : height); inner++)
                {
                    bits.Add(rowByRow ? plate[inner, outer] : plate[outer, inner]);
                }
            }

            var hex = new StringBuilder();
            for (int i = 0; i < bits.Count; i += 4)
            {
                int digit = 0;
                for (int b = 0; b < 4; b++)
                {
                    if (i + b < bits.Count && bits[i + b])
                    {
                        digit |= highBitFirst ? 8 >> b : 1 << b;
                    }
                }

                hex.Append(digit.ToString("X"));
            }

            var text = hex.ToString();
            for (int start = 0; start < text.Length; start += (int)maxLength)
            {
                masks.Add(text.Substring(start, Math.Min((int)maxLength, text.Length - start)));
            }

            return masks;
        }

        /// <summary>
        /// Splits a plate-wide point index into the cell and the point inside that cell.
        /// </summary>
        public static void ConvertMeasurePointToCellAndPoint(uint pointX, uint pointY, uint pointsPerCellX, uint pointsPerCellY, out uint cellX, out uint cellY, out uint pointInCellX, out uint pointInCellY)
        {
            cellX = pointX / pointsPerCellX;
            cellY = pointY / pointsPerCellY;
            pointInCellX = pointX % pointsPerCellX;
            pointInCellY = pointY % pointsPerCellY;
        }
    }
}
