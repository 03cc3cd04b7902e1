/*
 * Tests the driver's EMV steps against a scripted pin pad harness after a chip card has been read.
 * Each test gets its harness from WithCard, which scripts an inserted card, sets up a 12.50
 * purchase, opens the driver and reads the card, and then clears the pin pad's log. Tests then
 * change the script (cashback, key, menu choice, errors, card data), the TagsObject or the config,
 * and call one driver method. They check its bool result, the order of command names, and the tags
 * written back. One test sets the static PTxCoreProperties.ProprietaryEmvTags and resets it in a
 * finally block, so later tests see it unset.
 */
using System.Collections.Generic;
using System.Linq;
using TELNOVO.PaymentTransactionEngine;
using Xunit;
using XpiPinPad;
using Element = TELNOVO.PaymentTransactionEngine.TagsObject.Element;

namespace VeriFoneXPI.Tests
{
    /// <summary>The EMV transaction after GetSwipeOrInsert read a chip card: EmvStart, EmvExecute, EmvFinish, EmvCancel, EmvVerifyOfflinePin.</summary>
    public class EmvTests
    {
        // A chip card read for a purchase of 12.50; the stand-in's log starts after the read
        static PinPadHarness WithCard(string aid = "A0000000031010")
        {
            // Each call builds its own harness, so no test sees another's script or tags.
            var h = new PinPadHarness();
            h.Script.Card = "Insert";
            h.Script.Set("Chip4F", aid);
            // Amounts are in minor units, so 1250 is 12.50; AmountOther starts at 0 so that any
            // cashback added later is the only other amount.
            h.Tags.SetIntValue(Element.TransactionAmount, 1250);
            h.Tags.SetIntValue(Element.AmountOther, 0);
            h.Tags.SetIntValue(Element.TrxType, PTxCore.TxnType.Purchase);
            // Opening the driver and reading the card must succeed before any EMV step can run, so
            // a failed read stops the test here.
            Assert.True(h.Open().GetSwipeOrInsert());
            // Clearing the log is what lets tests assert exact command lists such as C20, S21,
            // S11, C32 without the read's own commands at the front.
            lock (h.PinPad.Log)
            {
                h.PinPad.Log.Clear();
            }
            return h;
        }

        static string Tag(PinPadHarness h, int tag)
        {
            // Reads the raw EMV value the harness pin pad holds for the tag, as hex, so tests can
            // compare what the card side received with what the driver stored in its TagsObject.
            return PinPadStandIn.Hex(h.PinPad.Emv[tag]);
        }

        [Fact]
        public void EmvStartAsksC36ForTheProprietaryTagsOnlyWhenThereAreSome()
        {
            using (var h = WithCard())
            {
                // DF53 is scripted on the card, but nothing asks for it yet.
                h.Script.Set("ChipDF53", "A1B2C3");
                Assert.True(h.Driver.EmvStart());
                // With no proprietary tags configured, EmvStart succeeds and sends no command at
                // all.
                Assert.Empty(h.Commands());
                // The property is static, so it is cleared in the finally block below; otherwise
                // every later test would also request DF53 and DF54.
                PTxCoreProperties.ProprietaryEmvTags = new List<Element> { Element.EMVTagDF53, Element.EMVTagDF54 };
                try
                {
                    Assert.True(h.Driver.EmvStart());
                }
                finally
                {
                    PTxCoreProperties.ProprietaryEmvTags = null;
                }
                // After C36, the bytes 0 and 6 give a length of six, which covers an E1 template
                // of length 4 that holds the two two-byte tags DF53 and DF54.
                Assert.Equal(new[] { "C36\0\x06\xE1\x04\xDF\x53\xDF\x54" }, h.Commands());
                Assert.Equal("A1B2C3", h.Tags.GetStringValue(Element.EMVTagDF53));
                // The card was never scripted with DF54, so the requested tag comes back as an
                // empty string rather than being absent.
                Assert.Equal("", h.Tags.GetStringValue(Element.EMVTagDF54));
            }
        }

