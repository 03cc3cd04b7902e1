using System.Linq;
using TELNOVO.PaymentTransactionEngine;
using Xunit;

namespace VeriFoneXPI.Tests
{
    /// <summary>Open, GetSerialNumber, Cancel, Close and the driver settings, against the stand-in.</summary>
    public class StartTests
    {
        [Fact]
        public void GetSerialNumberAsksS95AndSetsTheDeviceTags()
        {
            using (var h = new PinPadHarness())
            {
                h.Script.SerialNumber = "80077777";
                Assert.Equal("80077777", h.Open().GetSerialNumber());
                Assert.Equal("80077777", h.Tags.GetStringValue(TagsObject.Element.PinPadSerialNo));
                Assert.Equal(new[] { "S95" }, h.Commands());
            }
        }
    }
}
