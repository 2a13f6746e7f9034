namespace Brimerel.MIP.Reader.VarioskanFlash.Domain
{
    using System;
    using Brimerel.MIP.Reader.Domain;

    /// <summary>The plate layout of a run on this reader: the current plate's geometry and the dispenser offset, besides the plate and area.</summary>
    public class VarioPlateLayoutData : LayoutData
    {
        /// <summary>Gets or sets the geometry of the current plate.</summary>
        public PlateDimensions PlateDimensions { get; set; }

        /// <summary>Gets or sets the dispenser offset from the measuring position, in instrument units (0.01 mm).</summary>
        public uint DispenseOffset { get; set; }

        /// <summary>Returns the geometry of the current plate; throws when none was set.</summary>
        public PlateDimensions GetCurrentPlateDimensions()
        {
            if (PlateDimensions == null)
            {
                throw new InvalidOperationException("The layout has no plate dimensions.");
            }

            return PlateDimensions;
        }
    }
}
