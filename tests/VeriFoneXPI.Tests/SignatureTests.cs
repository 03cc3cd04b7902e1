/*
 * Tests signature capture in FormAgent mode with harnesses opened with formAgent true. The pad is
 * scripted with strokes, packet size and delay, and each test checks the returned event, the
 * ResultCode, the commands logged, and the .sig file written to the drivers folder with its .bmp
 * rendering. Capture picks single or dual capture over the same two lines of text. Without
 * FormAgent both calls return Error and send nothing.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;
using Xunit;
using Element = TELNOVO.PaymentTransactionEngine.TagsObject.Element;

namespace VeriFoneXPI.Tests
{
    /// <summary>GetSignatureCapture and GetDualSignatureCapture (FormAgent): the form, S00, S01/S02, the files.</summary>
    public class SignatureTests
    {
        /// <summary>
        /// These become caption controls 1 and 2 in the XBATCH form command.
        /// </summary>
        static readonly string[] Lines = { "Total 12.50", "Sign below" };

        static PINPadEvent Capture(PinPadHarness h, bool dual)
        {
            var driver = h.Open();
            return dual ? driver.GetDualSignatureCapture(Lines) : driver.GetSignatureCapture(Lines);
        }

        [Theory]
        [InlineData(false, "FA_SIGN")]
        [InlineData(true, "FA_DSIGN")]
        public void CaptureShowsTheFormAndDrawsTheStrokes(bool dual, string form)
        {
            using (var h = new PinPadHarness(formAgent: true))
            {
                // The dual form is configured as "FA_DSIGN.frm" but is named without the extension
                // in XBATCH, and it is added to the pad's form list.
                h.ChangeSettings(s => s.DualSignatureForm = "FA_DSIGN.frm");
                h.Script.Forms += ",FA_DSIGN";
                // Two strokes separated by ';', each a list of x,y points.
                h.Script.Signature = "10,10 50,10;30,20 30,40";
                h.Script.SignaturePacketSize = 16;
                Assert.Equal(PINPadEvent.Success, Capture(h, dual));

                string sig = h.DriversFolder + "VeriFoneXPI.sig";
                Assert.Equal(sig, h.Tags.GetStringValue(Element.SignatureFile_30));
                Assert.Equal(h.PinPad.Signature, File.ReadAllBytes(sig));
                using (var bitmap = new Bitmap(sig + ".bmp"))
                {
                    // The strokes span x 10–50 and y 10–40, so the bitmap is 50 − 10 + 1 = 41 wide
                    // and 40 − 10 + 1 = 31 high. Pad point (30,20) is pixel (20,10).
                    Assert.Equal(new Size(41, 31), bitmap.Size);
                    var black = Color.Black.ToArgb();
                    Assert.All(new[] { new Point(0, 0), new Point(20, 0), new Point(40, 0), new Point(20, 10), new Point(20, 30) },
                        p => Assert.Equal(black, bitmap.GetPixel(p.X, p.Y).ToArgb()));
                    Assert.All(new[] { new Point(0, 5), new Point(30, 5), new Point(10, 20), new Point(40, 30) },
                        p => Assert.NotEqual(black, bitmap.GetPixel(p.X, p.Y).ToArgb()));
                }
                // The log holds only the form batch, S00 and XCLS, in that order.
                Assert.Equal(new[] { PinPadHarness.Batch(form, "Total 12.50", "Sign below"), "S00", "XCLS" }, h.Commands());
            }
        }

        // Signs nothing: Cancel (3). Signs after the form timer ended: the driver cancels (72), Timeout (4).
        [Theory]
        [InlineData("", 0, PINPadEvent.Cancel, 3)]
        [InlineData("10,10 50,10", 3000, PINPadEvent.Timeout, 4)]
        public void NoSignatureGivesCancelOrTimeout(string strokes, int delay, PINPadEvent result, int code)
        {
            using (var h = new PinPadHarness(formAgent: true))
            {
                // StandardEntryTimeout 1 sits below the scripted 3000 ms delay, so the delayed
                // strokes arrive after the form timer ends.
                h.Config.Terminal.StandardEntryTimeout = 1;
                h.Script.Signature = strokes;
                h.Script.SignatureDelay = delay;
                Assert.Equal(result, Capture(h, false));
                Assert.Equal(code, h.Tags.GetIntValue(Element.ResultCode));
                Assert.False(File.Exists(h.DriversFolder + "VeriFoneXPI.sig"));
                // Skip(1) drops the XBATCH. The "72" appears only in the delayed case, between S00
                // and XCLS.
                Assert.Equal(delay > 0 ? new[] { "S00", "72", "XCLS" } : new[] { "S00", "XCLS" }, h.Commands().Skip(1));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void WithoutFormAgentCaptureIsAnError(bool dual)
        {
            // A harness without formAgent gives Error for both calls and no commands.
            using (var h = new PinPadHarness())
            {
                Assert.Equal(PINPadEvent.Error, Capture(h, dual));
                Assert.Empty(h.Commands());
            }
        }
    }
}
