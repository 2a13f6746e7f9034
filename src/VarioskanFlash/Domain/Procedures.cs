namespace Brimerel.MIP.Reader.VarioskanFlash.Domain
{
    using System.Collections.Generic;
    using Brimerel.MIP.Platform.Domain;

    /// <summary>
    /// Prime the dispensers, each with its volume, at a speed.
    /// </summary>
    public class PrimeProcedure : IInstrumentProcedure
    {
        public InstrumentAsyncProcedures Procedure => InstrumentAsyncProcedures.Prime;

        public IEnumerable<KeyValuePair<uint, uint>> Dispensers { get; set; }

        public DispensingSpeedSelection Speed { get; set; }
    }

    /// <summary>
    /// Empty the dispensers, each with its volume; at a speed when one is given.
    /// </summary>
    public class EmptyProcedure : IInstrumentProcedure
    {
        public InstrumentAsyncProcedures Procedure => InstrumentAsyncProcedures.Empty;

        public IEnumerable<KeyValuePair<uint, uint>> Dispensers { get; set; }

        public DispensingSpeedSelection? Speed { get; set; }
    }

    /// <summary>
    /// Set the dispensing speed of the dispensers.
    /// </summary>
    public class DispenserSpeedProcedure : IInstrumentProcedure
    {
        public InstrumentAsyncProcedures Procedure => InstrumentAsyncProcedures.SetDispenserSpeed;

        public IEnumerable<uint> Dispensers { get; set; }

        public DispensingSpeedSelection Speed { get; set; }
    }
}
