/*
 * Turns a kinetic loop's shake settings into a single background shake start or stop command. The
 * domain step is read as a KineticLoopStep for on time, off time, speed and force. When onOff is
 * set, the plate type and well count select the amplitude through ShakeAmplitudeCalculator, and
 * the parse wrappers format the final command. A missing force, a zero speed or an amplitude that
 * cannot be found raises an exception while the commands are created.
 */
namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    using Brimerel.MIP.Platform.Common;
    using Brimerel.MIP.Platform.Domain;
    using Brimerel.MIP.Platform.Instrument;
    using Brimerel.MIP.Reader.Domain;
    using Brimerel.MIP.Reader.VarioskanFlash.Domain;
    using Brimerel.MIP.Reader.Instrument;

    public class ExecutableBackgroudShakeStep : ExecutableVarioskanFlashStepBase
    {
        #region Fields
        private bool _onOff;
        private uint _numberOfWells;
        PlateTemplateType _plateType;
        #endregion

        #region Constructors and Destructors
        public ExecutableBackgroudShakeStep(IProtocolStep domainStep, bool onOff,  uint singleCmdMaxLength, uint defaultTimer, uint numberOfWells, PlateTemplateType plateType)
            : base(domainStep, singleCmdMaxLength, defaultTimer, null)
        {
            this._onOff = onOff;
            this._numberOfWells = numberOfWells;
            this._plateType = plateType;
        }
        #endregion

        #region Properties

        /// <summary>
        /// On time in centiseconds. For a continuous shake it is replaced by uint.MaxValue, and
        /// together with an OffTime of 0 this describes a shake that never pauses.
        /// </summary>
        protected uint OnTime
        {
            get
            {
                KineticLoopStep loopStep = this.DomainStep as KineticLoopStep;
                uint onTime = (uint)(loopStep.GetShakeOnTimeCentiseconds());
                if (loopStep.IsContinuousShake.HasValue)
                {
                    if (loopStep.IsContinuousShake.Value)
                    {
                        return uint.MaxValue;
                    }
                }
                
                return onTime;
            }
        }

        protected uint OffTime
        {
            get
            {
                KineticLoopStep loopStep = this.DomainStep as KineticLoopStep;
                uint offTime = (uint)(loopStep.GetShakeOffTimeCentiseconds());
                if (loopStep.IsContinuousShake.HasValue)
                {
                    if (loopStep.IsContinuousShake.Value)
                    {
                        offTime = 0;
                    }
                }

                return offTime;

            }
        }

        protected int FrequencyRPM
        {
            get
            {
                return (this.DomainStep as KineticLoopStep).GetShakeSpeedRpm();
            }
        }

        protected InstrumentCmdParser.ShakeMode Mode
        {
            get
            {
                // Background shake as it is usedit may not physically shake, but it is a shake nevertheless ;-)
                return InstrumentCmdParser.ShakeMode.Background;
            }
        }

        /// <summary>
        /// Throws instead of falling back to a default when the loop has no force, so
        /// CreateShakeCmd cannot build a start command without one.
        /// </summary>
        protected ShakingForce Force
        {
            get
            {
                KineticLoopStep ls = this.DomainStep as KineticLoopStep;
                if (ls.ShakeForce.HasValue)
                {
                    return ls.ShakeForce.Value;
                }
                else
                {
                    throw new Exception("No shaking force selected.");
                }
            }
        }

        #endregion

        #region Methods

        protected override IEnumerable<ICommandInformation> CreateCommands()
        {
            // the shake on // shake off commands are in reality one
            return new List<ICommandInformation>() { this.CreateShakeCmd() };
        }

        #region Parsing wrappers

        /// <summary>
        /// Virtual wrappers around the static parser, so a subclass can change how the stop and
        /// start commands are formatted.
        /// </summary>
        protected virtual void ParseCmdStopShake(out CommandType commandType, out string commandString)
        {
            InstrumentCmdParser.ParseCmdStopShake(out commandType, out commandString);
        }

        protected virtual void ParseCmdShake(int? amplitude, out CommandType commandType, out string commandString)
        {
            // amplitude must have a value here, and CreateShakeCmd only calls this after checking
            // it. The speed is converted from RPM to Hz by CommonHelpers before being narrowed to
            // ushort.
            InstrumentCmdParser.ParseCmdShake(0, OnTime, OffTime, (ushort)amplitude.Value, (ushort)CommonHelpers.RPMToHz(FrequencyRPM), this.Mode, out commandType, out commandString);
        }

        #endregion

        /// <summary>
        /// Only the started flag is set; no execution start time is recorded for this step.
        /// </summary>
        protected override void HandleStepStart()
        {
            this.IsExecutionStarted = true;
        }

        protected override void HandleStepEnd(CancellationToken token)
        {
            this.IsExecuted = true;
        }
        #endregion

        #region DomainToCmd Mappings

        private ICommandInformation CreateShakeCmd()
        {

            CommandInformation cmd = new CommandInformation();
            CommandType cmdType;
            string cmdStr;
            // A false onOff produces a stop command and reads none of the loop's shake settings,
            // so a stop step does not need a speed or a force.
            if (this._onOff)
            {
                if (FrequencyRPM > 0)
                {
                    // A MicroWell96 plate always looks up the 96-well amplitude. Any other plate
                    // uses the layout's rows times columns, for example 384 for a 16 by 24 plate.
                    int? amp = ShakeAmplitudeCalculator.GetShakeAmplitude(_plateType == PlateTemplateType.MicroWell96 ? 96 : (int)_numberOfWells, FrequencyRPM, this.Force);
                    if (amp.HasValue)
                    {
                        ParseCmdShake(amp, out cmdType, out cmdStr);
                    }
                    else
                    {
                        throw new Exception(String.Format("Can not get shake amplitude for plate of {0} wells in {1} RPM", _numberOfWells, FrequencyRPM));
                    }

                }
                else
                {
                    throw new Exception("Shake speed can not be 0");
                }

            }
            else
            {
                ParseCmdStopShake(out cmdType, out cmdStr);
            }
            cmd.CommandType = cmdType;
            cmd.CommandString = cmdStr;
            return cmd;
        }
        #endregion
    }
}
