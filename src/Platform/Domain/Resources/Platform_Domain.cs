namespace Brimerel.MIP.Platform.Domain.Resources
{
    /// <summary>
    /// Display texts of the platform domain.
    /// </summary>
    public static class Platform_Domain
    {
        public static string InstrumentModule_TopOptics => "Top optics";

        public static string InstrumentModule_BottomOptics => "Bottom optics";

        public static string InstrumentModule_LumiSens => "LumiSens";
    }
}
