namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    /// <summary>
    /// This is the list of information that can be asked from the instrument.
    /// </summary>
    public enum InstrumentStatusReport
    {
        /// <summary>
        /// Waiting for a measurement command.
        /// </summary>
        Idle,

        /// <summary>
        /// The instrument is working on a command from a control software.
        /// </summary>
        Working,

        /// <summary>
        /// The instrument is injecting liquids.
        /// </summary>
        Dispensing,

        /// <summary>
        /// The instrument is reading data from the micro plate.
        /// </summary>
        Measuring,

        /// <summary>
        /// The instrument is waiting for reactions to happen.
        /// </summary>
        WaitingLagTimeToExpire,

        /// <summary>
        /// The instrument is switching from a well to another well.
        /// </summary>
        WaitingWellIntervalToExpire,

        /// <summary>
        /// The instrument is switching between two different filters.
        /// </summary>
        WaitingFilterIntervalToExpire,

        /// <summary>
        /// The instrument is waiting between readings during a kinetic measurement.
        /// </summary>
        WaitingKineticIntervalToExpire,

        /// <summary>
        /// The instrument is waiting between groups of readings during an endpoint measurement.
        /// </summary>
        WaitingGroupIntervalToExpire,

        /// <summary>
        /// The instrument is waiting for a delay in field mode.
        /// </summary>
        WaitingTimerToExpire,

        /// <summary>
        /// The instrument is adapting internal parameters to environmental variations such as
        /// temperature and humidity.
        /// </summary>
        ExecutingDriftCompensation,

        /// <summary>
        /// The instrument is shaking the micro plate.
        /// </summary>
        Shaking,

        /// <summary>
        /// The instrument is moving, just after injecting liquids to the micro plate.
        /// </summary>
        CompletedDispensingToWell,

        /// <summary>
        /// The instrument is washing its dispensers with water.
        /// </summary>
        WashingDispensers,

        /// <summary>
        /// The instrument is waiting for a start command from another instrument.
        /// </summary>
        WaitingMeasurementSynchronizationToExpire,

        /// <summary>
        /// The instrument is warming up its internal components so that measures can be done.
        /// </summary>
        Sre_15
    }
}
