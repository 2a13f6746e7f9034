/*
 * Holds dispenser settings in two shapes. IDispenserParameters and the immutable
 * DispenserParameters carry a dispenser's full settings as the instrument reports them. The
 * mutable DispenserConfigurations carries a partial change in which each value counts only when
 * its Set flag is true. DispenserParameters has only get-only properties, so a change cannot edit
 * one in place. The dispensing tests show the change going out as one PAR line, followed by a REP
 * 1 line after which the stored parameters hold the new values.
 */
namespace Brimerel.MIP.Platform.Domain
{
    using System;

    /// <summary>
    /// The stored settings of one dispenser.
    /// </summary>
    public interface IDispenserParameters
    {
        uint Dispenser { get; }

        uint Slope { get; }

        uint StartSpeed { get; }

        uint TopSpeed { get; }

        uint AspirateSpeed { get; }

        uint CutOffSpeed { get; }

        uint SyringeSize { get; }

        uint TipType { get; }

        InstrumentTipPosition TipPosition { get; }

        uint PullBackVolume { get; }

        DateTime WhenSet { get; }
    }

    /// <summary>
    /// The settings of one dispenser as the instrument reports them.
    /// </summary>
    public class DispenserParameters : IDispenserParameters
    {
        /// <summary>
        /// Stores every argument as given, with no range checks. The tests build one with a syringe
        /// size of 1000 or 5000, and that choice changes the speed line sent for a dispense step.
        /// </summary>
        public DispenserParameters(
            uint dispenser,
            uint slope,
            uint startSpeed,
            uint topSpeed,
            uint aspirateSpeed,
            uint cutOffSpeed,
            uint syringeSize,
            uint tipType,
            InstrumentTipPosition tipPosition,
            uint pullBackVolume,
            DateTime whenSet)
        {
            Dispenser = dispenser;
            Slope = slope;
            StartSpeed = startSpeed;
            TopSpeed = topSpeed;
            AspirateSpeed = aspirateSpeed;
            CutOffSpeed = cutOffSpeed;
            SyringeSize = syringeSize;
            TipType = tipType;
            TipPosition = tipPosition;
            PullBackVolume = pullBackVolume;
            WhenSet = whenSet;
        }

        public uint Dispenser { get; }

        public uint Slope { get; }

        public uint StartSpeed { get; }

        public uint TopSpeed { get; }

        public uint AspirateSpeed { get; }

        public uint CutOffSpeed { get; }

        public uint SyringeSize { get; }

        public uint TipType { get; }

        public InstrumentTipPosition TipPosition { get; }

        public uint PullBackVolume { get; }

        public DateTime WhenSet { get; }
    }

    /// <summary>
    /// A change to the default configuration of one dispenser; only the values flagged Set* are applied.
    /// </summary>
    public class DispenserConfigurations
    {
        /// <summary>
        /// Names the dispenser the change is for. A number the instrument holds no parameters for,
        /// such as 3 in the tests, makes the update send nothing and keeps the stored dispensers.
        /// </summary>
        public uint Dispenser { get; set; }

        /// <summary>
        /// When this flag is false, SyringeSize is ignored whatever it holds. The same holds for
        /// each Set flag and its value.
        /// </summary>
        public bool SetSyringeSize { get; set; }

        public uint SyringeSize { get; set; }

        public bool SetTipType { get; set; }

        public uint TipType { get; set; }

        public bool SetPullbackVolume { get; set; }

        public uint PullbackVolume { get; set; }
    }
}
