namespace Brimerel.MIP.Reader.Domain
{
    using System;

    /// <summary>
    /// PMT dynamic range of a measurement.
    /// </summary>
    public enum DynamicRangeType
    {
        NotSet,
        HighRange,
        MedHighRange,
        MedLowRange,
        LowRange,
        Extended,
    }

    /// <summary>
    /// Dynamic range of the lumino module.
    /// </summary>
    public enum LuminometricDynamicRangeType
    {
        NotSet,
        HighRange,
        MedRange,
        LowRange,
        Extended,
    }

    /// <summary>
    /// Order in which the plate is moved through the wells.
    /// </summary>
    public enum MovementType
    {
        LeftRightTopDown,
        RightLeftTopDown,
        LeftRightAlternatingTopDown,
        RightLeftAlternatingTopDown,
        TopDownLeftRight,
        DownTopLeftRight,
        TopDownAlternatingLeftRight,
        DownTopAlternatingLeftRight,
    }

    /// <summary>
    /// Control parameters of one heating element.
    /// </summary>
    public class HeatingElementParameter
    {
        public float Offset { get; set; }

        public float SlopeStart { get; set; }

        public float Slope { get; set; }

        public DateTime LastChange { get; set; }

        public float Temperature { get; set; }
    }

    /// <summary>
    /// One temperature reading with its range flags.
    /// </summary>
    public class TemperatureRawData
    {
        public uint Temperature { get; set; }

        public bool TemperatureBelowRange { get; set; }

        public bool TemperatureOverRange { get; set; }
    }
}
