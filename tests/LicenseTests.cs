using System.Text;
using AlmeLio;
using Xunit;

namespace Tests;

[Collection("Statics")]
public class LicenseTests
{
    // A licence token that is not signed by the licence key is refused, and the licensed
    // features stay off.
    [Fact]
    public void UnsignedLicenseIsRefused()
    {
        string before = Statics.Conf.License;
        try
        {
            string payload = "{\"purpose\":\"license\",\"uniqueid\":\"" + Statics.Conf.UniqueID + "\",\"maxres\":\"4K\"}";
            Statics.Conf.License = "ADL1." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "." + Convert.ToBase64String(new byte[64]);
            Statics.ResetLicenseValidCheck();

            Statics.GetLicense("en", out bool failure);

            Assert.True(failure);
            Assert.True(Statics.Restricted);
            Assert.Equal("720p", Statics.Streaming.LicenseMaxStreamSize);
        }
        finally
        {
            Statics.Conf.License = before;
            Statics.ResetLicenseValidCheck();
        }
    }
}
