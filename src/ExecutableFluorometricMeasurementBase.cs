namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument {
    using System;
    using System.Collections.Generic;
    
    using Brimerel.MIP.Platform.Common;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.Domain;

    /// <summary>
    /// Common code for all fluorometry measurement steps
    /// </summary>
    public abstract class ExecutableFluorometricMeasurementBase : ExecutablePlateMeasurementStepBase
    {
        /// <summary>
        /// Create the specific select excitation and emission wavelengths command depending if it is a fixed, spectra, multiple wavelength measurement.
        /// </summary>
        /// <returns>The command information</returns>
        protected abstract ICommandInformation CreateSelectWavelengthsCmd();

        /// <summary>
        /// Constructor sets properties and fetches required measurement parameters
        /// </summary>
        /// <param name="measurementParameters">the measurement parameters of an actual protocol execution</param>
        public ExecutableFluorometricMeasurementBase(MeasurementParameterContainer measurementParameters)
            : base(measurementParameters)
        {
        }

        /// <summary>
        /// Normal band width selection, default is true
        /// true if normal band width is used, false if narrow is used
        /// </summary>
        protected bool UseNormalExcitationBandWidth => BandwidthToBool(((FluorometricMeasurementStep)DomainStep).ExcitationBandwidth);

        /// <summary>
        /// Normal band width selection, default is true
        /// true if normal band width is used, false if narrow is used
        /// </summary>
        protected bool UseNormalEmissionBandWidth => BandwidthToBool(((FluorometricMeasurementStep)DomainStep).EmissionBandwidth);

        /// <summary>
        /// Gets the point distance.
        /// </summary>
        protected override uint PointDistance
        {
            get
            {
                // A single-point read uses a distance of 1 when neither multipoint nor the
                // FluoroSpot-equivalent branch applies.
                uint result = 1;
                var step = (MeasurementStep)DomainStep;

                if (step.IsMultipoint)
                {
                    // Multipoint is checked first, so a step flagged as both multipoint and
                    // FluoroSpot-equivalent uses the multipoint distance.
                    result = MultipointDistanceCalculator.GetPointDistance(MeasurementParameters);
                }
                else if (step.IsFluoroSpotEquivalentMeasurement == true)
                {
                    // The point count depends on the excitation bandwidth: the 5 nm count for
                    // reduced, replaced by the 12 nm count for normal.
                    var cnt = MeasurementParameters.Dimensions.WellDiameterFluoroSpotLux5nmPointCount;
                    if (UseNormalExcitationBandWidth)
                    {
                        cnt = MeasurementParameters.Dimensions.WellDiameterFluoroSpotLux12nmPointCount;
                    }

                    // The distance is derived from the well bottom diameter and the
                    // bandwidth-specific point count.
                    result = MultipointDistanceCalculator.CalculatePointDistanceFluorospotEquivalentMeasurement(MeasurementParameters.Dimensions.WellBottomDiameter, cnt);
                }

                return result;
            }
        }

        /// <summary>
        /// Indicates whether the multi point distance command should be executed.
        /// </summary>
        protected override bool IsMultiPointDistanceRelevant
        {
            get
            {
                var step = (MeasurementStep)DomainStep;
                // A multipoint step with only one point across the well diameter needs no distance
                // command.
                if (step.IsMultipoint && MeasurementParameters.Dimensions.WellDiameterPointCount > 1)
                {
                    return true;
                }
                else if (step.IsFluoroSpotEquivalentMeasurement == true)
                {
                    // Same bandwidth-dependent point count as in PointDistance; the two must stay
                    // in step or the distance command and the point coordinates disagree.
                    var cnt = MeasurementParameters.Dimensions.WellDiameterFluoroSpotLux5nmPointCount;
                    if (UseNormalExcitationBandWidth)
                    {
                        cnt = MeasurementParameters.Dimensions.WellDiameterFluoroSpotLux12nmPointCount;
                    }

                    // A single FluoroSpot-equivalent point needs no distance command.
                    if (cnt > 1)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Create command sequence for all step types
        /// </summary>
        /// <returns> the command sequence</returns>
        protected override IEnumerable<ICommandInformation> CreateCommands()
        {
            var cmds = new List<ICommandInformation>();

            // The settle delay is placed around the whole sequence, so it also surrounds any
            // dispense setup.
            HandleSettleDelay(cmds, Phase.Before);

            // The plate must be defined before measure points are selected, and all setup commands
            // must precede the measure command.
            cmds.Add(CreateDefinePlateCmd());
            cmds.AddRange(CreateSelectMeasurePointsCmd());
            cmds.Add(CreateSelectMeasurementMethodCmd());
            cmds.Add(CreateSetMeasurementParametersCmd());
            cmds.Add(CreateSelectWavelengthsCmd());
            cmds.Add(CreateBandwidthSelectionCmd());
            // Non-extended dynamic range adds two commands, so this is AddRange rather than Add.
            cmds.AddRange(CreateDynamicRangeSelectionCmds());

            if (IsKineticLoopHandledInInstrument)
            {
                // Auto-calibration is only queued here when the instrument runs the kinetic loop
                // itself.
                cmds.Add(CreateAutoCalibrateCmd(true));
            }

            if (IsDispenseStep)
            {
                cmds.Add(CreateSetAutoPrimeCmd());
                // Dispenser parameters follow auto-prime and go before the measure command so they
                // apply to this read.
                cmds.AddRange(CreateSetDispenserParametersCmd());
            }

            cmds.Add(CreateMeasureCmd());

            HandleSettleDelay(cmds, Phase.After);

            return cmds;
        }

        /// <summary>
        /// Handles the reply data.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns> indicates if something was done or not</returns>
        protected override bool HandleReplyData(IResponse response)
        {
            // Only measure replies in the emission-wavelength format are parsed here; every other
            // reply goes to the base handler.
            if (response.CommandType == CommandType.Measure || response.CommandType == CommandType.DispenseMeasure)
            {
                if (InstrumentCmdParser.GetMeasureResponseFormat(response.ResponseString) == InstrumentCmdParser.MEAFormats.EmissionWaveLength)
                {
                    bool saturation;
                    double measurementValue;
                    uint time;
                    uint kineticIteration;
                    uint measurementPointX, measurementPointY;
                    uint excitationWL, emissionWL;

                    // The parser returns Y before X; the argument order matches that.
                    InstrumentCmdParser.ParseRpyMeasureWithEmissionWL(response.ResponseString,
                        out saturation, out measurementValue, out time, out measurementPointY, out measurementPointX, out kineticIteration, out excitationWL, out emissionWL);

                    var measurementData = new MeasurementData();
                    measurementData.Saturation = saturation;
                    measurementData.ExcitationWavelength = (int)excitationWL;
                    measurementData.EmissionWavelength = (int)emissionWL;
                    measurementData.MeasurementValue = measurementValue;
                    measurementData.RelativeMeasurementTime = (int)time;
                    measurementData.PlateId = MeasurementParameters.CurrentPlateId;
                    measurementData.StepID = DomainStep.Id;

                    uint wellX, wellY;
                    int wellPointX, wellPointY;
                    GetWellAndWellPoint(measurementPointX, measurementPointY, out wellX, out wellY, out wellPointX, out wellPointY);

                    measurementData.WellX = (int)wellX;
                    measurementData.WellY = (int)wellY;
                    measurementData.WellPointX = wellPointX;
                    measurementData.WellPointY = wellPointY;

                    // The instrument's kinetic index sets the current iteration before it is read
                    // back into the result.
                    CurrentInstrumentIteration = (int)kineticIteration;
                    measurementData.Iteration = GetCurrentIteration();

                    response.MeasurementData = measurementData;
                    return true;
                }
            }

            return base.HandleReplyData(response);
        }

        /// <summary>
        /// Gets wells x and y coordinates and wells point x,y in micrometers from measurement points x and y which are all optional
        /// </summary>
        /// <param name="measurementPointX">The measurement point x.</param>
        /// <param name="measurementPointY">The measurement point y.</param>
        /// <param name="wellX">OUT parameter - the well x</param>
        /// <param name="wellY">OUT parameter - the well y</param>
        /// <param name="wellPointX">OUT - x coordinate in micrometers</param>
        /// <param name="wellPointY">OUT - y coordinate in micrometers</param>
        /// <exception cref="System.ArgumentException">Can not calculate measurement point coordinates</exception>
        protected override void GetWellAndWellPoint(uint measurementPointX, uint measurementPointY, out uint wellX, out uint wellY, out int wellPointX, out int wellPointY)
        {
            // Raw point indices within the well; they are only scaled when a multipoint distance
            // was sent.
            uint tmpWellPointX, tmpWellPointY = 0;
            BoolArrayToHexMaskConverter.ConvertMeasurePointToCellAndPoint(measurementPointX, measurementPointY, WellXPoints, WellYPoints, out wellX, out wellY, out tmpWellPointX, out tmpWellPointY);

            if (IsMultiPointDistanceRelevant)
            {
                var step = (MeasurementStep)DomainStep;
                // Branch order and conditions mirror IsMultiPointDistanceRelevant so coordinates
                // match the distance command sent.
                if (step.IsMultipoint && MeasurementParameters.Dimensions.WellDiameterPointCount > 1)
                {
                    if (!MultipointDistanceCalculator.CalculateWellPointCoordinates(MeasurementParameters, tmpWellPointX, tmpWellPointY, out wellPointX, out wellPointY))
                    {
                        throw new ArgumentException("Can not calculate measurement point coordinates");
                    }
                }
                else if (step.IsFluoroSpotEquivalentMeasurement == true)
                {
                    var cnt = MeasurementParameters.Dimensions.WellDiameterFluoroSpotLux5nmPointCount;
                    if (UseNormalExcitationBandWidth)
                    {
                        cnt = MeasurementParameters.Dimensions.WellDiameterFluoroSpotLux12nmPointCount;
                    }

                    // Recomputes the same distance as PointDistance so the coordinates agree with
                    // what the instrument used.
                    if (!MultipointDistanceCalculator.CalculateWellPointCoordinates(MultipointDistanceCalculator.CalculatePointDistanceFluorospotEquivalentMeasurement(MeasurementParameters.Dimensions.WellBottomDiameter, cnt), cnt, tmpWellPointX, tmpWellPointY, out wellPointX, out wellPointY))
                    {
                        throw new ArgumentException("Can not calculate fluorospot equivalent measurement point coordinates");
                    }
                }
                else
                {
                    // Reached only if IsMultiPointDistanceRelevant gains a case that is not
                    // handled here.
                    throw new ArgumentException("Multipoint distance is needed, but can not calculate measurement point coordinates. Can not deduce measurement method.");
                }
            }
            else
            {
                // Without a distance the raw point indices are passed through unchanged.
                wellPointX = (int)tmpWellPointX;
                wellPointY = (int)tmpWellPointY;
            }
        }

        /// <summary>
        /// Creates the bandwidth selection command.
        /// </summary>
        /// <returns>a normal/narrow bandwidth selection command</returns>
        protected ICommandInformation CreateBandwidthSelectionCmd()
        {
            CommandType cmdType;
            string cmdOut;
            InstrumentCmdParser.ParseCmdBandwithSelect(UseNormalExcitationBandWidth, UseNormalEmissionBandWidth,
                out cmdType, out cmdOut);

            return new CommandInformation() { CommandType = cmdType, CommandString = cmdOut };
        }

        /// <summary>
        /// Create the needed dynamic range commands
        /// </summary>
        /// <returns>list of: set expanded dynamic range full or portion of the command part of: set pmt sensitivity</returns>
        protected IEnumerable<ICommandInformation> CreateDynamicRangeSelectionCmds()
        {
            var cmdList = new List<ICommandInformation>();
            var step = (FluorometricMeasurementStep)DomainStep;

            // Extended range is one command; any other range switches extended off and then sets
            // the PMT voltage from the range value.
            if (step.DynamicRange == DynamicRangeType.Extended)
            {
                CommandType cmdType;
                string cmdOut;

                InstrumentCmdParser.SetExpandedDynamicRange(true, out cmdType, out cmdOut);

                cmdList.Add(new CommandInformation() { CommandType = cmdType, CommandString = cmdOut });
            }
            else
            {
                {
                    CommandType cmdType;
                    string cmdOut;

                    InstrumentCmdParser.SetExpandedDynamicRange(false, out cmdType, out cmdOut);

                    cmdList.Add(new CommandInformation() { CommandType = cmdType, CommandString = cmdOut });
                }
                {
                    CommandType cmdType;
                    string cmdOut;

                    InstrumentCmdParser.ParseCmdPSetPmtVoltage(step.DynamicRange, out cmdType, out cmdOut);

                    cmdList.Add(new CommandInformation() { CommandType = cmdType, CommandString = cmdOut });
                }
            }

            return cmdList;
        }

        /// <summary>
        /// returns true if normal band width is selected
        /// </summary>
        /// <param name="select">the selection to convert</param>
        /// <returns>wide band if  true, reduced band width if false</returns>
        private static bool BandwidthToBool(BandwidthSelection select)
        {
            bool useNormalBandWidth;

            switch (select)
            {
                case BandwidthSelection.Normal: useNormalBandWidth = true; break;
                case BandwidthSelection.Reduced: useNormalBandWidth = false; break;
                // Any value other than Normal or Reduced throws, which also makes the bandwidth
                // properties throw.
                default: throw new ArgumentOutOfRangeException("Unknown bandwitdth selection");
            }

            return useNormalBandWidth;
        }
    }
}
