namespace Brimerel.MIP.Reader.Domain
{
    /// <summary>Width of the excitation or emission band of a fluorometric or TRF measurement.</summary>
    public enum BandwidthSelection
    {
        /// <summary>The normal (wide) band.</summary>
        Normal,

        /// <summary>The reduced (narrow) band.</summary>
        Reduced,
    }

    /// <summary>Where in a measurement's command sequence a plate movement (settle delay) command goes.</summary>
    public enum Phase
    {
        /// <summary>Before the measurement commands.</summary>
        Before,

        /// <summary>After the measure command.</summary>
        After,
    }

    /// <summary>The side of the plate a fluorometric or TRF measurement reads from.</summary>
    public enum ReadingType
    {
        /// <summary>Read from above the plate.</summary>
        Top,

        /// <summary>Read from below the plate.</summary>
        Bottom,
    }

    /// <summary>When the on time of a shake that runs for a duration is placed.</summary>
    public enum ShakeEndType
    {
        /// <summary>The plate shakes at the beginning of the duration.</summary>
        OnTimeAtBeginning,

        /// <summary>The plate shakes at the end of the duration.</summary>
        OnTimeAtEnd,
    }

    /// <summary>The kind of a shake step.</summary>
    public enum ShakeType
    {
        /// <summary>Shakes in the background while other steps run.</summary>
        Background,

        /// <summary>Shakes without pause for the whole duration.</summary>
        Continuous,

        /// <summary>Shakes for the on time, then rests for the off time, within the duration.</summary>
        ForDuration,
    }

    /// <summary>How hard the plate is shaken; with the speed and the plate format it gives the shake amplitude.</summary>
    public enum ShakingForce
    {
        /// <summary>Gentle shaking.</summary>
        Low,

        /// <summary>Medium shaking.</summary>
        Medium,

        /// <summary>Strong shaking.</summary>
        High,
    }

    /// <summary>Excitation or emission side of a fluorometric or TRF spectrum.</summary>
    public enum WavelengthType
    {
        /// <summary>The emission side.</summary>
        Emission,

        /// <summary>The excitation side.</summary>
        Excitation,
    }
}
