/*
 * xUnit tests of connecting to the simulated reader: the handshake, the post-handshake set point,
 * the instrument model, temperature reports, error messages and disconnecting. A ReaderRig built
 * with its defaults has already done one handshake, as the compatibility test shows. With connect
 * set to false, a test first gives the reader lines with Reader.Send and then runs the handshake
 * itself. Assertions compare the lines the reader received, read through Reader.Sent, with the
 * state the instrument derived from the replies.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Simulator;
    using Xunit;
    using Instrument = Brimerel.MIP.Reader.VarioskanFlash.Instrument.Instrument;
    using T = Brimerel.MIP.Reader.VarioskanFlash.Instrument.InstrumentCmdParser.TemperatureElements;

    public class ConnectionTests
    {
        /// <summary>
        /// The handshake test reads this line back as filter position 2, wavelength 560, bandwidth
        /// 20 and name Green.
        /// </summary>
        private const string LuminoFilter = "LFI 2 560 20 Green 15.01.2024 09:30:00";

        // ---- Handshake ----

        [Fact]
        public void HandshakeStoresWhatTheReaderReports()
        {
            // With connect set to false, the filter and LCA lines can be given to the reader
            // before the handshake that reads them.
            var rig = new ReaderRig(connect: false);
            rig.Reader.Send(LuminoFilter);
            rig.Reader.Send("LCA");
            rig.Mapper.Execute(rig.Mapper.Handshake());

            var e = Assert.Single(rig.Handshakes);
            Assert.True(e.Success && !e.HasError && e.AllStartupChecksDone);
            Assert.Equal(InstrumentCompatibility.Supported, e.Compatibility);
            var ins = rig.Instrument;
            Assert.Equal(("VarioskanFlash", "3001-1234", 4u, 1u, 2u), (ins.Name, ins.SerialNumber, ins.MajorVersion, ins.MinorVersion, ins.Build));
            Assert.Equal(rig.Reader.Settings.MeasureMethods, ins.MeasurementMethods);
            Assert.Equal(new uint[] { 1, 2 }, ins.GetDispenserParameters().Select(d => d.Dispenser).OrderBy(d => d));
            Assert.Equal(CheckStatus.OK, ins.StartupChecks[26].Status);
            Assert.Equal(1f, ins.LuminoScalingFactor);
            Assert.Equal(new System.DateTime(2024, 1, 15, 9, 30, 0), ins.LumiSensOffsetCalibrationDate);
            Assert.Equal((2, 560, 20, "Green"), ins.Filters.Select(f => (f.Position, f.Wavelength, f.Bandwidth, f.Name)).Single());
            Assert.Equal("L1234-56", ins.LuminoModuleSerialNumber);
            Assert.NotNull(ins.LuminoModuleCalibrationDate);
            Assert.True(ins.TakingCommands);
        }

        /// <summary>
        /// The cases pin the boundaries of the compatibility rule: 3.9.0 is unsupported, 4.0.5
        /// deprecated, and 4.1.0 and 5.0.0 are supported.
        /// </summary>
        [Theory]
        [InlineData("3.9.0", InstrumentCompatibility.Unsupported)]
        [InlineData("4.0.5", InstrumentCompatibility.DeprecatedFirmware)]
        [InlineData("4.1.0", InstrumentCompatibility.Supported)]
        [InlineData("5.0.0", InstrumentCompatibility.Supported)]
        public void CompatibilityFollowsFirmwareVersion(string firmware, InstrumentCompatibility expected)
        {
            var rig = new ReaderRig(new SimulatorSettings { FirmwareVersion = firmware });

            // The rig has already handshaken, so exactly one event must exist and it carries the
            // compatibility.
            Assert.Equal(expected, Assert.Single(rig.Handshakes).Compatibility);
        }

        /// <summary>
        /// A silent reader produces no HandshakeDone until the mapper's timer expires, and that
        /// event reports failure and leaves TakingCommands false. An answering reader gets no
        /// second event from Expire, as the single event shows. Either way, a later handshake with
        /// an answering reader succeeds, so a timeout does not block the next handshake.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SilentReaderFailsHandshakeOnlyThroughTimeoutAndTheNextHandshakeRuns(bool silent)
        {
            var reader = new SimulatedReader { Silent = silent };
            var ins = new Instrument(reader, null);
            // ExpiringMapper lets the test trigger the timeout at once instead of waiting for it.
            var mapper = new ExpiringMapper(ins);
            var done = new List<HandshakeDoneEventArgs>();
            ins.HandshakeDone += (s, e) => done.Add(e);
            mapper.Execute(mapper.Handshake());
            Assert.Equal(silent ? 0 : 1, done.Count);

            mapper.Expire();

            Assert.Equal(!silent, Assert.Single(done).Success);
            Assert.Equal(!silent, ins.TakingCommands);

            reader.Silent = false;
            mapper.Execute(mapper.Handshake());
            Assert.True(done.Last().Success && ins.TakingCommands);
        }

        // ---- Post-handshake ----

        [Fact]
        public void PostHandshakeKeepsStoredSetPointAndResendsIt()
        {
            // The stored set point 370 is accepted, sent back on the TEM line, and then held by
            // the reader.
            var rig = new ReaderRig();

            Assert.True(rig.Instrument.PostHandshakeModelUpdate(new Platform.Domain.Instrument { IncubatorSetTemperature = 370 }));
            rig.Mapper.Execute(rig.Mapper.PostHandshakeCommands());

            Assert.Equal("TEM 370 6000", rig.Reader.Sent.Last());
            Assert.Equal(370, rig.Reader.IncubatorSetPoint);
        }

        /// <summary>
        /// When both set points are unknown (int.MinValue), the update returns false and sends
        /// nothing. When the instrument has its own 300 and the stored value is 370, the update
        /// returns true but the instrument's own 300 is what goes out.
        /// </summary>
        [Theory]
        [InlineData(int.MinValue, int.MinValue, false, null)]
        [InlineData(300, 370, true, "TEM 300 6000")]
        public void PostHandshakeSetPointRules(int own, int stored, bool kept, string sent)
        {
            var rig = new ReaderRig();
            rig.Instrument.IncubatorSetTemperature = own;
            // The count taken here limits the comparison to lines sent after this point.
            var count = rig.Reader.Sent.Count;

            Assert.Equal(kept, rig.Instrument.PostHandshakeModelUpdate(new Platform.Domain.Instrument { IncubatorSetTemperature = stored }));
            rig.Mapper.Execute(rig.Mapper.PostHandshakeCommands());

            // SingleOrDefault yields null when nothing was sent and fails the test when more than
            // one line was sent.
            Assert.Equal(sent, rig.Reader.Sent.Skip(count).SingleOrDefault());
        }

        // ---- Instrument model ----

        [Fact]
        public void InstrumentModelShowsTheReadersModules()
        {
            // The tray code reaches the model only after a pre-execution check asks for it. That
            // check is why m[0] has an adapter here and none in the bare-reader test.
            var rig = new ReaderRig(new SimulatorSettings { PlateTrayCode = 3 }, connect: false);
            rig.Reader.Send(LuminoFilter);
            rig.Mapper.Execute(rig.Mapper.Handshake());
            rig.Run(new PreExecutionCheckProcedure { Request = { AskTrayCode = true } });

            var model = rig.Instrument.GetInstrument();

            var m = model.InstrumentModules.ToList();
            // The index-based checks that follow rely on this fixed module order, which ends with
            // one dispense module per dispenser.
            Assert.Equal(
                new[] { InstrumentModuleType.PlateHandling, InstrumentModuleType.Incubatior, InstrumentModuleType.TopOptics, InstrumentModuleType.TopOptics, InstrumentModuleType.TopOptics, InstrumentModuleType.DispenseHandling, InstrumentModuleType.DispenseHandling },
                m.Select(x => x.InstrumentModuleType));
            Assert.Equal(3, m[0].PlateAdapter.Number);
            Assert.True(m[2].MeasurementMethods.HasFlag(MeasurementMethods.Lum));
            Assert.Equal(MeasurementMethods.FlBottom, m[3].MeasurementMethods & MeasurementMethods.FlBottom);
            Assert.Equal(("L1234-56", 560), (m[4].SerialNumber, m[4].FilterContainers.Single().Filters.Single().Wavelength));
            Assert.Equal(new[] { 1, 2 }, m.Skip(5).Select(x => x.Dispenser).OrderBy(d => d));
            Assert.Equal(1f, model.ExtraSettings.LuminoScalingFactory);
            Assert.Equal(("3001-1234", (short)4, (short)1), (model.SerialNumber, model.MajorVersion, model.MinorVersion));
        }

        [Fact]
        public void ReaderWithoutOptionsGivesBareModelAndShortHandshake()
        {
            // With the lumino module off and only two measure methods, the handshake sends no GET
            // line. The model then has five modules, no plate adapter and no ExtraSettings.
            var rig = new ReaderRig(new SimulatorSettings { LuminoModuleInstalled = false, MeasureMethods = new List<MeasureMethod> { MeasureMethod.Photometric, MeasureMethod.FluorometricAbovePlate } });

            var model = rig.Instrument.GetInstrument();

            Assert.True(Assert.Single(rig.Handshakes).Success);
            Assert.DoesNotContain(rig.Reader.Sent, c => c.StartsWith("GET"));
            var m = model.InstrumentModules.ToList();
            Assert.Equal(5, m.Count);
            Assert.Null(m[0].PlateAdapter);
            Assert.False(m[2].MeasurementMethods.HasFlag(MeasurementMethods.Lum));
            Assert.Null(model.ExtraSettings);
        }

        [Fact]
        public void ReaderWithoutLuminoModuleGivesNoLuminoMethodAndTakesNoScalingFactor()
        {
            // Without a lumino module the scaling procedure sends nothing, and no module or method
            // offers luminescence through lumino optics or LumiSens.
            var rig = new ReaderRig(new SimulatorSettings { LuminoModuleInstalled = false });
            var sent = rig.Reader.Sent.Count;

            rig.Run(new LuminoScalingFactorProcedure(1.25f));

            Assert.Equal(sent, rig.Reader.Sent.Count);
            Assert.DoesNotContain(MeasureMethod.LuminometricUsingLuminoOptics, rig.Instrument.MeasurementMethods);
            Assert.DoesNotContain(rig.Instrument.GetInstrument().InstrumentModules, x => x.MeasurementMethods.HasFlag(MeasurementMethods.Lum) || x.MeasurementMethods.HasFlag(MeasurementMethods.LumiSens));
        }

        // ---- Status and temperature ----

        [Fact]
        public void TemperatureReportFillsElementsTemperatureAndRunLog()
        {
            // The temperature replies are collected from before the handshake so the handshake's
            // own report is caught. The report turns the tray reading 370 into 37.0, and its run
            // log message is "37".
            var rig = new ReaderRig(connect: false);
            var reports = Temperatures(rig);
            rig.Instrument.IncubatorSetTemperature = 370;
            rig.Mapper.Execute(rig.Mapper.Handshake());

            var r = Assert.Single(reports);
            Assert.Equal(37.0, r.IncubatorTemperature);
            Assert.Equal((Severity.Information, MessageType.InstrumentTemperatureChanged, "37"), (r.RunLogData.Severity, r.RunLogData.Type, r.RunLogData.Message));
            var elements = rig.Instrument.ReportGenerator.TemperatureDataElements;
            // The elements keep the raw readings, 370, 371, 369 and 280, while the report above
            // shows the converted value.
            Assert.Equal(new uint[] { 370, 371, 369, 280 }, new[] { T.TrayTemperature, T.LeftCeilingTemperature, T.RightCeilingTemperature, T.InstrumentInternalTemperature }.Select(t => elements[t].Temperature));
        }

        [Theory]
        [InlineData(0, Severity.Warning)]        // heater off in a cold room: plate and ceilings below range
        [InlineData(370, Severity.Information)]  // only the internal sensor below range
        public void OutOfRangePlateOrCeilingReadingIsAWarning(int setPoint, Severity expected)
        {
            var rig = new ReaderRig(new SimulatorSettings { RoomTemperature = 50 }, connect: false);
            var reports = Temperatures(rig);
            rig.Instrument.IncubatorSetTemperature = setPoint;
            rig.Mapper.Execute(rig.Mapper.Handshake());

            // Only plate and ceiling readings raise the severity to Warning; the internal sensor
            // alone leaves it at Information.
            Assert.Equal(expected, Assert.Single(reports).RunLogData.Severity);
        }

        // ---- Errors ----

        [Fact]
        public void ErrorStatusGivesMessageWithInstrumentAndSerial()
        {
            var rig = new ReaderRig();
            Assert.Equal(new[] { "VER", "EAK" }, rig.Reader.Sent.Take(2));

            // Plate out with the carrier already out fails. The failing reply's status is
            // formatted with the instrument name and serial as a prefix.
            rig.Run(rig.Creator.CreatePlateOutStep(0));

            var error = Assert.Single(rig.StepErrors);
            Assert.Equal("VarioskanFlash SN 3001-1234: Error 12: The plate carrier is already out.", rig.Instrument.GetErrorMessage(error.StatusCode, error.IsError, error.IsWarning));
        }

        [Fact]
        public void HandshakeReplyWithErrorMarksHandshakeAndOnlyThatOne()
        {
            // FailNext puts an error on the next REP reply only, so the second handshake reports
            // no error.
            var rig = new ReaderRig(connect: false);
            rig.Reader.FailNext("REP", SimulatedReader.ErrorBadParameter);
            rig.Mapper.Execute(rig.Mapper.Handshake());
            rig.Mapper.Execute(rig.Mapper.Handshake());

            Assert.Equal(new[] { true, false }, rig.Handshakes.Select(h => h.HasError));
        }

        // ---- Disconnect ----

        [Fact]
        public void ByebyeStopsStatusReportingAndTemperatureMonitoring()
        {
            var rig = new ReaderRig();
            rig.Instrument.IncubatorSetTemperature = 370;

            rig.Mapper.Execute(rig.Mapper.Byebye());

            // Disconnect ends with a SET line and a TEM line. The TEM line keeps the 370 set point
            // but carries 0 where the post-handshake line carries 6000.
            Assert.Equal(new[] { "SET 4 0", "TEM 370 0" }, rig.Reader.Sent.TakeLast(2));
            Assert.False(rig.Instrument.TakingCommands);
        }

        /// <summary>
        /// Both a shutdown and an unknown set point send TEM 0 0 instead of repeating the set
        /// point.
        /// </summary>
        [Theory]
        [InlineData(370, true)]
        [InlineData(int.MinValue, false)]
        public void ByebyeStopsWithZeroOnShutdownOrUnknownSetPoint(int setPoint, bool shutdown)
        {
            var rig = new ReaderRig();
            rig.Instrument.IncubatorSetTemperature = setPoint;

            rig.Mapper.Execute(rig.Mapper.Byebye(shutdown));

            Assert.Equal("TEM 0 0", rig.Reader.Sent.Last());
        }

        /// <summary>
        /// Collects only SetTemperature replies that carry data. It must be called before the
        /// handshake runs to catch that handshake's report.
        /// </summary>
        private static List<IResponse> Temperatures(ReaderRig rig)
        {
            var reports = new List<IResponse>();
            rig.Mapper.ReplyHandled += (s, r) =>
            {
                if (r.CommandType == CommandType.SetTemperature && r.HasData)
                {
                    reports.Add(r);
                }
            };
            return reports;
        }

        /// <summary>
        /// Exposes the mapper's protected TimerElapsed so a test can force the handshake timeout.
        /// </summary>
        private sealed class ExpiringMapper : CommandMapper
        {
            public ExpiringMapper(IInstrument instrument)
                : base(instrument)
            {
            }

            public void Expire() => this.TimerElapsed();
        }
    }
}
