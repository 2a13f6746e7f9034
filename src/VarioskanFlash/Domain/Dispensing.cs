namespace Brimerel.MIP.Reader.VarioskanFlash.Domain
{
    using System;
    using Brimerel.MIP.Platform.Domain;

    /// <summary>The dispensing speed a user picks for a dispense step, prime, empty or dispenser setting.</summary>
    public enum DispensingSpeedSelection
    {
        /// <summary>Slow dispensing (100 µl/s).</summary>
        Low,

        /// <summary>Medium dispensing (250 µl/s; 200 µl/s through the narrow tip).</summary>
        Medium,

        /// <summary>Fast dispensing (400 µl/s; 200 µl/s through the narrow tip).</summary>
        High,
    }

    /// <summary>A dispense of Volume µl from a dispenser into each measured well, at the pass MeasurementIteration of a kinetic loop.</summary>
    public class DispenseStep : IProtocolStep
    {
        /// <summary>Initializes a new instance of the <see cref="DispenseStep"/> class with a new id.</summary>
        public DispenseStep()
        {
            Id = Guid.NewGuid();
            Type = StepType.DispenseStep;
            SelectedSpeed = DispensingSpeedSelection.Medium;
        }

        /// <summary>Gets or sets the step id.</summary>
        public Guid Id { get; set; }

        /// <summary>Gets or sets the step type.</summary>
        public StepType Type { get; set; }

        /// <summary>Gets or sets the dispenser number.</summary>
        public int Dispenser { get; set; }

        /// <summary>Gets or sets the volume per well in µl.</summary>
        public int Volume { get; set; }

        /// <summary>Gets or sets the one-based pass of the enclosing kinetic loop at which the dispense is done.</summary>
        public int MeasurementIteration { get; set; }

        /// <summary>Gets or sets a value indicating whether the tip is primed before dispensing.</summary>
        public bool PrimeTip { get; set; }

        /// <summary>Gets or sets the dispensing speed.</summary>
        public DispensingSpeedSelection SelectedSpeed { get; set; }

        /// <summary>Gets or sets a value indicating whether the step sits inside a kinetic loop.</summary>
        public bool IsInKineticLoop { get; set; }

        /// <summary>Returns <see cref="IsInKineticLoop"/>: a step outside a kinetic loop runs in every pass.</summary>
        public bool IsInsideKineticLoop()
        {
            return IsInKineticLoop;
        }
    }

    /// <summary>Turns a dispensing speed selection into the syringe drive speeds of a dispenser.</summary>
    /// <remarks>
    /// The drive moves the plunger a full stroke in 3000 steps, so a flow of F µl/s needs F * 3000
    /// / syringe size steps per second. The flow of a selection is 100, 250 or 400 µl/s; the narrow
    /// tip (tip type 2) takes at most 200 µl/s. The five speeds come in the order the dispenser
    /// parameter command (SET 7) takes them: slope, start, top, aspirate, cutoff.
    /// </remarks>
    public static class DispensingSpeedCalculator
    {
        /// <summary>Syringe drive steps of a full plunger stroke.</summary>
        public const uint StepsPerFullStroke = 3000;

        /// <summary>Tip type of the narrow (384-well) tip; other tip types are standard tips.</summary>
        public const uint NarrowTipType = 2;

        /// <summary>Highest flow through the narrow tip in µl/s.</summary>
        private const uint NarrowTipMaxFlow = 200;

        /// <summary>Flow at which the syringe is refilled, whatever the selection, in µl/s.</summary>
        private const uint AspirateFlow = 250;

        /// <summary>
        /// Top (dispensing) speed in steps per second for a selection, syringe size (µl) and tip
        /// type. For example, Medium with a 1000 µl syringe gives 250 * 3000 / 1000 = 750.
        /// </summary>
        public static uint ConvertSelectionToStepsPerSecond(DispensingSpeedSelection selection, uint syringeSize, uint tipType)
        {
            uint flow = GetFlow(selection);
            if (tipType == NarrowTipType && flow > NarrowTipMaxFlow)
            {
                flow = NarrowTipMaxFlow;
            }

            return FlowToStepsPerSecond(flow, syringeSize);
        }

        /// <summary>
        /// All five drive speeds for a selection: the top speed from
        /// <see cref="ConvertSelectionToStepsPerSecond"/>, the start speed a fifth of it and the
        /// cutoff speed half of it (so start ≤ cutoff ≤ top), the aspirate speed for 250 µl/s, and
        /// the slope (acceleration code) 4, 8 or 12 for Low, Medium, High.
        /// </summary>
        public static void GetSpeed(DispensingSpeedSelection selection, uint syringeSize, uint tipType,
            out uint slope, out uint startSpeed, out uint topSpeed, out uint aspirateSpeed, out uint cutoffSpeed)
        {
            topSpeed = ConvertSelectionToStepsPerSecond(selection, syringeSize, tipType);
            startSpeed = Math.Max(1u, topSpeed / 5);
            cutoffSpeed = Math.Max(startSpeed, topSpeed / 2);
            aspirateSpeed = FlowToStepsPerSecond(AspirateFlow, syringeSize);
            slope = GetSlope(selection);
        }

        private static uint GetFlow(DispensingSpeedSelection selection)
        {
            switch (selection)
            {
                case DispensingSpeedSelection.Low:
                    return 100;
                case DispensingSpeedSelection.Medium:
                    return 250;
                case DispensingSpeedSelection.High:
                    return 400;
                default:
                    throw new ArgumentOutOfRangeException(nameof(selection), selection, "Unknown dispensing speed selection");
            }
        }

        private static uint GetSlope(DispensingSpeedSelection selection)
        {
            switch (selection)
            {
                case DispensingSpeedSelection.Low:
                    return 4;
                case DispensingSpeedSelection.Medium:
                    return 8;
                case DispensingSpeedSelection.High:
                    return 12;
                default:
                    throw new ArgumentOutOfRangeException(nameof(selection), selection, "Unknown dispensing speed selection");
            }
        }

        private static uint FlowToStepsPerSecond(uint flow, uint syringeSize)
        {
            if (syringeSize == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(syringeSize), "Syringe size must be above 0 µl");
            }

            // Rounded to the nearest step; never below one step per second.
            ulong steps = (((ulong)flow * StepsPerFullStroke) + (syringeSize / 2)) / syringeSize;
            return steps < 1 ? 1u : (uint)steps;
        }
    }
}
