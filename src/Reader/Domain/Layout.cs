namespace Brimerel.MIP.Reader.Domain
{
    using System;
    using System.Collections.Generic;
    using Brimerel.MIP.Platform.Common;
    using Brimerel.MIP.Platform.Domain;

    /// <summary>The plate layout a protocol runs on: which plate is in use and which of its wells are measured.</summary>
    public class LayoutData
    {
        /// <summary>Gets or sets the id of the plate in use.</summary>
        public Guid CurrentPlateId { get; set; }

        /// <summary>Gets or sets the wells measured on the current plate (X = column, Y = row).</summary>
        public IEnumerable<Point2D> CurrentArea { get; set; } = new List<Point2D>();
    }

    /// <summary>Geometry of a plate as the instrument takes it.</summary>
    /// <remarks>
    /// Positions are in instrument units (0.01 mm, as in the REP 6 default plate report), the well
    /// bottom diameter in mm.
    /// </remarks>
    public class PlateDimensions
    {
        /// <summary>Gets or sets the plate format.</summary>
        public PlateTemplateType PlateType { get; set; }

        /// <summary>Gets or sets the number of rows.</summary>
        public uint Rows { get; set; }

        /// <summary>Gets or sets the number of columns.</summary>
        public uint Columns { get; set; }

        /// <summary>Gets or sets the X of the first (rear left) well centre.</summary>
        public uint RearLeft { get; set; }

        /// <summary>Gets or sets the Y of the first (rear left) well centre.</summary>
        public uint RearTop { get; set; }

        /// <summary>Gets or sets the X of the last (front right) well centre.</summary>
        public uint FrontRight { get; set; }

        /// <summary>Gets or sets the Y of the last (front right) well centre.</summary>
        public uint FrontBottom { get; set; }

        /// <summary>Gets or sets the delay after a plate movement before measuring.</summary>
        public TimeSpan SettleDelay { get; set; }

        /// <summary>Gets or sets the diameter of the well bottom in mm.</summary>
        public decimal WellBottomDiameter { get; set; }

        /// <summary>Gets or sets how many multipoint points fit across a well.</summary>
        public uint WellDiameterPointCount { get; set; }

        /// <summary>Gets or sets how many points emulate the FluoroSpot spot across a well with the 5 nm (reduced) excitation band.</summary>
        public uint WellDiameterFluoroSpotLux5nmPointCount { get; set; }

        /// <summary>Gets or sets how many points emulate the FluoroSpot spot across a well with the 12 nm (normal) excitation band.</summary>
        public uint WellDiameterFluoroSpotLux12nmPointCount { get; set; }
    }
}