        [Fact]
        public void EmvExecuteForASaleAsksCashbackAndConfirmationThenC32FillsTheEmvTags()
        {
            using (var h = WithCard())
            {
                h.Script.Cashback = 2000;
                h.Script.Set("Chip9F07", "FF40");    // valid for international cashback: the card names no issuer country
                Assert.True(h.Driver.EmvExecute());
                // S21 is the cashback prompt and S11 the confirmation; both run before C32.
                Assert.Equal(new[] { "C20", "S21", "S11", "C32" }, h.Names());
                Assert.Equal("FF40", h.Tags.GetStringValue(Element.ApplicationUsageControl));
                // Tag 9F02 sent to the card is the total: 1250 purchase plus 2000 cashback gives
                // 3250, zero-padded to twelve digits.
                Assert.Equal("000000003250", Tag(h, 0x9F02));
                // The cashback alone goes to the other-amount tag in the same twelve-digit form.
                Assert.Equal("000000002000", h.Tags.GetStringValue(Element.EMVOtherAmount));
                Assert.Equal("0000000000", h.Tags.GetStringValue(Element.EMVTerminalVerificationResults));
                Assert.Equal("E800", h.Tags.GetStringValue(Element.EMVTransactionStatus));
                // CID 80 marks an ARQC, so the card asked to go online.
                Assert.Equal("80", h.Tags.GetStringValue(Element.TrxCryptogram));
                // The cryptogram and transaction counter stored in the tags must equal tags 9F26
                // and 9F36 that the pin pad holds.
                Assert.Equal(Tag(h, 0x9F26), h.Tags.GetStringValue(Element.EMVApplicationCryptogram));
                Assert.Equal(Tag(h, 0x9F36), h.Tags.GetStringValue(Element.EMVAppTransactionCounter));
            }
        }

        [Fact]
        public void EmvExecuteAsksNoCashbackWhenTheCardsUsageControlForbidsIt()
        {
            using (var h = WithCard())
            {
                h.Script.Cashback = 2000;
                h.Script.Set("Chip9F07", "FF00");
                Assert.True(h.Driver.EmvExecute());
                // Usage control FF00 leaves out S21, so the script's 2000 cashback is never asked
                // for.
                Assert.Equal(new[] { "C20", "S11", "C32" }, h.Names());
                // Without cashback, 9F02 carries only the 1250 purchase amount.
                Assert.Equal("000000001250", Tag(h, 0x9F02));
            }
        }

        [Fact]
        public void EmvExecuteReturnsFalseBeforeC32WhenTheCardholderCancelsTheConfirmation()
        {
            using (var h = WithCard())
            {
                h.Script.Key = "Cancel";
                Assert.False(h.Driver.EmvExecute());
                // The cancel key at the confirmation ends the run, so S11 is the last command and
                // C32 is never sent.
                Assert.Equal("S11", h.Names().Last());
                // The cancel is recorded as userCancel in ErrorId.
                Assert.Equal((int)TagsObject.ErrorCondition.userCancel, h.Tags.GetIntValue(Element.ErrorId));
            }
        }

        [Fact]
        public void EmvExecuteRunsTheEbtSelectAccountSelectionThroughS13AfterTheConfirmation()
        {
            using (var h = WithCard())
            {
                // Setting EbtSelect as the account selection adds an account menu step to the run.
                h.Tags.SetIntValue(Element.TrxAccountSelection, TagsObject.TxnCardCategoryCode.EbtSelect);
                h.Script.MenuChoice = "2";
                Assert.True(h.Driver.EmvExecute());
                // The first two commands are skipped; S13 comes after the S11 confirmation and
                // before C32.
                Assert.Equal(new[] { "S11", "S13", "C32" }, h.Names().Skip(2));
                // Menu choice 2 maps to DefaultAccount as the fund source.
                Assert.Equal((int)TagsObject.TxnFundSourceCode.DefaultAccount, h.Tags.GetIntValue(Element.FundSource));
            }
        }

        // S67 prompt types: 0 enter, 1 re-enter (confirm), 2 current, 3 assigned
        [Theory]
        [InlineData(PTxCore.TxnType.PinChange, "23")]
        [InlineData(PTxCore.TxnType.PinUnblock, "31")]
        [InlineData(PTxCore.TxnType.PinVerify, "0")]
        public void EmvExecuteForPinManagementPromptsForThePinsAfterC32(PTxCore.TxnType type, string prompts)
        {
            using (var h = WithCard())
            {
                h.Config.Terminal.KeyManagement = PTxCore.KeyManagement.DukptVisa;
                h.Tags.SetIntValue(Element.TrxType, type);
                Assert.True(h.Driver.EmvExecute());
                // Each character of prompts is one S67 command after C32: PinChange sends two,
                // PinUnblock two and PinVerify one.
                Assert.Equal(new[] { "C32" }.Concat(prompts.Select(p => "S67")), h.Names());
                // The second field of each S67 (split on Fs) is its prompt type, so PinChange
                // gives 2 then 3, PinUnblock 3 then 1, and PinVerify 0.
                Assert.Equal(prompts, string.Concat(h.Commands().Skip(1).Select(c => c.Split(PinPadStandIn.Fs)[1])));
                // The expected PIN block is built from PIN 1234, the card's PAN and the script's
                // device key.
                Assert.Equal(PinPadStandIn.PinBlock("1234", "4761739001010010", h.Script.DeviceKey), h.Tags.GetStringValue(Element.PinBlock));
            }
        }

