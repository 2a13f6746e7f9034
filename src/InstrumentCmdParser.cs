/*
 * Builds the text commands sent to a plate-handling measuring instrument and pulls typed values
 * out of its space-separated reply lines, all through static methods that keep no per-call state.
 * Each command builder returns a CommandType plus a string whose first token is the three-letter
 * code from CommandTypeToString, followed by numbers or flags in a fixed order. Parameter commands
 * put an enum's integer value after SET or PAR. ParseResponse classifies any reply line as an
 * acknowledgement, an END status line or an intermediate line. The specific reply and report
 * parsers then trim the line, split it on single spaces and read fixed token positions, so a
 * missing token throws and an extra one shifts later fields. Shared helpers at the end convert
 * flags, '.'-decimal numbers, centiseconds, instrument dates and version strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;
using Brimerel.MIP.Reader.VarioskanFlash.Domain;

namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    /// <summary>
    /// Every member is static and nothing is stored between calls; builders hand back their results
    /// through out parameters and parsers take the reply text as an argument.
    /// </summary>
    public class InstrumentCmdParser
    {
        /// <summary>
        /// The single space is the token separator for commands and replies alike. Every reply
        /// parser splits on this one character, so a tab or a doubled space in a reply yields an
        /// empty or shifted token rather than being skipped.
        /// </summary>
        public const char SpaceCharacter = ' ';
        public const char TabCharacter = '\t';
        public const char LineFeedCharacter = '\n';              // LF
        public const char CarriageReturnCharacter = '\r';        // CR

        /// <summary>
        /// Names of user-defined parameters read with GET and written with PUT. Replies are looked
        /// up in a dictionary with the default string comparer, so the key must match these texts
        /// exactly, including case.
        /// </summary>
        private const string PARAMETER_INSTALLED_LUMISENS = "InstalledLumiSens";
        private const string PARAMETER_PREVIOUSLY_INSTALLED_LUMISENS = "PreviouslyInstalledLumiSens";

        /// <summary>
        /// PMT_DEFAULT is written by ParseCmdPSetDefaultPmtVoltage, which produces 'PMT 0'; the
        /// range overloads of ParseCmdPSetPmtVoltage use their own mapping functions instead of
        /// these constants.
        /// </summary>
        private const uint PMT_DEFAULT = 0;
        private const uint PMT_LOW = 1;
        private const uint PMT_MEDIUM_LOW = 2;
        private const uint PMT_MEDIUM_HIGH = 3;
        private const uint PMT_HIGH = 4;

        /// <summary>
        /// Wire values for a default dispenser tip position. ConvertDispenserTipPositionToUint maps
        /// the three DispenserTipPosition members onto 1, 2 and 3 and throws for any other value.
        /// </summary>
        private const uint DEFAULT_TIP_POSITION_F1 = 1;
        private const uint DEFAULT_TIP_POSITION_L1 = 2;
        private const uint DEFAULT_TIP_POSITION_L2 = 3;

        /// <summary>
        /// Wire codes for plate traversal order, written by MovementTypeToVSFMovement as the second
        /// field of the 'SET 0' measure-parameter command; each MovementType case maps to exactly
        /// one of these eight values.
        /// </summary>
        private const uint MOVEMENT_LEFT_RIGHT_TOP_DOWN = 1;
        private const uint MOVEMENT_RIGHT_LEFT_TOP_DOWN = 2;
        private const uint MOVEMENT_LEFT_RIGHT_ALTERNATING_TOP_DOWN = 3;
        private const uint MOVEMENT_RIGHT_LEFT_ALTERNATING_TOP_DOWN = 4;
        private const uint MOVEMENT_TOP_DOWN_LEFT_RIGHT = 5;
        private const uint MOVEMENT_DOWN_TOP_LEFT_RIGHT = 6;
        private const uint MOVEMENT_TOP_DOWN_ALTERNATING_LEFT_RIGHT = 7;
        private const uint MOVEMENT_DOWN_TOP_ALTERNATING_LEFT_RIGHT = 8;

        /// <summary>
        /// Space, tab, LF and CR together, covering both in-line separators and line ends.
        /// </summary>
        public static readonly char[] WhiteSpaceCharacters = new[] 
        { 
            SpaceCharacter, 
            TabCharacter, 
            LineFeedCharacter, 
            CarriageReturnCharacter 
        };
        /// <summary>
        /// Used by SplitResponseString and ParseInstrumentVersionInfo, so a command name or version
        /// field is separated by spaces or tabs but never by a line end.
        /// </summary>
        public static readonly char[] NonEndOfLineWhiteSpaceCharacters = new[]
        { 
            SpaceCharacter, 
            TabCharacter 
        };
        public static readonly char[] EndOfLineCharacters = new[]
        { 
            LineFeedCharacter, 
            CarriageReturnCharacter 
        };
        /// <summary>
        /// No builder in this class appends a terminator to its command string. These two values
        /// give the line end for commands (a lone LF) and for replies (CR followed by LF).
        /// </summary>
        public static readonly string DefaultCommandLineTerminator = new string(new[]
        {
            LineFeedCharacter
        });
        public static readonly string DefaultResponseLineTerminator = new string(new[]
        {
            CarriageReturnCharacter,
            LineFeedCharacter,
        });

        /// <summary>
        /// Each member's integer value is written after 'SET' by GetSetParametersCmdPrefix, so
        /// reordering or inserting a member changes the wire number of every later member.
        /// MeasureParameters is 0 and SpectralResponseCorrection is 12.
        /// </summary>
        public enum VolatileParameters
        {
            MeasureParameters = 0,
            PlateMoveParameters,
            MeasureMethod,
            AutomaticCalibrationSelection,
            StatusReporting,
            PlateSensing,
            AutomaticDispenserTipPriming,
            DispenserParameters,
            TRF_TimingParameters,
            ExpandedDynamicRange,
            TFRDecay,
            LuminometricDarkLevelInterpolation,
            SpectralResponseCorrection,
        }

        /// <summary>
        /// Integer values are written after 'PAR' by GetNonVolatileParametersCmdPrefix and
        /// SetScalingFactoryParameters. The members up to TemperatureControlParametersForHeater are
        /// implicitly 0 to 7 and SerialPortBaudrate is pinned to 9, so no member has the value 8
        /// and the later explicit numbers must stay as written.
        /// </summary>
        public enum NonVolatileParameters
        {
            InstrumentSerialNumber = 0,
            DefaultDispenserParameters, 
            InstrumentName, 
            HWAddressOfLANInterface,
            ResultScalingFactorForCurrentMeasurementMethod,
            DefaultPMTVoltageForCurrentMeasurementMethod,
            SetCurrentPlateAsDefaultPlate,
            TemperatureControlParametersForHeater,
            SerialPortBaudrate = 9,
            PlateOutPositionAdjustment = 10,
            EmissionSpectrumSmoothingValue = 11,
            LANInterfaceIPAddress = 12,
            DefinePlateSensingPosition = 13,
        }

        /// <summary>
        /// ParseReportMeasurementParamsFactoryCalibrationData reads the same three items, the two
        /// PMT values and then the date, by fixed token index rather than through this enum.
        /// </summary>
        public enum MeasurementParamsFactoryCalibrationData
        {
            PMTVoltageEmission405 = 0,
            PMTVoltageEmission695,
            FactoryCalibrationDateTime, 
        }

        /// <summary>
        /// Names the four voltages in the same low-to-high order in which
        /// ParseReportExpandedDynamicRangeVoltagesReport reads them from tokens 2 to 5.
        /// </summary>
        public enum MeasurementParamsDynRangeVoltagesEmission
        {
            LowGainRange = 0,
            MediumLowGainRange,
            MediumHighGainRange,
            HighGainRange,
        }

        /// <summary>
        /// Names the same six items, in the same order, that ParseReportLuminoModuleReport reads
        /// from token 2 onward, with the calibration date last.
        /// </summary>
        public enum MeasurementParamsDynRangeVoltagesLumiSens
        {
            LowVoltage = 0,
            MediumVoltage,
            HighVoltage,
            RefLedCurrent,
            HomeOffset,
            LumiSensCalibrationDateTime
        }

        /// <summary>
        /// ParseReportMeasurementParamsADConverterSDmVSteps casts token 2 of its report line to
        /// this enum. An integer outside the listed members is kept as a bare number, because enum
        /// casts do not check range.
        /// </summary>
        public enum MeasurementParamsADConverterSDmV
        {
            EmissionModPMT = 0,
            AboveMeasRef,
            BelowMeasRef,
            PhotoDetector,
            LuminoPMT,
            LuminoRefDetector,
            InternalCalibrationSignal,
            LuminoUVRefDetector,
        }

        public enum MeasurementParamsADConverter
        {
            Gain1Factor = 0,
            Gain10Factor,
            Gain100Factor,
            BackgroundNoiseStandardDeviation,
        }

        public enum MeasurementParamsBandwidthSelection
        {
            ExBW12normalEmBW12 = 0,
            ExBW12normalEmBW5,
            ExBW12narrowEmBW12,
            ExBW12narrowEmBW5,
            ExBW5narrowEmBW12,
            ExBW5narrowEmBW5,
        }

        /// <summary>
        /// The format number carried in token 1 of a MEA data line. Each ParseRpyMeasure method
        /// reads a different number of tokens: 9 for the plain format, 10 with an emission
        /// wavelength, 11 with decay and 12 with polarisation.
        /// </summary>
        public enum MEAFormats
        {
            NoOptionalParametersPresent = 0,
            EmissionWaveLength,
            Polarisation,
            TFRDecay,
            PreliminaryLuminometricResult,
            DispensingEnd,
        }

        /// <summary>
        /// ParseReportRelativeFluoroEmissionSpectralCurves casts token 2 to this enum without a
        /// range check, so an unknown curve number is stored without an exception.
        /// </summary>
        public enum RFESCurveType
        {
            SpectralResponseAbovePlate = 0,
            SpectralResponseBelowPlate,
        }

        /// <summary>
        /// ParseReportRelativeExitationSpecCurves casts token 2 to this enum; a curve number
        /// outside 0 to 3 passes through unchecked.
        /// </summary>
        public enum RESCurveType
        {
            AbovePlate12Nm = 0,
            AbovePlate5Nm,
            BelowPlate12Nm,
            BelowPlate5Nm,
        }

        /// <summary>
        /// ParseReportGratingPositionCalibCurves casts token 2 to this enum; each report line
        /// carries one point of one of these eight curves.
        /// </summary>
        public enum GratingCurveType
        {
            Excitation1335Nm = 0,
            Excitation2ZeroOrder,
            Emission1405Nm,
            Emission2405Nm,
            Excitation1855Nm,
            Excitation2823Nm,
            Emission1695Nm,
            Emission2695Nm
        }

        /// <summary>
        /// ParseReportLampOutputPowerLevelCurves casts token 2 to this enum without checking the
        /// range.
        /// </summary>
        public enum LampOutputPowerWaveType
        {
            AbovePlateNonTRF12Nm = 0,
            AbovePlateTRF12Nm,
            BelowPlateNonTRF12Nm,
            BelowPlateTRF12Nm
        }
        public enum DefaultPlateParams
        {
            LeftFirstWellCenterX = 0,
            LeftFirstWellCenterY,
            RightLastWellCenterX,
            RightLastWellCenterY,
            ColumnCount,
            RowCount,
            WellPointsInDirectionX,
            WellPointsInDirectionY,
            DistanceBetweenPoints,
            DispensingOffset, 
            LastChangedDateTime
        }
        /// <summary>
        /// ParseReportMechAndElectParamsHeatingElements casts the element number in token 2 to this
        /// enum and uses it as the key into the caller's raw temperature dictionary. Numbers
        /// outside 0 to 3 are kept and simply find no entry.
        /// </summary>
        public enum TemperatureElements
        {
            TrayTemperature = 0,
            LeftCeilingTemperature,
            RightCeilingTemperature,
            InstrumentInternalTemperature,
        }

        public enum TemperatureADOffsetsLimits
        {
            OffsetAbove23 = 0,
            OffsetBelow23, 
        }

        /// <summary>
        /// Chooses the size letter written by ParseCmdReadByte: Word sends 'W' and every other
        /// value sends 'B'.
        /// </summary>
        public enum ReadSize
        {
            Byte = 0,
            Word
        }

        /// <summary>
        /// The explicit values are written as the last field of the SHA command by ParseCmdShake,
        /// so they must not be renumbered.
        /// </summary>
        public enum ShakeMode
        {
            Background = 0,
            OnTimeAtEnd = 1,
            OnTimeAtBeginning = 2,
        }

        /// <summary>
        /// Members follow the same order as the outputs of
        /// ParseReportMechAndElectParamsPlateMotors, from the two calibrated values through to the
        /// sensor offset calibration date.
        /// </summary>
        public enum PlateMotors
        {
            CalibratedX = 0,
            CalibratedY,
            AlignmentX,
            AlignmentY,
            XOffsetTopPhotoMetricFluorometric,
            XOffsetBottomFluorometric, 
            YOffsetTopPhotoMetricFluorometric,
            YOffsetBottomFluorometric, 
            XPlateOutPosAdjustment, 
            YPlateOutPosAdjustment, 
            XMotorHomeSensorOffsetLumiSens,
            YMotorHomeSensorOffsetLumiSens,
            LumiSensOffsetCalibrationDate
        }

        public enum GratingControls
        {
            ExcitationGrating1 = 0,
            ExcitationGrating2,
            EmissionGrating1, 
            EmissionGrating2
        }

        /// <summary>
        /// Values are cast straight from token 10 of a dispenser report. ConvertToDomainValue maps
        /// each of the eight to the InstrumentTipPosition member of the same name and throws for
        /// any other number, while the raw overload of ParseReportDispenserParameters keeps unknown
        /// numbers as they are.
        /// </summary>
        public enum TipPositionVSF
        {
            None = 0,
            AbovePlate = 1,
            BelowPlateRight = 2,
            BelowPlateLeft = 3,
            Unknown = 4,
            PositionSensingOffDefaultAbovePlate = 5,
            PositionSensingOffDefaultBelowPlateRight = 6,
            PositionSensingOffDefaultBelowPlateLeft = 7
        }

        public enum ActualMotorPosSteps
        {
            XMotor = 0,
            YMotor,
            ExcitationGrating1_MotorPosStep,
            ExcitationGrating2_MotorPosStep,
            EmissionGrating1_MotorPosStep,
            EmissionGrating2_MotorPosStep,
            ExcitationFilterWheel,
            EmissionFilterWheel,
            ExcitationSelector,
            EmissionSelector,
            DropShieldPos,
            LumiSensFilterPos,
            LumiSensLightShieldPos
        }

        /// <summary>
        /// Set from token 10 of a polarisation MEA line: only an exact 'V' gives Vertical and every
        /// other text gives Horizontal.
        /// </summary>
        public enum Polarization
        {
            Vertical = 0,
            Horizontal
        }

        /// <summary>
        /// The integer value is sent after 'SET 11' by SetLuminometricDarkLevelInterpolation.
        /// </summary>
        public enum DarkLevelInterpolation
        {
            Off = 0,
            WellGroupBoundary = 1,
            BetweenWellGroups = 2,
        }

        /// <summary>
        /// Maps each CommandType to its three-letter wire code. Every command string in this class
        /// starts with this code, and StringToCommandType uses the same table to read replies. A
        /// member without a case throws NotImplementedException, so a new CommandType needs a case
        /// here, a check in StringToCommandType and an entry in IsDataCarryingCommand.
        /// </summary>
        public static string CommandTypeToString(CommandType commandType)
        {
            switch (commandType)
            {
                case CommandType.PlateIn: return "PIN";
                case CommandType.PlateOut: return "POU";
                case CommandType.Measure: return "MEA";
                case CommandType.SetParameters: return "SET";
                case CommandType.SelectMeasurePoints: return "SEL";
                case CommandType.DefinePlate: return "PLA";
                case CommandType.SelectFilters: return "FIL";
                case CommandType.Calibrate: return "CAL";
                case CommandType.ErrorAcknowledge: return "EAK";
                case CommandType.SelectBandwidth: return "BWS";
                case CommandType.GetReport: return "REP";
                case CommandType.ReadData: return "REA";
                case CommandType.GetParameters: return "GET";
                case CommandType.PutParameters: return "PUT";
                case CommandType.SetPMTVoltage: return "PMT";
                case CommandType.SetTime: return "TIM";
                case CommandType.SetTemperature: return "TEM";
                case CommandType.PlateTrayCode: return "TRA";
                case CommandType.PlateHeightSensing: return "SRE";
                case CommandType.Shake: return "SHA";
                case CommandType.WaitTimer: return "WAI";
                case CommandType.Dispense: return "DIS";
                case CommandType.DispenseMeasure: return "DME";
                case CommandType.AbortDispenser: return "ABO";
                case CommandType.LuminoModuleCalibration: return "LCA";
                case CommandType.SetNonVolatileParameters: return "PAR";
                case CommandType.LuminoModuleAlign: return "LXY";
                case CommandType.Log: return "LOG";
                case CommandType.LogFilter: return "LFI";
                case CommandType.Empty: return "EMP";
                case CommandType.Prime: return "PRI";
                case CommandType.Wash: return "WSH";
                case CommandType.Version: return "VER";
                case CommandType.CheckErrors: return "CHK";
                case CommandType.PositionInstrumentStepper: return "POS";
                default: throw new NotImplementedException("Unknown command type");
            }
        }

        /// <summary>
        /// Tests the prefixes in the listed order and returns the first match, so only the leading
        /// three characters matter: 'MEA 0 1' and 'MEASURE' both give Measure. All codes are three
        /// letters and distinct, so the order of the checks never changes the result. Text with no
        /// known prefix throws NotImplementedException rather than returning a default, and a null
        /// argument throws NullReferenceException at the first StartsWith.
        /// </summary>
        public static CommandType StringToCommandType(string command)
        {
            if (command.StartsWith(CommandTypeToString(CommandType.PlateIn)))
            { return CommandType.PlateIn; }

            if (command.StartsWith(CommandTypeToString(CommandType.PlateOut)))
            { return CommandType.PlateOut; }

            if (command.StartsWith(CommandTypeToString(CommandType.Empty)))
            { return CommandType.Empty; }

            if (command.StartsWith(CommandTypeToString(CommandType.Prime)))
            { return CommandType.Prime; }

            if (command.StartsWith(CommandTypeToString(CommandType.Wash)))
            { return CommandType.Wash; }

            if (command.StartsWith(CommandTypeToString(CommandType.Measure)))
            { return CommandType.Measure; }

            if (command.StartsWith(CommandTypeToString(CommandType.SetParameters)))
            { return CommandType.SetParameters; }

            if (command.StartsWith(CommandTypeToString(CommandType.SelectMeasurePoints)))
            { return CommandType.SelectMeasurePoints; }

            if (command.StartsWith(CommandTypeToString(CommandType.DefinePlate)))
            { return CommandType.DefinePlate; }

            if (command.StartsWith(CommandTypeToString(CommandType.SelectFilters)))
            { return CommandType.SelectFilters; }

            if (command.StartsWith(CommandTypeToString(CommandType.Calibrate)))
            { return CommandType.Calibrate; }

            if (command.StartsWith(CommandTypeToString(CommandType.Version)))
            { return CommandType.Version; }

            if (command.StartsWith(CommandTypeToString(CommandType.ErrorAcknowledge)))
            { return CommandType.ErrorAcknowledge; }

            if (command.StartsWith(CommandTypeToString(CommandType.SelectBandwidth)))
            { return CommandType.SelectBandwidth; }

            if (command.StartsWith(CommandTypeToString(CommandType.GetReport)))
            { return CommandType.GetReport; }

            if (command.StartsWith(CommandTypeToString(CommandType.ReadData)))
            { return CommandType.ReadData; }

            if (command.StartsWith(CommandTypeToString(CommandType.GetParameters)))
            { return CommandType.GetParameters; }

            if (command.StartsWith(CommandTypeToString(CommandType.PutParameters)))
            { return CommandType.PutParameters; }

            if (command.StartsWith(CommandTypeToString(CommandType.SetPMTVoltage)))
            { return CommandType.SetPMTVoltage; }

            if (command.StartsWith(CommandTypeToString(CommandType.SetTime)))
            { return CommandType.SetTime; }

            if (command.StartsWith(CommandTypeToString(CommandType.WaitTimer)))
            { return CommandType.WaitTimer; }

            if (command.StartsWith(CommandTypeToString(CommandType.SetTemperature)))
            { return CommandType.SetTemperature; }

            if (command.StartsWith(CommandTypeToString(CommandType.PlateTrayCode)))
            { return CommandType.PlateTrayCode; }

            if (command.StartsWith(CommandTypeToString(CommandType.PlateHeightSensing)))
            { return CommandType.PlateHeightSensing; }

            if (command.StartsWith(CommandTypeToString(CommandType.Shake)))
            { return CommandType.Shake; }

            if (command.StartsWith(CommandTypeToString(CommandType.Dispense)))
            { return CommandType.Dispense; }

            if (command.StartsWith(CommandTypeToString(CommandType.DispenseMeasure)))
            { return CommandType.DispenseMeasure; }

            if (command.StartsWith(CommandTypeToString(CommandType.AbortDispenser)))
            { return CommandType.AbortDispenser; }

            if (command.StartsWith(CommandTypeToString(CommandType.LuminoModuleCalibration)))
            { return CommandType.LuminoModuleCalibration; }

            if (command.StartsWith(CommandTypeToString(CommandType.SetNonVolatileParameters)))
            { return CommandType.SetNonVolatileParameters; }

            if (command.StartsWith(CommandTypeToString(CommandType.LuminoModuleAlign)))
            { return CommandType.LuminoModuleAlign; }

            if (command.StartsWith(CommandTypeToString(CommandType.Log)))
            { return CommandType.Log; }

            if (command.StartsWith(CommandTypeToString(CommandType.LogFilter)))
            { return CommandType.LogFilter; }

            if (command.StartsWith(CommandTypeToString(CommandType.CheckErrors)))
            { return CommandType.CheckErrors; }

            if (command.StartsWith(CommandTypeToString(CommandType.PositionInstrumentStepper)))
            { return CommandType.PositionInstrumentStepper; }

            throw new NotImplementedException("Commandtype is unknown");
        }

        /// <summary>
        /// Classifies one reply line. A lone code token means the command was accepted and is still
        /// running. Exactly three tokens with END in the middle mean it finished, with the status
        /// code in the third token. Any other shape is an intermediate line, flagged as data or
        /// information by its command type. For example 'MEA END 105' gives isExecuted true,
        /// statusCode 105 and isWarning true, while 'PIN' alone gives isExecuting true.
        /// </summary>
        public static void ParseResponse(string response, out CommandType commandType, out bool isInformationOnly, 
                                          out bool hasData, out bool isExecuting, out bool isExecuted, out bool isError , 
                                          out bool isWarning, out uint statusCode)
        {
            // Trim removes the line end and any padding first. Splitting on single spaces means
            // that 'MEA  END 0' with two spaces yields four tokens and is not recognised as an END
            // line.
            var tokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            commandType = StringToCommandType(tokens[0]);
            if (tokens.Length == 1)
            {
                isInformationOnly = false;
                isExecuting = true;
                isExecuted = false;
                isError = false;
                isWarning = false;
                statusCode = 0;
                hasData = false;
                return;
            }
            if (tokens.Length == 3 && tokens[1]  == "END")
            {
                isInformationOnly = false;
                isExecuting = false;
                isExecuted = true;
                hasData = false;
                // Convert.ToUInt32 throws FormatException or OverflowException if the status token
                // is not a non-negative number that fits in 32 bits.
                statusCode = Convert.ToUInt32(tokens[2]);
                // The status codes 0..99 denote errors and codes 100..255 warnings.
                if (statusCode == 0)
                {
                    isError = false;
                    isWarning = false;
                }
                else if (statusCode < 100)
                {
                    isError = true;
                    isWarning = false;
                }
                else
                {
                    isError = false;
                    isWarning = true;
                } 
                return;
            }

            isInformationOnly = IsInformationOnly(commandType);
            isExecuting = true;
            isExecuted = false;
            isError = false;
            isWarning = false;
            statusCode = 0;

            // IsDataCarryingCommand throws ArgumentOutOfRangeException for any command type it
            // does not list, so that exception can surface here on an intermediate line.
            hasData = IsDataCarryingCommand(commandType);
        }

        /// <summary>
        /// Only SetTemperature (TEM) and PlateHeightSensing (SRE) count as information-only.
        /// ParseResponse asks this only for intermediate lines, never for acknowledgements or END
        /// lines.
        /// </summary>
        public static bool IsInformationOnly(CommandType commandType)
        {
            if(commandType == CommandType.SetTemperature)
            {
                return true;
            }
            if (commandType == CommandType.PlateHeightSensing)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Every CommandType is listed explicitly as either data-carrying or not. Adding a
        /// CommandType without listing it here makes ParseResponse throw
        /// ArgumentOutOfRangeException on that command's intermediate reply lines.
        /// </summary>
        public static bool IsDataCarryingCommand(CommandType commandType)
        {
            switch (commandType)
            {
                case CommandType.PlateIn:
                case CommandType.Measure:
                case CommandType.Calibrate:
                case CommandType.GetReport:
                case CommandType.ReadData:
                case CommandType.GetParameters:
                case CommandType.SetTemperature:
                case CommandType.Version:
                case CommandType.PlateTrayCode:
                case CommandType.PlateHeightSensing:
                case CommandType.Dispense:
                case CommandType.DispenseMeasure:
                case CommandType.LuminoModuleCalibration:
                case CommandType.LuminoModuleAlign:
                case CommandType.Log:
                    return true;
                case CommandType.PlateOut:
                case CommandType.SetParameters:
                case CommandType.SelectMeasurePoints:
                case CommandType.DefinePlate:
                case CommandType.SelectFilters:
                case CommandType.ErrorAcknowledge:
                case CommandType.SelectBandwidth:
                case CommandType.PutParameters:
                case CommandType.SetPMTVoltage:
                case CommandType.LogFilter:
                case CommandType.AbortDispenser:
                case CommandType.SetTime:
                case CommandType.Shake:
                case CommandType.WaitTimer:
                case CommandType.SetNonVolatileParameters:
                case CommandType.Prime:
                case CommandType.Empty:
                case CommandType.Wash:
                case CommandType.CheckErrors:
                case CommandType.PositionInstrumentStepper:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException("Unknown command type");
            }
        }

        /// <summary>
        /// Validates before building. A description longer than 313 characters, or a filter
        /// position outside 1 to 8, returns false with an empty command string, though commandType
        /// is still set to LogFilter. A null description throws NullReferenceException at the
        /// length check. Valid input is formatted by the private overload of the same name.
        /// </summary>
        public static bool ParseCmdDefineFilter(uint filterPosition, uint wavelength, uint bandwidth, string description, DateTime timeStamp, out CommandType commandType, out string commandString)
        {
            var checkInput = true;
            commandType = CommandType.LogFilter;

            if (description.Length > 313 || filterPosition < 1 || filterPosition > 8)
            {
                checkInput = false;
                commandString = string.Empty;
                return checkInput;
            }

            commandString = ParseCmdDefineFilter(filterPosition, wavelength, bandwidth, description, timeStamp);

            return checkInput; 
        }

        /// <summary>
        /// Uses the same limits and the same LFI layout as defining a filter; writing 0 in the
        /// wavelength field is the only difference between the two commands.
        /// </summary>
        public static bool ParseCmdDeleteFilter(uint filterPosition, uint bandwidth, string description, DateTime timeStamp, out CommandType commandType, out string commandString)
        {
            bool checkInput = true;
            commandType = CommandType.LogFilter;

            if (description.Length > 313 || filterPosition < 1 || filterPosition > 8)
            {
                checkInput = false;
                commandString = string.Empty;
                return checkInput;
            }
            commandString = ParseCmdDefineFilter(filterPosition, 0, bandwidth, description, timeStamp);
            return checkInput;
        }

        /// <summary>
        /// Builds the bare 'LOG' command with no arguments.
        /// </summary>
        public static void ParseCmdLog(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.Log;
            commandString = CommandTypeToString(commandType);
        }

        /// <summary>
        /// Reads one structured log line. Token 1 is the code, tokens 2 and 3 are the date and time
        /// joined back together for FromInstrumentDateTime, token 4 is an optional module and token
        /// 5 an optional line. Fewer than four tokens throws IndexOutOfRangeException. The module
        /// is taken whenever at least five tokens exist, but the line only when there are exactly
        /// six, so a seventh token leaves line empty.
        /// </summary>
        public static void ParseRpyLog(string response, out uint errorCode, out bool isError, out bool isWarning, out DateTime date, out string module, out string line)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            var length = responseTokens.Length;
            
            // Uses the same split as ParseResponse: 0 is neither an error nor a warning, 1 to 99
            // is an error, and 100 and above is a warning. For example 42 sets isError and 150
            // sets isWarning.
            errorCode = Convert.ToUInt32(responseTokens[1]);
            if (errorCode == 0)
            {
                isError = false;
                isWarning = false;
            }
            else if (errorCode < 100)
            {
                isError = true;
                isWarning = false;
            }
            else
            {
                isError = false;
                isWarning = true;
            }

            date = FromInstrumentDateTime(String.Format("{0} {1}", responseTokens[2], responseTokens[3]));

            if (length >= 5)
            { module = responseTokens[4]; }
            else
            { module = string.Empty; }

            if (length == 6)
            { line = responseTokens[5]; }
            else
            { line = string.Empty; }
        }

        /// <summary>
        /// Returns the free text after the code. The first space must sit at index 3, directly
        /// after a three-letter code, and the code must resolve to LOG; 'LOG disk ok' gives info
        /// 'disk ok'. A line without a space, or with another known code, throws Exception, and an
        /// unknown code throws NotImplementedException from StringToCommandType before the LOG
        /// check.
        /// </summary>
        public static void ParseRpyLog(string response, out string info)
        {
            var cleanResponse = response.Trim();
            var indexChar = cleanResponse.IndexOf(InstrumentCmdParser.SpaceCharacter);
            if (indexChar != 3)
                throw new Exception("Wrong format");

            var typeString = cleanResponse.Substring(0, indexChar);
            if (StringToCommandType(typeString) != CommandType.Log)
                throw new Exception("Wrong command type");

            info = cleanResponse.Substring(indexChar + 1);
        }

        /// <summary>
        /// Starting and waiting share the WAI code and differ only in their argument count. Two
        /// numbers, the timer and then the time, start a timer, while ParseCmdWaitTimer sends only
        /// the timer number.
        /// </summary>
        public static void ParseCmdStartTimer(uint timer, uint time, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.WaitTimer;
            commandString = String.Format("{0} {1} {2}", CommandTypeToString(commandType), timer, time);
        }

        public static void ParseCmdWaitTimer(uint timer, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.WaitTimer;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), timer);
        }

        /// <summary>
        /// Fields go out in the order total, on, off, amplitude, frequency, mode, with the mode
        /// written as its integer value. For example 100, 10, 5, amplitude 2, frequency 8 and
        /// OnTimeAtEnd give 'SHA 100 10 5 2 8 1'.
        /// </summary>
        public static void ParseCmdShake(uint totalTime, uint onTime, uint offTime, UInt16 amplitude, UInt16 frequency, ShakeMode mode,
                                            out CommandType commandType, out string commandString)
        {
            commandType = CommandType.Shake;
            commandString = String.Format("{0} {1} {2} {3} {4} {5} {6}",
                CommandTypeToString(commandType), totalTime, onTime, offTime, amplitude, frequency, (int) mode);
        }
        /// <summary>
        /// Produces 'SHA 0 0 0 11 3 0': zero total, on and off times, the fixed amplitude and
        /// frequency fields shown, and mode 0, the value of ShakeMode.Background.
        /// </summary>
        public static void ParseCmdStopShake(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.Shake;
            commandString = string.Format("{0} 0 0 0 {1} {2} 0", CommandTypeToString(commandType), 11, 3);
        }

        /// <summary>
        /// Each flag selects 1 for normal bandwidth and 2 otherwise, with excitation first: both
        /// true gives 'BWS 1 1' and both false gives 'BWS 2 2'.
        /// </summary>
        public static void ParseCmdBandwithSelect(bool normalExcitationBandwith, bool normalEmissionBandwith, out CommandType commandType, out string commandString)
        {
            uint exBandwidth;

            if (normalExcitationBandwith)
            { exBandwidth = 1; }
            else
            { exBandwidth = 2; }

            uint emBandwidth = 2;
            
            if (normalEmissionBandwith)
            { emBandwidth = 1; }

            commandType = CommandType.SelectBandwidth;
            commandString = String.Format("{0} {1} {2}", CommandTypeToString(commandType), exBandwidth, emBandwidth);
        }
        
        /// <summary>
        /// Sends the bare 'EAK' code.
        /// </summary>
        public static void ParseCmdErrorAcknowledge(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.ErrorAcknowledge;
            commandString = CommandTypeToString(commandType);
        }

        public static void ParseCmdCalibrate(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.Calibrate;
            commandString = CommandTypeToString(commandType);
        }

        /// <summary>
        /// Token 1 is the calibration result, parsed with '.' as the decimal separator. Token 2 is
        /// a reference time read as a signed 32-bit number and widened to ulong, and token 3 is the
        /// method. A fifth token, when present, is the horizontal polarisation result; with only
        /// four tokens that output is 0.
        /// </summary>
        public static void ParseRpyCalibrate(string response, out float calibrationResult, out ulong refTime, out uint method,  out float horizontalPolarizationCalibrationResult)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });

            calibrationResult = StringToFloat(responseTokens[1]);
            refTime = (ulong)Convert.ToInt32(responseTokens[2]);
            method = Convert.ToUInt32(responseTokens[3]);
            if (responseTokens.Length == 5)
            {
                horizontalPolarizationCalibrationResult = StringToFloat(responseTokens[4]);
            }
            else
            {
                horizontalPolarizationCalibrationResult = 0;
            }
        }
        /// <summary>
        /// Writes nine values after 'SET 0' in a fixed order: group size, movement code, lag, well
        /// interval, filter interval, kinetic count, kinetic interval, sampling time and group
        /// interval. The movement type goes through MovementTypeToVSFMovement, which throws
        /// ArgumentOutOfRangeException for an unmapped value; all other numbers are written in
        /// decimal as given.
        /// </summary>
        public static void SetMeasureParameters(uint measureGroupSize, MovementType movementType, ulong lagTime,
            ulong wellInterval, ulong filterInterval, uint kineticCount, ulong kineticInterval,
            ulong samplingTime, ulong groupInterval, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.SetParameters;
            string errorMsg;

            ValidateSamplingTime(samplingTime, out errorMsg);
            var cmd = new StringBuilder();
            cmd.Append(GetSetParametersCmdPrefix(VolatileParameters.MeasureParameters));
            cmd.Append(SpaceCharacter);
            cmd.Append(measureGroupSize);
            
            cmd.Append(SpaceCharacter);
            cmd.Append(MovementTypeToVSFMovement(movementType));

            cmd.Append(SpaceCharacter);
            cmd.Append(lagTime);

            cmd.Append(SpaceCharacter);
            cmd.Append(wellInterval);

            cmd.Append(SpaceCharacter);
            cmd.Append(filterInterval);

            cmd.Append(SpaceCharacter);
            cmd.Append(kineticCount);

            cmd.Append(SpaceCharacter);
            cmd.Append(kineticInterval);
            
            cmd.Append(SpaceCharacter);
            cmd.Append(samplingTime);           
            
            cmd.Append(SpaceCharacter);
            cmd.Append(groupInterval);
            
            commandString = cmd.ToString();
        }

        /// <summary>
        /// Accepts 1 to 6000, with a coarser step as the value grows: any value below 100,
        /// multiples of 10 from 100 to 999, and multiples of 100 from 1000 to 6000. The messages
        /// pair 100 with 1 s, so the unit is hundredths of a second. For example 55 and 250 pass,
        /// 255 fails, 1500 passes and 1550 fails, and 0 and 6001 fail the outer range.
        /// </summary>
        public static bool ValidateSamplingTime (ulong samplingTime, out string errorMsg)
        {
            errorMsg = string.Empty;

            if (samplingTime < 1 || samplingTime > 6000)
            {
                errorMsg = "Samplig time must be 1..6000";
                return false;
            }
            if (samplingTime >= 100 && samplingTime < 1000 && ((samplingTime % 10) != 0))
            {
                errorMsg = "If 1s <= samplingTime < 10s increment is 0.1 s";
                return false;
            }
            if (samplingTime >= 1000 && ((samplingTime % 100) != 0))
            {
                errorMsg = "If 10s <= samplingTime < 1 min increment is 1 s";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds 'SET 1 acceleration speed settleDelay' with the three numbers unchanged. The
        /// TimeSpan overloads below call this with a fixed speed of 100.
        /// </summary>
        public static void SetPlateMoveParameters(uint acceleration, uint speed, uint settleDelay, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.SetParameters;
            var prefix = GetSetParametersCmdPrefix(VolatileParameters.PlateMoveParameters);
            var sb = new StringBuilder();
            sb.Append(prefix);
            sb.Append(' ');
            sb.Append(acceleration);
            sb.Append(' ');
            sb.Append(speed);
            sb.Append(' ');
            sb.Append(settleDelay);
            commandString = sb.ToString();
        }

        /// <summary>
        /// Converts the settle delay to centiseconds before sending, so 1.5 s becomes 150;
        /// ToCentiseconds truncates the fraction and drops any sign.
        /// </summary>
        public static void SetPlateMoveParameters(uint acceleration, TimeSpan settleDelay, out CommandType commandType, out string commandString)
        {
            var settleCentiseconds = ToCentiseconds(settleDelay);
            SetPlateMoveParameters(acceleration, 100, settleCentiseconds, out commandType, out commandString); 
        }

        /// <summary>
        /// Same as the overload above, but with acceleration fixed at 4 and speed at 100.
        /// </summary>
        public static void ParseCmdSetSettleDelay(TimeSpan settleDelay, out CommandType commandType, out string commandString)
        {
            var settleCentiseconds = ToCentiseconds(settleDelay);
            SetPlateMoveParameters(4, 100, settleCentiseconds, out commandType, out commandString); 
        }

        /// <summary>
        /// Sends a settle delay of 0 with the same fixed acceleration and speed as
        /// ParseCmdSetSettleDelay.
        /// </summary>
        public static void ParseCmdDoNotUseSettleDelay( out CommandType commandType, out string commandString)
        {
            SetPlateMoveParameters(4, 100, 0, out commandType, out commandString);
        }


        /// <summary>
        /// Writes the MeasureMethod integer value after 'SET 2'.
        /// </summary>
        public static void SetMeasurementMethod(MeasureMethod method, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.SetParameters;
            var prefix = GetSetParametersCmdPrefix(VolatileParameters.MeasureMethod);
            commandString = string.Format("{0} {1}", prefix, (int)method);
        }

        /// <summary>
        /// The list of methods is sent only when calibration is switched on and the list is
        /// non-empty; otherwise the command ends after the flag. With methods whose values are 2
        /// and 5, calibration on gives 'SET 3 1 2 5', and off gives 'SET 3 0' whatever the list
        /// holds. The sequence is enumerated twice, once by Count and once by ToList.
        /// </summary>
        public static void SetAutomaticCalibration(bool calibrationOn, out CommandType commandType, out string commandString, IEnumerable<MeasureMethod> measurementMethods = null)
        {
            commandType = CommandType.SetParameters;
            if (calibrationOn && (measurementMethods != null) && (measurementMethods.Count() != 0))
            {
                var measureMethods = measurementMethods.ToList();
                // The first value is appended without a leading space and each later one with a
                // space, so the list is space-separated with no trailing separator.
                var sb = new StringBuilder();
                sb.Append((int)measureMethods[0]);
                foreach (var measureMethod in measureMethods.Skip(1))
                {
                    sb.Append(' ');
                    sb.Append((int)measureMethod);
                }
                commandString = string.Format("{0} {1} {2}",
                    GetSetParametersCmdPrefix(VolatileParameters.AutomaticCalibrationSelection), Flag2String(calibrationOn), sb.ToString());
            }
            else
            {
                commandString = string.Format("{0} {1}",
                    GetSetParametersCmdPrefix(VolatileParameters.AutomaticCalibrationSelection), Flag2String(calibrationOn));
            }
        }

        /// <summary>
        /// Writes 'SET 4 1' when reporting is on and 'SET 4 0' when it is off.
        /// </summary>
        public static void ParseCmdSetStatusReporting(bool reportOn, out CommandType cmdTypeSetStatusReporting, out string cmdStringStatusReporting)
        {
            cmdTypeSetStatusReporting = CommandType.SetParameters;
            cmdStringStatusReporting = String.Format("{0} {1}", GetSetParametersCmdPrefix(VolatileParameters.StatusReporting), Flag2String(reportOn));
        }

        /// <summary>
        /// Writes 'SET 5' followed by the plate-sensing flag as 1 or 0.
        /// </summary>
        public static void SetPlateSensing(bool sensorOn, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.SetParameters;
            commandString = String.Format("{0} {1}", GetSetParametersCmdPrefix(VolatileParameters.PlateSensing), Flag2String(sensorOn));

        }

        /// <summary>
        /// Writes 'SET 6 volume'; SetAutomaticDispenserTipPrimingOff sends this with a volume of 0.
        /// </summary>
        public static void SetAutomaticDispenserTipPriming(uint volume, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.SetParameters;
            commandString = String.Format("{0} {1}", GetSetParametersCmdPrefix(VolatileParameters.AutomaticDispenserTipPriming), volume);
        }

        /// <summary>
        /// Adds the limit volume as a third field after the volume.
        /// </summary>
        public static void SetAutomaticDispenserTipPriming(uint volume, uint limitVolume, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.SetParameters;
            commandString = String.Format("{0} {1} {2}", GetSetParametersCmdPrefix(VolatileParameters.AutomaticDispenserTipPriming), volume, limitVolume);
        }
        public static void SetAutomaticDispenserTipPrimingOff(out CommandType commandType, out string commandString)
        {
            SetAutomaticDispenserTipPriming(0, out commandType, out commandString);
        }

        /// <summary>
        /// Writes 'SET 7' followed by dispenser, slope, start speed, top speed, aspirate speed and
        /// cutoff speed. The non-volatile 'PAR 1' form built by FormatSetDefaultDispenserParameters
        /// starts with the same six fields and then appends more.
        /// </summary>
        public static void SetDispenserParameters(uint dispenser, uint slope, uint startSpeed,
            uint topSpeed, uint aspirateSpeed, uint cutoffSpeed, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.SetParameters;
            var cmd = new StringBuilder();
            cmd.Append(GetSetParametersCmdPrefix(VolatileParameters.DispenserParameters));
            
            cmd.Append(SpaceCharacter);
            cmd.Append(dispenser);

            cmd.Append(SpaceCharacter);
            cmd.Append(slope);

            cmd.Append(SpaceCharacter);
            cmd.Append(startSpeed);

            cmd.Append(SpaceCharacter);
            cmd.Append(topSpeed);

            cmd.Append(SpaceCharacter);
            cmd.Append(aspirateSpeed);

            cmd.Append(SpaceCharacter);
            cmd.Append(cutoffSpeed);

            commandString = cmd.ToString();
        }

        /// <summary>
        /// Validates every delay and integration pair, builds the command and checks its length
        /// against cmdMaxLength; it returns true only when both checks pass. A range failure leaves
        /// the validator's message in error. A command longer than the limit replaces error with a
        /// length message and clears cmdString. An empty sequence passes and yields 'SET 8' with no
        /// pairs, and the sequence is enumerated once for validation and once for building.
        /// </summary>
        public static bool SetTRFTimingParameters(IEnumerable<Tuple<uint, uint>> timings, 
                                                uint cmdMaxLength, out CommandType commandType,
                                                out string cmdString, out string error)
        {
            commandType = CommandType.SetParameters;
            cmdString = string.Empty;

            if (ValidateTRFTimings(timings, out error))
            {
                cmdString = SetTRFTimingParameters(timings);
                if (cmdString.Length <= cmdMaxLength)
                {
                    return true;
                }
                error = string.Format("Command length {0} exceeds max buffer length {1}", cmdString.Length, cmdMaxLength);
                cmdString = string.Empty;
            }
            return false;
        }

        /// <summary>
        /// Checks each pair in turn and stops at the first failure, so error describes only the
        /// first bad pair. Item1 is the delay (0 to 2399) and Item2 the integration (1 to 2400),
        /// and their sum may not exceed 2400. For example (400, 2000) passes with a sum of 2400,
        /// (401, 2000) fails on the sum and (0, 0) fails on integration.
        /// </summary>
        public static bool ValidateTRFTimings(IEnumerable<Tuple<uint, uint>> timings, out string error)
        {
            error = string.Empty;
            foreach (var timing in timings)
            {
                var delay = timing.Item1;
                var integration = timing.Item2;
                if (delay > 2399)
                {
                    error = "Delay must be 0..2399";
                    return false;
                }
                if ((integration < 1) || (integration > 2400))
                {
                    error = "Integration must be 1..2400";
                    return false;
                }
                // Both values are already bounded by the checks above, so this uint sum cannot
                // overflow.
                if (delay + integration > 2400)
                {
                    error = "Delay + Integration must be <= 2400";
                    return false;
                }
            }
            
            return true;
        }
        /// <summary>
        /// Writes 'SET 9' followed by the flag as 1 or 0.
        /// </summary>
        public static void SetExpandedDynamicRange(bool onOff, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.SetParameters;
            commandString = string.Format("{0} {1}", GetSetParametersCmdPrefix(VolatileParameters.ExpandedDynamicRange), Flag2String(onOff));
        }

        /// <summary>
        /// Returns the string directly and reports no CommandType. The layout is 'SET 10 start stop
        /// step integration', with no range checks on the four numbers.
        /// </summary>
        public static string SetTRFDecayMeasurementParameters(uint start, uint stop, uint step, uint integration)
        {
            var sb = new StringBuilder();
            sb.Append(GetSetParametersCmdPrefix(VolatileParameters.TFRDecay));
            sb.Append(SpaceCharacter);
            sb.Append(start);
            sb.Append(SpaceCharacter);
            sb.Append(stop);
            sb.Append(SpaceCharacter);
            sb.Append(step);
            sb.Append(SpaceCharacter);
            sb.Append(integration);
            return  sb.ToString();
        }

        /// <summary>
        /// Also returns the string directly: 'SET 11' followed by the mode as 0, 1 or 2.
        /// </summary>
        public static string SetLuminometricDarkLevelInterpolation(DarkLevelInterpolation interpolation)
        {
            return string.Format("{0} {1}", GetSetParametersCmdPrefix(VolatileParameters.LuminometricDarkLevelInterpolation), (int)interpolation);
        }

        /// <summary>
        /// Writes 'SET 12' followed by the correction flag as 1 or 0.
        /// </summary>
        public static void SetSpectralResponseCorrection(bool onOff, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.SetParameters;
            commandString = string.Format("{0} {1}", GetSetParametersCmdPrefix(VolatileParameters.SpectralResponseCorrection), Flag2String(onOff));
        }


        /// <summary>
        /// Produces 'SET' plus the enum's integer value, for example 'SET 0' for MeasureParameters
        /// or 'SET 8' for TRF_TimingParameters. Every volatile-parameter builder starts from this
        /// prefix and adds its own fields after a space.
        /// </summary>
        public static string GetSetParametersCmdPrefix(VolatileParameters parameterset)
        {
            var cmd = new StringBuilder();
            cmd.Append(CommandTypeToString(CommandType.SetParameters));
            cmd.Append(InstrumentCmdParser.SpaceCharacter);
            cmd.Append(((int)parameterset).ToString());
            return cmd.ToString();
        }

        /// <summary>
        /// Set the default dispenser parameter for dispenser in slot <paramref name="dispenser"/>: 
        ///  
        ///   @pullbackvolume : Considered only if <paramref name="setPullbackVolume"/> is true else ignored
        ///   @syringeSize    : If not set it is 0 
        ///   @tipType        : If not set it is 0
        /// </summary>
        /// <param name="dispenser"></param>
        /// <param name="setSyringeSize"></param>
        /// <param name="syringeSize"></param>
        /// <param name="setTipType"></param>
        /// <param name="tipType"></param>
        /// <param name="setPullbackVolume"></param>
        /// <param name="pullbackVolume"></param>
        /// <param name="commandType"></param>
        /// <param name="commandString"></param>
        public static void SetDefaultDispenserParameters(uint dispenser, bool setSyringeSize, uint syringeSize, bool setTipType, uint tipType,
            bool setPullbackVolume, uint pullbackVolume, out CommandType commandType, out string commandString)
        {
            // Each value stays 0 unless its flag is true, so an unset syringe size or tip type is
            // sent as 0.
            var sSyringeSize = 0u;
            var sTipType = 0u;
            var sPullbackVolume = 0u;

            if (setSyringeSize)
            {
                sSyringeSize = syringeSize;
            }
            if (setTipType)
            {
                sTipType = tipType;
            }
            if (setPullbackVolume)
            {
                sPullbackVolume = pullbackVolume;
            }
            // The pullback flag is passed on so it decides whether the pullback field is written
            // at all. The slope, the four speeds and the tip position are not passed, so the
            // formatter writes its defaults of 0 for them.
            commandString = FormatSetDefaultDispenserParameters(dispenser, sSyringeSize, sTipType, setPullbackVolume, sPullbackVolume);

            commandType = CommandType.SetNonVolatileParameters;
        }

        /// <summary>
        /// Set the default dispenser parameter for dispenser in slot <paramref name="dispenser"/>: 
        /// If not set: @syringeSize = tip type = tip position = 0. Pullback volume is not set
        /// </summary>
        public static void SetDefaultDispenserParameters(uint dispenser, uint slope, uint startSpeed,
            uint topSpeed, uint aspirateSpeed, uint cutoffSpeed, uint syringeSize, uint tipType, DispenserTipPosition defaultTipPosition,
            out CommandType commandType, out string commandString)
        {
            // No pullback field is written, because setPullbackVolume is passed as false.
            commandType = CommandType.SetNonVolatileParameters;

            commandString = FormatSetDefaultDispenserParameters(dispenser, syringeSize, tipType, false, 0, slope, startSpeed,
                topSpeed, aspirateSpeed, cutoffSpeed, ConvertDispenserTipPositionToUint(defaultTipPosition));
        }

        /// <summary>
        /// Set the default dispenser parameter for dispenser in slot <paramref name="dispenser"/>: 
        /// If not set: @syringeSize = tip type = tip position = 0. 
        /// </summary>
        /// <param name="dispenser"></param>
        /// <param name="slope"></param>
        /// <param name="startSpeed"></param>
        /// <param name="topSpeed"></param>
        /// <param name="aspirateSpeed"></param>
        /// <param name="cutoffSpeed"></param>
        /// <param name="syringeSize"></param>
        /// <param name="tipType"></param>
        /// <param name="defaultTipPosition"></param>
        /// <param name="pullbackVolume">pullback volume in uL</param>
        /// <param name="commandType"></param>
        /// <param name="commandString"></param>
        public static void SetDefaultDispenserParameters(uint dispenser, uint slope, uint startSpeed,
            uint topSpeed, uint aspirateSpeed, uint cutoffSpeed, uint syringeSize, uint tipType, DispenserTipPosition defaultTipPosition, uint pullbackVolume,
            out CommandType commandType, out string commandString)
        {
            // The pullback volume is always written as the tenth value, because setPullbackVolume
            // is passed as true.
            commandType = CommandType.SetNonVolatileParameters;

            commandString = FormatSetDefaultDispenserParameters(dispenser, syringeSize, tipType, true, pullbackVolume,
                slope, startSpeed, topSpeed, aspirateSpeed, cutoffSpeed, ConvertDispenserTipPositionToUint(defaultTipPosition));
        }

        /// <summary>
        /// Writes 'PAR 1' and then dispenser, slope, start, top, aspirate and cutoff speeds,
        /// syringe size, tip type and tip position, with the pullback volume optionally last. The
        /// parameter order differs from the output order: syringe size and tip type are second and
        /// third in the signature but seventh and eighth on the wire. For example dispenser 1 with
        /// only syringe size 250 gives 'PAR 1 1 0 0 0 0 0 250 0 0'.
        /// </summary>
        static string FormatSetDefaultDispenserParameters(uint dispenser, 
                                                uint syringeSize = 0,
                                                uint tipType = 0, 
                                                bool setPullbackVolume = false, uint pullbackVolume = 0,
                                                uint slope = 0, uint startSpeed = 0,
                                                uint topSpeed = 0, uint aspirateSpeed = 0, uint cutoffSpeed = 0,
                                                uint defaultTipPosition = 0)
        {
            var cmd = new StringBuilder();
            cmd.Append(GetNonVolatileParametersCmdPrefix(NonVolatileParameters.DefaultDispenserParameters));
            
            cmd.Append(SpaceCharacter);
            cmd.Append(dispenser);

            cmd.Append(SpaceCharacter);
            cmd.Append(slope);

            cmd.Append(SpaceCharacter);
            cmd.Append(startSpeed);

            cmd.Append(SpaceCharacter);
            cmd.Append(topSpeed);

            cmd.Append(SpaceCharacter);
            cmd.Append(aspirateSpeed);

            cmd.Append(SpaceCharacter);
            cmd.Append(cutoffSpeed);

            cmd.Append(SpaceCharacter);
            cmd.Append(syringeSize);

            cmd.Append(SpaceCharacter);
            cmd.Append(tipType);
            
            cmd.Append(SpaceCharacter);
            cmd.Append(defaultTipPosition);

            // Appended only when requested, so the command carries either nine or ten values after
            // 'PAR 1'.
            if (setPullbackVolume)
            {
                cmd.Append(SpaceCharacter);
                cmd.Append(pullbackVolume);
            }

            return cmd.ToString();
        }

        /// <summary>
        /// The layout is 'LFI position wavelength bandwidth description' followed by a timestamp.
        /// The description has its spaces replaced by '&amp;' so it stays a single token, and the
        /// timestamp takes two tokens, the date and then the time with seconds. For example
        /// position 2, wavelength 560, bandwidth 10 and description 'green dye' give 'LFI 2 560 10
        /// green&amp;dye' followed by the date and time.
        /// </summary>
        static string ParseCmdDefineFilter(uint filterPosition, uint wavelength, uint bandwidth, string description, DateTime timeStamp)
        {
            var cmd = new StringBuilder();
            cmd.Append(CommandTypeToString(CommandType.LogFilter));

            cmd.Append(SpaceCharacter);
            cmd.Append(filterPosition);

            cmd.Append(SpaceCharacter);
            cmd.Append(wavelength);

            cmd.Append(SpaceCharacter);
            cmd.Append(bandwidth);

            cmd.Append(SpaceCharacter);
            cmd.Append(ToInstrumentString(description));

            cmd.Append(SpaceCharacter);
            cmd.Append(ToInstrumentDateTime(timeStamp));

            return cmd.ToString();
        }

        /// <summary>
        /// The set used by IsSyringeSizeValid for an exact membership test: 50 passes and 75 does
        /// not.
        /// </summary>
        static private readonly uint[] AllowedSyringeSizes = new uint[] { 50, 100, 250, 500, 1000, 2500, 5000 };

        static private bool IsSyringeSizeValid(uint syringeSize)
        {
            return AllowedSyringeSizes.Contains(syringeSize);
        }

        /// <summary>
        /// Produces 'PAR' plus the enum's integer value, for example 'PAR 1' for
        /// DefaultDispenserParameters and 'PAR 9' for SerialPortBaudrate.
        /// </summary>
        public static string GetNonVolatileParametersCmdPrefix(NonVolatileParameters parameterset)
        {
            var cmd = new StringBuilder();
            cmd.Append(CommandTypeToString(CommandType.SetNonVolatileParameters));
            cmd.Append(InstrumentCmdParser.SpaceCharacter);
            cmd.Append(((int) parameterset).ToString());
            return cmd.ToString();
        }

        /// <summary>
        /// Formats with the en-US culture, so the float always uses '.' as the decimal separator
        /// whatever the current culture. For example ResultScalingFactorForCurrentMeasurementMethod
        /// with 1.25 gives 'PAR 4 1.25'. The parameter number is written directly rather than
        /// through GetNonVolatileParametersCmdPrefix, with the same prefix as a result.
        /// </summary>
        public static void SetScalingFactoryParameters(NonVolatileParameters parameter, float scalingFactor, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.SetNonVolatileParameters;
            commandString = String.Format(CultureInfo.GetCultureInfo("en-US"),
                                            "{0} {1} {2}", CommandTypeToString(CommandType.SetNonVolatileParameters), (int)parameter, scalingFactor);
        }

        /// <summary>
        /// Writes 'DIS dispenser volume'.
        /// </summary>
        public static void ParseCmdDispense(uint dispenser, uint volume, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.Dispense;
            commandString = String.Format("{0} {1} {2}", CommandTypeToString(commandType), dispenser, volume);
        }

        /// <summary>
        /// Reads tokens 1 to 4 as dispenser, reference time, row and column; a shorter reply throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static void ParseRpyDispense(string response, out uint dispenser, out uint refTime, out uint row, out uint column)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            dispenser = Convert.ToUInt32(responseTokens[1]);
            refTime = Convert.ToUInt32(responseTokens[2]);
            row = Convert.ToUInt32(responseTokens[3]);
            column = Convert.ToUInt32(responseTokens[4]);
        }


        public static void ParseCmdMeasure(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.Measure;
            commandString = CommandTypeToString(commandType);
        }

        /// <summary>
        /// A single dispense: 'DME dispenser volume iteration'.
        /// </summary>
        public static void ParseCmdDispenseMeasure(uint dispenser, uint volume, uint dispenseIteration, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.DispenseMeasure;
            commandString = String.Format("{0} {1} {2} {3}", CommandTypeToString(commandType), dispenser, volume, dispenseIteration);
        }

        /// <summary>
        /// Builds several dispenses in one command. Each tuple appends its three items in order, so
        /// two tuples give six numbers after 'DME'. A null or empty sequence throws
        /// ArgumentOutOfRangeException instead of returning an empty command.
        /// </summary>
        public static void ParseCmdDispenseMeasure(IEnumerable<Tuple<uint, uint, uint>> dispenses, 
                                                    out CommandType commandType, out string commandString)
        {
            if((dispenses != null) &&(dispenses.Count() > 0))
            {
                commandType = CommandType.DispenseMeasure;
                var sb = new StringBuilder(String.Format("{0}", CommandTypeToString(commandType)));
                foreach (var dispense in dispenses)
                {
                    sb.Append(String.Format(" {0} {1} {2}", dispense.Item1, dispense.Item2, dispense.Item3));
                }
                commandString = sb.ToString();
            }
            else
            {
                throw new ArgumentOutOfRangeException("Unable to parser DME");
            }
        }        

        /// <summary>
        /// Reads token 1 of a MEA data line as the format number. The cast does not check the
        /// value, so an unknown format comes back as a bare integer in MEAFormats.
        /// </summary>
        public static MEAFormats GetMeasureResponseFormat(string response)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            return (MEAFormats)Convert.ToInt32(responseTokens[1]);
        }

        /// <summary>
        /// Token 2 is the saturation flag (0 is false, any other integer true) and token 3 is the
        /// result, parsed as a double with '.' as the decimal separator. Tokens 4 to 8 are
        /// reference time, row, column, kinetic cycle and wavelength.
        /// </summary>
        public static void ParseRpyMeasureWithNoOptionalParameters(string response, out bool isSaturated, out double result, 
                                out uint refTime, out uint row, out uint column, out uint kinetic, out uint wavelength)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            isSaturated = StringtoFlag(responseTokens[2]);
            result = StringToDouble(responseTokens[3]);
            refTime = Convert.ToUInt32(responseTokens[4]);
            row = Convert.ToUInt32(responseTokens[5]);
            column = Convert.ToUInt32(responseTokens[6]);
            kinetic = Convert.ToUInt32(responseTokens[7]);
            wavelength = Convert.ToUInt32(responseTokens[8]);
        }

        /// <summary>
        /// Same fields as the plain format, plus an emission wavelength in token 9.
        /// </summary>
        public static void ParseRpyMeasureWithEmissionWL(string response, out bool isSaturated, out double result,
                        out uint refTime, out uint row, out uint column, out uint kinetic, out uint wavelength, 
                        out uint emissionWL)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            isSaturated = StringtoFlag(responseTokens[2]);
            result = StringToDouble(responseTokens[3]);
            refTime = Convert.ToUInt32(responseTokens[4]);
            row = Convert.ToUInt32(responseTokens[5]);
            column = Convert.ToUInt32(responseTokens[6]);
            kinetic = Convert.ToUInt32(responseTokens[7]);
            wavelength = Convert.ToUInt32(responseTokens[8]);
            emissionWL = Convert.ToUInt32(responseTokens[9]);
        }

        /// <summary>
        /// The result is read as a float rather than a double. Tokens 4 to 9 are as in the
        /// emission-wavelength format, token 10 is the polarisation letter and token 11 is the G
        /// factor.
        /// </summary>
        public static void ParseRpyMeasureWithPolarisation(string response, out bool isSaturated, out float result, 
                                out uint refTime, out uint row, out uint column, out uint kinetic, out uint wavelength, 
                                out uint emissionWL, out Polarization polarization,  out float gFactor)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            isSaturated = StringtoFlag(responseTokens[2]);
            result = StringToFloat(responseTokens[3]);
            refTime = Convert.ToUInt32(responseTokens[4]);
            row = Convert.ToUInt32(responseTokens[5]);
            column = Convert.ToUInt32(responseTokens[6]);
            kinetic = Convert.ToUInt32(responseTokens[7]);
            wavelength = Convert.ToUInt32(responseTokens[8]);
            emissionWL = Convert.ToUInt32(responseTokens[9]);

            // Only an exact uppercase 'V' means vertical; any other text, including 'v', is taken
            // as horizontal.
            if (responseTokens[10] == /*Vertical*/"V")
            {
                polarization = Polarization.Vertical;
            }
            else
            {
                polarization = Polarization.Horizontal;
            }
           
            gFactor = StringToFloat(responseTokens[11]);
        }

        /// <summary>
        /// Token 10 carries the decay value after the emission wavelength, and the result is read
        /// as a float.
        /// </summary>
        public static void ParseRpyMeasureWithTFRDecay(string response, out bool isSaturated, out float result, 
            out uint refTime, out uint row, out uint column, out uint kinetic, out uint wavelength, out uint emissionWL, out uint decay)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            isSaturated = StringtoFlag(responseTokens[2]);
            result = StringToFloat(responseTokens[3]);
            refTime = Convert.ToUInt32(responseTokens[4]);
            row = Convert.ToUInt32(responseTokens[5]);
            column = Convert.ToUInt32(responseTokens[6]);
            kinetic = Convert.ToUInt32(responseTokens[7]);
            wavelength = Convert.ToUInt32(responseTokens[8]);
            emissionWL = Convert.ToUInt32(responseTokens[9]);
            decay = Convert.ToUInt32(responseTokens[10]);
        }

        /// <summary>
        /// Same token layout as the plain format, but the result is parsed as a float.
        /// </summary>
        public static void ParseRpyMeasurePremilinaryLuminometric(string response, out bool isSaturated, out float result, 
                                out uint refTime, out uint row, out uint column, out uint kinetic, out uint wavelength)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            isSaturated = StringtoFlag(responseTokens[2]);
            result = StringToFloat(responseTokens[3]);
            refTime = Convert.ToUInt32(responseTokens[4]);
            row = Convert.ToUInt32(responseTokens[5]);
            column = Convert.ToUInt32(responseTokens[6]);
            kinetic = Convert.ToUInt32(responseTokens[7]);
            wavelength = Convert.ToUInt32(responseTokens[8]);
        }

        /// <summary>
        /// Reads the dispensing fields from tokens 2 to 5, skipping token 1.
        /// </summary>
        public static void ParseRpyDispenseMeasureDispensing(string response,  out uint dispenser, out uint refTime, out uint row, out uint column, out bool end)
        {
            end = true;
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            dispenser = Convert.ToUInt32(responseTokens[2]);
            refTime = Convert.ToUInt32(responseTokens[3]);
            row = Convert.ToUInt32(responseTokens[4]);
            column = Convert.ToUInt32(responseTokens[5]);
        }
        
        /// <summary>
        /// Sends the given voltage number unchanged after 'PMT'.
        /// </summary>
        public static void ParseCmdPSetPmtVoltage(uint voltage, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.SetPMTVoltage;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), voltage);
        }

        /// <summary>
        /// NotSet returns false with an empty command string. Other ranges map High to 1, MedHigh
        /// to 2, MedLow to 3 and Low to 4, and an unlisted enum value throws ArgumentException from
        /// DynamicRangeTypeToUint.
        /// </summary>
        public static bool ParseCmdPSetPmtVoltage(DynamicRangeType dynamicRange, out CommandType commandType, out string commandString)
        {
            bool checkInput = true;
            commandType = CommandType.SetPMTVoltage;

            if (dynamicRange == DynamicRangeType.NotSet)
            {
                commandString = string.Empty;
                checkInput = false;
            }
            else
            {
                commandString = String.Format("{0} {1}", CommandTypeToString(commandType), DynamicRangeTypeToUint(dynamicRange));
            }

            return checkInput;
        }


        /// <summary>
        /// Luminometric ranges map High to 1, Med to 2 and Low to 4, so 3 is never produced. NotSet
        /// returns false with an empty string.
        /// </summary>
        public static bool ParseCmdPSetPmtVoltage(LuminometricDynamicRangeType dynamicRange, out CommandType commandType, out string commandString)
        {
            bool checkInput = true;
            commandType = CommandType.SetPMTVoltage;

            if (dynamicRange == LuminometricDynamicRangeType.NotSet)
            {
                commandString = string.Empty;
                checkInput = false;
            }
            else
            {
                commandString = String.Format("{0} {1}", CommandTypeToString(commandType), LuminometricDynamicRangeTypeToUint(dynamicRange));
            }

            return checkInput;            
        }
        
        /// <summary>
        /// Writes 'PMT 0' through the numeric overload.
        /// </summary>
        public static void ParseCmdPSetDefaultPmtVoltage(out CommandType commandType, out string commandString)
        {
            ParseCmdPSetPmtVoltage(PMT_DEFAULT, out commandType, out commandString);
        }

        public static void ParseCmdPlateIn(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.PlateIn;
            commandString = CommandTypeToString(commandType);
        }

        /// <summary>
        /// Token 1 gives plate presence and token 2 the waste-well state. Any non-zero integer
        /// counts as true, and a non-numeric token throws FormatException.
        /// </summary>
        public static void ParseRpyPlateIn(string response, out bool isPlateIn, out bool isWasteWellsInserted)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            if (Convert.ToInt32(responseTokens[1]) == 0)
            { isPlateIn = false; }
            else
            { isPlateIn = true; }
            if (Convert.ToInt32(responseTokens[2]) == 0)
            { isWasteWellsInserted = false; }
            else
            { isWasteWellsInserted = true; }
        }

        public static void ParseCmdPlateOut(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.PlateOut;
            commandString = CommandTypeToString(commandType);
        }

        #region Dispensing API

        /// <summary>
        /// Prime, empty and wash all take the dispenser first; wash adds a cycle count and a soak
        /// time after it.
        /// </summary>
        public static void ParseCmdPrime(uint dispenser, uint volume, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.Prime;
            commandString = string.Format("{0} {1} {2}", CommandTypeToString(commandType), dispenser, volume);
        }


        public static void ParseCmdEmpty(uint dispenser, uint volume, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.Empty;
            commandString = string.Format("{0} {1} {2}", CommandTypeToString(commandType), dispenser, volume);
        }

        public static void ParseCmdWash(uint dispenser, uint cycles, uint soakTime, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.Wash;
            commandString = string.Format("{0} {1} {2} {3}", CommandTypeToString(commandType), dispenser, cycles, soakTime);
        }
        #endregion
        /// <summary>
        /// Turns the well selection grid into one or more SEL lines, each within cmdMaxLength. The
        /// hex masks come from BoolArrayToHexMaskConverter with a budget of cmdMaxLength minus the
        /// prefix length. Both prefixes, 'SEL 1 ' and 'SEL 0 ', are six characters, so a limit of
        /// 64 leaves 58 characters for every mask. Only the first line carries check flag 1, and if
        /// the converter returns no masks the result is an empty list.
        /// </summary>
        public static IEnumerable<string> ParseCmdSelectMeasurePoints(bool[,] wellGrid,
                                    IEnumerable<Point2D> wellLocations,
                                    uint numberOfColumnsInPlate,
                                    uint numberOfRowsInPlate,
                                    uint cmdMaxLength,
                                    out CommandType commandType)
        {
            commandType = CommandType.SelectMeasurePoints;
            var checkInput = true; 

            var commandPrefix = string.Format("{0} {1} ", CommandTypeToString(commandType), Flag2String(checkInput)); 
            
            // cmdMaxLength must be at least 6, the prefix length, because this budget is computed
            // in unsigned arithmetic.
            var hexMaskMaxLength = cmdMaxLength - (uint)commandPrefix.Length;
            var hexMasks = Brimerel.MIP.Platform.Common.BoolArrayToHexMaskConverter.BoolArrayToHexMasks(
                                                            wellGrid,
                                                            hexMaskMaxLength, wellLocations, 
                                                            numberOfColumnsInPlate,
                                                            numberOfRowsInPlate,
                                                            true, true).ToList();
            var cmdStrings = new List<string>();
            var numberOfLines = hexMasks.Count;
            if (numberOfLines > 0)
            {
                // First hexmask must have a command prefix with check input = 1
                cmdStrings.Add(string.Format("{0}{1}", commandPrefix, hexMasks[0]));
                
                if (numberOfLines > 1)
                {
                    // The others must have a command prefix with check input = 0
                    checkInput = false;
                    commandPrefix = string.Format("{0} {1} ", CommandTypeToString(commandType), Flag2String(checkInput)); 
                    foreach (var hexMask in hexMasks.Skip(1))
                    {
                        cmdStrings.Add(string.Format("{0}{1}", commandPrefix, hexMask));
                    }
                }
            }
            return cmdStrings;
        }
        /// <summary>
        /// Writes the ten plate geometry values after 'PLA' in parameter order, unchanged and
        /// without range checks.
        /// </summary>
        public static void ParseCmdDefinePlate(uint rearLeft, uint rearTop, uint frontRight, uint frontBottom,
            uint columns, uint rows, uint wellPointsX, uint wellPointsY,
            uint pointDistance, uint dispenseOffset, out CommandType commandType, out string command)
        {
            commandType = CommandType.DefinePlate;
            var cmd = new StringBuilder();
            cmd.Append(CommandTypeToString(commandType));
            cmd.Append(' ');
            cmd.Append(rearLeft);
            cmd.Append(' ');
            cmd.Append(rearTop);
            cmd.Append(' ');
            cmd.Append(frontRight);
            cmd.Append(' ');
            cmd.Append(frontBottom);
            cmd.Append(' ');
            cmd.Append(columns);
            cmd.Append(' ');
            cmd.Append(rows);
            cmd.Append(' ');
            cmd.Append(wellPointsX);
            cmd.Append(' ');
            cmd.Append(wellPointsY);
            cmd.Append(' ');
            cmd.Append(pointDistance);
            cmd.Append(' ');
            cmd.Append(dispenseOffset);

            command = cmd.ToString();
        }
        /// <summary>
        /// Each pair adds excitation and then emission wavelength: (485, 520) and (544, 590) give
        /// 'FIL 485 520 544 590', 19 characters. It returns false with an empty string when no pair
        /// was given or the text exceeds cmdMaxLength. It does not split an overlong list across
        /// several commands the way ParseCmdSelectMeasurePoints does.
        /// </summary>
        public static bool ParseCmdSelectFluorometricWavelengths(IEnumerable<Tuple<uint, uint>> wavelengthPairs,
                                                uint cmdMaxLength, out CommandType commandType, out string cmdString)
        {
            var commandOk = false;
            commandType = CommandType.SelectFilters;            
            var sb = new StringBuilder();
            sb.Append(CommandTypeToString(commandType));
            var pairsAdded = false;
            foreach (var wavelengthPair in wavelengthPairs)
	        {
                sb.Append(SpaceCharacter);
                sb.Append(wavelengthPair.Item1);
                sb.Append(SpaceCharacter);
                sb.Append(wavelengthPair.Item2);
                pairsAdded = true;
	        }
            if ((!pairsAdded) || (sb.Length > cmdMaxLength))
            {
                cmdString = string.Empty;
            }
            else
            {
                cmdString = sb.ToString();
                commandOk = true;
            }
            return commandOk;
        }
        /// <summary>
        /// Excitation scan: 'FIL start-stop emission step'. The emission wavelength is written
        /// before the step, although the parameter order puts the step first, so 300, 400, 5 and
        /// 520 give 'FIL 300-400 520 5'.
        /// </summary>
        public static void ParseCmdSelectFluorometricExcitationSpectrum(uint excitationStartWavelength,
            uint excitationStopWavelength, uint wavelengthStep, uint emissionWavelength,
                                out CommandType commandType, out string cmdString)
        {
            commandType = CommandType.SelectFilters;
            cmdString = string.Format("{0} {1}-{2} {3} {4}",
                CommandTypeToString(commandType), excitationStartWavelength, excitationStopWavelength,
                emissionWavelength, wavelengthStep);
        }
        /// <summary>
        /// Emission scan: 'FIL excitation start-stop step', with the fixed excitation wavelength
        /// first.
        /// </summary>
        public static void ParseCmdSelectFluorometricEmissionSpectrum(uint excitationWavelength, uint emissionStartWavelength, 
                                uint emissionStopWavelength, uint wavelengthStep, 
                                out CommandType commandType, out string cmdString)
        {
            commandType = CommandType.SelectFilters;
            cmdString = string.Format("{0} {1} {2}-{3} {4}",
                CommandTypeToString(commandType), excitationWavelength, emissionStartWavelength,
                emissionStopWavelength, wavelengthStep);
        }

        /// <summary>
        /// Each wavelength adds one token. The method returns false with an empty string when the
        /// list is empty or the command would exceed cmdMaxLength.
        /// </summary>
        public static bool ParseCmdSelectLuminometricWavelengths(IEnumerable<uint> wavelengths, uint cmdMaxLength,
                                out CommandType commandType, out string cmdString)
        {
            var commandOk = false;
            commandType = CommandType.SelectFilters;
            var sb = new StringBuilder();
            sb.Append(CommandTypeToString(commandType));
            var wlAdded = false;
            foreach (var wavelength in wavelengths)
            {
                sb.Append(SpaceCharacter);
                sb.Append(wavelength);
                wlAdded = true;
            }
            if ((!wlAdded) || (sb.Length > cmdMaxLength))
            {
                cmdString = string.Empty;
            }
            else
            {
                cmdString = sb.ToString();
                commandOk = true;
            }
            return commandOk;
        }

        /// <summary>
        /// Writes 'FIL start-stop step', with no excitation or emission field.
        /// </summary>
        public static void ParseCmdSelectLuminometricSpectrum(uint startWavelength, uint stopWavelength, uint wavelengthStep,
                                    out CommandType commandType, out string cmdString)
        {
            commandType = CommandType.SelectFilters;
            cmdString = string.Format("{0} {1}-{2} {3}",
                CommandTypeToString(commandType), startWavelength, stopWavelength,
                wavelengthStep);
        }
        /// <summary>
        /// Writes 'FIL 0'.
        /// </summary>
        public static void ParseCmdSetLuminoModuleNoFilters(out CommandType commandType, out string cmdString)
        {
            commandType = CommandType.SelectFilters;
            cmdString = string.Format("{0} 0", CommandTypeToString(commandType));
        }
        /// <summary>
        /// Appends every position with no length check. An empty list gives a plain 'FIL' and a
        /// null list throws.
        /// </summary>
        public static void ParseCmdSelectLuminoModuleFilters(IList<uint> filterPositions, out CommandType commandType, out string cmdString)
        {
            commandType = CommandType.SelectFilters;
            var sb = new StringBuilder();
            sb.Append(CommandTypeToString(commandType));
            foreach (var filterPosition in filterPositions)
            {
                sb.Append(SpaceCharacter);
                sb.Append(filterPosition);
            }
            cmdString = sb.ToString();
        }

        /// <summary>
        /// Same rules as the luminometric wavelength list: false and an empty string for no
        /// wavelengths or an overlong command.
        /// </summary>
        public static bool ParseCmdSelectPhotometricWavelengths(IEnumerable<uint> wavelengths, uint cmdMaxLength,
                                    out CommandType commandType, out string cmdString)
        {
            var commandOk = false;
            commandType = CommandType.SelectFilters;            
            var sb = new StringBuilder();
            sb.Append(CommandTypeToString(commandType));
            var wlAdded = false;
            foreach (var wavelength in wavelengths)
	        {
                sb.Append(SpaceCharacter);
                sb.Append(wavelength);
                wlAdded = true;
	        }
            if ((!wlAdded) || (sb.Length > cmdMaxLength))
            {
                cmdString = string.Empty;
            }
            else
            {
                cmdString = sb.ToString();
                commandOk = true;
            }
            return commandOk;
        }
        /// <summary>
        /// Uses the same 'FIL start-stop step' layout as the luminometric spectrum.
        /// </summary>
        public static void ParseCmdSelectPhotometricSpectrum(uint startWavelength, uint stopWavelength, uint wavelengthStep,
                        out CommandType commandType, out string cmdString)
        {
            commandType = CommandType.SelectFilters;
            cmdString = string.Format("{0} {1}-{2} {3}",
                CommandTypeToString(commandType), startWavelength, stopWavelength,
                wavelengthStep);
        }
        /// <summary>
        /// The address is written in uppercase hexadecimal without a prefix, so 255 becomes 'REA B
        /// FF' and a Word read of 4096 becomes 'REA W 1000'.
        /// </summary>
        public static void ParseCmdReadByte(ReadSize readSize, uint address, out CommandType commandType, out string commandString)
        {
            var parameter = "B";
            if (readSize == ReadSize.Word)
            {
                parameter = "W";
            }

            commandType = CommandType.ReadData;
            commandString = string.Format("{0} {1} {2:X}", CommandTypeToString(commandType), parameter, address);
        }
        /// <summary>
        /// Token 1 is parsed as a decimal integer, and token 2 is returned as text without
        /// conversion.
        /// </summary>
        public static void ParseResponseReadByte(string response, out int value, out string hexString)
        {
            var tokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            value = Convert.ToInt32(tokens[1]);
            hexString = tokens[2];            
        }
        /// <summary>
        /// Reads one byte at a fixed address; ParseResponseLumiSensPresent interprets the bits of
        /// the reply.
        /// </summary>
        public static void ParseCmdIsLumiSensPresent(out CommandType commandType, out string commandString)
        {
            ParseCmdReadByte(ReadSize.Byte, 0xD205, out commandType, out commandString);
        }
        /// <summary>
        /// Examines the low five bits of the value in token 1. The base flag needs bit 1 set and
        /// bit 0 clear. The module flag is set when bits 4, 3 and 2 read 001, 010, 101 or 110. For
        /// example value 6, binary 00110, gives base present and 001 in bits 4 to 2, so the module
        /// is present too, while value 2 gives base present but 000, so no module.
        /// </summary>
        public static void ParseResponseLumiSensPresent(string response, out bool isBasePresent, out bool isLumiSensModulePresent)
        {
            int value;
            string hexString;
            ParseResponseReadByte(response, out value, out hexString);

            // A BitArray built from an int puts the least significant bit at index 0, which is
            // what the Get indices below rely on.
            var bits = new BitArray(new int[] { value });
            if (bits.Get(1) && (!bits.Get(0)))
            {
                isBasePresent = true;
            }
            else
            {
                isBasePresent = false;
            }
            // Starts false and any of the four matching patterns can set it; the patterns 000,
            // 011, 100 and 111 leave it false.
            isLumiSensModulePresent = false;
            if ((!bits.Get(4)) && (!bits.Get(3)) && ( bits.Get(2)))
            {
                isLumiSensModulePresent = true;
            }
            if ((!bits.Get(4)) && ( bits.Get(3)) && (!bits.Get(2)))
            {
                isLumiSensModulePresent = true;
            }
            if (( bits.Get(4)) && (!bits.Get(3)) && ( bits.Get(2)))
            {
                isLumiSensModulePresent = true;
            }
            if (( bits.Get(4)) && ( bits.Get(3)) && (!bits.Get(2)))
            {
                isLumiSensModulePresent = true;
            }
        }

        /// <summary>
        /// Return true if luminosensor is installed (and powered on)
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static bool ParseIsLumiSensInstalled(string response)
        {
            // Both the base check and the module check must pass; either one alone returns false.
            var isBasePresent = false;
            var isLumiSensModulePresent = false;
            
            InstrumentCmdParser.ParseResponseLumiSensPresent(response, out isBasePresent, out isLumiSensModulePresent);

            return (isBasePresent && isLumiSensModulePresent);
        }

        public static void ParseCmdGetAllReports(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = CommandTypeToString(commandType);
        }

        /// <summary>
        /// Appends each requested report number, so two reports numbered 3 and 7 give 'REP 3 7'. An
        /// empty sequence gives the same bare 'REP' as ParseCmdGetAllReports.
        /// </summary>
        public static void ParseCmdGetSelectedReports(IEnumerable<Reports> reports, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            var stb = new StringBuilder(CommandTypeToString(commandType));

            foreach (var r in reports)
            {
                stb.Append(string.Format(" {0}", (int)r));
            }

            commandString = stb.ToString();
        }

        /// <summary>
        /// Token 1 of a REP reply says which report the line belongs to; the cast accepts any
        /// integer.
        /// </summary>
        public static Reports GetReportFormat(string response)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            return (Reports)Convert.ToInt32(responseTokens[1]);
        }

        /// <summary>
        /// Returns token 2 only, so a value containing spaces is cut at the first one.
        /// </summary>
        public static void ParseReportSerialNumber(string response, out string serialNumber)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            serialNumber = (responseTokens[2]);
        }

        public static void ParseCmdGetDispenserReports(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.CurrentDispenserParameters);
        }
        /// <summary>
        /// Reads a full dispenser line from tokens 2 to 13: dispenser, slope, four speeds, syringe
        /// size, tip type, raw tip position and pullback volume, then the date and time. The tip
        /// position is cast without a range check, so this overload accepts numbers outside
        /// TipPositionVSF. Fewer than 14 tokens throws IndexOutOfRangeException.
        /// </summary>
        public static void ParseReportDispenserParameters(string response, out uint dispenser, out uint slope, out uint startSpeed,
            out uint topSpeed, out uint aspirateSpeed, out uint cutoffSpeed, out uint syringeSize, out uint tipType, out TipPositionVSF tipPosition,
            out uint pullbackVolume, out DateTime dateWhenSet)
        {
            var responseTokens = response.Trim().Split(new[] { SpaceCharacter });
            dispenser = Convert.ToUInt32(responseTokens[2]);
            slope = Convert.ToUInt32(responseTokens[3]);
            startSpeed = Convert.ToUInt32(responseTokens[4]);
            topSpeed = Convert.ToUInt32(responseTokens[5]);
            aspirateSpeed = Convert.ToUInt32(responseTokens[6]);
            cutoffSpeed = Convert.ToUInt32(responseTokens[7]);
            syringeSize = Convert.ToUInt32(responseTokens[8]);
            tipType = Convert.ToUInt32(responseTokens[9]);
            tipPosition = (TipPositionVSF)Convert.ToUInt32(responseTokens[10]);
            pullbackVolume = Convert.ToUInt32(responseTokens[11]);
            var timeString = string.Format("{0} {1}", responseTokens[12], responseTokens[13]);
            dateWhenSet = FromInstrumentDateTime(timeString);
        }
        /// <summary>
        /// Wraps the raw parser and converts the tip position to InstrumentTipPosition. A number
        /// outside the eight known positions throws ArgumentOutOfRangeException here, even though
        /// the raw overload accepts it.
        /// </summary>
        public static void ParseReportDispenserParameters(string response, out uint dispenser, out uint slope, out uint startSpeed,
            out uint topSpeed, out uint aspirateSpeed, out uint cutoffSpeed, out uint syringeSize, out uint tipType, out InstrumentTipPosition tipPosition,
            out uint pullbackVolume, out DateTime dateWhenSet)
        {
            TipPositionVSF tipPositionVsf;
            ParseReportDispenserParameters(response, out dispenser, out slope, out startSpeed, out topSpeed, out aspirateSpeed, out cutoffSpeed,
                out syringeSize, out tipType, out tipPositionVsf, out pullbackVolume, out dateWhenSet);
            tipPosition = ConvertToDomainValue(tipPositionVsf);
        }

        /// <summary>
        /// Parses the whole line to return only the dispenser number, so a malformed later field
        /// still throws.
        /// </summary>
        public static void ParseReportDispenser(string response, out uint dispenser)
        {
            uint slope;
            uint startSpeed;
            uint topSpeed;
            uint aspirateSpeed;
            uint cutoffSpeed;
            uint syringeSize;
            uint tipType;
            TipPositionVSF tipPosition;
            uint pullbackVolume;
            DateTime dateWhenSet;
            ParseReportDispenserParameters(response, out dispenser, out slope, out startSpeed, out topSpeed, out aspirateSpeed, out cutoffSpeed, out syringeSize,
                 out tipType, out tipPosition, out pullbackVolume, out dateWhenSet);
        }

        /// <summary>
        /// Like the serial number, only token 2 is used, so a name with spaces yields just its
        /// first word.
        /// </summary>
        public static void ParseReportInstrumentName(string response, out string instrumentName)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            instrumentName = (responseTokens[2]);
        }

        public static void ParseCmdGetResultScalingFactors(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}",
                CommandTypeToString(commandType), (int)Reports.ResultScalingFactors);
        }

        /// <summary>
        /// Token 2 is the method number, token 3 the scaling factor with a '.' decimal point, and
        /// tokens 4 and 5 the date and time.
        /// </summary>
        public static void ParseReportResultScalingFactor(string response, out MeasureMethod method, out float scalingFactor, out DateTime dateWhenSet)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            method = (MeasureMethod)Convert.ToInt32(responseTokens[2]);
            scalingFactor = StringToFloat(responseTokens[3]);
            string timeString = String.Format("{0} {1}", responseTokens[4], responseTokens[5]);
            dateWhenSet = FromInstrumentDateTime(timeString);
        }
        /// <summary>
        /// Reads method, voltage, date and time from tokens 2 to 5, in the same layout as the
        /// scaling-factor report.
        /// </summary>
        public static void ParseReportDefaultPMTVoltages(string response, out MeasureMethod method, out uint voltage, out DateTime dateWhenSet)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            method = (MeasureMethod)Convert.ToInt32(responseTokens[2]);
            voltage = Convert.ToUInt32(responseTokens[3]);
            string timeString = String.Format("{0} {1}", responseTokens[4], responseTokens[5]);
            dateWhenSet = FromInstrumentDateTime(timeString);
        }
        /// <summary>
        /// Token 2 selects the curve, token 3 is a signed position and token 4 the float value at
        /// that point; one line carries one point of one curve.
        /// </summary>
        public static void ParseReportGratingPositionCalibCurves(string response, out GratingCurveType curve, out int position, out float value)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            curve = (GratingCurveType)Convert.ToUInt32(responseTokens[2]);
            position = Convert.ToInt32(responseTokens[3]);
            value = StringToFloat(responseTokens[4]);
        }

        /// <summary>
        /// Reads one point of a relative excitation curve: curve number, wavelength and a float
        /// excitation value.
        /// </summary>
        public static void ParseReportRelativeExitationSpecCurves(string response, out RESCurveType curve, out uint waveLength, out float excitation)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            curve = (RESCurveType)Convert.ToUInt32(responseTokens[2]);
            waveLength = Convert.ToUInt32(responseTokens[3]);
            excitation = StringToFloat(responseTokens[4]);
        }
        /// <summary>
        /// Reads one point of a lamp power curve: curve number, wavelength and an integer power
        /// value.
        /// </summary>
        public static void ParseReportLampOutputPowerLevelCurves(string response, out LampOutputPowerWaveType curve, out uint waveLength, out uint power)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            curve = (LampOutputPowerWaveType)Convert.ToUInt32(responseTokens[2]);
            waveLength = Convert.ToUInt32(responseTokens[3]);
            power = Convert.ToUInt32(responseTokens[4]);
        }
        /// <summary>
        /// Reads one point of an emission response curve; the response is parsed with '.' as the
        /// decimal separator.
        /// </summary>
        public static void ParseReportRelativeFluoroEmissionSpectralCurves(string response, out RFESCurveType curve, out uint waveLength, out float resp)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            curve = (RFESCurveType)Convert.ToUInt32(responseTokens[2]);
            waveLength = Convert.ToUInt32(responseTokens[3]);
            resp = StringToFloat(responseTokens[4]);
        }
        /// <summary>
        /// Reads one point of the PMT gain table: the DAC value in token 2 and the gain in token 3.
        /// </summary>
        public static void ParseReportPmtGainVsDacValue(string response, out uint dacVal, out float pmtGain)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            dacVal = Convert.ToUInt32(responseTokens[2]);
            pmtGain = StringToFloat(responseTokens[3]);
        }
        public static void ParseCmdGetLuminometricFilters(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.LuminometricUserFilters);
        }

        public static void ParseCmdGetMechAndElectParamsDefaultPlateParams(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.MechAndElectParamsDefaultPlateParams);
        }
        /// <summary>
        /// Reads ten numbers from tokens 2 to 11 and the change date from tokens 12 and 13. Tokens
        /// 2 to 5 and 10 to 11 are divided by 100, while tokens 6 to 9 are kept as read, so list
        /// positions 0 to 3 and 8 to 9 are scaled and 4 to 7 are not. For example '12345' at token
        /// 2 becomes 123.45 at position 0, and '12' at token 6 stays 12 at position 4.
        /// </summary>
        public static void ParseReportMechAndElectParamsDefaultPlateParams(string response, out List<float> values, out DateTime dateWhenChanged)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            var resValues = new List<float>();
            for (int i = 2; i < 12; i++)
            {
                if ((i == 2) || (i == 3) ||
                    (i == 4) || (i == 5) ||
                    (i == 10) || (i == 11))
                {
                    resValues.Add(StringToFloat(responseTokens[i]) / 100.0f);
                }
                else
                {
                    resValues.Add(StringToFloat(responseTokens[i]));
                }

            }
            values = resValues;
            dateWhenChanged = FromInstrumentDateTime(String.Format("{0} {1}", responseTokens[12], responseTokens[13]));
        }

        public static void ParseCmdGetMechAndElectHeatingElements(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.TemperatureControlParameters);
        }

        /// <summary>
        /// Reads one heating element line: the element number in token 2; offset, slope start and
        /// slope in tokens 3 to 5, each divided by 100; and the date from tokens 6 and 7. If the
        /// supplied dictionary has raw data for that element, its temperature is divided by 10 and
        /// stored; otherwise this method leaves Temperature unset. For example a slope token of 250
        /// gives 2.5, and a raw temperature of 372 gives 37.2.
        /// </summary>
        public static void ParseReportMechAndElectParamsHeatingElements(string response, Dictionary<TemperatureElements, TemperatureRawData> temperatureData,
                                                                out TemperatureElements element, out HeatingElementParameter parameters)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            // Convert.ToInt16 followed by the enum cast keeps element numbers outside 0 to 3 as
            // plain numbers, which then find no entry in the dictionary lookup.
            element = (TemperatureElements)Convert.ToInt16(responseTokens[2]);
            HeatingElementParameter elementParameters = new HeatingElementParameter()
            {
                Offset = (StringToFloat(responseTokens[3]))/100.0f,
                SlopeStart = (StringToFloat(responseTokens[4]))/100.0f,
                Slope = (StringToFloat(responseTokens[5]))/100.0f,
                LastChange = FromInstrumentDateTime(String.Format("{0} {1}", responseTokens[6], responseTokens[7])),
            };
            TemperatureRawData tempRawData;
            if (temperatureData.TryGetValue(element, out tempRawData))
            {
                elementParameters.Temperature = tempRawData.Temperature/10.0f;
            }                
            parameters = elementParameters; 
        }
        /// <summary>
        /// The description token has '&amp;' turned back into spaces, reversing what
        /// ParseCmdDefineFilter wrote; an '&amp;' that was in the original description also comes
        /// back as a space.
        /// </summary>
        public static void ParseReportLuminometricUserFilter(string response, out uint filterPosition, out uint wavelength, out uint halfBandwidth, out string description, out DateTime creationDate)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            filterPosition = Convert.ToUInt32(responseTokens[2]);
            wavelength = Convert.ToUInt32(responseTokens[3]);
            halfBandwidth = Convert.ToUInt32(responseTokens[4]);
            description = FromInstrumentString(responseTokens[5]);
            string timeString = String.Format("{0} {1}", responseTokens[6], responseTokens[7]);
            creationDate = FromInstrumentDateTime(timeString);
        }
        public static void ParseCmdGetMechAndElectParamsPlateMotors(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.MechAndElectParamsPlateMotors);
        }
        /// <summary>
        /// Reads twelve values and a date from tokens 2 to 15. The two calibrated values are
        /// divided by 100000 as floats. The plate-out adjustments are divided by 100 in integer
        /// arithmetic, which truncates toward zero, so -250 gives -2 and 199 gives 1. The rest are
        /// used as read, and every integer token must fit in Int16 or Convert throws
        /// OverflowException.
        /// </summary>
        public static void ParseReportMechAndElectParamsPlateMotors(string response,
                    out float calibratedX, out float calibratedY, out int alignX, out int alignY, out int xOffsetTopPhotoMetricFluo,
                    out int xOffsetBottomFluo, out int yOffsetTopPhotometricFluo, out int yOffsetBottomFluo,
                    out int xPlateOutPosAdjustment, out int yPlateOutAdjustment,
                    out int xMotorHomeSensOffsetLumi, out int yMotorHomeSensOffsetLumi, out DateTime lumiOffsetCalibrationDate)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            calibratedX = StringToFloat(responseTokens[2]) / 100000.0f;
            calibratedY = StringToFloat(responseTokens[3]) / 100000.0f;
            alignX = Convert.ToInt16(responseTokens[4]);
            alignY = Convert.ToInt16(responseTokens[5]);
            xOffsetTopPhotoMetricFluo = Convert.ToInt16(responseTokens[6]);
            xOffsetBottomFluo = Convert.ToInt16(responseTokens[7]);
            yOffsetTopPhotometricFluo = Convert.ToInt16(responseTokens[8]);
            yOffsetBottomFluo = Convert.ToInt16(responseTokens[9]);
            xPlateOutPosAdjustment = Convert.ToInt16(responseTokens[10]) / 100;
            yPlateOutAdjustment = Convert.ToInt16(responseTokens[11]) / 100;
            xMotorHomeSensOffsetLumi = Convert.ToInt16(responseTokens[12]);
            yMotorHomeSensOffsetLumi = Convert.ToInt16(responseTokens[13]);
            string timeString = String.Format("{0} {1}", responseTokens[14], responseTokens[15]);
            lumiOffsetCalibrationDate = FromInstrumentDateTime(timeString);
        }
        public static void ParseCmdGetMechAndElectParamsGratingControlsOffset(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.MechAndElectParamsGratingControlsOffset);
        }
        /// <summary>
        /// Every token after the report number becomes one value, so the list length follows the
        /// reply; each token must fit in Int16.
        /// </summary>
        public static void ParseReportMechAndElectParamsGratingControlsOffset(string response, out List<int> values)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter }).Skip(2);
            var resValues = new List<int>();

            foreach(var tok in responseTokens)
            {
                resValues.Add((int)(Convert.ToInt16(tok)));
            }

            values = resValues;
        }

        public static void ParseCmdGetMechAndElectParamsGratingControlsHomeReference(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.MechAndElectParamsGratingControlsHomeReference);
        }
        /// <summary>
        /// Reads four sign-and-magnitude pairs at tokens 2-3, 4-5, 6-7 and 8-9. A sign token of 1
        /// keeps the magnitude positive and any other number negates it, so '1 120 0 45 1 7 2 30'
        /// gives 120, -45, 7 and -30. The reply needs at least ten tokens.
        /// </summary>
        public static void ParseReportMechAndElectParamsGratingControlsHomeReference(string response, out List<int> values)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            var resValues = new List<int>();

            for(int i = 2; i<=8; i += 2)
            {
                resValues.Add((Convert.ToInt16(responseTokens[i]) == 1) ?
                    (Convert.ToInt16(responseTokens[i + 1])) :
                    (Convert.ToInt16(responseTokens[i + 1]) * (-1)));
            }
            values = resValues;
        }
        public static void ParseCmdGetMechAndElectParamsGratingControlsConst(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.MechAndElectParamsGratingControlsConst);
        }
        /// <summary>
        /// Every token after the report number is parsed as a float with a '.' decimal point.
        /// </summary>
        public static void ParseReportMechAndElectParamsGratingControlsConst(string response, out List<float> values)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter }).Skip(2);
            var resValues = new List<float>();

            foreach (var tok in responseTokens)
            {
                resValues.Add(StringToFloat(tok));
            }
            values = resValues;
        }

        public static void ParseCmdGetAvailableMeasurementMethods(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.AvailableMeasurementMethods);
        }

        /// <summary>
        /// Each token after the report number is cast to MeasureMethod without a range check.
        /// </summary>
        public static void ParseReportAvailabeMeasurementMethods(string response, out IEnumerable<MeasureMethod> measureMethods)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter }).Skip(2);
            var values = new List<MeasureMethod>();
            
            foreach (var tok in responseTokens)
            {
                values.Add((MeasureMethod)Convert.ToInt32(tok));
            }
            measureMethods = values;
        }
        public static void ParseCmdGetMeasurementParamsADConverterSteps(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.MeasurementParamsADConverter);
        }

        /// <summary>
        /// Tokens after the report number are returned as raw strings, with no numeric conversion.
        /// </summary>
        public static void ParseReportMeasurementParamsADConverterPosSteps(string response, out List<string> values)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter }).Skip(2);
            var resValues = new List<string>();
            foreach(var tok in responseTokens)
            {
                resValues.Add(tok);
            }
            values = resValues;
        }

        public static void ParseCmdGetActualMotorPosSteps(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.ActualMotorPosSteps);
        }
        /// <summary>
        /// Like the A/D converter report, the tokens are handed back as strings in reply order.
        /// </summary>
        public static void ParseReportActualMotorPosSteps(string response, out List<string> values)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter }).Skip(2);
            var resValues = new List<string>();
            foreach (var tok in responseTokens)
            {
                resValues.Add(tok);
            }
            values = resValues;
        }
        public static void ParseCmdGetStartupStatus(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.StartupStatus);
        }
        /// <summary>
        /// Token 2 is the item number and token 3 its value, read as an unsigned 64-bit number.
        /// </summary>
        public static void ParseReportStartupStatus(string response, out uint item, out ulong value)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            item = Convert.ToUInt32(responseTokens[2]);
            value = Convert.ToUInt64(responseTokens[3]);
        }
        /// <summary>
        /// Item 0 is a tick count: the status is fixed at WARNING and the value is passed out as
        /// tick. Any other item is a check whose value maps to OK, WARNING, FAILURE or NONE, with
        /// tick set to 0. For example item 0 with value 123456 gives tick 123456, and item 3 with
        /// value 2 gives check 3 with FAILURE.
        /// </summary>
        public static void ParseReportStartupStatus(string response, out uint check, out CheckStatus status, out bool isCheck, out ulong tick)
        {
            uint item;
            ulong value;
            ParseReportStartupStatus(response, out item, out value);
            check = item;
            if (IsStartupCheckItem((int)item))
            {
                status = ConvertToCheckStatus((int)value);
                tick = 0;
                isCheck = true;
            }
            else
            {
                status = CheckStatus.WARNING;
                tick = value;
                isCheck = false;
            }
        }

        public static bool IsStartupCheckItem(int item)
        {
            // Any item number other than 0 counts as a check.
            return item == 0 ? false : true;
        }

        /// <summary>
        /// Values outside 0 to 2 give NONE rather than throwing.
        /// </summary>
        public static CheckStatus ConvertToCheckStatus(int value)
        {
            switch(value)
            {
                case 0: return CheckStatus.OK;
                case 1: return CheckStatus.WARNING;
                case 2: return CheckStatus.FAILURE;
                default: return CheckStatus.NONE;
            }
        }
        public static void ParseCmdGetMeasurementParamsFactoryCalibrationData(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.MeasurementParamsFactoryCalibrationData);
        }
        /// <summary>
        /// The PMT values in tokens 2 and 3 must fit in Int16; the date and time follow in tokens 4
        /// and 5.
        /// </summary>
        public static void ParseReportMeasurementParamsFactoryCalibrationData(string response, out int pmt405, out int pmt695, out DateTime factoryCalibrationDate)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            pmt405 = Convert.ToInt16(responseTokens[2]);
            pmt695 = Convert.ToInt16(responseTokens[3]);
            string timeString = String.Format("{0} {1}", responseTokens[4], responseTokens[5]);
            factoryCalibrationDate = FromInstrumentDateTime(timeString);
        }
        public static void ParseCmdGetMechAndElectParamsTemperatureADOffsetLimits(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.MechAndElectParamsTemperatureADOffsetsAndLimits);
        }
        /// <summary>
        /// Only tokens 2 and 3 are read; any further tokens are ignored.
        /// </summary>
        public static void ParseReportMechAndElectParamsTemperatureADOffsetsLimits(string response, out List<int> values)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            var resValues = new List<int>();
            resValues.Add((int)Convert.ToInt16(responseTokens[2]));
            resValues.Add((int)Convert.ToInt16(responseTokens[3]));
            values = resValues;
        }
        public static void ParseCmdGetFlashLampRelativeInstensity(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.FlashLampRelativeIntensity);
        }
        /// <summary>
        /// Token 2 is returned as an unsigned integer.
        /// </summary>
        public static void ParseReportFlashLampRelativeInstensity(string response, out uint lampIntensity)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            lampIntensity = Convert.ToUInt32(responseTokens[2]);
        }

        public static void ParseCmdGetBandwidthSelection(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.MeasurementParamsBandwidthSelection);
        }

        /// <summary>
        /// Takes tokens 2, 4 and 6 and skips 3 and 5, so the reply must have at least seven tokens.
        /// </summary>
        public static void ParseReportBandwidthSelection(string response, out List<int> values)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            var resValues = new List<int>();
            resValues.Add((int)Convert.ToInt16(responseTokens[2]) /*Excitation*/);
            resValues.Add((int)Convert.ToInt16(responseTokens[4]) /*EmissionNormal*/);
            resValues.Add((int)Convert.ToInt16(responseTokens[6]) /*EmissionHigh*/);
            values = resValues;
        }
        public static void ParseCmdGetExpandedDynamicRangeVoltages(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.ExpandedDynamicRangeVoltages);
        }
        /// <summary>
        /// Four voltages in tokens 2 to 5, ordered from low to high.
        /// </summary>
        public static void ParseReportExpandedDynamicRangeVoltagesReport(string response, out uint lowVoltage, out uint mediumLowVoltage, out uint mediumHighVoltage, out uint highVoltage)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            lowVoltage = Convert.ToUInt32(responseTokens[2]);
            mediumLowVoltage = Convert.ToUInt32(responseTokens[3]);
            mediumHighVoltage = Convert.ToUInt32(responseTokens[4]);
            highVoltage = Convert.ToUInt32(responseTokens[5]);
        }
        public static void ParseCmdGetPrimedDispensers(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.PrimedDispensers);
        }
        /// <summary>
        /// Returns false for a blank reply, fewer than two tokens, a code other than REP or a
        /// report number other than PrimedDispensers. In every false case dispensers is an empty
        /// list, never null. An unknown three-letter code throws from StringToCommandType instead
        /// of returning false. A valid reply with nothing after the report number returns true with
        /// an empty list.
        /// </summary>
        public static bool ParseReportPrimedDispensers(string response, out List<uint> dispensers)
        {
            dispensers = new List<uint>();
            if (string.IsNullOrWhiteSpace(response))
            {
                return false;
            }

            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });

            if ((responseTokens.Count() < 2) || 
                (StringToCommandType(responseTokens[0]) != CommandType.GetReport) ||
                (GetReportFormat(response) != Reports.PrimedDispensers))
            {
                return false;
            }

            foreach (var tok in responseTokens.Skip(2))
            {
                dispensers.Add(Convert.ToUInt32(tok));
            }

            return true;
        }

        public static void ParseCmdGetLuminoReport(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = string.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.LuminoModuleReport);
        }
        
        /// <summary>
        /// Reads the three voltages, the LED current and a signed home offset from tokens 2 to 6.
        /// Exactly nine tokens means tokens 7 and 8 hold a calibration date and the module counts
        /// as calibrated. Any other count gives isCalibrated false and default(DateTime), which is
        /// DateTime.MinValue.
        /// </summary>
        public static void ParseReportLuminoModuleReport(string response, out uint lowVoltage, out uint mediumVoltage,
                                out uint highVoltage,  out uint referenceLedCurrent, out int homeOffset, 
                                    out bool isCalibrated, out DateTime calibrationDate)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            lowVoltage = Convert.ToUInt32(responseTokens[2]);
            mediumVoltage = Convert.ToUInt32(responseTokens[3]);
            highVoltage =  Convert.ToUInt32(responseTokens[4]);
            referenceLedCurrent = Convert.ToUInt32(responseTokens[5]);
            homeOffset = Convert.ToInt32(responseTokens[6]);
            if (responseTokens.Length == 9)
            {
                isCalibrated = true;
                var calibDate = string.Format("{0} {1}", responseTokens[7], responseTokens[8]);
                calibrationDate = FromInstrumentDateTime(calibDate);
            }
            else
            {
                isCalibrated = false;
                calibrationDate = new DateTime();
            }
        }

        /// <summary>
        /// Discards the date and returns only the calibrated flag.
        /// </summary>
        public static bool IsLuminoModuleCalibrated(string response)
        {
            DateTime calibDate;
            return IsLuminoModuleCalibrated(response, out calibDate);
        }

        public static bool IsLuminoModuleCalibrated(string response, out DateTime calibrationDate)
        {
            uint lowVoltage;
            uint mediumVoltage;
            uint highVoltage;
            uint referenceLedCurrent;
            int homeOffset;
            bool isCalibrated;
            ParseReportLuminoModuleReport(response, out lowVoltage, out mediumVoltage, out highVoltage, out referenceLedCurrent, 
                                                    out homeOffset, out isCalibrated, out calibrationDate);
            
            return isCalibrated;
        }
        public static void ParseCmdGetMeasurementParamsADConverterSDmVSteps(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.MeasurementParamsADConverterSDmV);
        }
        /// <summary>
        /// Token 2 selects the signal and tokens 3 and 4 are the noise and offset, parsed with '.'
        /// as the decimal separator.
        /// </summary>
        public static void ParseReportMeasurementParamsADConverterSDmVSteps(string response, out MeasurementParamsADConverterSDmV signal, out float noise, out float offset)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            signal = (MeasurementParamsADConverterSDmV)Convert.ToInt16(responseTokens[2]);
            noise = StringToFloat(responseTokens[3]);
            offset = StringToFloat(responseTokens[4]);
        }

        public static void ParseCmdGetCurrentMeasureSettings(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetReport;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), (int)Reports.CurrentMeasureSettings);
        }

        /// <summary>
        /// Asks for the same current-settings report; ParseReportIsSpectralSensitivityCorrectionOn
        /// then picks the flag out of it.
        /// </summary>
        public static void ParseCmdIsSpectralSensitivityCorrectionOn(out CommandType commandType, out string commandString)
        {
            ParseCmdGetCurrentMeasureSettings(out commandType, out commandString);
        }

        /// <summary>
        /// Tokens 2 to 6 are method, PMT voltage, automatic calibration flag, spectral correction
        /// flag and dark mode; a flag is true for any non-zero integer.
        /// </summary>
        public static void ParseReportCurrentMeasureSettings(string response, out MeasureMethod measureMethod, out uint pmtVoltage, 
                                            out bool autoCalibrationOn, out bool spectralSensitivityCorrectionOn, out uint darkMode)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            measureMethod = (MeasureMethod)Convert.ToInt32(responseTokens[2]);
            pmtVoltage = Convert.ToUInt32(responseTokens[3]);
            autoCalibrationOn = StringtoFlag(responseTokens[4]);
            spectralSensitivityCorrectionOn = StringtoFlag(responseTokens[5]);
            darkMode = Convert.ToUInt32(responseTokens[6]);
        }

        /// <summary>
        /// Parses the whole settings line, so any malformed field throws, and returns only the
        /// spectral correction flag.
        /// </summary>
        public static bool ParseReportIsSpectralSensitivityCorrectionOn(string response)
        {
            MeasureMethod measureMethod;
            uint pmtVoltage;
            bool autoCalibrationOn;
            bool spectralSensitivityCorrectionOn;
            uint darkMode;
            ParseReportCurrentMeasureSettings(response, out measureMethod, out pmtVoltage, out autoCalibrationOn, out spectralSensitivityCorrectionOn, out darkMode);
            return spectralSensitivityCorrectionOn;
        }

        public static void ParseCmdGetVersion(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.Version;
            commandString = CommandTypeToString(commandType);
        }

        /// <summary>
        /// Separates the code from the data, and then ParseInstrumentVersionInfo takes the name,
        /// version and optional serial number from the end of the data. For 'VER Reader 2.01.5
        /// ABC123' the serial is 'ABC123', the version '2.01.5' and the name 'Reader', giving 2, 1
        /// and 5. A reply with no space or tab after the code returns empty strings and zeros.
        /// </summary>
        public static void ParseResponseGetVersion(string response, out string instrumentName, out uint majorVersion, out uint minorVersion, out uint build, out string serialNumber)
        {
            string responseData;
            string commandName;
            if(SplitResponseString(response, out commandName, out responseData))
            {
                string version;
                ParseInstrumentVersionInfo(responseData, out instrumentName, out version, out serialNumber);
                // FindElement with findLast on '-' keeps only the text after the last hyphen, so
                // 'X-2.01.5' becomes '2.01.5'. The three indexed parts must exist, or
                // IndexOutOfRangeException is thrown.
                var versionTokens = FindElement(version, new[] { '-' }, true, out _, out _).Split(new[] { '.' });

                majorVersion = Convert.ToUInt32(versionTokens[0]);
                minorVersion = Convert.ToUInt32(versionTokens[1]);
                build = Convert.ToUInt32(versionTokens[2]);
            }
            else
            {
                instrumentName = string.Empty;
                majorVersion = 0;
                minorVersion = 0;
                build = 0;
                serialNumber = string.Empty;
            }
        }
        public static void ParseCmdGetCheckErrors(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.CheckErrors;
            commandString = CommandTypeToString(commandType);
        }

        /// <summary>
        /// Each name is appended after 'GET', giving for example 'GET Alpha Beta'. An empty list
        /// gives a bare 'GET', which ParseCmdGetAllUserDefinedParameters sends.
        /// </summary>
        public static void ParseCmdGetUserDefinedParameters(IEnumerable<string> parameters, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.GetParameters;
            var sb = new StringBuilder(CommandTypeToString(commandType));

            foreach(var parameter in parameters)
            {
                sb.Append(string.Format(" {0}", parameter));
            }

            commandString = sb.ToString();
        }

        public static void ParseCmdGetAllUserDefinedParameters(out CommandType commandType, out string commandString)
        {
            ParseCmdGetUserDefinedParameters(new List<string>(), out commandType, out commandString);
        }

        public static void ParseCmdGetInstalledLumisensSerialNumber(out CommandType commandType, out string commandString)
        {
            ParseCmdGetUserDefinedParameters(new List<string>() { PARAMETER_INSTALLED_LUMISENS }, out commandType, out commandString);
        }

        public static void ParseCmdGetPreviousInstalledLumisensSerialNumber(out CommandType commandType, out string commandString)
        {
            ParseCmdGetUserDefinedParameters(new List<string>() { PARAMETER_PREVIOUSLY_INSTALLED_LUMISENS }, out commandType, out commandString);
        }

        /// <summary>
        /// Accepts only lines that start with 'GET ' and then contain exactly one '='; 'GET
        /// Name=Value' gives Name and Value. A line without '=', or with a second '=' in the value,
        /// returns false with both outputs empty. Key and value are not trimmed, and a null
        /// response throws.
        /// </summary>
        public static bool ParseResponseGetUserDefinedParameters(string response, out string parameter, out string value)
        {
            var startString = string.Format("{0} ", CommandTypeToString(CommandType.GetParameters));
            if (response.StartsWith(startString))
            {
                var keyValuePair = response.Substring(startString.Length).Split(new[] { '=' });
                if (keyValuePair.Length == 2)
                {
                    parameter = keyValuePair[0];
                    value = keyValuePair[1];
                    return true;
                }
            }
            
            parameter = string.Empty;
            value = string.Empty;
            return false;
        }

        /// <summary>
        /// Collects every line that parses and skips the rest without error. Adding through the
        /// KeyValuePair collection interface throws ArgumentException if the same parameter name
        /// appears twice.
        /// </summary>
        public static void ParseResponseGetAllUserDefinedParameters(IEnumerable<string> responses, out IDictionary<string, string> parms)
        {
            parms = new Dictionary<string, string>();
            foreach(var response in responses)
            {
                string parameter, value;
                if (ParseResponseGetUserDefinedParameters(response, out parameter, out value))
                {
                    parms.Add(new KeyValuePair<string, string>(parameter, value));
                }
            }
        }

        /// <summary>
        /// Returns whether the entry exists. formatCheck is true only when it exists and passes
        /// CheckLuminoSerialNumberValidity, so a present but malformed value returns true with
        /// formatCheck false.
        /// </summary>
        public static bool GetInstalledLumiSensSerialNumber(IEnumerable<string> responses, out string serialNumber, out bool formatCheck)
        {
            formatCheck = false;
            IDictionary<string, string> parms;
            InstrumentCmdParser.ParseResponseGetAllUserDefinedParameters(responses, out parms);
            var isPresent = parms.TryGetValue(InstrumentCmdParser.PARAMETER_INSTALLED_LUMISENS, out serialNumber);

            if (isPresent) { formatCheck = CheckLuminoSerialNumberValidity(serialNumber); }

            return isPresent;
        }

        /// <summary>
        /// Same rules as GetInstalledLumiSensSerialNumber, applied to the previously installed
        /// entry.
        /// </summary>
        public static bool GetPreviousInstalledLumiSensSerialNumber(IEnumerable<string> responses, out string serialNumber, out bool formatCheck)
        {
            formatCheck = false;
            IDictionary<string, string> parms;
            InstrumentCmdParser.ParseResponseGetAllUserDefinedParameters(responses, out parms);
            var isPresent = parms.TryGetValue(InstrumentCmdParser.PARAMETER_PREVIOUSLY_INSTALLED_LUMISENS, out serialNumber);
            if (isPresent) { formatCheck = CheckLuminoSerialNumberValidity(serialNumber); }

            return isPresent;
        }

        /// <summary>
        /// Writes 'PUT name=value' with no escaping, so a name or value containing '=' or spaces is
        /// sent exactly as given.
        /// </summary>
        public static void ParseCmdSaveUserDefinedParameter(string parameter, string value, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.PutParameters;
            commandString = string.Format("{0} {1}={2}", 
                                            CommandTypeToString(commandType), parameter, value);
        }

        public static void ParseCmdSaveLumiSensSerialNumber(string serialNumber, out CommandType commandType, out string commandString)
        {
            InstrumentCmdParser.ParseCmdSaveUserDefinedParameter(PARAMETER_INSTALLED_LUMISENS, serialNumber, out commandType, out commandString);
        }

        public static void ParseCmdSavePreviousLumiSensSerialNumber(string serialNumber, out CommandType commandType, out string commandString)
        {
            InstrumentCmdParser.ParseCmdSaveUserDefinedParameter(PARAMETER_PREVIOUSLY_INSTALLED_LUMISENS, serialNumber, out commandType, out commandString);
        }

        /// <summary>
        /// Deletion is a save with an empty value, which produces 'PUT name='.
        /// </summary>
        public static void ParseCmdDeleteUserDefinedParameter(string parameter, out CommandType commandType, out string commandString)
        {
            InstrumentCmdParser.ParseCmdSaveUserDefinedParameter(parameter, string.Empty, out commandType, out commandString);
        }

        public static void ParseCmdDeleteLumiSensSerialNumber(out CommandType commandType, out string commandString)
        {
            InstrumentCmdParser.ParseCmdDeleteUserDefinedParameter(PARAMETER_INSTALLED_LUMISENS, out commandType, out commandString);
        }
        
        /// <summary>
        /// Accepts only years 2000 to 9999; outside that range it returns false with an empty
        /// command. A valid time is written by ToInstrumentDateTime as day, month and year followed
        /// by hours, minutes and seconds.
        /// </summary>
        public static bool ParseCmdSetDateTime(DateTime dt, out CommandType commandType, out string commandString)
        {
            bool checkInput = true;
            commandType = CommandType.SetTime;

            if (dt.Year < 2000 || dt.Year > 9999)
            {
                checkInput = false;
                commandString = string.Empty;
            }
            else
            {
                commandString = string.Format("{0} {1}", CommandTypeToString(commandType), ToInstrumentDateTime(dt));
            }

            return checkInput;
        }

        /// <summary>
        /// Reading the temperature is a bare 'TEM'; the overloads below add a target and,
        /// optionally, a monitoring interval.
        /// </summary>
        public static void ParseCmdGetTemperature(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.SetTemperature;
            commandString = CommandTypeToString(commandType);
        }

        public static void ParseCmdSetTemperature(uint temperature, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.SetTemperature;
            commandString = String.Format("{0} {1}", CommandTypeToString(commandType), temperature);
        }

        /// <summary>
        /// Appends a monitoring interval of 0 after the temperature.
        /// </summary>
        public static void ParseCmdStopTemperatureMonitoring(uint temperature, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.SetTemperature;
            commandString = String.Format("{0} {1} 0", CommandTypeToString(commandType), temperature);         
        }

        public static void ParseCmdSetTemperature(uint temperature, uint monitoringInterval,
                                out CommandType commandType, out string commandString)
        {
            commandType = CommandType.SetTemperature;
            commandString = String.Format("{0} {1} {2}", CommandTypeToString(commandType), temperature, monitoringInterval);
        }

        /// <summary>
        /// Converts to instrument units, tenths of a degree and centiseconds. Convert.ToUInt16
        /// rounds to the nearest integer with ties going to the even value, so 37.25 degrees
        /// becomes 372, and it throws OverflowException for negative or too-large values. The uint
        /// cast applies to TotalMilliseconds before the division, so 2.5 s gives 2500 and then 250.
        /// </summary>
        public static void ParseCmdSetTemperature(double temperature, TimeSpan monitoringInterval,
                                out CommandType commandType, out string commandString)
        {
            ParseCmdSetTemperature(
                Convert.ToUInt16(temperature * 10),
                (uint)monitoringInterval.TotalMilliseconds / 10,
                out commandType, out commandString);
        }

        /// <summary>
        /// Tokens 1 to 4 hold the plate tray, left ceiling, right ceiling and internal
        /// temperatures. Each is a number or one of the markers '&lt;MIN' and '&gt;MAX', which set
        /// the matching range flag and give a value of 0.
        /// </summary>
        public static void ParseResponseTemperature(string response, 
                                                        out uint plateTrayTemperature, out bool plateTrayTemperatureBelowRange, out bool plateTrayTemperatureOverRange,
                                                        out uint measureChamberCeilingLeftTemperature, out bool measureChamberCeilingLeftTemperatureBelowRange, out bool measureChamberCeilingLeftTemperatureOverRange, 
                                                        out uint measureChamberCeilingRightTemperature, out bool measureChamberCeilingRightTemperatureBelowRange, out bool measureChamberCeilingRightTemperatureOverRange,
                                                        out uint instrumentInternalTemperature, out bool instrumentInternalTemperatureBelowRange, out bool instrumentInternalTemperatureOverRange)
        {
            var tokens = response.Trim().Split(SpaceCharacter);
            ParseTemperature(tokens[1], out plateTrayTemperature, out plateTrayTemperatureBelowRange, out plateTrayTemperatureOverRange);
            ParseTemperature(tokens[2], out measureChamberCeilingLeftTemperature, out measureChamberCeilingLeftTemperatureBelowRange, out measureChamberCeilingLeftTemperatureOverRange);
            ParseTemperature(tokens[3], out measureChamberCeilingRightTemperature, out measureChamberCeilingRightTemperatureBelowRange, out measureChamberCeilingRightTemperatureOverRange);
            ParseTemperature(tokens[4], out instrumentInternalTemperature, out instrumentInternalTemperatureBelowRange, out instrumentInternalTemperatureOverRange);
        }

        /// <summary>
        /// Averages the tray and both ceiling readings that are in range and converts the result
        /// from tenths of a degree; the internal temperature is parsed but not included in the
        /// average. For example tray 370, left 372 and right '&lt;MIN' sum to 742 over two
        /// readings, and 742 / 20 gives 37.1. If none of the three is in range the result is NaN.
        /// </summary>
        public static float ParseTemperature(string response)
        {
            uint plateTrayTemperature; bool plateTrayTemperatureBelowRange; bool plateTrayTemperatureOverRange;
            uint measureChamberCeilingLeftTemperature; bool measureChamberCeilingLeftTemperatureBelowRange; bool measureChamberCeilingLeftTemperatureOverRange;
            uint measureChamberCeilingRightTemperature; bool measureChamberCeilingRightTemperatureBelowRange; bool measureChamberCeilingRightTemperatureOverRange;
            uint instrumentInternalTemperature; bool instrumentInternalTemperatureBelowRange; bool instrumentInternalTemperatureOverRange;

            ParseResponseTemperature(response,
                out plateTrayTemperature, out plateTrayTemperatureBelowRange, out plateTrayTemperatureOverRange,
                out measureChamberCeilingLeftTemperature, out measureChamberCeilingLeftTemperatureBelowRange, out measureChamberCeilingLeftTemperatureOverRange,
                out measureChamberCeilingRightTemperature, out measureChamberCeilingRightTemperatureBelowRange, out measureChamberCeilingRightTemperatureOverRange,
                out instrumentInternalTemperature, out instrumentInternalTemperatureBelowRange, out instrumentInternalTemperatureOverRange);   

            float avgTemperature = 0;
            int countOfAverage = 0;
            
            if((!plateTrayTemperatureBelowRange) && (!plateTrayTemperatureOverRange))
            {
                avgTemperature += plateTrayTemperature;
                ++countOfAverage;
            }
            if((!measureChamberCeilingLeftTemperatureBelowRange) && (!measureChamberCeilingLeftTemperatureOverRange))
            {
                avgTemperature += measureChamberCeilingLeftTemperature;
                ++countOfAverage;
            }

            if((!measureChamberCeilingRightTemperatureBelowRange) && (!measureChamberCeilingRightTemperatureOverRange))
            {
                avgTemperature += measureChamberCeilingRightTemperature;
                ++countOfAverage;
            }
            if( countOfAverage == 0)
            {
                return Single.NaN;
            }
            
            // Multiplying the count by 10 folds the tenths-to-degrees conversion into the one
            // division below.
            countOfAverage = 10 * countOfAverage;
            avgTemperature = avgTemperature / countOfAverage;
            return avgTemperature;
        }

        public static void ParseCmdGetPlateTrayCode(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.PlateTrayCode;
            commandString = CommandTypeToString(commandType);
        }

        /// <summary>
        /// Token 1 is the tray code, read as an unsigned integer.
        /// </summary>
        public static void ParseRpyGetPlateTrayCode(string response, out uint code)
        {
            var tokens = response.Trim().Split(SpaceCharacter);

            code = Convert.ToUInt32(tokens[1]);
        }

        /// <summary>
        /// Token 1 is cast straight to InstrumentStatusReport without a range check.
        /// </summary>
        public static InstrumentStatusReport ParseInstrumentStatusReport(string response)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            return (InstrumentStatusReport)Convert.ToInt32(responseTokens[1]);
        }
        /// <summary>
        /// Token 2 is a remaining time in centiseconds, so 1500 becomes 15 seconds.
        /// </summary>
        public static TimeSpan GetRemainingWaitTime(string response)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            return ToTimeSpan(Convert.ToUInt64(responseTokens[2]));
        }

        /// <summary>
        /// Token 2 is the timer number and token 3 its remaining time in centiseconds.
        /// </summary>
        public static void GetRemainingTimerWaitTime(string response, out uint timer, out TimeSpan wait)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            timer = Convert.ToUInt32(responseTokens[2]);
            wait = ToTimeSpan(Convert.ToUInt64(responseTokens[3]));
        }

        /// <summary>
        /// Dispenser, end reference time, row and column come from tokens 2 to 5; the reference
        /// time is read as a 64-bit value.
        /// </summary>
        public static void ParseCompletedDispensingReport(string response, out uint dispenser, out ulong endRefTime, out uint row, out uint column)
        {
            var responseTokens = response.Trim().Split(new[] { InstrumentCmdParser.SpaceCharacter });
            dispenser = Convert.ToUInt32(responseTokens[2]);
            endRefTime = Convert.ToUInt64(responseTokens[3]);
            row = Convert.ToUInt32(responseTokens[4]);
            column = Convert.ToUInt32(responseTokens[5]);
        }

        /// <summary>
        /// Converts millimetres to hundredths with truncation toward zero, so 12.345 mm becomes
        /// 1234 and -0.019 mm becomes -1.
        /// </summary>
        public static void ParseCmdLuminoModuleAlignMm(decimal x, decimal y, out CommandType commandType, out string commandStr)
        {
            ParseCmdLuminoModuleAlign(ConvertMmToInstrumentLengthUnits(x), ConvertMmToInstrumentLengthUnits(y), out commandType, out commandStr); 
        }

        public static void ParseCmdLuminoModuleAlign(int x, int y, out CommandType commandType, out string commandStr)
        {
            commandType = CommandType.LuminoModuleAlign;
            commandStr = string.Format("{0} {1} {2}", CommandTypeToString(commandType), x, y);
        }

        public static void ParseCmdLuminomoduleCalibration(out CommandType commandType, out string commandString)
        {
            commandType = CommandType.LuminoModuleCalibration;
            commandString= CommandTypeToString(commandType);
        }

        /// <summary>
        /// Follows the same shape rules as the free-form LOG parser, but accepts either LCA or LXY
        /// as the code.
        /// </summary>
        public static void ParseRpyLuminomoduleCalibOrAlign(string response, out string info)
        {
            var cleanResponse = response.Trim();
            var indexChar = cleanResponse.IndexOf(InstrumentCmdParser.SpaceCharacter);
            if (indexChar != 3)
                throw new Exception("Wrong format");

            var typeString = cleanResponse.Substring(0, indexChar);
            var commandType = StringToCommandType(typeString);
            if ((commandType != CommandType.LuminoModuleCalibration) && (commandType != CommandType.LuminoModuleAlign))
                throw new Exception("Wrong command type");

            info = cleanResponse.Substring(indexChar + 1);        
        }
        
        /// <summary>
        /// Writes 'POS stepper position' with both numbers unchanged.
        /// </summary>
        public static void ParseCmdPositionStepper(uint stepperNumberToRun, uint pos, out CommandType commandType, out string commandString)
        {
            commandType = CommandType.PositionInstrumentStepper;
            commandString = string.Format("{0} {1} {2}", CommandTypeToString(commandType), stepperNumberToRun, pos);
        }

        /// <summary>
        /// Uses the invariant culture, so numbers always use '.' whatever the machine's regional
        /// settings.
        /// </summary>
        protected static string FormatInvariantCulture(string format, params object[] args)
        {
            return String.Format(CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// Builds a numbered format string with GetGenericListFormatString and fills it, so three
        /// items with ', ' give '{0}, {1}, {2}' and then 'a, b, c'. No items give an empty string.
        /// </summary>
        protected static string FormatList(object[] items, string separator)
        {
            return FormatInvariantCulture(GetGenericListFormatString(items.Length, separator), items);
        }

        protected static object[] ToObjectArray(IEnumerable source)
        {
            return source.Cast<object>().ToArray();
        }

        /// <summary>
        /// Returns the element, or null when the trimmed input is empty; the out values are set in
        /// both cases.
        /// </summary>
        protected static string FindElement(string value, char[] separators, bool findLast, out string remainder, out bool separatorFound)
        {
            string element;
            if (TryFindElement(value, separators, findLast, out element, out remainder, out separatorFound))
                return element;
            else
                return null;
        }

        // The value is trimmed before the peek.
        protected static bool TryFindElement(string value, char[] separators, bool findLast, out string element, out string remainder, out bool separatorFound)
        {
            // Splits at the first separator, or at the last when findLast is set. With findLast
            // the roles swap, so element is the text after the last separator and remainder the
            // text before it. For 'a b  c' with a space separator, the first split gives element
            // 'a' and remainder 'b  c', and the last split gives element 'c' and remainder 'a b '
            // with its trailing space. Blank input returns false; input without a separator
            // returns true with the whole text as element and separatorFound false.
            value = value.Trim();
            if (value == string.Empty)
            {
                element = string.Empty;
                remainder = string.Empty;
                separatorFound = false;
                return false;
            }
            int separatorIndex;
            if (!findLast)
            {
                separatorIndex = value.IndexOfAny(separators);
            }
            else
            {
                separatorIndex = value.LastIndexOfAny(separators);
            }
            // If there is no separator then there is only one element.
            if (separatorIndex < 0)
            {
                element = value;
                remainder = string.Empty;
                separatorFound = false;
                return true;
            }
            var elementPart = value.Remove(separatorIndex);
            // TrimStart removes every separator at the split point, so a run of consecutive
            // separators does not produce empty elements.
            var remainderPart = value.Substring(separatorIndex).TrimStart(separators);
            if (!findLast)
            {
                element = elementPart;
                remainder = remainderPart;
            }
            else
            {
                element = remainderPart;
                remainder = elementPart;
            }
            separatorFound = true;
            return true;
        }

        /// <summary>
        /// Returns true only when a space or tab separates the code from the data. A reply that is
        /// just the code returns false even though TryFindElement succeeded.
        /// </summary>
        protected static bool SplitResponseString(string value, out string commandName, out string responseData)
        {
            value = value.Trim();
            bool separatorFound;
            if (TryFindElement(value, NonEndOfLineWhiteSpaceCharacters, false, out commandName, out responseData, out separatorFound))
                return separatorFound;
            else
                return false;
        }

        /// <summary>
        /// Only the exact texts '&lt;MIN' and '&gt;MAX' are markers. Any other non-numeric text
        /// throws FormatException from Convert.ToUInt32, and a negative number throws
        /// OverflowException.
        /// </summary>
        protected static void ParseTemperature(string temperatureString, 
                            out uint temperature, out bool belowRange, out bool overRange)
        {
            if (temperatureString == "<MIN")
            { belowRange = true; }
            else
            { belowRange = false; }

            if (temperatureString == ">MAX")
            { overRange = true; }
            else
            { overRange = false; }
            
            if (belowRange || overRange)
            { temperature = 0; }
            else
            {
                temperature = Convert.ToUInt32(temperatureString);
            }
        }
           
        /// <summary>
        /// Any integer other than 0 means true, so '2' is true; text that is not an integer throws
        /// FormatException.
        /// </summary>
        protected static bool StringtoFlag(string stringFlag)
        {
            bool result;       
            if (Convert.ToInt32(stringFlag) == 0)
                result = false;
            else
                result = true;
            return result;
        }

        protected static string Flag2String(bool flag)
        {
            if (flag)
                return "1";
            else
                return "0";                
        }

        /// <summary>
        /// Clones the current culture's number format so the shared culture object is not changed,
        /// then forces '.' as the decimal separator. Other settings, such as the group separator,
        /// stay those of the current culture.
        /// </summary>
        protected static double StringToDouble(string numericString)
        {
            var newInfo = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
            newInfo.NumberDecimalSeparator = ".";

            return double.Parse(numericString, newInfo);
        }

        /// <summary>
        /// Same approach as StringToDouble, but parsing to float.
        /// </summary>
        protected static float StringToFloat(string floatAsString)
        {
            var newInfo = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
            newInfo.NumberDecimalSeparator = ".";
            return float.Parse(floatAsString, newInfo);
        }

        /// <summary>
        /// Spaces become '&amp;' so free text fits in a single space-delimited token;
        /// FromInstrumentString reverses the replacement.
        /// </summary>
        protected static string ToInstrumentString(string s)
        {
            return s.Replace(' ', '&');
        }

        protected static string FromInstrumentString(string s)
        {
            return s.Replace('&', ' ');
        }

        /// <summary>
        /// Expects the date as day.month.year and the time as hour:minute, with any further time
        /// parts ignored. Seconds are set to 0, so a value written by ToInstrumentDateTime loses
        /// its seconds on the way back. Missing parts throw IndexOutOfRangeException, and an
        /// impossible date throws ArgumentOutOfRangeException from the DateTime constructor.
        /// </summary>
        protected static DateTime FromInstrumentDateTime(string dateString)
        {
            var dateTimeParts = dateString.Split(' ');            
            var dateParts = dateTimeParts[0].Split('.');
            var day = Convert.ToInt32(dateParts[0]);
            var month = Convert.ToInt32(dateParts[1]);
            var year = Convert.ToInt32(dateParts[2]);

            var timeParts = dateTimeParts[1].Split(':');
            var hour = Convert.ToInt32(timeParts[0]);
            var minute = Convert.ToInt32(timeParts[1]);

            return new DateTime(year, month, day, hour, minute, 0);
        }

        /// <summary>
        /// Writes day and month first, each padded to two digits, then the year unpadded, and then
        /// hours, minutes and seconds, each padded to two digits. This gives the two
        /// space-separated tokens that FromInstrumentDateTime reads back.
        /// </summary>
        protected static string ToInstrumentDateTime(DateTime dt)
        {
            return string.Format("{0:D2}.{1:D2}.{2} {3:D2}:{4:D2}:{5:D2}",
                                        dt.Day, dt.Month, dt.Year, dt.Hour, dt.Minute, dt.Second);
        }

        /// <summary>
        /// Instrument times are in centiseconds, and multiplying by 10 gives milliseconds, so 250
        /// becomes 2.5 s.
        /// </summary>
        protected static TimeSpan ToTimeSpan(ulong centiSeconds)
        {
            return TimeSpan.FromMilliseconds(centiSeconds * 10);
        }

        /// <summary>
        /// Converts to hundredths of a second, dropping the sign with Math.Abs and truncating the
        /// fraction: 1.234 s gives 123 and -0.5 s gives 50.
        /// </summary>
        protected static uint ToCentiseconds(TimeSpan span)
        {
            return (uint)Math.Abs(span.TotalMilliseconds / 10.0);
        }

        /// <summary>
        /// Maps the four fluorometric ranges from 1 for high to 4 for low. NotSet and any other
        /// value throw ArgumentException, which is why ParseCmdPSetPmtVoltage checks for NotSet
        /// first.
        /// </summary>
        static uint DynamicRangeTypeToUint(DynamicRangeType dynamicRange)
        {
            switch (dynamicRange)
            {
                case DynamicRangeType.HighRange:
                    return 1;
                case DynamicRangeType.MedHighRange:
                    return 2;
                case DynamicRangeType.MedLowRange:
                    return 3;
                case DynamicRangeType.LowRange:
                    return 4;
                default:
                    throw new ArgumentException("Dynamic range out of range");
            }
        }

        /// <summary>
        /// No luminometric range maps to 3. NotSet and unknown values throw ArgumentException.
        /// </summary>
        static uint LuminometricDynamicRangeTypeToUint(LuminometricDynamicRangeType dynamicRange)
        {
            switch (dynamicRange)
            {
                case LuminometricDynamicRangeType.HighRange:
                    return 1;
                case LuminometricDynamicRangeType.MedRange:
                    return 2;
                case LuminometricDynamicRangeType.LowRange:
                    return 4;
                default:
                    throw new ArgumentException("Luminometric Dynamic range out of range");
            }
        }

        /// <summary>
        /// Maps each of the eight members to the InstrumentTipPosition member of the same name; any
        /// other number throws ArgumentOutOfRangeException.
        /// </summary>
        static InstrumentTipPosition ConvertToDomainValue(TipPositionVSF tipPosition)
        {
            switch (tipPosition)
            {
                case TipPositionVSF.None:
                    return InstrumentTipPosition.None;
                case TipPositionVSF.AbovePlate:
                    return InstrumentTipPosition.AbovePlate;
                case TipPositionVSF.BelowPlateRight:
                    return InstrumentTipPosition.BelowPlateRight;
                case TipPositionVSF.BelowPlateLeft:
                    return InstrumentTipPosition.BelowPlateLeft;
                case TipPositionVSF.Unknown:
                    return InstrumentTipPosition.Unknown;
                case TipPositionVSF.PositionSensingOffDefaultAbovePlate:
                    return InstrumentTipPosition.PositionSensingOffDefaultAbovePlate;
                case TipPositionVSF.PositionSensingOffDefaultBelowPlateRight:
                    return InstrumentTipPosition.PositionSensingOffDefaultBelowPlateRight;
                case TipPositionVSF.PositionSensingOffDefaultBelowPlateLeft:
                    return InstrumentTipPosition.PositionSensingOffDefaultBelowPlateLeft;
                default:
                    throw new ArgumentOutOfRangeException("Tip position value out of range");
            }
        }

        static uint ConvertDispenserTipPositionToUint(DispenserTipPosition position)
        {
            switch(position)
            {
                case DispenserTipPosition.AbovePlate:
                    return DEFAULT_TIP_POSITION_F1;
                case DispenserTipPosition.BelowPlateRightOfCenter:
                    return DEFAULT_TIP_POSITION_L1;
                case DispenserTipPosition.BelowPlateLeftOfCenter:
                    return DEFAULT_TIP_POSITION_L2;
                default:
                    throw new ArgumentOutOfRangeException("Dispenser position value out of range");
            }
        }

        /// <summary>
        /// Requires at least eight characters: 'L', numeric characters at indices 1 to 4, '-' at
        /// index 5 and numeric characters at 6 and 7. The two characters at indices 3 and 4, read
        /// as a number, must not exceed 53. Nothing after index 7 is examined, so 'L0153-12' passes
        /// while 'L0154-12' fails on the 53 limit.
        /// </summary>
        static bool CheckLuminoSerialNumberValidity(string serialNumber)
        {
            if (!serialNumber.StartsWith("L") || serialNumber.Length < 8)
                return false;

            for (var index = 1; index <= 4; index++)
            {
                if (!char.IsNumber(serialNumber, index))
                    return false;
            }

            if (Convert.ToUInt16(serialNumber.Substring(3, 2)) > 53)
                return false;

            if (serialNumber[5] != '-')
                return false;

            return char.IsNumber(serialNumber, 6) && char.IsNumber(serialNumber, 7);
        }

        /// <summary>
        /// Millimetres times 100, truncated toward zero by the int cast.
        /// </summary>
        static int ConvertMmToInstrumentLengthUnits(decimal mm)
        {
            return (int)(mm * 100m);
        }

        /// <summary>
        /// Each of the eight listed MovementType values maps to its own code from 1 to 8; any other
        /// value throws ArgumentOutOfRangeException.
        /// </summary>
        static uint MovementTypeToVSFMovement(MovementType move)
        {
            switch (move)
            {
                case MovementType.LeftRightTopDown:
                    return MOVEMENT_LEFT_RIGHT_TOP_DOWN;
                case MovementType.RightLeftTopDown:
                    return MOVEMENT_RIGHT_LEFT_TOP_DOWN;
                case MovementType.LeftRightAlternatingTopDown:
                    return MOVEMENT_LEFT_RIGHT_ALTERNATING_TOP_DOWN;
                case MovementType.RightLeftAlternatingTopDown:
                    return MOVEMENT_RIGHT_LEFT_ALTERNATING_TOP_DOWN;
                case MovementType.TopDownLeftRight:
                    return MOVEMENT_TOP_DOWN_LEFT_RIGHT;
                case MovementType.DownTopLeftRight:
                    return MOVEMENT_DOWN_TOP_LEFT_RIGHT;
                case MovementType.TopDownAlternatingLeftRight:
                    return MOVEMENT_TOP_DOWN_ALTERNATING_LEFT_RIGHT;
                case MovementType.DownTopAlternatingLeftRight:
                    return MOVEMENT_DOWN_TOP_ALTERNATING_LEFT_RIGHT;
                default:
                    throw new ArgumentOutOfRangeException("Unknown or not supported movement");
            }
        }

        /// <summary>
        /// Emits '{0}', then the separator followed by '{n}' for each further index, so 3 items
        /// with ';' give '{0};{1};{2}'. An item count of 0 or less yields an empty format.
        /// </summary>
        private static string GetGenericListFormatString(int itemCount, string separator)
        {
            var sb = new StringBuilder();
            if (itemCount > 0)
                sb.Append("{0}");
            for (int index = 1; index < itemCount; index++)
            {
                sb.Append(separator);
                sb.Append("{");
                sb.Append(index.ToString(CultureInfo.InvariantCulture));
                sb.Append("}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Works from the end of the data. If the last space- or tab-separated token looks like a
        /// version it is the version; otherwise it is taken as the serial number and the token
        /// before it becomes the version. Whatever remains in front is the instrument name, so a
        /// name may contain spaces.
        /// </summary>
        private static void ParseInstrumentVersionInfo(string responseData, out string instrumentName, 
                                                            out string version, out string serialNumber)
        {
            string remainder;
            var found = false;
            var token = FindElement(responseData, NonEndOfLineWhiteSpaceCharacters, true, out remainder, out found);
            if (!IsInstrumentVersionString(token))
            {
                serialNumber = token;
                version = FindElement(remainder, NonEndOfLineWhiteSpaceCharacters, true, out remainder, out found);
            }
            else
            {
                serialNumber = string.Empty;
                version = token;
            }
            instrumentName = remainder;
        }

        private static bool IsInstrumentVersionString(string value)
        {
            value = value.Trim();
            if (value == string.Empty)
            { return false; }

            string elementRest;
            var found = false;
            var versionString = FindElement(value, new[] { '-' }, true, out elementRest, out found);
            if (versionString == string.Empty)
            { return false; }

            if (!found)
            { elementRest = versionString; }

            var theVersionElements = versionString.Split(new[] { '.' });
            if ((theVersionElements.Length < 2) || (theVersionElements.Length > 3))
            { return false; }
            foreach (var versionElement in theVersionElements)
            {
                var trimmedVersionElement = versionElement.Trim();
                if (trimmedVersionElement == string.Empty)
                { return false; }
                if (trimmedVersionElement.IndexOf('-') >= 0)
                { return false; }
            }
            return true;
        }

        /// <summary>
        /// Appends each delay and integration pair after 'SET 8', so (100, 500) and (0, 200) give
        /// 'SET 8 100 500 0 200'.
        /// </summary>
        private static string SetTRFTimingParameters(IEnumerable<Tuple<uint, uint>> timings)
        {
            var cmd = new StringBuilder();
            cmd.Append(GetSetParametersCmdPrefix(VolatileParameters.TRF_TimingParameters));
            foreach (var timing in timings)
            {
                cmd.Append(String.Format(" {0} {1}", timing.Item1, timing.Item2));
            }
            return cmd.ToString();
        }
    }
}
