// The host's part: connects the driver to the simulated reader, runs a short protocol
// (plate in, an absorbance measurement at two wavelengths on part of the plate, plate out),
// prints the instrument model and the value of each well, and disconnects.
namespace Brimerel.MIP.Reader.VarioskanFlash.Example
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using Brimerel.MIP.Platform.Common;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Instrument;
    using Brimerel.MIP.Reader.VarioskanFlash.Simulator;

    public static class Program
    {
        public static int Main()
        {
            var reader = new SimulatedReader();
            // The full name keeps this apart from the domain model's Instrument class and from the
            // Instrument namespace, both of which are in scope here.
            var instrument = new Brimerel.MIP.Reader.VarioskanFlash.Instrument.Instrument(reader, new TraceLog());
            var mapper = new CommandMapper(instrument);
            var creator = new ExecutableStepCreator();

            // Stays null if HandshakeDone has not been raised by the time Execute returns, and
            // then the check below fails with an empty message.
            HandshakeDoneEventArgs handshake = null;
            instrument.HandshakeDone += (s, e) => handshake = e;
            mapper.Execute(mapper.Handshake());
            if (handshake == null || !handshake.Success)
            {
                Console.WriteLine("Handshake failed: " + handshake?.ErrorMessage);
                return 1;
            }

            var model = instrument.GetInstrument();
            Console.WriteLine("Instrument {0}, serial {1}, firmware {2}.{3}.{4} ({5})", instrument.Name, model.SerialNumber, model.MajorVersion, model.MinorVersion, model.Build, instrument.Compatibility);
            foreach (var module in model.InstrumentModules)
            {
                Console.WriteLine("  module {0} {1}", module.InstrumentModuleType, module.Name);
            }

            // Collects six cells, rows 0 to 1 by columns 0 to 2, which are wells A1 to A3 and B1
            // to B3. X is the column and Y the row.
            var area = new List<Point2D>();
            for (int row = 0; row < 2; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    area.Add(new Point2D(column, row));
                }
            }

            creator.SetLayout(new VarioPlateLayoutData
            {
                CurrentPlateId = Guid.NewGuid(),
                CurrentArea = area,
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
            });
            creator.SetMeasurementOrder((int)MovementType.LeftRightTopDown);

            var results = new List<IMeasurementData>();
            // Subscribed before any step runs. The mapper raises this for every reply line, but
            // only lines that carry measurement data are kept.
            mapper.ReplyHandled += (s, r) =>
            {
                if (r.MeasurementData != null)
                {
                    results.Add(r.MeasurementData);
                }
            };

            var absorbance = new PhotometricMultiWavelengthMeasurementStep();
            absorbance.Wavelengths.Add(new SingleWavelength { Wavelength = 450 });
            absorbance.Wavelengths.Add(new SingleWavelength { Wavelength = 620 });
            // Runs plate in, then measure, then plate out, one at a time. Passing the step to
            // Execute routes that step's replies to it, and the first error stops the run before
            // any later step.
            foreach (var step in new[] { creator.CreatePlateInStep(0), creator.CreateExecutableStep(absorbance, 0), creator.CreatePlateOutStep(0) })
            {
                IResponse error = null;
                // Subscribed before Execute so that an error reported while the step's commands
                // run is caught. The mapper raises it when the step rejects a reply that is not
                // itself an error.
                step.Error += (s, r) => error = r;
                mapper.Execute(mapper.Map(step), step);
                if (error != null)
                {
                    Console.WriteLine("Step failed: " + instrument.GetErrorMessage(error.StatusCode, error.IsError, error.IsWarning));
                    return 1;
                }
            }

            // Sorts by row, then column, then wavelength, so each well lists its 450 nm value
            // before its 620 nm value.
            foreach (var well in results.OrderBy(m => m.WellY).ThenBy(m => m.WellX).ThenBy(m => m.ExcitationWavelength))
            {
                // Turns the zero-based row into a letter and the column into a one-based number,
                // so WellY 1 and WellX 2 print as B3.
                Console.WriteLine("  well {0}{1} {2} nm: {3}", (char)('A' + well.WellY), well.WellX + 1, well.ExcitationWavelength, well.MeasurementValue);
            }

            // Passes no argument, so isAppShutdown takes its default of false.
            mapper.Execute(mapper.Byebye());
            Console.WriteLine("Goodbye (taking commands: {0})", instrument.TakingCommands);
            return 0;
        }

        /// <summary>
        /// The host's log: every line sent and received goes to the trace listeners.
        /// </summary>
        private sealed class TraceLog : ILog
        {
            public void Write(string category, string message)
            {
                // The category and the message are joined with a single space.
                Trace.WriteLine(category + " " + message);
            }
        }
    }
}