        [Theory]
        [InlineData("Online", new[] { "C32", "C34" })]
        [InlineData("Approve", new[] { "C32" })]
        public void QuickChipCompletesAnAuthorisationOnlyForAnArqc(string decision, string[] commands)
        {
            using (var h = WithCard())
            {
                // Quick Chip together with an authorisation host type is what lets EmvExecute
                // finish the card side itself.
                h.Config.EMV.EnableQuickChip = true;
                h.Tags.SetIntValue(Element.HostTransType, TagsObject.HostTxnType.Authorisation);
                h.Script.CardDecision = decision;
                Assert.True(h.Driver.EmvExecute());
                Assert.Equal(commands, h.Names());
                // An Online decision yields an ARQC, which the driver completes with C34 and host
                // result 3; an Approve decision sends no C34 and leaves the host result at -1.
                Assert.Equal(commands.Length == 2 ? 3 : -1, h.PinPad.HostResult);             // 3: force AAC
                // Z3 is recorded only when C34 was sent; otherwise the response code stays empty.
                Assert.Equal(commands.Length == 2 ? "Z3" : "", h.Tags.GetStringValue(Element.AUTH_RESPONSE_CODE));
            }
        }

        [Theory]
        [InlineData(PTxCore.HostResult.Approved, "00", 0, "40")]
        [InlineData(PTxCore.HostResult.Declined, "05", 1, "00")]
        public void EmvFinishWritesThePinChangeScriptsAndGivesTheCardTheHostResponse(PTxCore.HostResult result, string code, int sent, string cid)
        {
            using (var h = WithCard())
            {
                // EmvFinish needs a completed EmvExecute, so the tags are filled before any host
                // data is set.
                Assert.True(h.Driver.EmvExecute());
                h.Tags.SetIntValue(Element.HostTransType, TagsObject.HostTxnType.Authorisation);
                h.Tags.SetIntValue(Element.INTERNAL_HOST_RESULT, result);
                h.Tags.SetStringValue(Element.AUTH_RESPONSE_CODE, code);
                h.Tags.SetStringValue(Element.AUTH_IAD_DATA, "1122334455667788");
                // The two PIN change commands are written as issuer scripts under tags 71 and 72,
                // in that order.
                h.Tags.SetStringValue(Element.EMVPinChangeCommand1, "8424000208AABBCCDD");
                h.Tags.SetStringValue(Element.EMVPinChangeCommand2, "842400020811223344");
                Assert.True(h.Driver.EmvFinish());
                Assert.Equal(new[] { "71:8424000208AABBCCDD", "72:842400020811223344" }, h.PinPad.Scripts);
                // Approved is sent to the pin pad as host result 0 and Declined as 1.
                Assert.Equal(sent, h.PinPad.HostResult);
                // The AUTH_IAD_DATA value reaches the card as tag 91.
                Assert.Equal("1122334455667788", Tag(h, 0x91));
                // The final CID follows the host: 40 (TC) after approval, 00 (AAC) after decline.
                Assert.Equal(cid, h.Tags.GetStringValue(Element.TrxCryptogram));
                Assert.Equal(code, h.Tags.GetStringValue(Element.AUTH_RESPONSE_CODE));
                Assert.Equal("FC00", h.Tags.GetStringValue(Element.EMVTransactionStatus));          // issuer authentication, scripts
                Assert.Equal(Tag(h, 0x9F26), h.Tags.GetStringValue(Element.EMVApplicationCryptogram));
            }
        }

        [Theory]
        [InlineData(TagsObject.HostTxnType.Null, false, Message.OperatorMessageID.ExecutionError)]
        [InlineData(TagsObject.HostTxnType.Authorisation, true, Message.OperatorMessageID.ObjectNotDisabled)]
        public void EmvFinishThrowsWithoutAHostTransactionTypeOrWithQuickChip(TagsObject.HostTxnType type, bool quickChip, Message.OperatorMessageID message)
        {
            using (var h = WithCard())
            {
                // Host type Null fails with ExecutionError, and an authorisation with Quick Chip
                // on fails with ObjectNotDisabled.
                h.Tags.SetIntValue(Element.HostTransType, type);
                h.Config.EMV.EnableQuickChip = quickChip;
                var ex = Assert.Throws<PTxCoreException>(() => h.Driver.EmvFinish());
                Assert.StartsWith(Message.GetOperatorText(message), ex.Message);
                // Both failures are raised before any command reaches the pin pad.
                Assert.Empty(h.Commands());
            }
        }

