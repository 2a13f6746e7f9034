namespace Brimerel.MIP.Reader.VarioskanFlash.Domain
{
    /// <summary>
    /// Dispenser tip position as the dispenser parameters set it.
    /// </summary>
    public enum DispenserTipPosition
    {
        AbovePlate,
        BelowPlateRightOfCenter,
        BelowPlateLeftOfCenter,
    }
}
