namespace Brimerel.MIP.Reader.Domain
{
    using System;

    /// <summary>Spacing and coordinates of the points measured inside one well.</summary>
    /// <remarks>
    /// The points form a square grid of n x n points spread evenly over the well bottom: the
    /// diameter is cut into n equal parts and a point sits in the middle of each, so the spacing is
    /// diameter / n and the grid is centred on the well centre. Spacing is in instrument units
    /// (0.01 mm, as the plate definition command takes it), coordinates are in micrometres from the
    /// well centre.
    /// </remarks>
    public static class MultipointDistanceCalculator
    {
        /// <summary>Micrometres per instrument unit.</summary>
        private const int MicrometresPerUnit = 10;

        /// <summary>Instrument units per mm.</summary>
        private const decimal UnitsPerMm = 100m;

        /// <summary>
        /// Spacing of a multipoint measurement on the container's plate: well bottom diameter
        /// divided by the well diameter point count; 1 when there is at most one point.
        /// </summary>
        public static uint GetPointDistance(MeasurementParameterContainer parameters)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            return CalculatePointDistance(parameters.Dimensions.WellBottomDiameter, parameters.Dimensions.WellDiameterPointCount);
        }

        /// <summary>
        /// Spacing of a FluoroSpot-equivalent measurement: the well bottom diameter (mm) divided by
        /// the point count of the excitation band used; 1 when there is at most one point.
        /// </summary>
        public static uint CalculatePointDistanceFluorospotEquivalentMeasurement(decimal wellBottomDiameter, uint pointCount)
        {
            return CalculatePointDistance(wellBottomDiameter, pointCount);
        }

        /// <summary>
        /// Coordinates in micrometres, from the well centre, of grid point (pointX, pointY) of a
        /// multipoint measurement on the container's plate. False when the point is outside the
        /// plate's n x n grid.
        /// </summary>
        public static bool CalculateWellPointCoordinates(MeasurementParameterContainer parameters, uint pointX, uint pointY, out int x, out int y)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            return CalculateWellPointCoordinates(GetPointDistance(parameters), parameters.Dimensions.WellDiameterPointCount, pointX, pointY, out x, out y);
        }

        /// <summary>
        /// Coordinates in micrometres, from the well centre, of grid point (pointX, pointY) of an
        /// n x n grid (n = pointCount) with the given spacing in instrument units. For example,
        /// 3 points 200 units apart give -2000, 0 and 2000. False when n is 0 or the point is
        /// outside the grid.
        /// </summary>
        public static bool CalculateWellPointCoordinates(uint pointDistance, uint pointCount, uint pointX, uint pointY, out int x, out int y)
        {
            x = 0;
            y = 0;
            if (pointCount == 0 || pointX >= pointCount || pointY >= pointCount)
            {
                return false;
            }

            x = Offset(pointDistance, pointCount, pointX);
            y = Offset(pointDistance, pointCount, pointY);
            return true;
        }

        private static uint CalculatePointDistance(decimal wellBottomDiameter, uint pointCount)
        {
            if (pointCount <= 1 || wellBottomDiameter <= 0)
            {
                return 1;
            }

            var distance = Math.Round(wellBottomDiameter * UnitsPerMm / pointCount, MidpointRounding.AwayFromZero);
            return distance < 1 ? 1 : (uint)distance;
        }

        private static int Offset(uint pointDistance, uint pointCount, uint index)
        {
            // Twice the offset in grid steps keeps the half step of an even count exact:
            // 2 points give -1 and +1 half steps.
            long halfSteps = (2L * index) - (pointCount - 1L);
            long micrometres = halfSteps * pointDistance * MicrometresPerUnit / 2;
            return (int)micrometres;
        }
    }
}