        [Fact]
        public void EmvCancelReturnsTrueOnceOpen()
        {
            using (var h = new PinPadHarness())
            {
                // Before Open the driver throws; after Open, EmvCancel returns true without
                // sending a command.
                Assert.Throws<PTxCoreException>(() => h.Driver.EmvCancel());
                Assert.True(h.Open().EmvCancel());
                Assert.Empty(h.Commands());
            }
        }

        [Fact]
        public void EmvVerifyOfflinePinSendsC32AndSetsTheRequestIdToPostHostResponse()
        {
            using (var h = WithCard())
            {
                h.Script.Set("Chip9F34", "440302");    // enciphered offline PIN
                // An empty PIN means the cardholder enters none.
                h.Script.Pin = "";
                // Offline PIN verification runs through C32 alone.
                Assert.True(h.Driver.EmvVerifyOfflinePin());
                Assert.Equal(new[] { "C32" }, h.Names());
                Assert.Equal("0000080000", h.Tags.GetStringValue(Element.EMVTerminalVerificationResults));    // PIN not entered
                Assert.Contains(h.Log, e => e.Text == "No PIN Entered");                                  // C33's PIN status
                // After the offline PIN step, RequestId moves to PostHostResponse.
                Assert.Equal((int)TagsObject.ReqId.PostHostResponse, h.Tags.GetIntValue(Element.RequestId));
            }
        }

        [Fact]
        public void CardRemovedDuringC32ClearsTheInsertedFlag()
        {
            using (var h = WithCard())
            {
                // Error 23 at C32 reports the card as removed mid-run.
                h.Script.EmvError = "23";
                Assert.False(h.Driver.EmvExecute());
                // A removed card leaves the transaction Incomplete, not a system error.
                Assert.Equal((int)B2TransactionError.Incomplete, h.Tags.GetIntValue(Element.INTERNAL_BLACKBOARD_STATUS));
                // With the inserted flag cleared, EmvRemoveCard succeeds without asking the pin
                // pad.
                Assert.True(h.Driver.EmvRemoveCard(""));
                Assert.Equal("C32", h.Names().Last());                  // no I02: the driver knows the card is out
            }
        }

        // AID A0000000031010 allows technical fallback in PTxCore.xml, A0000000041010 does not
        [Theory]
        [InlineData("A0000000031010", (int)FraudCode.TechnicalFallback, -1)]
        [InlineData("A0000000041010", -1, (int)TagsObject.ErrorCondition.Block)]
        public void AnErrorWithAnAuxCodeAtC32SetsTheFallbackFlagWhenTheAidAllowsIt(string aid, int fallback, int error)
        {
            using (var h = WithCard(aid))
            {
                // Error 99 with aux code 6985 is treated as a card fault that may allow technical
                // fallback.
                h.Script.EmvError = "99";
                h.Script.AuxCode = "6985";
                Assert.False(h.Driver.EmvExecute());
                // The first AID gets the TechnicalFallback flag and no ErrorId; the second gets no
                // flag and ErrorId Block.
                Assert.Equal(fallback, h.Tags.GetIntValue(Element.FALLBACK_FRAUD_FLG));
                Assert.Equal(error, h.Tags.GetIntValue(Element.ErrorId));
                // In both cases the blackboard status is SystemError.
                Assert.Equal((int)B2TransactionError.SystemError, h.Tags.GetIntValue(Element.INTERNAL_BLACKBOARD_STATUS));
                Assert.Equal("C36", h.Names().Last());                  // the card's tags read after the error
            }
        }

        [Fact]
        public void AnErrorWithoutAnAuxCodeAtC32SetsTheSystemError()
        {
            using (var h = WithCard())
            {
                // The same error 99 without an aux code skips the fallback check.
                h.Script.EmvError = "99";
                h.Script.Set("Chip9F07", "FF00");    // C20 finds the tag: the status comes from C33 alone
                Assert.False(h.Driver.EmvExecute());
                Assert.Equal((int)B2TransactionError.SystemError, h.Tags.GetIntValue(Element.INTERNAL_BLACKBOARD_STATUS));
                // No C36 follows here, unlike the aux-code case, so C32 stays the last command.
                Assert.Equal("C32", h.Names().Last());
            }
        }
    }
}
