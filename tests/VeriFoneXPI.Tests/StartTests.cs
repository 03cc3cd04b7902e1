/*
 * Exercises the VeriFone XPI PIN pad driver through PinPadHarness. Each test sets the harness
 * script (serial number, model, silence, NAK count) or the driver settings, opens the driver, runs
 * a job, then checks the reply, the device tags, the commands the harness recorded and the
 * settings Close writes back. A job needs Open first, and Close both ends the connection and saves
 * the settings that GetDriverConfigObject reads.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI;
using Xunit;
using Element = TELNOVO.PaymentTransactionEngine.TagsObject.Element;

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
                Assert.Equal("80077777", h.Tags.GetStringValue(Element.PinPadSerialNo));
                // The firmware version 505 is not set in this test, so it comes from the harness
                // defaults.
                Assert.Equal("505", h.Tags.GetStringValue(Element.PinPadFirmVer));
                Assert.Equal(new[] { "S95" }, h.Commands());
            }
        }

        [Fact]
        public void FormAgentOpenFillsTheFormNamesAndGetSerialNumberAsksXverThenS95AndE00()
        {
            using (var h = new PinPadHarness(formAgent: true))
            {
                // Blank and null form names are set here so the checks after Close show that
                // opening with the form agent fills them with the FA_ forms.
                h.ChangeSettings(s => { s.WelcomeScreenForm = ""; s.SignatureForm = null; });
                h.Config.Terminal.E2EEMode = PTxCore.E2EEMode.VSP;
                h.Script.Model = "E285";
                h.Open().GetSerialNumber();
                Assert.Equal(new[] { "XVER", "S95", "E00" }, h.Names());
                h.Driver.Close();

                // GetDriverConfigObject returns what Close saved, so Close has to run before this.
                VeriFoneXPIDriverConfig saved = VeriFoneXPIPINPad.GetDriverConfigObject();
                Assert.Equal("FA_WELC.frm", saved.WelcomeScreenForm);
                Assert.Equal("FA_SIGN.frm", saved.SignatureForm);
                Assert.Equal("E285", saved.Model);
            }
        }

        [Fact]
        public void CloseWritesTheSettingsBackAndClosesTheConnection()
        {
            using (var h = new PinPadHarness())
            {
                h.Script.Model = "E355 PINPad";
                h.Open().GetSerialNumber();
                h.Driver.Close();
                // The reported model "E355 PINPad" is expected to be saved as "E355".
                Assert.Equal("E355", VeriFoneXPIPINPad.GetDriverConfigObject().Model);
                // After Close, a job fails with DeviceNotOpen.
                var ex = Assert.Throws<PTxCoreException>(() => h.Driver.GetSerialNumber());
                Assert.Equal(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen), ex.Message);
            }
        }

        [Fact]
        public async Task CancelFromAnotherThreadEndsAWaitForAReply()
        {
            using (var h = new PinPadHarness())
            {
                // Silent leaves GetSerialNumber waiting for a reply that never comes; the 300 ms
                // delay lets the job start waiting before Cancel.
                h.Script.Silent = true;
                h.Open();
                var watch = Stopwatch.StartNew();
                Task<string> job = Task.Run(() => h.Driver.GetSerialNumber());
                await Task.Delay(300);
                Assert.True(h.Driver.Cancel());
                // A cancelled job returns an empty serial number within 3000 ms, and Cancel is
                // expected to send S00.
                Assert.Equal("", await job);
                Assert.True(watch.ElapsedMilliseconds < 3000, "returned after " + watch.ElapsedMilliseconds + " ms");
                Assert.Contains("S00", h.Commands());
            }
        }

        [Fact]
        public void OpenWithoutTheSettingsFileThrowsDriverNotFound()
        {
            using (var h = new PinPadHarness())
            {
                // Without the settings file in the drivers folder, Open reports the driver as not
                // found.
                File.Delete(h.DriversFolder + "VeriFoneXPI.xml");
                var ex = Assert.Throws<PTxCoreException>(() => h.Driver.Open());
                Assert.Equal(Message.GetOperatorText(Message.OperatorMessageID.PINPadDriverNotFound), ex.Message);
            }
        }

        [Fact]
        public void AJobBeforeOpenThrowsDeviceNotOpen()
        {
            using (var h = new PinPadHarness())
            {
                var ex = Assert.Throws<PTxCoreException>(() => h.Driver.Initialize());
                Assert.Equal(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen), ex.Message);
                // The job is refused before any command reaches the device.
                Assert.Empty(h.Commands());
            }
        }

        [Theory]
        [InlineData(2, "80012345")]     // third try gets through
        [InlineData(3, "")]             // three NAKs: attempts exhausted
        public void ANakedFrameIsSentAgainUpToThreeTimes(int naks, string serialNumber)
        {
            using (var h = new PinPadHarness())
            {
                // With 2 NAKs the third send gets through; with 3 every attempt is used up and the
                // serial number is empty. Each NAK leaves one "RecvAck - NAK" log entry.
                h.Script.NakFirstFrames = naks;
                Assert.Equal(serialNumber, h.Open().GetSerialNumber());
                Assert.Equal(naks, h.Log.Count(e => e.Text == "RecvAck - NAK"));
            }
        }
    }
}
