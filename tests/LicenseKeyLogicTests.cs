using USB_Encrypt_App.Classes;
using Xunit;

namespace USB_Encrypt_App.Tests
{
    public class LicenseKeyLogicTests
    {
        [Theory]
        [InlineData("A200-X010-Y010-Z010")]        // wrong length
        [InlineData("A2000-X010-Y010-Z01-W010")]   // 24 characters, groups not all of four
        [InlineData("A200X010-Y010-Z010-W0100")]   // 24 characters, four groups
        [InlineData("A200-X0_0-Y010-Z010-W020")]   // a character that is not a letter or digit
        [InlineData("G200-X010-Y010-Z010-W010")]   // no group of a letter a-f followed by digits
        [InlineData("A210-X010-Y010-Z010-W010")]   // 210 / 10 misses the product's value
        [InlineData("A200-XXXX-Y010-Z010-W020")]   // a group without a digit
        [InlineData("A200-X010-Y010-Z010-W011")]   // the other four groups sum to 41
        public void CheckLocalRefusesMalformedKeys(string key)
        {
            Assert.False(LicenseKeyLogic.CheckLocal(key));
        }
    }
}
