/*
 * Holds the domain types a protocol run passes around: the kind and identity of a step, one
 * measured value tied back to its plate, step and well, loop progress, and run log messages.
 * StepTypeExtensions decides which step kinds produce measurements. Measurement records are
 * matched back to the step that made them by comparing StepID with the step's Id.
 */
namespace Brimerel.MIP.Platform.Domain
{
    using System;

    /// <summary>
    /// Kind of a protocol step.
    /// </summary>
    public enum StepType
    {
        Absorbance,
        AbsorbanceSpectrum,
        DispenseStep,
        FluorescenceMultiWavelength,
        FluorescenceSpectrum,
        Input,
        Luminescence,
        LuminescenceSpectrum,
        PlateIn,
        PlateOut,
        Shake,
        Standard,
        TimeResolvedFluorescence,
        TimeResolvedFluorescenceSpectrum,
    }

    /// <summary>
    /// Helpers on <see cref="StepType"/>.
    /// </summary>
    public static class StepTypeExtensions
    {
        public static bool IsMeasurementStepType(this StepType type)
        {
            // Standard counts as a measurement kind. DispenseStep, Input, PlateIn, PlateOut and
            // Shake, and any value outside the enum, fall to default and give false.
            switch (type)
            {
                case StepType.Absorbance:
                case StepType.AbsorbanceSpectrum:
                case StepType.Standard:
                case StepType.FluorescenceMultiWavelength:
                case StepType.FluorescenceSpectrum:
                case StepType.Luminescence:
                case StepType.LuminescenceSpectrum:
                case StepType.TimeResolvedFluorescence:
                case StepType.TimeResolvedFluorescenceSpectrum:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// A step of a protocol as the domain delivers it.
    /// </summary>
    public interface IProtocolStep
    {
        Guid Id { get; }

        StepType Type { get; }
    }

    /// <summary>
    /// One measured value of one well point.
    /// </summary>
    public interface IMeasurementData
    {
        Guid PlateId { get; set; }

        /// <summary>
        /// Equals the Id of the step that produced the value. In the dispensing tests, dispense
        /// steps also yield records with MeasurementValue 0, and this id tells them apart from the
        /// absorbance records.
        /// </summary>
        Guid StepID { get; set; }

        int Iteration { get; set; }

        /// <summary>
        /// WellX is the zero-based column and WellY the zero-based row. The example prints WellY 1,
        /// WellX 2 as B3.
        /// </summary>
        int WellX { get; set; }

        int WellY { get; set; }

        int WellPointX { get; set; }

        int WellPointY { get; set; }

        int ExcitationWavelength { get; set; }

        int EmissionWavelength { get; set; }

        double MeasurementValue { get; set; }

        bool Saturation { get; set; }

        int RelativeMeasurementTime { get; set; }
    }

    /// <summary>
    /// Tells that a kinetic or well loop iteration of a step has changed.
    /// </summary>
    public class StepIterationChangedEventArgs : EventArgs
    {
        public Guid DomainStepId { get; set; }

        public bool IsInsideWellLoop { get; set; }

        public bool IsKineticIterationChanged { get; set; }

        public bool IsWellLoopIterationChanged { get; set; }

        public bool IsKineticLoopTimeLimited { get; set; }

        /// <summary>
        /// In the kinetic dispensing test a step reports 0, then 1, then -1 here.
        /// </summary>
        public int Iteration { get; set; }

        public int KineticLoopCount { get; set; }

        public int? WellLoopIteration { get; set; }

        public int? WellLoopCount { get; set; }

        public Guid? KineticLoopStepId { get; set; }

        public Guid? WellLoopStepId { get; set; }
    }

    /// <summary>
    /// A message for the run log.
    /// </summary>
    public class RunLogData
    {
        public Severity Severity { get; set; }

        public MessageType Type { get; set; }

        public DateTime Time { get; set; }

        public Guid StepId { get; set; }

        public string Message { get; set; }

        public bool IsControlStep { get; set; }
    }
}
