namespace Brimerel.MIP.Reader.VarioskanFlash.Instrument.Tests
{
    using Brimerel.MIP.Reader.VarioskanFlash.Instrument.Resources;
    using Xunit;

    public class ResourceTests
    {
        [Fact]
        public void DesignerPropertiesReadTheEmbeddedResourceFile()
        {
            Assert.Equal("above MeasRef", Vario_Instrument.AboveMeasRef);
        }
    }
}
