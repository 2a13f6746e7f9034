/*
 * Wires a simulated reader to the driver's Instrument, CommandMapper and ExecutableStepCreator,
 * and records handshake, procedure, result and step-error events in lists. Tests read those lists
 * and the simulator's Sent log right after Run returns.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument.Tests
{
    using System.Collections.Generic;
    using Brimerel.MIP.Platform.Common;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Simulator;
    using Instrument = Brimerel.MIP.Reader.VarioskanFlash.Instrument.Instrument;

    /// <summary>
    /// The driver joined as the host joins it: simulated reader, Instrument, CommandMapper and
    /// ExecutableStepCreator, with what the host is told collected.
    /// </summary>
    public sealed class ReaderRig
    {
        /// <summary>
        /// settings is passed to SimulatedReader as given; connect false leaves the rig without a
        /// handshake.
        /// </summary>
        public ReaderRig(SimulatorSettings settings = null, bool connect = true)
        {
            this.Reader = new SimulatedReader(settings);
            this.Instrument = new Instrument(this.Reader, null);
            this.Mapper = new CommandMapper(this.Instrument);
            this.Creator = new ExecutableStepCreator();
            // Handlers are attached before the handshake, so its own events land in Handshakes and
            // Procedures too.
            this.Instrument.HandshakeDone += (s, e) => this.Handshakes.Add(e);
            this.Instrument.ProcedureChanged += (s, e) => this.Procedures.Add(e);
            this.Mapper.ReplyHandled += (s, r) =>
            {
                // Replies without measurement data are skipped, so Results holds only
                // measurements.
                if (r.MeasurementData != null)
                {
                    this.Results.Add(r.MeasurementData);
                }
            };
            if (connect)
            {
                // Handshake builds the command list and Execute runs it at once.
                this.Mapper.Execute(this.Mapper.Handshake());
            }
        }

        public SimulatedReader Reader { get; }

        public Instrument Instrument { get; }

        public CommandMapper Mapper { get; }

        public ExecutableStepCreator Creator { get; }

        public List<HandshakeDoneEventArgs> Handshakes { get; } = new List<HandshakeDoneEventArgs>();

        public List<InstrumentProcedureEventArgs> Procedures { get; } = new List<InstrumentProcedureEventArgs>();

        public List<IMeasurementData> Results { get; } = new List<IMeasurementData>();

        /// <summary>
        /// Filled only by Run(IExecutableStep); procedures report their errors through the done
        /// event in Procedures instead.
        /// </summary>
        public List<IResponse> StepErrors { get; } = new List<IResponse>();

        /// <summary>
        /// A 96-well plate with the given wells (column, row from 0) as the current area.
        /// </summary>
        public static VarioPlateLayoutData Plate96(params Point2D[] wells)
        {
            // Each call creates a new plate id; the dimensions are fixed for a 96-well plate of 8
            // rows and 12 columns.
            return new VarioPlateLayoutData
            {
                CurrentPlateId = System.Guid.NewGuid(),
                CurrentArea = new List<Point2D>(wells),
                PlateDimensions = new PlateDimensions
                {
                    PlateType = PlateTemplateType.MicroWell96,
                    Rows = 8,
                    Columns = 12,
                    RearLeft = 1438,
                    RearTop = 1124,
                    FrontRight = 11338,
                    FrontBottom = 7424,
                    WellBottomDiameter = 6.4M,
                    WellDiameterPointCount = 1
                }
            };
        }

        /// <summary>
        /// Runs the step's commands; its error events are collected in StepErrors.
        /// </summary>
        public void Run(IExecutableStep step)
        {
            // Subscribed before executing, so an error from the first command is caught; each call
            // adds another handler to the step.
            step.Error += (s, r) => this.StepErrors.Add(r);
            this.Mapper.Execute(this.Mapper.Map(step), step);
        }

        public void Run(IInstrumentProcedure procedure)
        {
            // Procedures report through ProcedureChanged, so no step is passed along.
            this.Mapper.Execute(this.Mapper.Map(procedure));
        }
    }
}
