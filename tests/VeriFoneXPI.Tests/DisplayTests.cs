using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI;
using Xunit;
using XpiPinPad;
using Control = TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI.VeriFoneXPIPINPad.FormAgentControl;
using Element = TELNOVO.PaymentTransactionEngine.TagsObject.Element;

namespace VeriFoneXPI.Tests
{
    /// <summary>ClearDisplay, DisplayText, DisplayRawText, DisplayMenu, DisplayCustomForm, DisplayWelcomeScreen, DisplaySecurePrompt.</summary>
    public class DisplayTests
    {

        // S14 and S01 have no answer: the driver goes on once the stand-in ACKs, maybe before it has handled them
        static PinPadHarness Handled(PinPadHarness h, int commands, int lines = 2)
        {
            SpinWait.SpinUntil(() => h.Commands().Length == commands && h.PinPad.Screen.Length == lines, 2000);
            return h;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ClearDisplayClearsTheFormThenShowsEmptyLines(bool formAgent)
        {
            using (var h = new PinPadHarness(formAgent))
            {
                // In form mode the open form is closed with XCLS first. An S14 holding only the
                // separator then sets both lines empty.
                var commands = formAgent ? new[] { "XCLS", "S14" + PinPadStandIn.Fs } : new[] { "S14" + PinPadStandIn.Fs };
                Assert.True(h.Open().ClearDisplay());
                Assert.Equal(commands, Handled(h, commands.Length).Commands());
                Assert.Equal(new[] { "", "" }, h.PinPad.Screen);
            }
        }

        [Fact]
        public void DisplayTextSplitsLongTextOverTwoLinesWithS14()
        {
            using (var h = new PinPadHarness())
            {
                Assert.Equal(PINPadEvent.Ok, h.Open().DisplayText("Please insert your card", false));
                // The 23-character text is cut after 16 characters with no regard for words:
                // "Please insert yo" (16) on the first line and "ur card" (7) on the second.
                Assert.Equal(new[] { "S14Please insert yo" + PinPadStandIn.Fs + "ur card" }, Handled(h, 1).Commands());
            }
        }

        [Theory]
        [InlineData("Entry", PINPadEvent.Entry, -1)]
        [InlineData("Cancel", PINPadEvent.Cancel, (int)TagsObject.ErrorCondition.userCancel)]
        [InlineData("Clear", PINPadEvent.Clear, (int)TagsObject.ErrorCondition.userCancel)]
        [InlineData("Timeout", PINPadEvent.Timeout, (int)TagsObject.ErrorCondition.timeoutExpired)]
        public void DisplayTextWaitingReturnsTheKeyPressedOnS11(string key, PINPadEvent expected, int errorId)
        {
            using (var h = new PinPadHarness())
            {
                h.Script.Key = key;
                Assert.Equal(expected, h.Open().DisplayText("Remove card", true));
                // Waiting uses S11 with the text and an empty second field. Entry leaves ErrorId
                // at -1, while Cancel and Clear both map to userCancel.
                Assert.Equal(new[] { "S11Remove card" + PinPadStandIn.Fs }, h.Commands());
                Assert.Equal(errorId, h.Tags.GetIntValue(Element.ErrorId));
            }
        }

        [Fact]
        public void DisplayTextInFormAgentModeFillsTheGenericForm()
        {
            using (var h = new PinPadHarness(formAgent: true))
            {
                // The form event is used only by the waiting call. The call without waiting
                // returns None, and the waiting one maps Button:2 to Ok2. XCLS is sent after the
                // waiting call.
                h.Script.FormEvent = "Button:2";
                Assert.Equal(PINPadEvent.None, h.Open().DisplayText("Hello", false));
                Assert.Equal(PINPadEvent.Ok2, h.Driver.DisplayText("Bye", true));
                Assert.Equal(new[] { PinPadHarness.Batch("FA_GENERIC", "Hello", " "), PinPadHarness.Batch("FA_GENERIC", "Bye", " "), "XCLS" }, h.Commands());
            }
        }

        // XEVT events of an edit field and of form buttons
        [Theory]
        [InlineData("Cancel:1", PINPadEvent.Cancel, 3)]
        [InlineData("Timeout:1", PINPadEvent.Timeout, 4)]
        [InlineData("FormCancel:1", PINPadEvent.ButtonCancel, 3)]
        [InlineData("Button:9", PINPadEvent.ButtonCancel, 3)]
        [InlineData("Button:52", PINPadEvent.Ok2, -1)]
        public void FormEventsMapToPINPadEventsAndResultCodes(string formEvent, PINPadEvent expected, int resultCode)
        {
            using (var h = new PinPadHarness(formAgent: true))
            {
                // FormCancel and Button:9 both end as ButtonCancel with ResultCode 3, while a
                // cancel in the edit field gives Cancel. Only Button:52 leaves ResultCode at -1.
                h.Script.FormEvent = formEvent;
                Assert.Equal(expected, h.Open().DisplayText("Hello", true));
                Assert.Equal(resultCode, h.Tags.GetIntValue(Element.ResultCode));
            }
        }

        [Theory]
        [InlineData(PTxCore.Language.Arabic, "Hello world", "dlrow olleH")]
        [InlineData(PTxCore.Language.English, "Hello world", "Hello world")]
        public void DisplayTextReversesArabicText(PTxCore.Language language, string text, string shown)
        {
            using (var h = new PinPadHarness())
            {
                h.Config.Merchant.Language = language;
                h.Driver = new VeriFoneXPIPINPad(h.Config, h.Tags);
                h.Open().DisplayText(text, false);
                // Arabic text is reversed character by character, so "Hello world" reaches the
                // first line as "dlrow olleH". English goes through unchanged.
                Assert.Equal(new[] { shown, "" }, Handled(h, 1).PinPad.Screen);
            }
        }

        [Theory]
        [InlineData(PTxCore.Language.English, new[] { "Please wait", "" })]
        [InlineData(PTxCore.Language.French, new[] { "Veuillez patient", "er" })]
        public void DisplayTextOfAPromptShowsItInTheCardholderLanguage(PTxCore.Language language, string[] lines)
        {
            using (var h = new PinPadHarness())
            {
                h.Config.Merchant.Language = language;
                h.Driver = new VeriFoneXPIPINPad(h.Config, h.Tags);
                h.Open().DisplayText(Message.PINPadMessageID.WaitPINPad, false);
                // A message ID is turned into the prompt of the merchant language and split like
                // plain text: "Veuillez patient" fills the 16 characters of the first line and
                // "er" goes to the second.
                Assert.Equal(lines, Handled(h, 1).PinPad.Screen);
            }
        }

        [Fact]
        public void APromptToAHebrewCardholderIsHebrewReversedForTheDisplay()
        {
            using (var h = new PinPadHarness())
            {
                h.Script.Card = "Insert";
                // The language comes from the card here, not the config. Handled waits for 3
                // commands, D30 and C30 of the read plus the S14, and the prompt is expected as
                // the Hebrew text in reversed order.
                h.Script.CardholderLanguage = "4";
                Assert.True(h.Open().GetSwipeOrInsert());
                h.Driver.DisplayText(Message.PINPadMessageID.WaitPINPad, false);
                Assert.Equal(new[] { "ןיתמהל אנ", "" }, Handled(h, 3).PinPad.Screen);
            }
        }

        // GetEncodedLanguageByteArray: Hebrew in code page 1255, other text in 1252
        [Theory]
        [InlineData("\u05E9\u05DC\u05D5\u05DD", 1255)]
        [InlineData("Caf\u00E9 \u20AC", 1252)]
        public void DisplayTextSendsHebrewInCodePage1255(string text, int codePage)
        {
            using (var h = new PinPadHarness())
            {
                h.Open().DisplayText(text, false);
                // Request.Text holds one char per byte, so Latin-1 gives back the exact bytes
                // sent. These are checked as S14 in ASCII, then the text in the expected code
                // page, then the 0x1C field separator.
                var sent = XpiPinPad.PinPadStandIn.Latin1.GetBytes(Handled(h, 1).Commands().Single());
                Assert.Equal(Encoding.ASCII.GetBytes("S14").Concat(Encoding.GetEncoding(codePage).GetBytes(text)).Concat(new byte[] { 0x1C }), sent);
            }
        }

        [Fact]
        public void DisplayRawTextFillsTheRawTextFormCaptions()
        {
            using (var h = new PinPadHarness(formAgent: true))
            {
                // The raw lines become the captions of FA_GENERIC in one batch, with no S14
                // fallback.
                Assert.Equal(PINPadEvent.None, h.Open().DisplayRawText(new[] { "Line 1", "Line 2", "Line 3" }, false));
                Assert.Equal(new[] { PinPadHarness.Batch("FA_GENERIC", "Line 1", "Line 2", "Line 3") }, h.Commands());
            }
        }

        [Fact]
        public void DisplaySecurePromptShowsTheCardholderPromptOnTheForm()
        {
            using (var h = new PinPadHarness(formAgent: true))
            {
                // The message ID is rendered as its English prompt "Enter PIN" on the named form.
                Assert.Equal(PINPadEvent.None, h.Open().DisplaySecurePrompt((int)Message.PINPadMessageID.EnterPin, "FA_GENERIC"));
                Assert.Equal(new[] { PinPadHarness.Batch("FA_GENERIC", "Enter PIN") }, h.Commands());
            }
        }

        [Theory]
        [InlineData("2", PINPadEvent.Ok2, -1)]
        [InlineData("Timeout", PINPadEvent.Timeout, 4)]
        [InlineData("Cancel", PINPadEvent.Cancel, 3)]
        [InlineData("Back", PINPadEvent.Back, 3)]
        public void DisplayMenuReturnsTheItemChosen(string choice, PINPadEvent expected, int code)
        {
            using (var h = new PinPadHarness())
            {
                h.Script.MenuChoice = choice;
                // Of the five items, only the first four reach S13, after the title and an empty
                // field, so "Fifth" is dropped. Choice "2" gives Ok2 and leaves CustomCodeSuffix
                // at -1.
                Assert.Equal(expected, h.Open().DisplayMenu("Account", new[] { "Chequing", "Savings", "Credit", "Other", "Fifth" }));
                Assert.Equal(new[] { "S13Account" + PinPadStandIn.Fs + PinPadStandIn.Fs + "Chequing" + PinPadStandIn.Fs + "Savings" + PinPadStandIn.Fs + "Credit" + PinPadStandIn.Fs + "Other" }, h.Commands());
                Assert.Equal(code, h.Tags.GetIntValue(Element.CustomCodeSuffix));
            }
        }

        [Fact]
        public void DisplayMenuOfferingAnItemTwiceIsAnError()
        {
            using (var h = new PinPadHarness())
            {
                // The duplicate is reported as an event, not an exception.
                Assert.Equal(PINPadEvent.ErrorDuplicateOption, h.Open().DisplayMenu("Account", new[] { "Savings", "Savings" }));
            }
        }

        [Fact]
        public void DisplayCustomFormLoadsTheLocalFormAndStoresTheEditFieldData()
        {
            using (var h = new PinPadHarness(formAgent: true))
            {
                var form = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
                File.WriteAllBytes(h.DriversFolder + "TIP.frm", form);
                h.Script.FormEvent = "Enter:3:500";
                Assert.Equal(PINPadEvent.GetEFData, h.Open().DisplayCustomForm("TIP.frm", "TIP.frm", new[] { "Tip", "12.50" }, true));
                Assert.Equal(form, h.PinPad.Files["TIP.frm"]);
                Assert.Equal(new[] { "SFL", "XDAT", "XDAT", "XDAT", "XBATCH", "XCLS" }, h.Names());
                // The upload is SFL plus three XDAT. The batch then names the form without its
                // extension, and XCLS closes it after the wait.
                Assert.Equal(PinPadHarness.Batch("TIP", "Tip", "12.50"), h.Commands()[4]);
                Assert.Equal("<Response><EditFieldData>500</EditFieldData></Response>", h.Tags.GetStringValue(Element.ResponseData));
            }
        }

        [Fact]
        public void DisplayCustomFormTheDeviceLacksIsCancelled()
        {
            using (var h = new PinPadHarness(formAgent: true))
            {
                Assert.Equal(PINPadEvent.Cancelled, h.Open().DisplayCustomForm("TIP.frm", "TIP", new[] { "Tip" }, true));
                Assert.Equal(new[] { PinPadHarness.Batch("TIP", "Tip") }, h.Commands());
            }
        }

        [Fact]
        public void DisplayCustomFormWithControlsSetsLabelsAndChunkedTextBoxes()
        {
            using (var h = new PinPadHarness(formAgent: true))
            {
                // 2100 characters go out as XATT chunks of 1024, 1024 and 52 (1024 + 1024 + 52 =
                // 2100). The label becomes an XSPV of its CAPTION.
                var text = new string('t', 2100);
                var controls = new[] { new Control(Control.ControlType.Label, 1, "Terms"), new Control(Control.ControlType.Textbox, 4, text) };
                Assert.Equal(PINPadEvent.None, h.Open().DisplayCustomForm("", "FA_GENERIC", controls, false));
                // Batch entries are split on the 0x1E separator, and the first entry is skipped
                // before the control commands are compared.
                var batch = h.Commands()[0].Split('\x1E');
                Assert.Equal(new[] { "XSPV" + PinPadStandIn.Fs + "1" + PinPadStandIn.Fs + "CAPTION" + PinPadStandIn.Fs + "STRING" + PinPadStandIn.Fs + "Terms", "XATT" + PinPadStandIn.Fs + "4" + PinPadStandIn.Fs + text.Substring(0, 1024),
                    "XATT" + PinPadStandIn.Fs + "4" + PinPadStandIn.Fs + text.Substring(0, 1024), "XATT" + PinPadStandIn.Fs + "4" + PinPadStandIn.Fs + text.Substring(0, 52) }, batch.Skip(1).Take(4));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DisplayWelcomeScreenShowsTheWelcomeForm(bool formAgent)
        {
            using (var h = new PinPadHarness(formAgent))
            {
                Assert.True(h.Open().DisplayWelcomeScreen());
                // The welcome screen sets no text lines, so Handled waits for an empty screen. In
                // plain mode it is S013; in form mode it is the FA_WELC batch.
                Assert.Equal(new[] { formAgent ? PinPadHarness.Batch("FA_WELC", "Welcome", "") : "S013" }, Handled(h, 1, 0).Commands());
            }
        }

        [Fact]
        public void FormAgentOnlyJobsThrowFormAgentRequiredWithoutIt()
        {
            using (var h = new PinPadHarness())
            {
                // Before Open, even a form-only job fails with the not-open message rather than
                // the form-mode one.
                Assert.Equal("The device is not open", Assert.Throws<PTxCoreException>(() => h.Driver.DisplaySecurePrompt(1, "FA_PIN")).Message);
                h.Open();
                var required = Message.GetOperatorText(Message.OperatorMessageID.FormAgentRequired);
                // After Open in plain mode, each form-only call, including both DisplayCustomForm
                // overloads, throws the FormAgentRequired operator text, and no command reaches
                // the device.
                Assert.Equal(required, Assert.Throws<PTxCoreException>(() => h.Driver.DisplayRawText(new[] { "a" }, false)).Message);
                Assert.Equal(required, Assert.Throws<PTxCoreException>(() => h.Driver.DisplayCustomForm("", "F", new[] { "a" }, false)).Message);
                Assert.Equal(required, Assert.Throws<PTxCoreException>(() => h.Driver.DisplayCustomForm("", "F", new Control[0], false)).Message);
                Assert.Equal(required, Assert.Throws<PTxCoreException>(() => h.Driver.DisplaySecurePrompt(1, "FA_PIN")).Message);
                Assert.Empty(h.Commands());
            }
        }
    }
}
