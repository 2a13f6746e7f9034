/*
 * Builds one shake command from a ShakeStep. Durations are read in centiseconds, and the shake
 * type picks the instrument mode. Speed is converted to Hz, and an amplitude is looked up from
 * plate well count, speed and force. Continuous shaking is sent as a single on period lasting the
 * whole duration with zero off time. Building the command throws if the speed is not positive, the
 * force is missing, the shake type is unknown or no amplitude exists for the combination.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    using System;
    using System.Collections.Generic;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Domain;
    using Common = Brimerel.MIP.Platform.Common;

    /// <summary>
    /// Class implementing the behavior of a shake step.
    /// </summary>
    public class ExecutableShakeStep : ExecutableVarioskanFlashStepBase
    {
        /// <summary>
        /// Used only for the amplitude lookup, and overridden by 96 when the plate type is
        /// MicroWell96.
        /// </summary>
        private uint _numberOfWells;
        private PlateTemplateType _plateType;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExecutableShakeStep"/> class.
        /// </summary>
        /// <param name="domainStep">Domain step.</param>
        /// <param name="singleCmdMaxLength">Max allowed length of a command.</param>
        /// <param name="defaultTimer">Default timer.</param>
        /// <param name="numberOfWells">The number of wells.</param>
        /// <param name="plateType">The plate type.</param>
        public ExecutableShakeStep(
            IProtocolStep domainStep,
            uint singleCmdMaxLength,
            uint defaultTimer,
            uint numberOfWells,
            PlateTemplateType plateType)
            : base(domainStep, singleCmdMaxLength, defaultTimer)
        {
            this._numberOfWells = numberOfWells;
            this._plateType = plateType;
        }

        /// <summary>
        /// Gets the total time for the shake.
        /// </summary>
        protected uint TotalTime => (uint)(this.DomainStep as ShakeStep).GetShakeDurationCentiseconds();

        /// <summary>
        /// Gets the time during which plate is moving.
        /// </summary>
        protected uint OnTime
        {
            get
            {
                var domainStep = this.DomainStep as ShakeStep;
                uint time = (uint)domainStep.GetOnTimeCentiseconds();
                // For continuous shaking, the on time is the whole duration. For example, 30 s of
                // continuous shaking gives total 3000, on 3000 and off 0.
                if (domainStep.ShakeType == ShakeType.Continuous)
                {
                    time = (uint)domainStep.GetShakeDurationCentiseconds();
                }

                return time;
            }
        }

        /// <summary>
        /// Gets the delay time between two movements.
        /// </summary>
        protected uint OffTime
        {
            get
            {
                var domainStep = this.DomainStep as ShakeStep;
                uint time = (uint)domainStep.GetOffTimeCentiseconds();
                if (domainStep.ShakeType == ShakeType.Continuous)
                {
                    // Continuous shaking has no pauses, so any configured off time is ignored.
                    time = 0;
                }

                return time;
            }
        }

        /// <summary>
        /// Gets the shake speed
        /// </summary>
        protected int FrequencyRPM => (this.DomainStep as ShakeStep).GetShakeSpeedRpm();

        /// <summary>
        /// Gets the shaking mode.
        /// </summary>
        protected InstrumentCmdParser.ShakeMode Mode
        {
            get
            {
                var domainStep = this.DomainStep as ShakeStep;
                // Continuous shaking shares OnTimeAtBeginning with ForDuration steps that do not
                // end with OnTimeAtEnd. Any other shake type throws.
                switch (domainStep.ShakeType)
                {
                    case ShakeType.Background:
                        return InstrumentCmdParser.ShakeMode.Background;
                    case ShakeType.Continuous:
                        return InstrumentCmdParser.ShakeMode.OnTimeAtBeginning;
                    case ShakeType.ForDuration:
                        return domainStep.ShakeEnd == ShakeEndType.OnTimeAtEnd ? InstrumentCmdParser.ShakeMode.OnTimeAtEnd : InstrumentCmdParser.ShakeMode.OnTimeAtBeginning;
                }

                throw new ArgumentOutOfRangeException("Unknown Shake type");
            }
        }

        /// <summary>
        /// Gets the shaking force for horizontal shakers.
        /// </summary>
        protected ShakingForce Force
        {
            get
            {
                var domainStep = this.DomainStep as ShakeStep;
                // There is no default force, so a shake step without one cannot produce a command.
                if (domainStep.Force.HasValue)
                {
                    return domainStep.Force.Value;
                }

                throw new Exception("Shake force must be defined");
            }
        }

        /// <inheritdoc />
        protected override IEnumerable<ICommandInformation> CreateCommands()
        {
            return new List<ICommandInformation> { this.CreateShakeCmd() };
        }

        private ICommandInformation CreateShakeCmd()
        {
            CommandType commandType;
            string commandString;

            // Zero or negative speeds are rejected before any amplitude lookup.
            if (this.FrequencyRPM > 0)
            {
                // For the MicroWell96 template, 96 is used whatever well count was passed in.
                var numPlateWells = this._plateType == PlateTemplateType.MicroWell96 ? 96 : this._numberOfWells;
                // An absent result means the table has no amplitude for this well count, speed and
                // force.
                var optionalAmplitude = ShakeAmplitudeCalculator.GetShakeAmplitude((int)numPlateWells, this.FrequencyRPM, this.Force);
                if (!optionalAmplitude.HasValue)
                {
                    throw new Exception(string.Format("Can not get shake amplitude for plate of {0} wells in {1} RPM", this._numberOfWells, this.FrequencyRPM));
                }

                // Amplitude and frequency are narrowed to ushort, and the frequency is converted
                // from RPM to Hz first.
                InstrumentCmdParser.ParseCmdShake(
                    this.TotalTime,
                    this.OnTime,
                    this.OffTime,
                    (ushort)optionalAmplitude.Value,
                    (ushort)Common.CommonHelpers.RPMToHz(this.FrequencyRPM),
                    this.Mode,
                    out commandType, 
                    out commandString
                    );
            }
            else
            {
                throw new Exception("Shake speed 0");
            }

            return new CommandInformation
            {
                CommandType = commandType,
                CommandString = commandString
            };
        }
    }
}
