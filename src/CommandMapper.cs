/*
 * Turns instrument-level requests into queues of InstrumentCommand objects, and turns the
 * instrument's replies back into state on the Instrument and its ReportGenerator. Each command
 * wraps a protocol string produced by InstrumentCmdParser and an action that sends that string
 * through the instrument. Handshake, Byebye, PostHandshakeCommands and the Map overloads build the
 * queues. ParseResponse, PreProcessResponse and HandleReplyData consume the returned lines and
 * match them by CommandType and, for reports, by report format. Multi-step procedures chain work
 * through Executed handlers, which push further queues onto NextCommands or call
 * InstrumentAsyncProcedureStart and InstrumentAsyncProcedureDone.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    using System;    
    using System.Collections.Generic;  
    using System.Globalization;
    using System.Linq;
    using Brimerel.MIP.Platform.Common;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Domain;

    /// <summary>
    /// The instrument command mapper manages the communication between the VarioskanFlash service
    /// and the instrument using the defined protocol.
    /// </summary>
    public class CommandMapper : BaseCommandMapper
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandMapper"/> class.
        /// </summary>
        /// <param name="instrument">An instance of  VarioskanFlash object</param>
        public CommandMapper(IInstrument instrument)
           : base(instrument)
        {
        }

        /// <summary>
        /// Gets the VarioskanFlash instrument handled by this mapper.
        /// </summary>
        protected Instrument VarioInstrument
        {
            get
            {
                // The as cast yields null rather than throwing when base.Instrument is some other
                // IInstrument. Every use of VarioInstrument below dereferences the result
                // directly, so the mapper works only when it is constructed with an Instrument.
                return base.Instrument as Instrument;
            }
        }

        #region Public Methods

        /// <summary>
        /// This method will generate a list of commands for initial instrument validation
        /// </summary>
        /// <returns>A queue of commands to be processed</returns>
        public override Queue<IInstrumentCommand> Handshake()
        {
            // Commands run in the order they are enqueued: version, error acknowledge, clock,
            // measurement methods, dispensers, startup status, result scaling factors, plate motor
            // parameters, an optional temperature setting and finally status reporting. The Clear
            // calls placed between them run at once, while this queue is being built, and not when
            // the commands reach the instrument. Each cached list therefore starts empty and is
            // refilled by the replies to the requests queued here.
            Queue<IInstrumentCommand> queue = new Queue<IInstrumentCommand>();

            // Get version
            string cmdString;
            CommandType commandType;
            // The version reply is the one HandleReplyData uses to fill the name, serial number
            // and version fields and to stop the handshake timer started at the end of this
            // method. cmdString is captured by the lambda, so the text is fixed now and only sent
            // later, when the queue reaches this command.
            InstrumentCmdParser.ParseCmdGetVersion(out commandType, out cmdString);
            InstrumentCommand instCmd = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = commandType
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(cmdString);
                }), 20000.0);
            queue.Enqueue(instCmd);

            // Reset the nb of errors to not show errors coming from previous connections
            queue.Enqueue(this.CreateEAKCommand());

            //Update date and time to make the logs accurate
            string cmdStringTime;
            CommandType cmdTypeTime;
            // DateTime.Now is read while the queue is built, not when the command is sent. The
            // time handed to the instrument therefore lags by however long the commands queued
            // ahead of it take to complete.
            InstrumentCmdParser.ParseCmdSetDateTime(DateTime.Now, out cmdTypeTime, out cmdStringTime);
            InstrumentCommand instCmdTime = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = cmdTypeTime
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(cmdStringTime);
                }), 20000.0);
            queue.Enqueue(instCmdTime);

            // Clear measurement methods
            this.VarioInstrument.ClearMeasurementMethods();

            // Get available measurement methods
            string cmdStringMeasurementMethods;
            CommandType cmdTypeMeasureMethods;
            // The method list was cleared just before this request, so it stays empty until an
            // AvailableMeasurementMethods report arrives. HandleReplyData clears it again before
            // adding, so each such report replaces the list instead of appending duplicates.
            InstrumentCmdParser.ParseCmdGetAvailableMeasurementMethods(out cmdTypeMeasureMethods, out cmdStringMeasurementMethods);
            InstrumentCommand instCmdMeasureMethods = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = cmdTypeMeasureMethods
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(cmdStringMeasurementMethods);
                }), 20000.0);
            queue.Enqueue(instCmdMeasureMethods);

            // Clear dispensers
            this.VarioInstrument.ClearDispensers();

            // Get report of available dispensers
            string cmdStringDispensers;
            CommandType commandTypeDispensers;
            // The dispenser cache was emptied just before this request. Each
            // CurrentDispenserParameters report reply is added back one dispenser at a time
            // through AddDispenser in HandleReplyData.
            InstrumentCmdParser.ParseCmdGetDispenserReports(out commandTypeDispensers, out cmdStringDispensers);
            InstrumentCommand instCmdDispensers = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = commandTypeDispensers
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(cmdStringDispensers);
                }), 20000.0);

            queue.Enqueue(instCmdDispensers);

            // Get the startup status (contains available options like partial plate, automatic tip prime...)
            this.VarioInstrument.ClearStartupChecks();
            // Startup checks are cleared both on the instrument and in the report generator.
            // HandleReplyData then refills the instrument only for item ids accepted by
            // InstrumentCmdParser.IsStartupCheckItem, while the generator receives every item,
            // with Ignored status for the rest.
            this.VarioInstrument.ReportGenerator.ClearStartupChecks();
            string cmdStringStartupChecks;
            CommandType commandTypeStartupChecks;
            InstrumentCmdParser.ParseCmdGetStartupStatus(out commandTypeStartupChecks, out cmdStringStartupChecks);
            InstrumentCommand instCmdStartupChecks = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = commandTypeStartupChecks
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(cmdStringStartupChecks);
                }), 20000.0);

            queue.Enqueue(instCmdStartupChecks);

            // LuminoScalingFactor is reset to null, so it holds a value again only if a
            // ResultScalingFactors reply for MeasureMethod.LuminometricUsingLuminoOptics arrives.
            // If no such reply comes, it stays null after the handshake.
            this.VarioInstrument.LuminoScalingFactor = null;
            this.VarioInstrument.ReportGenerator.ClearResultScalingFactors();
            string cmdStringResultScalingFactors;
            CommandType commandTypeResultScalingFactors;
            InstrumentCmdParser.ParseCmdGetResultScalingFactors(out commandTypeResultScalingFactors, out cmdStringResultScalingFactors);
            InstrumentCommand cmdResultScalingFactors = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = commandTypeResultScalingFactors
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(cmdStringResultScalingFactors);
                }), 20000.0);
            queue.Enqueue(cmdResultScalingFactors);

            // LumiSensOffsetCalibrationDate is reset here and set again from the
            // MechAndElectParamsPlateMotors report parsed in HandleReplyData. That report also
            // refills the plate motor entries in the generator, which are cleared right after this
            // reset.
            this.VarioInstrument.LumiSensOffsetCalibrationDate = null;
            this.VarioInstrument.ReportGenerator.ClearMechAndElectParamsPlateMotors();
            string cmdStringMechAndElectParams;
            CommandType cmdTypeMechAndElectParams;
            InstrumentCmdParser.ParseCmdGetMechAndElectParamsPlateMotors(out cmdTypeMechAndElectParams, out cmdStringMechAndElectParams);
            InstrumentCommand cmdMechAndElectParams = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = cmdTypeMechAndElectParams
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(cmdStringMechAndElectParams);
                }), 20000.0);
            queue.Enqueue(cmdMechAndElectParams);

            // If sleep mode stop temperature monitoring, will need to start again
            if (this.VarioInstrument.IncubatorSetTemperature != Int32.MinValue)
            {
                // Int32.MinValue marks that no set temperature is stored, and then no command is
                // queued. The stored value is divided by 10.0 before formatting, so a stored 370
                // is passed as 37.0; SetTemperatureInterval is passed unchanged.
                string cmdStringTemperature;
                CommandType cmdTypeTemperature;
                InstrumentCmdParser.ParseCmdSetTemperature(
                this.VarioInstrument.IncubatorSetTemperature / 10.0,
                this.VarioInstrument.SetTemperatureInterval,
                out cmdTypeTemperature,
                out cmdStringTemperature);
                InstrumentCommand instTemperatureCmd = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = cmdTypeTemperature
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(cmdStringTemperature);
                    }), 20000.0);
                queue.Enqueue(instTemperatureCmd);
            }

            // Turn on report status to get a notification on plate/m door manipulation
            CommandType cmdTypeSetStatusReport;
            string cmdStringStatusReport;
            // Status reporting is switched on as the last handshake command, and Byebye switches
            // it off as its first command, so reporting is active between the two.
            InstrumentCmdParser.ParseCmdSetStatusReporting(true, out cmdTypeSetStatusReport, out cmdStringStatusReport);
            var instCmdSetStatusReportOn = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = cmdTypeSetStatusReport
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(cmdStringStatusReport);
                }), 20000.0);
            // The optional commands are built inside this handler, when this last handshake
            // command has executed, not when Handshake is called. OptionalHandshakeCommands
            // therefore reads IsLuminoModuleInstalled as it stands then. It also ends the
            // handshake through HandshakeDone, either at once or after its own last command.
            instCmdSetStatusReportOn.Executed += (s, e) => { this.NextCommands.Enqueue(this.OptionalHandshakeCommands()); };
            queue.Enqueue(instCmdSetStatusReportOn);

            // HandshakeInProgress makes HandleReplyData record error replies as handshake errors,
            // and it lets HandshakeDone report only once. The 10000 ms timer is stopped when the
            // version reply is parsed; if it elapses first, HandleTimeout calls
            // HandshakeDone(false).
            this.HandshakeInProgress = true;
            base.StartTimer(TimeSpan.FromMilliseconds(10000.0));

            return queue;
        }

        /// <summary>
        /// Will tell the instrument the client disconnects
        /// </summary>
        /// <param name="isAppShutdown">True if the byebye is sent to inform the app is closing</param>
        /// <returns>A queue of commands to be processed</returns>
        public override Queue<IInstrumentCommand> Byebye(bool isAppShutdown = false)
        {
            // Two commands are queued: status reporting off, then the temperature monitoring stop.
            // The Executed handler of the second one clears TakingCommands, so that flag drops
            // only after the final byebye command has executed.
            var queue = new Queue<IInstrumentCommand>();

            // Stop instrument status reporting
            CommandType cmdTypeSetStatusReport;
            string cmdStringStatusReport;
            InstrumentCmdParser.ParseCmdSetStatusReporting(false, out cmdTypeSetStatusReport, out cmdStringStatusReport);
            var instCmdStatusReportOff = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = cmdTypeSetStatusReport
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(cmdStringStatusReport);
                }), 20000.0);
            queue.Enqueue(instCmdStatusReportOff);

            string cmdString;
            CommandType cmdType;
            // The stored set temperature is passed only when one exists and the application is not
            // shutting down; otherwise 0 is passed. Convert.ToUInt16 throws OverflowException for
            // a stored value below 0 or above 65535. Unlike Handshake, the value is not divided by
            // 10, so a stored 370 is passed as 370.
            if (this.VarioInstrument.IncubatorSetTemperature != Int32.MinValue && !isAppShutdown)
            {
                InstrumentCmdParser.ParseCmdStopTemperatureMonitoring(Convert.ToUInt16(this.VarioInstrument.IncubatorSetTemperature), out cmdType, out cmdString);
            }
            else // Always stop the temperature on exit
            {
                InstrumentCmdParser.ParseCmdStopTemperatureMonitoring(0, out cmdType, out cmdString);
            }

            var instrumentCommand = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = cmdType
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(cmdString);
                }),
                20000);
            // TakingCommands is cleared only once this last command has executed, so the
            // status-report-off command queued ahead of it is still sent normally.
            instrumentCommand.Executed += (s, e) => { base.Instrument.TakingCommands = false; };

            queue.Enqueue(instrumentCommand);

            return queue;
        }

        /// <summary>
        /// Processes the response from the instrument
        /// </summary>
        /// <param name="response">Instrument error and response data object</param>
        /// <returns>true if next command should be processed, false if need to wait for reply</returns>
        public override bool HandleReplyData(IResponse response)
        {
            // An error reply during the handshake sets ErrorDuringHandshake, and HandshakeDone
            // later passes that flag to SetHandshakeDone. Returning false here and in the next
            // branch tells the caller to wait instead of moving on to the next command.
            if (base.HandshakeInProgress && response.IsError)
            {
                this.ErrorDuringHandshake = true; // Flag that the handshake is failing to stop when handshake is over
                return false;
            }

            if (response.IsError)
            {
                return false;
            }

            // A reply that carries no data lets the next command proceed straight away, without
            // any of the parsing below.
            if (!response.HasData){
                return true;
            }

            // The branches that follow are separate if statements, not else-if, so each reply is
            // tested against every CommandType and, inside GetReport, against every report format;
            // every test that matches runs.
            if (response.CommandType == CommandType.Version)
            {
                string name;
                UInt32 major, minor, build;
                string serialNumber;

                InstrumentCmdParser.ParseResponseGetVersion(response.ResponseString, out name, out major, out minor, out build, out serialNumber);

                this.VarioInstrument.Name = name;
                this.VarioInstrument.SerialNumber = serialNumber;
                this.VarioInstrument.MajorVersion = major;
                this.VarioInstrument.MinorVersion = minor;
                this.VarioInstrument.Build = build;

                // Stopping the timer here means the handshake timeout only covers the wait for the
                // version reply; later handshake commands are not bound by it.
                base.StopTimer();
            }

            if (response.CommandType == CommandType.PlateTrayCode)
            {
                UInt32 plateTrayCode;

                InstrumentCmdParser.ParseRpyGetPlateTrayCode(response.ResponseString, out plateTrayCode);

                this.VarioInstrument.SetPlateTrayCode(plateTrayCode);
            }

            if (response.CommandType == CommandType.GetParameters)
            {
                string lumiSensSerial;
                bool isSerialNumberValid;
                // The serial number is stored when the parser finds one. Otherwise the field is
                // set to an empty string, so a value left over from an earlier module or
                // connection does not survive.
                if (InstrumentCmdParser.GetInstalledLumiSensSerialNumber(new List<string> { response.ResponseString }, out lumiSensSerial, out isSerialNumberValid))
                {
                    this.VarioInstrument.LuminoModuleSerialNumber = lumiSensSerial;
                }
                else
                {
                    this.VarioInstrument.LuminoModuleSerialNumber = string.Empty;
                }
            }

            if (response.CommandType == CommandType.LuminoModuleCalibration || response.CommandType == CommandType.LuminoModuleAlign)
            {
                string message;
                InstrumentCmdParser.ParseRpyLuminomoduleCalibOrAlign(response.ResponseString, out message);

                // Calibration and alignment replies are handled alike: the text the parser
                // extracts is forwarded as one instrument message per reply.
                base.Instrument.AddInstrumentMessage(message);
            }

            if (response.CommandType == CommandType.Log)
            {
                string module;
                string line;

                UInt32 statusCode;
                bool isError, isWarning;
                DateTime time;

                InstrumentCmdParser.ParseRpyLog(response.ResponseString, out statusCode, out isError, out isWarning, out time, out module, out line);

                // Each log reply adds one error log entry keyed by its status code and time. The
                // text comes from GetErrorMessage, called with the status code cast to int and the
                // parsed error and warning flags.
                this.VarioInstrument.ReportGenerator.AddErrorLog(statusCode, time, this.VarioInstrument.GetErrorMessage((int)statusCode, isError, isWarning));
            }

            if (response.CommandType == CommandType.PlateIn)
            {
                bool isPlateIn, isWasteWellsInserted;
                InstrumentCmdParser.ParseRpyPlateIn(response.ResponseString, out isPlateIn, out isWasteWellsInserted);

                // Both flags from the plate-in reply are handed to the instrument together; this
                // is the reply to the plate presence check queued by PreExecutionChecks.
                this.VarioInstrument.SetPlateInResponse(isPlateIn, isWasteWellsInserted);
            }

            // GetReportFormat is evaluated again for each test below. LuminoModuleReport is tested
            // twice, so a single lumino module report both updates the calibration date and fills
            // the LumiSens voltage entries further down.
            if (response.CommandType == CommandType.GetReport)
            {
                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.LuminometricUserFilters)
                {
                    UInt32 filterPos, nominalWaveLength, bandWidth;
                    string description;
                    DateTime lastTimeStamp;
                    InstrumentCmdParser.ParseReportLuminometricUserFilter(response.ResponseString, out filterPos, out nominalWaveLength, out bandWidth, out description, out lastTimeStamp);
                    // Each reply adds one user filter. The filter list is cleared before the
                    // request is sent, either at build time or through the FirstReplyAction set in
                    // PreExecutionChecks, so replies rebuild it from empty.
                    this.VarioInstrument.AddFilter((int)filterPos, description, (int)nominalWaveLength, (int)bandWidth, lastTimeStamp);
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.LuminoModuleReport)
                {
                    DateTime calibrationDate;
                    // LuminoModuleCalibrationDate is written only when the parser reports the
                    // module as calibrated; an uncalibrated report leaves the previous date in
                    // place.
                    if (InstrumentCmdParser.IsLuminoModuleCalibrated(response.ResponseString, out calibrationDate))
                    {
                        this.VarioInstrument.LuminoModuleCalibrationDate = calibrationDate;
                    }
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.AvailableMeasurementMethods)
                {
                    IEnumerable<MeasureMethod> methods;
                    InstrumentCmdParser.ParseReportAvailabeMeasurementMethods(response.ResponseString, out methods);
                    // Clearing before adding makes each AvailableMeasurementMethods reply replace
                    // the whole list rather than extend it.
                    this.VarioInstrument.ClearMeasurementMethods();
                    this.VarioInstrument.AddMeasurementMethods(methods);
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.FlashLampRelativeIntensity)
                {
                    UInt32 flashLampRelativeIntensity;
                    InstrumentCmdParser.ParseReportFlashLampRelativeInstensity(
                        response.ResponseString,
                        out flashLampRelativeIntensity);
                    // The lamp intensity is a single value that each reply overwrites, which is
                    // why the General report case in BuildReportContent does not clear it.
                    this.VarioInstrument.ReportGenerator.FlashLampRelativeIntensity = flashLampRelativeIntensity;
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.CurrentDispenserParameters)
                {
                    UInt32 dispenser;
                    uint slope;
                    UInt32 startSpeed;  
                    UInt32 topSpeed;
                    UInt32 aspirateSpeed;  
                    UInt32 cutoffSpeed;          
                    UInt32 syringeSize;    
                    UInt32 tipType;  
                    InstrumentTipPosition tipPosition;
                    UInt32 pullbackVolume;
                    DateTime dateWhenSet;
                    InstrumentCmdParser.ParseReportDispenserParameters(
                        response.ResponseString,
                            out dispenser,
                            out slope,
                            out startSpeed,
                            out topSpeed,
                            out aspirateSpeed,
                            out cutoffSpeed,
                            out syringeSize,
                            out tipType,
                            out tipPosition,
                            out pullbackVolume,
                            out dateWhenSet);
                    // Each reply carries one dispenser's full parameter set, including tip
                    // position, pullback volume and the date the values were set, and adds it
                    // through AddDispenser.
                    this.VarioInstrument.AddDispenser(dispenser, slope, startSpeed, topSpeed, aspirateSpeed, cutoffSpeed, syringeSize, tipType, tipPosition, pullbackVolume, dateWhenSet);
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.MechAndElectParamsDefaultPlateParams)
                {
                    List<float> plateParams;
                    DateTime calibrationDateTime;

                    InstrumentCmdParser.ParseReportMechAndElectParamsDefaultPlateParams(
                        response.ResponseString,
                        out plateParams, out calibrationDateTime);

                    // The calibration date is stored under the DefaultPlateParams key equal to the
                    // number of values, one past the last value index. With five values, keys 0 to
                    // 4 receive the values and key 5 the date. Values and date are formatted with
                    // the current culture.
                    this.VarioInstrument.ReportGenerator.AddMechAndElectParamsDefaultPlateParams((InstrumentCmdParser.DefaultPlateParams)plateParams.Count(), calibrationDateTime.ToString());
                    for (int i = 0; i < plateParams.Count(); i++)
                    {
                        this.VarioInstrument.ReportGenerator
                            .AddMechAndElectParamsDefaultPlateParams((InstrumentCmdParser.DefaultPlateParams)i, plateParams[i].ToString());
                    }
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.TemperatureControlParameters)
                {
                    InstrumentCmdParser.TemperatureElements element;
                    HeatingElementParameter parameters;
                    // The parser receives the current temperature data elements.
                    // PreProcessResponse refreshes them from five-token SetTemperature replies,
                    // and BuildReportExportCommand queues a temperature request ahead of the
                    // report command when MechanicalElectronicsParams is requested.
                    InstrumentCmdParser.ParseReportMechAndElectParamsHeatingElements(
                        response.ResponseString,
                        this.VarioInstrument.ReportGenerator.TemperatureDataElements,
                        out element,
                        out parameters);

                    // Only the tray element and the two ceiling elements are stored; any other
                    // element the parser reports, including the internal temperature, is dropped.
                    if (element == InstrumentCmdParser.TemperatureElements.TrayTemperature ||
                        element == InstrumentCmdParser.TemperatureElements.LeftCeilingTemperature ||
                        element == InstrumentCmdParser.TemperatureElements.RightCeilingTemperature)
                    {
                        this.VarioInstrument.ReportGenerator.AddMechAndElectHeatingElements(element, parameters);
                    }
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.MechAndElectParamsPlateMotors)
                {
                    Single CalibratedX, CalibratedY;

                    int AlignmentX, AlignmentY, XOffsetTopPhotoMetricFluorometric, XOffsetBottomFluorometric, YOffsetTopPhotoMetricFluorometric,
                        YOffsetBottomFluorometric, XPlateOutPosAdjustment, YPlateOutPosAdjustment, XMotorHomeSensorOffsetLumiSens, YMotorHomeSensorOffsetLumiSens;
                    DateTime LumiSensOffsetCalibrationDate;
                    InstrumentCmdParser.ParseReportMechAndElectParamsPlateMotors(response.ResponseString,
                        out CalibratedX, out CalibratedY, out AlignmentX, out AlignmentY, out XOffsetTopPhotoMetricFluorometric,
                        out XOffsetBottomFluorometric, out YOffsetTopPhotoMetricFluorometric, out YOffsetBottomFluorometric,
                        out XPlateOutPosAdjustment, out YPlateOutPosAdjustment, out XMotorHomeSensorOffsetLumiSens,
                        out YMotorHomeSensorOffsetLumiSens, out LumiSensOffsetCalibrationDate);

                    // The calibration date is kept on the instrument as well as in the generator,
                    // where it is the last of thirteen plate motor entries. Float and int values
                    // are formatted with the current culture, so the decimal separator depends on
                    // the machine's settings.
                    this.VarioInstrument.LumiSensOffsetCalibrationDate = LumiSensOffsetCalibrationDate;

                    this.VarioInstrument.ReportGenerator.AddMechAndElectParamsPlateMotors(InstrumentCmdParser.PlateMotors.CalibratedX, CalibratedX.ToString());
                    this.VarioInstrument.ReportGenerator.AddMechAndElectParamsPlateMotors(InstrumentCmdParser.PlateMotors.CalibratedY, CalibratedY.ToString());
                    this.VarioInstrument.ReportGenerator.AddMechAndElectParamsPlateMotors(InstrumentCmdParser.PlateMotors.AlignmentX, AlignmentX.ToString());
                    this.VarioInstrument.ReportGenerator.AddMechAndElectParamsPlateMotors(InstrumentCmdParser.PlateMotors.AlignmentY, AlignmentY.ToString());
                    this.VarioInstrument.ReportGenerator.AddMechAndElectParamsPlateMotors(InstrumentCmdParser.PlateMotors.XOffsetTopPhotoMetricFluorometric, XOffsetTopPhotoMetricFluorometric.ToString());
                    this.VarioInstrument.ReportGenerator.AddMechAndElectParamsPlateMotors(InstrumentCmdParser.PlateMotors.XOffsetBottomFluorometric, XOffsetBottomFluorometric.ToString());
                    this.VarioInstrument.ReportGenerator.AddMechAndElectParamsPlateMotors(InstrumentCmdParser.PlateMotors.YOffsetTopPhotoMetricFluorometric, YOffsetTopPhotoMetricFluorometric.ToString());
                    this.VarioInstrument.ReportGenerator.AddMechAndElectParamsPlateMotors(InstrumentCmdParser.PlateMotors.YOffsetBottomFluorometric, YOffsetBottomFluorometric.ToString());
                    this.VarioInstrument.ReportGenerator.AddMechAndElectParamsPlateMotors(InstrumentCmdParser.PlateMotors.XPlateOutPosAdjustment, XPlateOutPosAdjustment.ToString());
                    this.VarioInstrument.ReportGenerator.AddMechAndElectParamsPlateMotors(InstrumentCmdParser.PlateMotors.YPlateOutPosAdjustment, YPlateOutPosAdjustment.ToString());
                    this.VarioInstrument.ReportGenerator.AddMechAndElectParamsPlateMotors(InstrumentCmdParser.PlateMotors.XMotorHomeSensorOffsetLumiSens, XMotorHomeSensorOffsetLumiSens.ToString());
                    this.VarioInstrument.ReportGenerator.AddMechAndElectParamsPlateMotors(InstrumentCmdParser.PlateMotors.YMotorHomeSensorOffsetLumiSens, YMotorHomeSensorOffsetLumiSens.ToString());
                    this.VarioInstrument.ReportGenerator.AddMechAndElectParamsPlateMotors(InstrumentCmdParser.PlateMotors.LumiSensOffsetCalibrationDate, LumiSensOffsetCalibrationDate.ToString());
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.MechAndElectParamsGratingControlsOffset)
                {
                    List<int> gratingControlsOffset;
                    InstrumentCmdParser.ParseReportMechAndElectParamsGratingControlsOffset(response.ResponseString,
                        out gratingControlsOffset);

                    // Grating control offsets are keyed by list index cast to GratingControls, so
                    // the parser's order decides which member each value lands on. The home
                    // reference and constant lists below use the same index mapping.
                    for (int i = 0; i < gratingControlsOffset.Count(); i++)
                    {
                        this.VarioInstrument.ReportGenerator.AddMechAndElectParamsGratingControlsOffset((InstrumentCmdParser.GratingControls)i, gratingControlsOffset[i]);
                    }
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.MechAndElectParamsGratingControlsHomeReference)
                {
                    List<int> gratingControlsHomeReference;
                    InstrumentCmdParser.ParseReportMechAndElectParamsGratingControlsHomeReference(response.ResponseString,
                        out gratingControlsHomeReference);

                    // The home reference list is mapped by index onto the same GratingControls
                    // keys as the offsets above.
                    for (int i = 0; i < gratingControlsHomeReference.Count(); i++)
                    {
                        this.VarioInstrument.ReportGenerator.AddMechAndElectParamsGratingControlsHomeReference((InstrumentCmdParser.GratingControls)i, gratingControlsHomeReference[i]);
                    }
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.MechAndElectParamsGratingControlsConst)
                {
                    List<float> gratingControlsConst;
                    InstrumentCmdParser.ParseReportMechAndElectParamsGratingControlsConst(response.ResponseString, out gratingControlsConst);

                    // The constants are floats but follow the same index-to-GratingControls
                    // mapping as the two integer lists above.
                    for (int i = 0; i < gratingControlsConst.Count(); i++)
                    {
                        this.VarioInstrument.ReportGenerator.AddMechAndElectParamsGratingControlsConst((InstrumentCmdParser.GratingControls)i, gratingControlsConst[i]);
                    }
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.MeasurementParamsADConverter)
                {
                    List<string> stepDetails;
                    InstrumentCmdParser.ParseReportMeasurementParamsADConverterPosSteps(response.ResponseString,
                        out stepDetails);

                    // Step details are strings and are stored unconverted, keyed by list index
                    // cast to MeasurementParamsADConverter.
                    for (int i = 0; i < stepDetails.Count(); i++)
                    {
                        this.VarioInstrument.ReportGenerator.AddMeasurementParamsADConverter((InstrumentCmdParser.MeasurementParamsADConverter)i, stepDetails[i]);
                    }
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.ActualMotorPosSteps)
                {
                    List<string> positions;
                    InstrumentCmdParser.ParseReportActualMotorPosSteps(response.ResponseString,
                        out positions);

                    // Motor positions are keyed by list index cast to ActualMotorPosSteps; the
                    // ActualMotorPosSteps report case clears them before the request is sent.
                    for (int i = 0; i < positions.Count(); i++)
                    {
                        this.VarioInstrument.ReportGenerator.AddActualMotorPosSteps((InstrumentCmdParser.ActualMotorPosSteps)i, positions[i]);
                    }
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.StartupStatus)
                {
                    UInt32 itemId;
                    UInt64 statusCode;
                    InstrumentCmdParser.ParseReportStartupStatus(response.ResponseString,
                        out itemId, out statusCode);

                    CheckStatus status;
                    // Items that IsStartupCheckItem rejects never reach the instrument's startup
                    // checks and appear in the report as Ignored. The status code is cast to int
                    // only for the conversion; the generator keeps the raw UInt64.
                    if (InstrumentCmdParser.IsStartupCheckItem((int)itemId))
                    {
                        status = InstrumentCmdParser.ConvertToCheckStatus((int)statusCode);
                        this.VarioInstrument.SetStartupCheck((int)itemId, status);
                    }
                    else
                    {
                        status = CheckStatus.Ignored;
                    }

                    this.VarioInstrument.ReportGenerator.AddStartupCheck((int)itemId, status, statusCode);
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.MeasurementParamsFactoryCalibrationData)
                {
                    int pmtVoltageEmission405;
                    int pmtVoltageEmission695;
                    DateTime factoryCalibrationDateTime;
                    InstrumentCmdParser.ParseReportMeasurementParamsFactoryCalibrationData(response.ResponseString,
                        out pmtVoltageEmission405, out pmtVoltageEmission695, out factoryCalibrationDateTime);

                    // Three entries are stored per reply: both PMT voltages and the factory
                    // calibration time, all formatted as strings with the current culture.
                    this.VarioInstrument.ReportGenerator.AddMeasurementParamsFactoryCalibrationData(InstrumentCmdParser.MeasurementParamsFactoryCalibrationData.PMTVoltageEmission405, pmtVoltageEmission405.ToString());
                    this.VarioInstrument.ReportGenerator.AddMeasurementParamsFactoryCalibrationData(InstrumentCmdParser.MeasurementParamsFactoryCalibrationData.PMTVoltageEmission695, pmtVoltageEmission695.ToString());
                    this.VarioInstrument.ReportGenerator.AddMeasurementParamsFactoryCalibrationData(InstrumentCmdParser.MeasurementParamsFactoryCalibrationData.FactoryCalibrationDateTime, factoryCalibrationDateTime.ToString());
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.MechAndElectParamsTemperatureADOffsetsAndLimits)
                {
                    List<int> temperatureADOffsetsLimits;
                    InstrumentCmdParser.ParseReportMechAndElectParamsTemperatureADOffsetsLimits(response.ResponseString,
                        out temperatureADOffsetsLimits);

                    for (int i = 0; i < temperatureADOffsetsLimits.Count(); i++)
                    {
                        // Temperature AD offsets and limits are keyed by list index cast to
                        // TemperatureADOffsetsLimits, in the order the parser returns them.
                        this.VarioInstrument.ReportGenerator.AddMechAndElectTemperatureADOffsetsLimits((InstrumentCmdParser.TemperatureADOffsetsLimits)i, temperatureADOffsetsLimits[i]);
                    }
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.MeasurementParamsBandwidthSelection)
                {
                    List<int> bandwidthSelections;
                    InstrumentCmdParser.ParseReportBandwidthSelection(response.ResponseString,
                        out bandwidthSelections);

                    // Keys are doubled from the list index: values at indexes 0, 1 and 2 are
                    // stored under keys 0, 2 and 4, and odd keys never receive a value here.
                    for (int i = 0; i < bandwidthSelections.Count(); i++)
                    {
                        // The instrument only stores BandwidthEmission, the LSB value is false for all instruments
                        this.VarioInstrument.ReportGenerator.AddMeasurementParamsBandwidthSelection((InstrumentCmdParser.MeasurementParamsBandwidthSelection)(i * 2), bandwidthSelections[i]);
                    }
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.ExpandedDynamicRangeVoltages)
                {
                    UInt32 LowGainRange;
                    UInt32 MediumLowGainRange;
                    UInt32 MediumHighGainRange;
                    UInt32 HighGainRange;
                    InstrumentCmdParser.ParseReportExpandedDynamicRangeVoltagesReport(response.ResponseString,
                        out LowGainRange, out MediumLowGainRange, out MediumHighGainRange, out HighGainRange);

                    // The four gain range voltages are stored as UInt32 values, while the LumiSens
                    // voltages further down go into the generator as strings.
                    this.VarioInstrument.ReportGenerator.AddMeasurementParamsDynRangeVoltagesEmission(InstrumentCmdParser.MeasurementParamsDynRangeVoltagesEmission.LowGainRange, LowGainRange);
                    this.VarioInstrument.ReportGenerator.AddMeasurementParamsDynRangeVoltagesEmission(InstrumentCmdParser.MeasurementParamsDynRangeVoltagesEmission.MediumLowGainRange, MediumLowGainRange);
                    this.VarioInstrument.ReportGenerator.AddMeasurementParamsDynRangeVoltagesEmission(InstrumentCmdParser.MeasurementParamsDynRangeVoltagesEmission.MediumHighGainRange, MediumHighGainRange);
                    this.VarioInstrument.ReportGenerator.AddMeasurementParamsDynRangeVoltagesEmission(InstrumentCmdParser.MeasurementParamsDynRangeVoltagesEmission.HighGainRange, HighGainRange);
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.PrimedDispensers)
                {
                    List<uint> primedDispensers;
                    // The primed set is replaced only when parsing succeeds. On failure the
                    // earlier set remains, or the empty set left by the FirstReplyAction set in
                    // PreExecutionChecks.
                    if (InstrumentCmdParser.ParseReportPrimedDispensers(response.ResponseString, out primedDispensers))
                    {
                        this.VarioInstrument.SetPrimedDispensers(primedDispensers);
                    }
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.LuminoModuleReport)
                {
                    UInt32 lowVoltage;
                    UInt32 mediumVoltage;
                    UInt32 highVoltage;
                    UInt32 refLedCurrent;
                    int home;
                    bool isCalibrated;
                    DateTime calibrationDate;
                    InstrumentCmdParser.ParseReportLuminoModuleReport(response.ResponseString,
                        out lowVoltage, out mediumVoltage, out highVoltage, out refLedCurrent, out home, out isCalibrated, out calibrationDate);

                    // The six LumiSens entries are written as strings; the home offset comes from
                    // an int and may therefore be negative.
                    this.VarioInstrument.ReportGenerator.AddMeasurementParamsDynRangeVoltagesLumiSens(InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens.LowVoltage, lowVoltage.ToString());
                    this.VarioInstrument.ReportGenerator.AddMeasurementParamsDynRangeVoltagesLumiSens(InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens.MediumVoltage, mediumVoltage.ToString());
                    this.VarioInstrument.ReportGenerator.AddMeasurementParamsDynRangeVoltagesLumiSens(InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens.HighVoltage, highVoltage.ToString());
                    this.VarioInstrument.ReportGenerator.AddMeasurementParamsDynRangeVoltagesLumiSens(InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens.RefLedCurrent, refLedCurrent.ToString());
                    this.VarioInstrument.ReportGenerator.AddMeasurementParamsDynRangeVoltagesLumiSens(InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens.HomeOffset, home.ToString());
                    this.VarioInstrument.ReportGenerator.AddMeasurementParamsDynRangeVoltagesLumiSens(InstrumentCmdParser.MeasurementParamsDynRangeVoltagesLumiSens.LumiSensCalibrationDateTime, calibrationDate.ToString());
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.MeasurementParamsADConverterSDmV)
                {
                    InstrumentCmdParser.MeasurementParamsADConverterSDmV stepForType;
                    float noise, offset;
                    InstrumentCmdParser.ParseReportMeasurementParamsADConverterSDmVSteps(response.ResponseString,
                        out stepForType, out noise, out offset);

                    // Of the ADConverterSDmV step types, only these five are stored with their
                    // noise and offset; replies for any other type are parsed and then discarded.
                    if (stepForType == InstrumentCmdParser.MeasurementParamsADConverterSDmV.AboveMeasRef ||
                        stepForType == InstrumentCmdParser.MeasurementParamsADConverterSDmV.BelowMeasRef ||
                        stepForType == InstrumentCmdParser.MeasurementParamsADConverterSDmV.EmissionModPMT ||
                        stepForType == InstrumentCmdParser.MeasurementParamsADConverterSDmV.PhotoDetector ||
                        stepForType == InstrumentCmdParser.MeasurementParamsADConverterSDmV.InternalCalibrationSignal)
                    {
                        this.VarioInstrument.ReportGenerator.AddMeasurementParamsADConverterSDmV(stepForType, noise, offset);
                    }
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.CurrentMeasureSettings)
                {
                    // The spectral sensitivity correction flag is read straight from the current
                    // measure settings report and overwrites the instrument's stored setting.
                    bool spectralSensitivityCorrection = InstrumentCmdParser.ParseReportIsSpectralSensitivityCorrectionOn(response.ResponseString);
                    this.VarioInstrument.SetSpectralSensitivityCorrection(spectralSensitivityCorrection);
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.ResultScalingFactors)
                {
                    MeasureMethod measureMethod;
                    Single resultScalingFactor;
                    DateTime timeStamp;
                    InstrumentCmdParser.ParseReportResultScalingFactor(response.ResponseString, out measureMethod, out resultScalingFactor, out timeStamp);

                    // Only the lumino optics method updates LuminoScalingFactor, while every
                    // method's factor goes into the report. This is the read-back that
                    // ScalingFactorLuminoModule relies on to show which value was applied.
                    if(measureMethod == MeasureMethod.LuminometricUsingLuminoOptics)
                    {
                        this.VarioInstrument.LuminoScalingFactor = resultScalingFactor;
                    }

                    this.VarioInstrument.ReportGenerator.AddResultScalingFactor(measureMethod, resultScalingFactor, timeStamp);
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.DefaultPMTvoltages)
                {
                    MeasureMethod measureMethod;
                    UInt32 pmtVoltage;
                    DateTime timeStamp;
                    InstrumentCmdParser.ParseReportDefaultPMTVoltages(response.ResponseString, out measureMethod, out pmtVoltage, out timeStamp);

                    // One PMT voltage is added per reply, keyed by measure method; the General
                    // report case clears this list before the request is sent.
                    this.VarioInstrument.ReportGenerator.AddPmtVoltage(measureMethod, pmtVoltage, timeStamp);
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.GratingPositionCalibrationCurves)
                {
                    InstrumentCmdParser.GratingCurveType curveType;
                    int position;
                    float value;
                    InstrumentCmdParser.ParseReportGratingPositionCalibCurves(response.ResponseString, out curveType, out position, out value);

                    // Grating curve points are appended one per reply; MeasurementGraphs clears
                    // all report data before the request, so points from earlier exports do not
                    // mix in.
                    this.VarioInstrument.ReportGenerator.AddGratingPosCalibCurvePoint(curveType, position, value);
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.RelativeExcitationSpectrumCurves)
                {
                    InstrumentCmdParser.RESCurveType curveType;
                    UInt32 wavelength;
                    float value;
                    InstrumentCmdParser.ParseReportRelativeExitationSpecCurves(response.ResponseString, out curveType, out wavelength, out value);

                    // Relative excitation spectrum points are appended one per reply and keyed by
                    // curve type and wavelength.
                    this.VarioInstrument.ReportGenerator.AddRelativeExtSpectPoint(curveType, wavelength, value);
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.LampOutputPowerLevelCurves)
                {
                    InstrumentCmdParser.LampOutputPowerWaveType waveType;
                    UInt32 wavelength, powerLevel;
                    InstrumentCmdParser.ParseReportLampOutputPowerLevelCurves(response.ResponseString, out waveType, out wavelength, out powerLevel);

                    // Lamp output power points are appended one per reply with their wave type,
                    // wavelength and power level.
                    this.VarioInstrument.ReportGenerator.AddLampOutputPowerLevelPoint(waveType, wavelength, powerLevel);
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.RelativeFluorometricEmissionSpectralResponse)
                {
                    InstrumentCmdParser.RFESCurveType curveType;
                    UInt32 wavelength;
                    float value;
                    InstrumentCmdParser.ParseReportRelativeFluoroEmissionSpectralCurves(response.ResponseString, out curveType, out wavelength, out value);

                    // Fluorometric emission response points are appended one per reply, like the
                    // other curve reports requested by MeasurementGraphs.
                    this.VarioInstrument.ReportGenerator.AddRelativeFluoroEmissionSpectResponse(curveType, wavelength, value);
                }

                if (InstrumentCmdParser.GetReportFormat(response.ResponseString) == Reports.PmtGainVsDacValue)
                {
                    UInt32 dacValue;
                    float gain;
                    InstrumentCmdParser.ParseReportPmtGainVsDacValue(response.ResponseString, out dacValue, out gain);
                    // The parsed gain is multiplied by 10000 before it is stored, so a reported
                    // 0.0125 is stored as 125.
                    gain *= 10000f;

                    // Points are appended, never replaced. The MeasurementGraphs case in
                    // BuildReportContent clears all report data before requesting this report.
                    this.VarioInstrument.ReportGenerator.PmtGainVsPmtDacCurveData.Add(new Tuple<uint, float>(dacValue, gain));
                }
            }

            // Every reply that is not an error reaches this point and lets the next command
            // proceed, whether or not any branch matched it.
            return true;
        }

        /// <summary>
        /// Maps an instrument extended data update in a queue of instrument specific commands.
        /// </summary>
        /// <param name="executableStep">An executable step</param>
        /// <returns>A queue of instrument commands</returns>
        public override Queue<IInstrumentCommand> Map(IExecutableStep executableStep)
        {
            // GetCommands fills the list and reports success. When it returns false, the returned
            // queue is empty even if entries were added to the list.
            Queue<IInstrumentCommand> queue = new Queue<IInstrumentCommand>();
            List<ICommandInformation> commands = new List<ICommandInformation>();
            if (executableStep.GetCommands(commands))
            {
                foreach (var cmdInfo in commands)
                {
                    var instrumentCommand = new InstrumentCommand(
                        cmdInfo,
                        new Action(() =>
                            {
                                // foreach gives each iteration its own cmdInfo variable, so each
                                // lambda sends its own command. CommandString is read when the
                                // action runs, not when the command is built.
                                this.Instrument.SendCommand(cmdInfo.CommandString);
                            }),
                        20000);

                    queue.Enqueue(instrumentCommand);
                }
            }

            return queue;
        }

        /// <summary>
        /// Maps an instrument procedure to its queue of commands.
        /// </summary>
        /// <param name="procedure">The procedure and what it carries</param>
        /// <returns>A queue of instrument commands</returns>
        public override Queue<IInstrumentCommand> Map(IInstrumentProcedure procedure)
        {
            // The procedure object is cast to the concrete type of its case, and a mismatched
            // object throws InvalidCastException. Any procedure value not listed falls to the
            // default branch and is cast to PreExecutionCheckProcedure.
            switch (procedure.Procedure)
            {
                case InstrumentAsyncProcedures.AlignLuminoModule: return this.AlignLuminoModule(((AlignLuminoModuleProcedure)procedure).Plate);
                case InstrumentAsyncProcedures.CalibrateLuminoModule: return this.CalibrateLuminoModule(((CalibrateLuminoModuleProcedure)procedure).SerialNumber);
                case InstrumentAsyncProcedures.SetLuminoScalingFactor: return this.ScalingFactorLuminoModule(((LuminoScalingFactorProcedure)procedure).ScalingFactor);
                case InstrumentAsyncProcedures.ExportInstrumentReport: return this.GetReports(((ExportReportProcedure)procedure).Reports);
                case InstrumentAsyncProcedures.SetDispenserSpeed: var speed = (DispenserSpeedProcedure)procedure; return this.SetDispenserSpeed(speed.Dispensers, speed.Speed);
                case InstrumentAsyncProcedures.Wash: var wash = (WashProcedure)procedure; return this.Wash(wash.Dispensers, wash.Cycles, wash.SoakTime);
                case InstrumentAsyncProcedures.Prime: var prime = (PrimeProcedure)procedure; return this.Prime(prime.Dispensers, prime.Speed);
                // With a speed, dispenser speed parameters are rewritten before each empty
                // command; without one, only the empty commands are sent.
                case InstrumentAsyncProcedures.Empty: var empty = (EmptyProcedure)procedure; return empty.Speed.HasValue ? this.Empty(empty.Dispensers, empty.Speed.Value) : this.Empty(empty.Dispensers);
                case InstrumentAsyncProcedures.UpdateDispenserConfiguration: return this.UpdateDispenserConfiguration(((UpdateDispenserConfigurationProcedure)procedure).Configurations);
                case InstrumentAsyncProcedures.DefineLuminometricFilters: return this.DefineLuminometricFilters((DefineFiltersProcedure)procedure);
                case InstrumentAsyncProcedures.UpdateInstrumentTemperature:
                // Temperature and auto-prime updates share one builder, which switches again on
                // procedure.Procedure to pick the command.
                case InstrumentAsyncProcedures.UpdateInstrumentAutoPrime: return this.InstrumentExtraSettingsUpdate(procedure);
                case InstrumentAsyncProcedures.PositionStepper: return this.PositionStepper((PositionStepperProcedure)procedure);
                default: return this.PreExecutionChecks((PreExecutionCheckProcedure)procedure);
            }
        }

        /// <summary>
        /// Method performing the conversion between an executable command and an instrument command
        /// </summary>
        /// <param name="cmdInfo">An executable command</param>
        /// <returns>A corresponding instrument command</returns>
        public override IInstrumentCommand Map(ICommandInformation cmdInfo)
        {   
            // A single command is built with the same send pattern as the queue-based Map
            // overload, for callers that map one command at a time.
            return new InstrumentCommand(
                cmdInfo,
                new Action(() =>
                {
                    this.Instrument.SendCommand(cmdInfo.CommandString);
                }),
                20000);
        }

        /// <summary>
        /// Translates a string into an instrument response object. Each instruments must implement communication specifics
        /// </summary>
        /// <param name="response">Response from the insturment in string format see example below</param>
        /// <returns>Created IResponse instance corresponding to the string input</returns>
        public override IResponse ParseResponse(string response)
        {
            CommandType commandType;
            bool isInformationOnly, hasData, isExecuting, isExecuted, isError, isWarning;
            UInt32 statusCode;

            // Every response flag and the status code come from InstrumentCmdParser.ParseResponse,
            // and the raw line is passed to CreateResponse alongside them.
            InstrumentCmdParser.ParseResponse(response, out commandType, out isInformationOnly, out hasData, out isExecuting, out isExecuted, out isError, out isWarning, out statusCode);

            // The status code is cast to int before it is passed on.
            return base.CreateResponse(response, commandType, isInformationOnly, hasData, isExecuting, isExecuted, isError, isWarning, (int)statusCode);
        }

        /// <summary>
        /// Post-handshake commands will be executed once the hanshake completes succesfully.
        /// </summary>
        /// <returns>Post-handshake commands to be processed</returns>
        public override System.Collections.Generic.Queue<Brimerel.MIP.Platform.Domain.IInstrumentCommand> PostHandshakeCommands()
        {
            Queue<IInstrumentCommand> queue = new Queue<IInstrumentCommand>();

            // The presence test reads the set temperature through GetInstrument(), while the
            // command uses VarioInstrument's own value; InstrumentExtraSettingsUpdate writes both
            // with the same number. The value is divided by 10.0 as in Handshake, so 370 becomes
            // 37.0.
            if (this.VarioInstrument.GetInstrument().IncubatorSetTemperature != Int32.MinValue)
            {
                string temperatureCmdString;
                CommandType cmdTypeTemperature;
                InstrumentCmdParser.ParseCmdSetTemperature(
                this.VarioInstrument.IncubatorSetTemperature / 10.0,
                this.VarioInstrument.SetTemperatureInterval,
                out cmdTypeTemperature,
                out temperatureCmdString);
                InstrumentCommand instTemperatureCmd = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = cmdTypeTemperature
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(temperatureCmdString);
                    }), 20000.0);
                queue.Enqueue(instTemperatureCmd);
            }

            return queue;
        }

        /// <summary>
        /// Returns the command string for a given type
        /// </summary>
        /// <param name="cmdType">Type of command</param>
        /// <returns>An string representation of the command</returns>
        protected override string GetCmdString(CommandType cmdType)
        {
            // The mapping from command type to protocol text lives entirely in
            // InstrumentCmdParser.
            return InstrumentCmdParser.CommandTypeToString(cmdType);
        }

        /// <summary>
        /// Gets the string command for clearing a fault.
        /// </summary>
        /// <param name="cmdTypeEAK">Type of the command.</param>
        /// <param name="cmdStringEAK">The string command EAK.</param>
        protected override void ParseCmdErrorAcknowledge(out CommandType cmdTypeEAK, out string cmdStringEAK)
        {
            // The error acknowledge text is taken from InstrumentCmdParser, so base code can build
            // that command without knowing the protocol.
            InstrumentCmdParser.ParseCmdErrorAcknowledge(out cmdTypeEAK, out cmdStringEAK);
        }

        /// <summary>
        /// Handle a timeout event that prevents from HandshakeDone() to be executed.
        /// </summary>
        protected override void HandleTimeout()
        {
            // A timeout ends the handshake as failed through the same path as a normal completion,
            // so the timer stop and flag reset happen in one place.
            this.HandshakeDone(false);
        }

        /// <summary>
        /// Post-processes the Handshake by stopping the handshake timer, then 
        /// and calling the Instrument, method SetHandshakeDone with the Success parameter.
        /// </summary>
        /// <param name="success">Indicator whether the Handshake completed successfully.</param>
        /// <param name="errorCode">Optional instrument error code that occurred during the handshake</param>
        /// <param name="errorMessage">Optional description of instrument error that occurred during the handshake</param>
        protected override void HandshakeDone(bool success = true, int errorCode = 0, string errorMessage = null)
        {
            // StopTimer runs on every call, but SetHandshakeDone is reached only while
            // HandshakeInProgress is set, so a timeout after completion, or a second completion,
            // does nothing further. ErrorDuringHandshake is passed on, so a handshake can finish
            // with success true and still report that error replies were seen.
            base.StopTimer();

            if (this.HandshakeInProgress)
            {
                Instrument.SetHandshakeDone(success, this.ErrorDuringHandshake, errorCode, errorMessage);
                this.HandshakeInProgress = false;
                this.ErrorDuringHandshake = false; // Reset this flag before next connection
            }
        }

        /// <summary>
        /// Processes the response from the instrument, specifically for the type of data.
        /// </summary>
        /// <param name="response">Response object to be parsed</param>
        protected override void PreProcessResponse(IResponse response)
        {
            // The base processing runs first; the cases below then add temperature data or run log
            // entries to the response.
            base.PreProcessResponse(response);
            switch (response.CommandType)
            {
                case CommandType.SetTemperature:
                    UInt32 trayTemperature, leftCeilingTemperature, rightCeilingTemperature, internalTemperature;
                    bool trayBelowRange, trayOverRange, leftCeilingBelowRange, leftCeilingOverRange, rightCeilingBelowRange, rightCeilingOverRange, internalBelowRange, internalOverRange;

                    //Check it is a status report not an ack
                    if (response.ResponseString.Trim().Split(' ').Length == 5)
                    {
                        // Only a reply that splits into exactly five tokens is parsed as a status
                        // report. Split(' ') keeps empty entries, so a doubled space adds a token
                        // and changes the count.
                        InstrumentCmdParser.ParseResponseTemperature(
                            response.ResponseString,
                            out trayTemperature, out trayBelowRange, out trayOverRange,
                            out leftCeilingTemperature, out leftCeilingBelowRange, out leftCeilingOverRange,
                            out rightCeilingTemperature, out rightCeilingBelowRange, out rightCeilingOverRange,
                            out internalTemperature, out internalBelowRange, out internalOverRange);

                        // The four elements are replaced as a set on each status report; the
                        // TemperatureControlParameters branch of HandleReplyData reads them.
                        this.VarioInstrument.ReportGenerator.ClearTemperatureDataElements();

                        var trayTemperatureData = new TemperatureRawData
                        {
                            Temperature = trayTemperature,
                            TemperatureBelowRange = trayBelowRange,
                            TemperatureOverRange = trayOverRange
                        };

                        this.VarioInstrument.ReportGenerator.AddTemperatureDataElements(InstrumentCmdParser.TemperatureElements.TrayTemperature, trayTemperatureData);

                        var leftCeilingTemperatureData = new TemperatureRawData
                        {
                            Temperature = leftCeilingTemperature,
                            TemperatureBelowRange = leftCeilingBelowRange,
                            TemperatureOverRange = leftCeilingOverRange
                        };
                        this.VarioInstrument.ReportGenerator.AddTemperatureDataElements(InstrumentCmdParser.TemperatureElements.LeftCeilingTemperature, leftCeilingTemperatureData);

                        var rightCeilingTemperatureData = new TemperatureRawData
                        {
                            Temperature = rightCeilingTemperature,
                            TemperatureBelowRange = rightCeilingBelowRange,
                            TemperatureOverRange = rightCeilingOverRange
                        };
                        this.VarioInstrument.ReportGenerator.AddTemperatureDataElements(InstrumentCmdParser.TemperatureElements.RightCeilingTemperature, rightCeilingTemperatureData);

                        var intTemperatureData = new TemperatureRawData
                        {
                            Temperature = internalTemperature,
                            TemperatureBelowRange = internalBelowRange,
                            TemperatureOverRange = internalOverRange
                        };
                        this.VarioInstrument.ReportGenerator.AddTemperatureDataElements(InstrumentCmdParser.TemperatureElements.InstrumentInternalTemperature, intTemperatureData);

                        // Math.Round with one digit uses banker's rounding for a double, so 37.04
                        // becomes 37.0 and an exact 36.25 becomes 36.2.
                        response.IncubatorTemperature = Math.Round(InstrumentCmdParser.ParseTemperature(response.ResponseString), 1);

                        // Only an existing RunLogData is touched. Out-of-range flags on the tray
                        // and the two ceiling elements raise its severity to Warning, while the
                        // internal temperature flags never do. The message uses the invariant
                        // culture, so it always has a dot separator.
                        if (base.Instrument.IsTemperatureLoggingRequired && response.RunLogData != null)
                        {
                            if (trayBelowRange || trayOverRange || leftCeilingBelowRange || leftCeilingOverRange || rightCeilingBelowRange || rightCeilingOverRange)
                            {
                                response.RunLogData.Severity = Severity.Warning;
                            }

                            response.RunLogData.Message = response.IncubatorTemperature.ToString(CultureInfo.InvariantCulture);
                        }
                    }

                    break;
                case CommandType.Calibrate:
                    // A run log entry is created for calibrate replies that carry data and for
                    // completed error replies. Its message is the reply with every "CAL"
                    // occurrence removed and then trimmed, because Replace strips all occurrences,
                    // not only a leading one.
                    if (response.HasData || (response.IsCompleted && response.IsError))
                    {
                        var runLogData = new RunLogData();
                        runLogData.Severity = Severity.Information;
                        runLogData.Type = MessageType.InstrumentTemperatureChanged;
                        runLogData.Time = DateTime.UtcNow;
                        runLogData.StepId = Guid.Empty;
                        runLogData.Message = response.ResponseString.Replace("CAL", string.Empty).Trim();

                        response.RunLogData = runLogData;
                    }

                    break;

                case CommandType.GasTransferated:
                    // Gas replies get a run log entry only when they carry data. As with CAL,
                    // every "GAS" occurrence is removed from the reply text before trimming.
                    if (response.HasData)
                    {
                        var runLogData = new RunLogData();
                        runLogData.Severity = Severity.Information;
                        runLogData.Type = MessageType.InstrumentGasExchange;
                        runLogData.Time = DateTime.UtcNow;
                        runLogData.StepId = Guid.Empty;
                        runLogData.Message = response.ResponseString.Replace("GAS", string.Empty).Trim();

                        response.RunLogData = runLogData;
                    }

                    break;
                default:
                    break;
            }
        }
       
        #endregion // Public Methods

        #region Protected Methods

        /// <summary>
        /// Builds the report export command.
        /// </summary>
        /// <param name="reports">The reports.</param>
        /// <param name="reportDatas">The report data.</param>
        /// <param name="reps">The reps.</param>
        /// <param name="extraReps">The extra reps.</param>
        /// <returns>A queue of commands</returns>
        protected Queue<IInstrumentCommand> BuildReportExportCommand(IEnumerable<ReportType> reports, List<ReportData> reportDatas, List<Reports> reps, List<CommandType> extraReps)
        {
            // GetReports calls this after BuildReportContent has filled reps and extraReps for
            // every requested report type. The extra commands are queued first, in the order the
            // report types added them, and then a single report command follows.
            Queue<IInstrumentCommand> queue = new Queue<IInstrumentCommand>();
            // The export command is sent when a report other than the backup report is requested.
            // Otherwise the procedure completes at once with no error, using whatever reportDatas
            // already holds. For a single backup report, that is the entry inserted by
            // BuildReportContent.
            if (reports.Any(report => report != ReportType.BackupReport))
            {
                // Only SetTemperature and RequestLog have requests here; SetTemperature queues a
                // temperature read, whose reply feeds the temperature elements used by
                // TemperatureControlParameters. Any other value is skipped.
                foreach (var cmd in extraReps)
                {
                    switch (cmd)
                    {
                        case CommandType.SetTemperature:
                            string cmdStringTemperature;
                            CommandType cmdTypeTemperature;
                            InstrumentCmdParser.ParseCmdGetTemperature(out cmdTypeTemperature, out cmdStringTemperature);
                            InstrumentCommand cmdTemperature = new InstrumentCommand(
                                new CommandInformation
                                {
                                    CommandType = cmdTypeTemperature
                                },
                                new Action(() =>
                                {
                                    base.Instrument.SendCommand(cmdStringTemperature);
                                }), 20000.0);
                            queue.Enqueue(cmdTemperature);
                            break;
                        case CommandType.RequestLog:
                            string cmdStringError;
                            CommandType cmdTypeError;
                            InstrumentCmdParser.ParseCmdLog(out cmdTypeError, out cmdStringError);
                            InstrumentCommand cmdError = new InstrumentCommand(
                                new CommandInformation
                                {
                                    CommandType = cmdTypeError
                                },
                                new Action(() =>
                                {
                                    base.Instrument.SendCommand(cmdStringError);
                                }), 20000.0);
                            queue.Enqueue(cmdError);
                            break;
                        default:
                            break;
                    }
                }

                // Export report command
                string repCmdString;
                CommandType commandTypeRep;
                // All requested report formats go into one command. A result of exactly three
                // characters has " 0" appended and so becomes six characters long; a longer string
                // is sent as built.
                InstrumentCmdParser.ParseCmdGetSelectedReports(reps, out commandTypeRep, out repCmdString);
                if (repCmdString.Length == 3)
                {
                    // One more byte is required
                    repCmdString += " 0";
                }

                InstrumentCommand instCmdRep = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = commandTypeRep
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(repCmdString);
                    }), 20000.0);

                instCmdRep.Executed += (s, e) =>
                {
                    // When the report command has executed, one ReportData is built per non-backup
                    // report type, in request order, after any backup entry already at index 0.
                    // The generator's report data is cleared only after
                    // InstrumentAsyncProcedureDone has received the list.
                    InstrumentCmdEventArgs args = e as InstrumentCmdEventArgs;

                    // The first report of the list must be inserted at the beginning
                    reportDatas.AddRange(reports.Where(report => report != ReportType.BackupReport).Select(report => this.VarioInstrument.ReportGenerator.BuildData(report)));

                    this.Instrument.InstrumentAsyncProcedureDone(InstrumentAsyncProcedures.ExportInstrumentReport, args.IsError, args.CompletionStatusCode, VarioInstrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true), reportDatas);
                    this.VarioInstrument.ReportGenerator.ClearAllReportData();
                };

                queue.Enqueue(instCmdRep);
            }
            else
            {
                // With only backup reports requested, the procedure ends here, with no error and
                // status 0, before the empty queue is even returned.
                this.Instrument.InstrumentAsyncProcedureDone(InstrumentAsyncProcedures.ExportInstrumentReport, false, 0, string.Empty, reportDatas);
            }

            return queue;
        }

        /// <summary>
        /// Builds the report content.
        /// </summary>
        /// <param name="reportDatas">The report data.</param>
        /// <param name="reps">The reps.</param>
        /// <param name="extraReps">The extra reps.</param>
        /// <param name="report">The report.</param>
        protected void BuildReportContent(List<ReportData> reportDatas, List<Reports> reps, List<CommandType> extraReps, ReportType report)
        {
            // Each case clears the generator sections its replies will refill, then adds report
            // formats to reps or extra commands to extraReps. The clears happen immediately,
            // before anything is sent.
            switch (report)
            {
                case ReportType.BackupReport: // 0
                    // BuildData runs now, so the backup entry reflects the generator as it stands,
                    // including clears made by report types listed before it. Insert at index 0
                    // keeps it ahead of the entries added on execution; with several backups, the
                    // last one ends up first.
                    reportDatas.Insert(0, this.VarioInstrument.ReportGenerator.BuildData(report));
                    break;
                case ReportType.General: //1
                    // ClearDispensers empties the instrument's dispenser cache rather than a
                    // generator section, because CurrentDispenserParameters replies are stored
                    // through AddDispenser. FlashLampRelativeIntensity needs no clear, since its
                    // reply overwrites a single value.
                    this.VarioInstrument.ReportGenerator.ClearPmtVoltages();
                    reps.Add(Reports.DefaultPMTvoltages);

                    this.VarioInstrument.ClearDispensers();
                    reps.Add(Reports.CurrentDispenserParameters);

                    reps.Add(Reports.FlashLampRelativeIntensity);
                    break;
                case ReportType.InstrumentErrorLog: // 3
                    // The error log is not a report format: it is fetched by the RequestLog extra
                    // command, which BuildReportExportCommand queues ahead of the report command.
                    this.VarioInstrument.ReportGenerator.ClearErrorLogs();
                    extraReps.Add(CommandType.RequestLog);
                    break;
                case ReportType.ActualMotorPosSteps: // 6
                    this.VarioInstrument.ReportGenerator.ClearActualMotorPosSteps();
                    reps.Add(Reports.ActualMotorPosSteps);
                    break;
                case ReportType.MeasurementParams: // 4
                    // Six sections are cleared and six formats requested. The LuminoModuleReport
                    // reply also updates the module's calibration date in HandleReplyData.
                    this.VarioInstrument.ReportGenerator.ClearMeasurementParamsADConverter();
                    this.VarioInstrument.ReportGenerator.ClearMeasurementParamsADConverterSDmV();
                    this.VarioInstrument.ReportGenerator.ClearMeasurementParamsFactoryCalibrationData();
                    this.VarioInstrument.ReportGenerator.ClearMeasurementParamsBandwidthSelection();
                    this.VarioInstrument.ReportGenerator.ClearMeasurementParamsDynRangeVoltagesEmission();
                    this.VarioInstrument.ReportGenerator.ClearMeasurementParamsDynRangeVoltagesLumiSens();

                    reps.Add(Reports.MeasurementParamsADConverter);
                    reps.Add(Reports.MeasurementParamsADConverterSDmV);
                    reps.Add(Reports.MeasurementParamsFactoryCalibrationData);
                    reps.Add(Reports.MeasurementParamsBandwidthSelection);
                    reps.Add(Reports.ExpandedDynamicRangeVoltages);
                    reps.Add(Reports.LuminoModuleReport);
                    break;
                case ReportType.MechanicalElectronicsParams: // 7
                    // Besides the report formats, a SetTemperature extra command is added, so
                    // fresh temperature elements exist when the TemperatureControlParameters reply
                    // is parsed.
                    this.VarioInstrument.ReportGenerator.ClearMechAndElectParamsPlateMotors();
                    this.VarioInstrument.ReportGenerator.ClearMechAndElectParamsGratingControls();
                    this.VarioInstrument.ReportGenerator.ClearMechAndElectTemperatureADOffsetsLimits();
                    this.VarioInstrument.ReportGenerator.ClearMechAndElectHeatingElements();
                    this.VarioInstrument.ReportGenerator.ClearMechAndElectParamsDefaultPlateParams();

                    reps.Add(Reports.MechAndElectParamsPlateMotors);
                    reps.Add(Reports.MechAndElectParamsGratingControlsOffset);
                    reps.Add(Reports.MechAndElectParamsGratingControlsHomeReference);
                    reps.Add(Reports.MechAndElectParamsGratingControlsConst);
                    reps.Add(Reports.MechAndElectParamsTemperatureADOffsetsAndLimits);
                    reps.Add(Reports.TemperatureControlParameters);
                    extraReps.Add(CommandType.SetTemperature);
                    reps.Add(Reports.MechAndElectParamsDefaultPlateParams);
                    break;
                // The position of the default label does not affect matching; MeasurementGraphs is
                // still handled by its own case.
                default:
                    // Others not applicable
                    break;
                case ReportType.MeasurementGraphs:
                    // ClearAllReportData empties every generator section, not only the curve data,
                    // including sections that report types handled earlier in this request have
                    // just cleared. The PMT gain curve depends on this clear, because its points
                    // are only ever appended.
                    this.VarioInstrument.ReportGenerator.ClearAllReportData();
                    reps.Add(Reports.GratingPositionCalibrationCurves);
                    reps.Add(Reports.RelativeExcitationSpectrumCurves);
                    reps.Add(Reports.LampOutputPowerLevelCurves);
                    reps.Add(Reports.RelativeFluorometricEmissionSpectralResponse);
                    reps.Add(Reports.PmtGainVsDacValue);
                    break;
            }
        }

        #endregion // Protected Methods

        /// <summary>
        /// The Handshake Commands are required to set the optional handshake commands.
        /// For example, the plate temperature ...
        /// </summary>
        /// <returns>A queue of commands</returns>
        private Queue<IInstrumentCommand> OptionalHandshakeCommands()
        {
            // Runs from the Executed handler of the last handshake command. With a lumino module,
            // three requests are queued and the handshake ends once the lumino report command has
            // executed. Without one, HandshakeDone runs at once and an empty queue is returned.
            Queue<IInstrumentCommand> queue = new Queue<IInstrumentCommand>();

            if (VarioInstrument.IsLuminoModuleInstalled)
            {
                // Get available luminometric filters user defined
                string filterCmdString;
                // The filter list is cleared at build time, so the replies to the request below
                // rebuild it from empty.
                VarioInstrument.ClearFilters();
                CommandType commandTypeFilters;
                InstrumentCmdParser.ParseCmdGetLuminometricFilters(out commandTypeFilters, out filterCmdString);
                InstrumentCommand instCmdFilters = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = commandTypeFilters
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(filterCmdString);
                    }), 20000.0);
                queue.Enqueue(instCmdFilters);

                string cmdStringLuminoSerial;
                CommandType cmdTypeLuminoSerial;
                InstrumentCmdParser.ParseCmdGetInstalledLumisensSerialNumber(out cmdTypeLuminoSerial, out cmdStringLuminoSerial);
                InstrumentCommand instCmdLuminoSerial = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = cmdTypeLuminoSerial
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(cmdStringLuminoSerial);
                    }), 20000.0);
                queue.Enqueue(instCmdLuminoSerial);

                // Get luminomodule report
                // Used for the calibration date
                string cmdStringLuminoReport;
                CommandType cmdTypeLuminoReport;
                InstrumentCmdParser.ParseCmdGetLuminoReport(out cmdTypeLuminoReport, out cmdStringLuminoReport);
                InstrumentCommand instCmdLuminoReport = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = cmdTypeLuminoReport
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(cmdStringLuminoReport);
                    }), 20000.0);

                instCmdLuminoReport.Executed += (s, e) =>
                {
                    // HandshakeDone is called with its default success value; any error replies
                    // seen earlier still reach SetHandshakeDone through ErrorDuringHandshake.
                    this.HandshakeDone(); // Completes the Handshake successfully without errors
                };
                queue.Enqueue(instCmdLuminoReport);
            }
            else
            {
                this.HandshakeDone(); // Completes the Handshake successfully without errors
            }

            return queue;
        }

        /// <summary>
        /// Aligns the lumino module.
        /// </summary>
        /// <param name="plate">The plate.</param>
        /// <returns>A queue of commands</returns>
        private Queue<IInstrumentCommand> AlignLuminoModule(PlateTemplate plate)
        {
            Queue<IInstrumentCommand> queue = new Queue<IInstrumentCommand>();

            if (VarioInstrument.IsLuminoModuleInstalled)
            {
                string lxyCmdString;
                CommandType lxyCmdType;
                // The target lies 11 well spacings from well A1 in X and 7 in Y, computed in
                // decimal. For example, A1 at (14.38, 11.24) with a 9.00 spacing gives (113.38,
                // 74.24).
                var x = plate.WellA1PositionX + (11m * plate.WellSpacing);
                var y = plate.WellA1PositionY + (7m * plate.WellSpacing);
                InstrumentCmdParser.ParseCmdLuminoModuleAlignMm(x, y, out lxyCmdType, out lxyCmdString);
                InstrumentCommand instCmdLxy = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = lxyCmdType
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(lxyCmdString);
                    }), 20000.0);
                queue.Enqueue(instCmdLxy);

                // Refreshes xmotor and ymotor values not updated by the alignment
                // (The xmotor and ymotor values are used when updating the alignment)
                // (The xmotor and ymotor values are used when aligning)
                string cmdStringPlateMotors;
                CommandType cmdTypePlateMotors;
                InstrumentCmdParser.ParseCmdGetMechAndElectParamsPlateMotors(out cmdTypePlateMotors, out cmdStringPlateMotors);
                InstrumentCommand instCmdPlateMotors = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = cmdTypePlateMotors
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(cmdStringPlateMotors);
                    }), 20000.0);
                queue.Enqueue(instCmdPlateMotors);
            }

            // Without a lumino module the queue is empty, but it is still passed to
            // StartMultipleCommandProcedureExecution under AlignLuminoModule.
            return base.StartMultipleCommandProcedureExecution(queue, InstrumentAsyncProcedures.AlignLuminoModule);
        }

        /// <summary>
        /// Calibrates the lumino module.
        /// </summary>
        /// <param name="luminoModuleSerialNumber">The lumino module serial number.</param>
        /// <returns>A queue of commands</returns>
        private Queue<IInstrumentCommand> CalibrateLuminoModule(string luminoModuleSerialNumber)
        {
            // Calibration runs in three stages: this calibrate command, then a measurement methods
            // request, then the serial number, filter and lumino report requests. Each later stage
            // is built inside the previous stage's Executed handler and pushed onto NextCommands,
            // so it is built only after the earlier stage succeeded.
            Queue<IInstrumentCommand> queue = new Queue<IInstrumentCommand>();

            // The procedure is started here and ended from a handler, instead of through
            // StartMultipleCommandProcedureExecution; an error at any stage ends it with that
            // stage's status code.
            base.Instrument.InstrumentAsyncProcedureStart(InstrumentAsyncProcedures.CalibrateLuminoModule);
            string lcaCmdString;
            CommandType lcaCmdType;
            InstrumentCmdParser.ParseCmdLuminomoduleCalibration(out lcaCmdType, out lcaCmdString);
            InstrumentCommand instCmdLca = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = lcaCmdType
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(lcaCmdString);
                }), 20000.0);

            // SerialNumber retrieved starting from instrument informations
            instCmdLca.Executed += (s, e) =>
            {
                var args = e as InstrumentCmdEventArgs;
                if (args.IsError)
                {
                    base.Instrument.InstrumentAsyncProcedureDone(InstrumentAsyncProcedures.CalibrateLuminoModule, args.IsError, args.CompletionStatusCode, VarioInstrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true), null);
                }
                else
                {
                    // On success the completion status code is recorded before the next stage is
                    // queued.
                    this.Instrument.AddInstrumentStatusCode(args.CompletionStatusCode);

                    // Order here is important because this is a series of commands sent when Performance Qualification is launched
                    this.NextCommands.Enqueue(this.CalibrateLuminoModulePostCalibrationCmdsGetMeasurementMethods(luminoModuleSerialNumber));
                }
            };

            queue.Enqueue(instCmdLca);

            return queue;
        }

        /// <summary>
        /// Calibrates the lumino module post calibration CMDS get measurement methods.
        /// </summary>
        /// <param name="luminoModuleSerialNumber">The lumino module serial number.</param>
        /// <returns>A queue of commands</returns>
        private Queue<IInstrumentCommand> CalibrateLuminoModulePostCalibrationCmdsGetMeasurementMethods(string luminoModuleSerialNumber)
        {
            Queue<IInstrumentCommand> queue = new Queue<IInstrumentCommand>();

            // Get available measurement methods
            string cmdStringMeasurementMethods;
            CommandType cmdTypeMeasureMethods;
            // This clear runs when the stage is built, which is only after calibration succeeded,
            // so the method list stays intact if calibration fails.
            this.VarioInstrument.ClearMeasurementMethods();
            InstrumentCmdParser.ParseCmdGetAvailableMeasurementMethods(out cmdTypeMeasureMethods, out cmdStringMeasurementMethods);
            InstrumentCommand instCmdMeasureMethods = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = cmdTypeMeasureMethods
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(cmdStringMeasurementMethods);
                }), 20000.0);
            instCmdMeasureMethods.Executed += (s, e) =>
            {
                var args = e as InstrumentCmdEventArgs;
                if (args.IsError)
                {
                    base.Instrument.InstrumentAsyncProcedureDone(InstrumentAsyncProcedures.CalibrateLuminoModule, args.IsError, args.CompletionStatusCode, VarioInstrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true), null);
                }
                else
                {
                    this.Instrument.AddInstrumentStatusCode(args.CompletionStatusCode);

                    // Order here is important because this is a series of commands
                    this.NextCommands.Enqueue(this.CalibrateLuminoModulePostCalibrationCmdsSetSerialNumber(luminoModuleSerialNumber));
                }
            };

            queue.Enqueue(instCmdMeasureMethods);

            return queue;
        }

        /// <summary>
        /// Calibrates the lumino module post calibration CMDS set serial number.
        /// </summary>
        /// <param name="luminoModuleSerialNumber">The lumino module serial number.</param>
        /// <returns>A queue of commands</returns>
        private Queue<IInstrumentCommand> CalibrateLuminoModulePostCalibrationCmdsSetSerialNumber(string luminoModuleSerialNumber)
        {
            Queue<IInstrumentCommand> queue = new Queue<IInstrumentCommand>();

            // Installation is checked at this point in the chain, after calibration and the
            // methods refresh have already run. Without a module the procedure ends with error
            // code 32 and an empty queue.
            if (VarioInstrument.IsLuminoModuleInstalled)
            {
                // Set the serial number of the lumino module
                string putCmdString;
                CommandType putCommandType;
                // The serial number written here is read back by the next command. Both
                // completions only record their status codes and never end the procedure, even on
                // error; the final lumino report command decides the outcome.
                InstrumentCmdParser.ParseCmdSaveLumiSensSerialNumber(luminoModuleSerialNumber, out putCommandType, out putCmdString);
                InstrumentCommand instCmdPut = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = putCommandType
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(putCmdString);
                    }), 20000.0);
                instCmdPut.Executed += (s, e) =>
                {
                    var args = e as InstrumentCmdEventArgs;
                    this.Instrument.AddInstrumentStatusCode(args.CompletionStatusCode);
                };
                queue.Enqueue(instCmdPut);

                string cmdStringLuminoSerial;
                CommandType cmdTypeLuminoSerial;
                InstrumentCmdParser.ParseCmdGetInstalledLumisensSerialNumber(out cmdTypeLuminoSerial, out cmdStringLuminoSerial);
                InstrumentCommand instCmdLuminoSerial = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = cmdTypeLuminoSerial
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(cmdStringLuminoSerial);
                    }), 20000.0);
                instCmdLuminoSerial.Executed += (s, e) =>
                {
                    var args = e as InstrumentCmdEventArgs;
                    this.Instrument.AddInstrumentStatusCode(args.CompletionStatusCode);
                };
                queue.Enqueue(instCmdLuminoSerial);

                // Gets available luminometric filters retrieving the factory calibration date
                string filterCmdString;
                // The filter list is cleared while this stage is built and is rebuilt from the
                // filter replies that follow.
                VarioInstrument.ClearFilters();
                CommandType commandTypeFilters;
                InstrumentCmdParser.ParseCmdGetLuminometricFilters(out commandTypeFilters, out filterCmdString);
                InstrumentCommand instCmdFilters = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = commandTypeFilters
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(filterCmdString);
                    }), 20000.0);
                queue.Enqueue(instCmdFilters);

                string cmdStringLuminoReport;
                CommandType cmdTypeLuminoReport;
                InstrumentCmdParser.ParseCmdGetLuminoReport(out cmdTypeLuminoReport, out cmdStringLuminoReport);
                InstrumentCommand instCmdLuminoReport = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = cmdTypeLuminoReport
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(cmdStringLuminoReport);
                    }), 20000.0);
                instCmdLuminoReport.Executed += (s, e) =>
                {
                    // Final setp of the calibration synchronization
                    var args = e as InstrumentCmdEventArgs;
                    // The procedure's result is taken from this final command alone; errors from
                    // the earlier commands in this stage are visible only through the status codes
                    // they recorded.
                    base.Instrument.InstrumentAsyncProcedureDone(InstrumentAsyncProcedures.CalibrateLuminoModule, args.IsError, args.CompletionStatusCode, VarioInstrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true), null);
                };
                queue.Enqueue(instCmdLuminoReport);
            }
            else
            {
                // The command cannot be sent, an error is returned
                base.Instrument.InstrumentAsyncProcedureDone(InstrumentAsyncProcedures.CalibrateLuminoModule, true, 32, VarioInstrument.GetErrorMessage(32, true, false, true), null);
            }

            return queue;
        }

        /// <summary>
        /// Sets the scaling factor for the lumino measure method
        /// </summary>
        /// <param name="scalingFactor">Value to set in the instrument</param>
        /// <returns>A queue of commands</returns>
        private Queue<IInstrumentCommand> ScalingFactorLuminoModule(float scalingFactor)
        {
            // Without a lumino module, nothing is started or queued and
            // InstrumentAsyncProcedureDone is never called for SetLuminoScalingFactor.
            Queue<IInstrumentCommand> queue = new Queue<IInstrumentCommand>();

            if (VarioInstrument.IsLuminoModuleInstalled)
            {
                base.Instrument.InstrumentAsyncProcedureStart(InstrumentAsyncProcedures.SetLuminoScalingFactor);

                //set measurement method before setting result scaling factors
                string lsfmCmdString;
                CommandType lsfmCmdType;
                InstrumentCmdParser.SetMeasurementMethod(MeasureMethod.LuminometricUsingLuminoOptics, out lsfmCmdType, out lsfmCmdString);
                InstrumentCommand instCmdMeasurementMethod = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = lsfmCmdType
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(lsfmCmdString);
                    }), 20000.0);
                instCmdMeasurementMethod.Executed += (s, e) =>
                {
                    var args = e as InstrumentCmdEventArgs;
                    this.Instrument.AddInstrumentStatusCode(args.CompletionStatusCode);
                };
                queue.Enqueue(instCmdMeasurementMethod);

                string lsfCmdString;
                CommandType lsfCmdType;
                InstrumentCmdParser.SetScalingFactoryParameters(InstrumentCmdParser.NonVolatileParameters.ResultScalingFactorForCurrentMeasurementMethod, scalingFactor, out lsfCmdType, out lsfCmdString);
                // Both setting commands only record their completion status; whether the procedure
                // succeeded is reported from the read-back command at the end.
                InstrumentCommand instCmdLsf = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = lsfCmdType
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(lsfCmdString);
                    }), 20000.0);
                instCmdLsf.Executed += (s, e) =>
                {
                    var args = e as InstrumentCmdEventArgs;
                    this.Instrument.AddInstrumentStatusCode(args.CompletionStatusCode);
                };
                queue.Enqueue(instCmdLsf);

                // Get result scaling factors to update the applied value otherwise there is no proof it has been applied
                this.VarioInstrument.LuminoScalingFactor = null;
                // LuminoScalingFactor and the generator's factors are reset at build time, so
                // afterwards LuminoScalingFactor only holds the value the instrument reports back.
                this.VarioInstrument.ReportGenerator.ClearResultScalingFactors();
                string cmdStringResultScalingFactors;
                CommandType commandTypeResultScalingFactors;
                InstrumentCmdParser.ParseCmdGetResultScalingFactors(out commandTypeResultScalingFactors, out cmdStringResultScalingFactors);
                InstrumentCommand cmdResultScalingFactors = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = commandTypeResultScalingFactors
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(cmdStringResultScalingFactors);
                    }), 20000.0);
                cmdResultScalingFactors.Executed += (s, e) =>
                {
                    var args = e as InstrumentCmdEventArgs;
                    // The procedure ends when the read-back command has executed, with the error
                    // state and status code of that command.
                    base.Instrument.InstrumentAsyncProcedureDone(InstrumentAsyncProcedures.SetLuminoScalingFactor, args.IsError, args.CompletionStatusCode, VarioInstrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true), null);
                };
                queue.Enqueue(cmdResultScalingFactors);
            }

            return queue;
        }

        /// <summary>
        /// Gets the reports from the instrument.
        /// </summary>
        /// <param name="reports">The reports to retrieve</param>
        /// <returns>A queue of commands</returns>
        private Queue<IInstrumentCommand> GetReports(IEnumerable<ReportType> reports)
        {
            // The procedure is started before any report content is built, because the export
            // builder may end it at once when only backup reports were requested. reportDatas,
            // reps and extraReps are shared by every BuildReportContent call, so all requested
            // formats go out in one command.
            List<ReportData> reportDatas = new List<ReportData>();

            base.Instrument.InstrumentAsyncProcedureStart(InstrumentAsyncProcedures.ExportInstrumentReport);
            List<Reports> reps = new List<Reports>();
            List<CommandType> extraReps = new List<CommandType>();
            foreach (var report in reports)
            {
                this.BuildReportContent(reportDatas, reps, extraReps, report);
            }

            return this.BuildReportExportCommand(reports, reportDatas, reps, extraReps);
        }

        /// <summary>
        /// Sets the dispenser speed.
        /// </summary>
        /// <param name="dispensers">The dispensers.</param>
        /// <param name="speed">The speed.</param>
        /// <returns>A queue of commands</returns>
        private Queue<IInstrumentCommand> SetDispenserSpeed(IEnumerable<uint> dispensers, DispensingSpeedSelection speed)
        {
            var queue = new Queue<IInstrumentCommand>();

            foreach (var dispenser in dispensers)
            {
                string cmdString;
                CommandType type;
                // Dispensers without stored parameters are skipped. Speeds are clamped so that
                // start ≤ cutoff ≤ top: with top 800, stored cutoff 1000 and start 900, both
                // become 800. Slope and aspirate speed keep their stored values.
                var parameters = base.Instrument.GetDispenserParameters().FirstOrDefault(d => d.Dispenser == dispenser);
                if (parameters != null)
                {
                    uint topSpeed = DispensingSpeedCalculator.ConvertSelectionToStepsPerSecond(speed, parameters.SyringeSize, parameters.TipType);
                    uint cutOffSpeed = parameters.CutOffSpeed;
                    if (cutOffSpeed > topSpeed)
                    {
                        cutOffSpeed = topSpeed;
                    }

                    var startSpeed = parameters.StartSpeed;
                    if (startSpeed > cutOffSpeed)
                    {
                        startSpeed = cutOffSpeed;
                    }

                    InstrumentCmdParser.SetDispenserParameters(dispenser, parameters.Slope, startSpeed, topSpeed, parameters.AspirateSpeed, cutOffSpeed, out type, out cmdString);
                    var instrumentCommand = new InstrumentCommand(
                        new CommandInformation
                        {
                            CommandType = type
                        },
                        new Action(() =>
                        {
                            base.Instrument.SendCommand(cmdString);
                        }),
                        20000);
                    queue.Enqueue(instrumentCommand);
                }
            }

            return StartMultipleCommandProcedureExecution(queue, InstrumentAsyncProcedures.SetDispenserSpeed);
        }

        /// <summary>
        /// Washes the specified dispensers.
        /// </summary>
        /// <param name="dispensers">The dispensers.</param>
        /// <param name="cycles">The cycles.</param>
        /// <param name="soakTime">The soak time.</param>
        /// <returns>A queue of commands</returns>
        private Queue<IInstrumentCommand> Wash(IEnumerable<uint> dispensers, uint cycles, uint soakTime)
        {
            var queue = new Queue<IInstrumentCommand>();

            foreach (var dispenser in dispensers)
            {
                string peCmdString;
                CommandType peCommandType;

                // soakTime is read as minutes through TimeSpan.FromMinutes, converted with
                // CommonHelpers.ToCentiSeconds and cast to uint. No parameter lookup is done, so
                // every listed dispenser gets a wash command with the same cycles and soak.
                int centiSecondsSoak = CommonHelpers.ToCentiSeconds(TimeSpan.FromMinutes((double)soakTime));
                InstrumentCmdParser.ParseCmdWash(dispenser, cycles, (uint)centiSecondsSoak, out peCommandType, out peCmdString);
                InstrumentCommand peInst = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = peCommandType
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(peCmdString);
                    }), 20000.0);
                queue.Enqueue(peInst);
            }

            return StartMultipleCommandProcedureExecution(queue, InstrumentAsyncProcedures.Wash);
        }

        /// <summary>
        /// Primes the specified actions.
        /// </summary>
        /// <param name="dispensersToPrime">The dispensers and their volume for priming.</param>
        /// <param name="speed">The speed.</param>
        /// <returns>A queue of commands</returns>
        private Queue<IInstrumentCommand> Prime(IEnumerable<KeyValuePair<uint, uint>> dispensersToPrime, DispensingSpeedSelection speed)
        {
            // The plate sensing command is added once, before the first dispenser that has stored
            // parameters; if none has any, the queue is empty. Each such dispenser then gets a
            // parameter command with all five speeds from GetSpeed, replacing even the stored
            // slope and aspirate speed, followed by its prime command.
            bool moveToTopPosition = false;

            var queue = new Queue<IInstrumentCommand>();
            foreach (var dispenserAndVolume in dispensersToPrime)
            {
                var parameters = base.Instrument.GetDispenserParameters().FirstOrDefault(d => d.Dispenser == dispenserAndVolume.Key);
                if (parameters != null)
                {

                    if (!moveToTopPosition)
                    {
                        //Set the instrument to set the plate to top position
                        string cmdStringSetPlateSensing;
                        CommandType typeSetPlateSensing;
                        InstrumentCmdParser.SetPlateSensing(true, out typeSetPlateSensing, out cmdStringSetPlateSensing);

                        InstrumentCommand sensingInst = new InstrumentCommand(
                                new CommandInformation
                                {
                                    CommandType = typeSetPlateSensing
                                },
                                new Action(() =>
                                {
                                    base.Instrument.SendCommand(cmdStringSetPlateSensing);
                                }), 20000.0);
                        queue.Enqueue(sensingInst);

                        moveToTopPosition = true; //set flag to true so the move to top command is added only once for multiple dispensers
                    }

                    uint slope, startSpeed, topSpeed, aspirateSpeed, cutoffSpeed;

                    // Set up dispenser parameters for the priming speed
                    DispensingSpeedCalculator.GetSpeed(speed, parameters.SyringeSize, parameters.TipType, out slope, out startSpeed, out topSpeed, out aspirateSpeed, out cutoffSpeed);

                    string cmdString;
                    CommandType paramscommandType;
                    InstrumentCmdParser.SetDispenserParameters(dispenserAndVolume.Key, slope, startSpeed, topSpeed, aspirateSpeed, cutoffSpeed, out paramscommandType, out cmdString);
                    var paramsCommand = new InstrumentCommand(
                        new CommandInformation
                        {
                            CommandType = paramscommandType
                        },
                        new Action(() =>
                        {
                            base.Instrument.SendCommand(cmdString);
                        }),
                        20000);
                    queue.Enqueue(paramsCommand);

                    // Set up prime command
                    string primeCmdString;
                    CommandType peCommandType;
                    InstrumentCmdParser.ParseCmdPrime(dispenserAndVolume.Key, dispenserAndVolume.Value, out peCommandType, out primeCmdString);
                    var peInst = new InstrumentCommand(
                        new CommandInformation
                        {
                            CommandType = peCommandType
                        },
                        new Action(() =>
                        {
                            base.Instrument.SendCommand(primeCmdString);
                        }),
                        20000);
                    queue.Enqueue(peInst);
                }
            }

            return StartMultipleCommandProcedureExecution(queue, InstrumentAsyncProcedures.Prime);
        }

        /// <summary>
        /// Empties the specified dispensers.
        /// </summary>
        /// <param name="dispensersToEmpty">The dispensers and their volume for emptying.</param>
        /// <param name="speed">The speed.</param>
        /// <returns>A queue of commands</returns>
        private Queue<IInstrumentCommand> Empty(IEnumerable<KeyValuePair<uint, uint>> dispensersToEmpty, DispensingSpeedSelection speed)
        {
            var queue = new Queue<IInstrumentCommand>();

            foreach (var dispenserAndVolume in dispensersToEmpty)
            {
                var parameters = base.Instrument.GetDispenserParameters().FirstOrDefault(d => d.Dispenser == dispenserAndVolume.Key);
                if (parameters != null)
                {
                    // Set up dispenser parameters for the empty speed
                    string cmdString;
                    CommandType paramscommandType;
                    // The same clamping as in SetDispenserSpeed applies: top comes from the speed
                    // selection, cutoff is capped at top and start at cutoff. Dispensers without
                    // stored parameters get neither the parameter command nor the empty command.
                    uint topSpeed = DispensingSpeedCalculator.ConvertSelectionToStepsPerSecond(speed, parameters.SyringeSize, parameters.TipType);
                    uint cutOffSpeed = parameters.CutOffSpeed;
                    if (cutOffSpeed > topSpeed)
                    {
                        cutOffSpeed = topSpeed;
                    }

                    var startSpeed = parameters.StartSpeed;
                    if (startSpeed > cutOffSpeed)
                    {
                        startSpeed = cutOffSpeed;
                    }

                    InstrumentCmdParser.SetDispenserParameters(dispenserAndVolume.Key, parameters.Slope, startSpeed, topSpeed, parameters.AspirateSpeed, cutOffSpeed, out paramscommandType, out cmdString);
                    var paramsCommand = new InstrumentCommand(
                        new CommandInformation
                        {
                            CommandType = paramscommandType
                        },
                        new Action(() =>
                        {
                            base.Instrument.SendCommand(cmdString);
                        }),
                        20000);
                    queue.Enqueue(paramsCommand);

                    // Set up the empty command
                    base.Instrument.InstrumentAsyncProcedureStart(InstrumentAsyncProcedures.Empty);
                    string peCmdString;
                    CommandType peCommandType;
                    // InstrumentAsyncProcedureStart for Empty is called once per emptied dispenser
                    // while the queue is built, and the queue is then also passed to
                    // StartMultipleCommandProcedureExecution.
                    InstrumentCmdParser.ParseCmdEmpty(dispenserAndVolume.Key, dispenserAndVolume.Value, out peCommandType, out peCmdString);
                    InstrumentCommand peInst = new InstrumentCommand(
                        new CommandInformation
                        {
                            CommandType = peCommandType
                        },
                        new Action(() =>
                        {
                            base.Instrument.SendCommand(peCmdString);
                        }), 20000.0);

                    queue.Enqueue(peInst);
                }
            }

            return this.StartMultipleCommandProcedureExecution(queue, InstrumentAsyncProcedures.Empty);
        }

        /// <summary>
        /// Empties the specified dispensers using the instrument-default empty flow rates.
        /// </summary>
        /// <param name="dispensersToEmpty">The dispensers and their volume for emptying.</param>
        /// <returns> A queue of commands</returns>
        private Queue<IInstrumentCommand> Empty(IEnumerable<KeyValuePair<uint, uint>> dispensersToEmpty)
        {
            var queue = new Queue<IInstrumentCommand>();

            // No parameter lookup is done here: every entry gets an empty command with the
            // dispenser's current speed parameters left untouched, and
            // InstrumentAsyncProcedureStart is called once per entry.
            foreach (var dispenserAndVolume in dispensersToEmpty)
            {
                // Set up the empty command
                base.Instrument.InstrumentAsyncProcedureStart(InstrumentAsyncProcedures.Empty);
                string peCmdString;
                CommandType peCommandType;
                InstrumentCmdParser.ParseCmdEmpty(dispenserAndVolume.Key, dispenserAndVolume.Value, out peCommandType, out peCmdString);
                InstrumentCommand peInst = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = peCommandType
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(peCmdString);
                    }), 20000.0);

                queue.Enqueue(peInst);
            }

            return this.StartMultipleCommandProcedureExecution(queue, InstrumentAsyncProcedures.Empty);
        }

        /// <summary>
        /// Updates the dispenser configurations.
        /// </summary>
        /// <param name="updatedConfs">The updated confs.</param>
        /// <returns>A queue of commands</returns>
        private Queue<IInstrumentCommand> UpdateDispenserConfiguration(List<DispenserConfigurations> updatedConfs)
        {
            var queue = new Queue<IInstrumentCommand>();

            foreach (var conf in updatedConfs)
            {
                // Configurations for dispensers that IsDispenserInstalled rejects are skipped, and
                // InstrumentAsyncProcedureStart is called once for each configuration that is
                // actually sent.
                if (!VarioInstrument.IsDispenserInstalled(conf.Dispenser))
                {
                    continue;
                }

                string dispenserCmdString;
                CommandType type;
                base.Instrument.InstrumentAsyncProcedureStart(InstrumentAsyncProcedures.UpdateDispenserConfiguration);
                InstrumentCmdParser.SetDefaultDispenserParameters(conf.Dispenser, conf.SetSyringeSize, conf.SyringeSize, conf.SetTipType, conf.TipType, conf.SetPullbackVolume, conf.PullbackVolume, out type, out dispenserCmdString);
                InstrumentCommand dispenserCommand = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = type
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(dispenserCmdString);
                    }), 20000.0);
                queue.Enqueue(dispenserCommand);
            }

            // Dispensers are cleared and the refresh report is requested only when at least one
            // configuration was sent.
            if (queue.Count > 0)
            {
                // The dispenser cache is cleared at build time, and the report requested next
                // refills it through AddDispenser.
                VarioInstrument.ClearDispensers();
                // Get report of available dispensers
                string cmdStringReport;
                CommandType commandTypeDispensers;
                InstrumentCmdParser.ParseCmdGetDispenserReports(out commandTypeDispensers, out cmdStringReport);
                InstrumentCommand instCmdReport = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = commandTypeDispensers
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(cmdStringReport);
                    }), 20000.0);

                queue.Enqueue(instCmdReport);
            }

            return this.StartMultipleCommandProcedureExecution(queue, InstrumentAsyncProcedures.UpdateDispenserConfiguration);
        }

        /// <summary>
        /// Defines the luminometric filters.
        /// </summary>
        /// <param name="proc">The proc.</param>
        /// <returns>A queue of commands</returns>
        private Queue<IInstrumentCommand> DefineLuminometricFilters(DefineFiltersProcedure proc)
        {
            var queue = new Queue<IInstrumentCommand>();

            // Delete filters first
            foreach (var toDelete in proc.Deleted)
            {
                string cmdString;
                CommandType commandType;
                // Deletions are queued before additions. When the parser returns false for an
                // entry, no command is queued for that entry and processing moves on to the next
                // one.
                if (InstrumentCmdParser.ParseCmdDeleteFilter(toDelete.FilterPosition, toDelete.Bandwidth,
                    toDelete.Description, toDelete.TimeStamp, out commandType, out cmdString))
                {
                    InstrumentCommand instCmd = new InstrumentCommand(
                        new CommandInformation
                        {
                            CommandType = commandType
                        },
                        new Action(() =>
                        {
                            base.Instrument.SendCommand(cmdString);
                        }), 20000.0);
                    queue.Enqueue(instCmd);
                }
            }

            // Add / Modify filters
            foreach (var toCreate in proc.Added)
            {
                string cmdString;
                CommandType commandType;
                if (InstrumentCmdParser.ParseCmdDefineFilter(toCreate.FilterPosition, toCreate.Wavelength,
                    toCreate.Bandwidth, toCreate.Description, toCreate.TimeStamp, out commandType, out cmdString))
                {
                    InstrumentCommand instCmd = new InstrumentCommand(
                        new CommandInformation
                        {
                            CommandType = commandType
                        },
                        new Action(() =>
                        {
                            base.Instrument.SendCommand(cmdString);
                        }), 20000.0);
                    queue.Enqueue(instCmd);
                }
            }

            // Actualize list
            VarioInstrument.ClearFilters();
            // The refresh is queued even when both lists are empty; ClearFilters runs at build
            // time and the filter replies rebuild the list from empty.
            string filterCmdString;
            CommandType commandTypeFilters;
            InstrumentCmdParser.ParseCmdGetLuminometricFilters(out commandTypeFilters, out filterCmdString);
            InstrumentCommand instCmdFilters = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = commandTypeFilters
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(filterCmdString);
                }), 20000.0);

            queue.Enqueue(instCmdFilters);

            return base.StartMultipleCommandProcedureExecution(queue, InstrumentAsyncProcedures.DefineLuminometricFilters);
        }

        /// <summary>
        /// Sets a External settings of the instrument, such temperature, and auto-prime and the next prime date.
        /// </summary>
        /// <param name="procedure">The procedure.</param>
        /// <returns>A queue of commands</returns>
        private Queue<IInstrumentCommand> InstrumentExtraSettingsUpdate(IInstrumentProcedure procedure)
        {
            // The procedure is started before the switch. Map routes only
            // UpdateInstrumentTemperature and UpdateInstrumentAutoPrime here; for any other value
            // cmdType stays CommandType.None and cmdString stays empty.
            base.Instrument.InstrumentAsyncProcedureStart(procedure.Procedure);

            CommandType cmdType = CommandType.None;
            string cmdString = string.Empty;
            var queue = new Queue<IInstrumentCommand>();

            switch (procedure.Procedure)
            {
                case InstrumentAsyncProcedures.UpdateInstrumentTemperature:
                    // Convert.ToInt16 throws OverflowException for a numeric value outside -32768
                    // to 32767. The value is written both to VarioInstrument and to
                    // GetInstrument(), so PostHandshakeCommands, which tests one and sends the
                    // other, sees the same number. For the command it is divided by 10.0, so 370
                    // becomes 37.0.
                    this.VarioInstrument.IncubatorSetTemperature = Convert.ToInt16(((ExtraDataUpdateProcedure)procedure).IncubatorSetTemperature);
                    this.VarioInstrument.GetInstrument().IncubatorSetTemperature = this.VarioInstrument.IncubatorSetTemperature;

                    InstrumentCmdParser.ParseCmdSetTemperature(
                        this.VarioInstrument.IncubatorSetTemperature / 10.0,
                        this.VarioInstrument.SetTemperatureInterval,
                        out cmdType,
                        out cmdString);

                    break;
                case InstrumentAsyncProcedures.UpdateInstrumentAutoPrime:
                    this.VarioInstrument.AutoPrimeSetting = ((ExtraDataUpdateProcedure)procedure).AutoPrimeSetting;

                    // AutoPrimeSetting is converted to UInt16 and then widened to uint for the
                    // parser; a value that does not fit in UInt16 throws.
                    InstrumentCmdParser.SetAutomaticDispenserTipPriming((uint)Convert.ToUInt16(this.VarioInstrument.AutoPrimeSetting), out cmdType, out cmdString);
                    break;
                default:
                    break;
            }

            var instrument = this.VarioInstrument.GetInstrument();
            InstrumentCommand extObjCmd = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = cmdType
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(cmdString);
                }),
                20000);

            // Progress is reported with false and 0 when the command starts executing, and the
            // procedure ends with the command's own result when it has executed.
            extObjCmd.Executing += (s, e) =>
            {
                base.Instrument.InstrumentAsyncProcedureeProgress(procedure.Procedure, false, 0);
            };

            extObjCmd.Executed += (s, e) =>
            {
                var args = e as InstrumentCmdEventArgs;

                base.Instrument.InstrumentAsyncProcedureDone(procedure.Procedure, args.IsError, args.CompletionStatusCode, VarioInstrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true), null);
            };

            queue.Enqueue(extObjCmd);

            return queue;
        }

        /// <summary>
        /// Positions the stepper.
        /// </summary>
        /// <param name="procedure">The procedure.</param>
        /// <returns>A queue of commands</returns>
        private Queue<IInstrumentCommand> PositionStepper(PositionStepperProcedure procedure)
        {
            var queue = new Queue<IInstrumentCommand>();

            base.Instrument.InstrumentAsyncProcedureStart(InstrumentAsyncProcedures.PositionStepper);
            string psCmdString;
            CommandType psCommandType;
            // Stepper and Pos are cast to UInt32 before the command is formatted; the same start,
            // progress and done pattern as InstrumentExtraSettingsUpdate follows.
            InstrumentCmdParser.ParseCmdPositionStepper((UInt32)procedure.Stepper, (UInt32)procedure.Pos, out psCommandType, out psCmdString);
            InstrumentCommand psCmd = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = psCommandType
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(psCmdString);
                }),
                20000);

            psCmd.Executing += (s, e) =>
            {
                base.Instrument.InstrumentAsyncProcedureeProgress(procedure.Procedure, false, 0);
            };

            psCmd.Executed += (s, e) =>
            {
                var args = e as InstrumentCmdEventArgs;

                base.Instrument.InstrumentAsyncProcedureDone(procedure.Procedure, args.IsError, args.CompletionStatusCode, VarioInstrument.GetErrorMessage(args.CompletionStatusCode, args.IsError, args.IsWarning, true), null);
            };

            queue.Enqueue(psCmd);

            return queue;
        }

        /// <summary>
        /// Build the command queue containing all the checks required by PreExecutionTest
        /// </summary>
        /// <param name="procedure">The pre execution check procedure</param>
        /// <returns>A queue of commands</returns>
        private Queue<IInstrumentCommand> PreExecutionChecks(PreExecutionCheckProcedure procedure)
        {
            // Each check is queued only when the request asks for it, except plate sensing, which
            // is always sent with CheckPlateSensing as its on/off value. The order below is the
            // order in which the instrument receives the checks.
            Queue<IInstrumentCommand> queue = new Queue<IInstrumentCommand>();
            PreExecutionCheckRequest req = procedure.Request;

            // Update measurement methods if lumisens module is installed
            if (req.AskMeasurementMethods)
            {
                string cmdStringMeasurementMethods;
                CommandType cmdTypeMeasureMethods;
                // The measurement methods list is cleared now, at build time, while filters,
                // dispensers and primed dispensers further down are cleared through
                // FirstReplyAction.
                VarioInstrument.ClearMeasurementMethods();
                InstrumentCmdParser.ParseCmdGetAvailableMeasurementMethods(out cmdTypeMeasureMethods, out cmdStringMeasurementMethods);
                InstrumentCommand instCmdMeasureMethods = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = cmdTypeMeasureMethods
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(cmdStringMeasurementMethods);
                    }), 20000.0);
                queue.Enqueue(instCmdMeasureMethods);
            }

            // A response is always generated
            string cmdStringSetPlateSensing;
            CommandType typeSetPlateSensing;
            InstrumentCmdParser.SetPlateSensing(req.CheckPlateSensing, out typeSetPlateSensing, out cmdStringSetPlateSensing);
            InstrumentCommand setPlateSensingCmd = new InstrumentCommand(
            new CommandInformation
            {
                CommandType = typeSetPlateSensing
            },
            new Action(() =>
            {
                base.Instrument.SendCommand(cmdStringSetPlateSensing);
            }), 20000.0);
            queue.Enqueue(setPlateSensingCmd);

            // Same loading speed than for normal run
            if (req.SetPlateMoveParameters)
            {
                string cmdStringPlateMovement;
                CommandType typePlateMovement;
                // PlateAcceleration and SettleDelay come from the request, and the middle argument
                // is fixed at 100.
                InstrumentCmdParser.SetPlateMoveParameters(req.PlateAcceleration, 100, req.SettleDelay, out typePlateMovement, out cmdStringPlateMovement);
                InstrumentCommand setPlateMovementCmd = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = typePlateMovement
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(cmdStringPlateMovement);
                }), 20000.0);
                queue.Enqueue(setPlateMovementCmd);
            }

            // Check plate presence
            if (req.CheckPlateSensing)
            {
                string cmdStringPlateIn;
                CommandType typePlateIn;
                // The plate-in reply is handled in HandleReplyData, which passes both the plate
                // flag and the waste wells flag to SetPlateInResponse.
                InstrumentCmdParser.ParseCmdPlateIn(out typePlateIn, out cmdStringPlateIn);
                InstrumentCommand plateInCmd = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = typePlateIn
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(cmdStringPlateIn);
                }), 20000.0);
                queue.Enqueue(plateInCmd);
            }

            // Check tray code
            if (req.AskTrayCode)
            {
                string cmdStringTray;
                CommandType typeTrayCode;
                // The tray code reply is parsed in HandleReplyData and stored through
                // SetPlateTrayCode.
                InstrumentCmdParser.ParseCmdGetPlateTrayCode(out typeTrayCode, out cmdStringTray);
                InstrumentCommand askTrayCode = new InstrumentCommand(
                new CommandInformation
                {
                    CommandType = typeTrayCode
                },
                new Action(() =>
                {
                    base.Instrument.SendCommand(cmdStringTray);
                }), 20000.0);
                queue.Enqueue(askTrayCode);
            }

            //Lumisens module report
            if (req.AskLuminoModuleReport)
            {
                string cmdStringLuminoReport;
                CommandType cmdTypeLuminoReport;
                InstrumentCmdParser.ParseCmdGetLuminoReport(out cmdTypeLuminoReport, out cmdStringLuminoReport);
                InstrumentCommand instCmdLuminoReport = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = cmdTypeLuminoReport
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(cmdStringLuminoReport);
                    }), 20000.0);
                queue.Enqueue(instCmdLuminoReport);
            }

            // Lumino filter check
            if (req.AskLuminoFilters)
            {
                string filterCmdString;
                CommandType commandTypeFilters;
                InstrumentCmdParser.ParseCmdGetLuminometricFilters(out commandTypeFilters, out filterCmdString);
                InstrumentCommand instCmdFilters = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = commandTypeFilters
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(filterCmdString);
                    }), 20000.0);
                // ClearFilters is deferred to FirstReplyAction instead of running here, so the
                // cached filters are left untouched while this command waits in the queue.
                instCmdFilters.FirstReplyAction = () => VarioInstrument.ClearFilters();
                queue.Enqueue(instCmdFilters);
            }

            // Dispenser report check
            if (req.AskDispenserReport)
            {
                string cmdStringDispensers;
                CommandType commandTypeDispensers;
                InstrumentCmdParser.ParseCmdGetDispenserReports(out commandTypeDispensers, out cmdStringDispensers);
                InstrumentCommand instCmdDispensers = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = commandTypeDispensers
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(cmdStringDispensers);
                    }), 20000.0);
                // As with the filters, the dispenser cache is cleared through FirstReplyAction
                // rather than at build time, and AddDispenser refills it from the report replies.
                instCmdDispensers.FirstReplyAction = () => VarioInstrument.ClearDispensers();
                queue.Enqueue(instCmdDispensers);
            }

            // Primed dispensers check
            if (req.AskPrimedDispensers)
            {
                string cmdStringPrimedDispensers;
                CommandType primedDispensersType;
                InstrumentCmdParser.ParseCmdGetPrimedDispensers(out primedDispensersType, out cmdStringPrimedDispensers);
                InstrumentCommand instCmdPrimedDispensers = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = primedDispensersType
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(cmdStringPrimedDispensers);
                    }), 20000.0);
                // The primed set is cleared through FirstReplyAction; HandleReplyData then
                // replaces it only if ParseReportPrimedDispensers succeeds.
                instCmdPrimedDispensers.FirstReplyAction = () => VarioInstrument.ClearPrimedDispensers();
                queue.Enqueue(instCmdPrimedDispensers);
            }

            //Temperature check
            if (req.AskTemperature)
            {
                string cmdStringTemperature;
                CommandType typeTemperature;
                // A temperature reply that splits into five tokens is turned into temperature data
                // and an incubator temperature in PreProcessResponse.
                InstrumentCmdParser.ParseCmdGetTemperature(out typeTemperature, out cmdStringTemperature);
                InstrumentCommand instCmdTemperature = new InstrumentCommand(
                    new CommandInformation
                    {
                        CommandType = typeTemperature
                    },
                    new Action(() =>
                    {
                        base.Instrument.SendCommand(cmdStringTemperature);
                    }), 20000.0);
                queue.Enqueue(instCmdTemperature);
            }

            // The procedure id comes from the request object rather than a fixed value, because
            // Map's default branch routes every unlisted procedure value here.
            return base.StartMultipleCommandProcedureExecution(queue, procedure.Procedure);
        }
    }
}
