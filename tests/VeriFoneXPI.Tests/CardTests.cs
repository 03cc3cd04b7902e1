using System.Linq;
using System.Threading.Tasks;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;
using Xunit;
using Element = TELNOVO.PaymentTransactionEngine.TagsObject.Element;

namespace VeriFoneXPI.Tests
{
    /// <summary>Reading the card: GetSwipe, GetManualEntry, GetSwipeOrInsert, CheckCardInserted, EmvRemoveCard, SelectCreditOrDebit.</summary>
    public class CardTests
    {
        [Fact]
        public void GetSwipePromptsWithTheAmountAndReadsTheTracks()
        {
            using (var h = new PinPadHarness())
            {
                h.Tags.SetIntValue(Element.TransactionAmount, 1250);
                Assert.True(h.Open().GetSwipe());
                Assert.Contains("12.50", h.PinPad.CardPrompt[0]);
                Assert.Equal(h.Script.Track1, h.Tags.GetStringValue(Element.Track1));
                Assert.Equal(h.Script.Track2, h.Tags.GetStringValue(Element.Track2));
                // PAN and expiry are cut from the default Script.Track2 "4761739001010010=2212…":
                // the digits before '=' and the four after it. Changing that default breaks these
                // literals.
                Assert.Equal("4761739001010010", h.Tags.GetStringValue(Element.Pan));
                Assert.Equal("2212", h.Tags.GetStringValue(Element.ExpiryDate));
                Assert.Equal(3, h.Tags.GetIntValue(Element.CardSwiped));
                // Only the prompt and the swipe read go out; no encrypted-data fetch follows when
                // no E2EE mode is configured.
                Assert.Equal(new[] { "D30", "S20" }, h.Names());
            }
        }

        [Theory]
        [InlineData("Timeout", 4)]
        [InlineData("Cancel", 3)]
        public void GetSwipeEndedByTheCardholderSetsTheResultCode(string card, int result)
        {
            using (var h = new PinPadHarness())
            {
                h.Script.Card = card;
                Assert.False(h.Open().GetSwipe());
                Assert.Equal(result, h.Tags.GetIntValue(Element.ResultCode));
                Assert.Equal("", h.Tags.GetStringValue(Element.Track2));
            }
        }

        // GetSwipeOrInsert checks E2EE modes VeriShield and VeriFone, GetSwipe (and Initialize) VSP and EMV_DUKPT_VSD: one mode each
        [Theory]
        [InlineData(false, PTxCore.E2EEMode.VSP, "E02")]
        [InlineData(false, PTxCore.E2EEMode.EMV_DUKPT_VSD, "E06")]
        [InlineData(true, PTxCore.E2EEMode.VSP, "E02")]
        [InlineData(true, PTxCore.E2EEMode.EMV_DUKPT_VSD, "E06")]
        public void CardReadsFetchTheEncryptedDataOfTheE2EEMode(bool insert, PTxCore.E2EEMode mode, string command)
        {
            using (var h = new PinPadHarness())
            {
                h.Config.Terminal.E2EEMode = mode;
                h.PinPad.EncryptionMode = mode == PTxCore.E2EEMode.VSP ? "VSP" : "VSD";
                h.Script.Card = insert ? "Insert" : "Swipe";
                Assert.True(insert ? h.Open().GetSwipeOrInsert() : h.Open().GetSwipe());
                Assert.Equal(command, h.Commands().Last());
                Assert.NotEqual("", h.Tags.GetStringValue(Element.EncryptedData_50));
            }
        }

        /// <summary>
        /// A keyed CVV of "123" is expected to give a Cvv2PresenceIndicator of 2, and an empty one
        /// a value of 1.
        /// </summary>
        [Theory]
        [InlineData("123", 2)]
        [InlineData("", 1)]
        public void GetManualEntryReadsPanExpiryAndCvv(string cvv, int presence)
        {
            using (var h = new PinPadHarness())
            {
                // Manual entry needs an E2EE mode, so VSD is set on both sides. S16 reads the
                // keyed data and E06 fetches its encrypted form.
                h.Config.Terminal.E2EEMode = PTxCore.E2EEMode.EMV_DUKPT_VSD;
                h.PinPad.EncryptionMode = "VSD";
                h.Script.KeyedPan = "5413330089010012";
                h.Script.Cvv = cvv;
                Assert.True(h.Open().GetManualEntry());
                Assert.Equal("5413330089010012", h.Tags.GetStringValue(Element.Pan));
                Assert.Equal("2212", h.Tags.GetStringValue(Element.CardExpiry));
                Assert.Equal(cvv, h.Tags.GetStringValue(Element.Cvv2));
                Assert.Equal(presence, h.Tags.GetIntValue(Element.Cvv2PresenceIndicator));
                Assert.Equal(new[] { "S16", "E06" }, h.Names());
                // No logged command text may contain the first ':'-separated piece of
                // EncryptedData_50.
                Assert.DoesNotContain(h.Log, e => e.Text.Contains(h.Tags.GetStringValue(Element.EncryptedData_50).Split(':')[0]));
            }
        }

        [Fact]
        public void GetManualEntryNeedsAnE2EEMode()
        {
            using (var h = new PinPadHarness())
            {
                // With no E2EE mode configured, the driver throws before anything reaches the
                // device, which the empty command list confirms.
                Assert.Throws<PTxCoreException>(() => h.Open().GetManualEntry());
                Assert.Empty(h.Commands());
            }
        }

        [Fact]
        public void GetSwipeOrInsertReadsAChipCard()
        {
            using (var h = new PinPadHarness())
            {
                h.Script.Card = "Insert";
                h.Script.CardholderLanguage = "2";
                var driver = h.Open();
                Assert.True(driver.GetSwipeOrInsert());
                Assert.Equal("A0000000031010", h.Tags.GetStringValue(Element.EMVAID));
                Assert.Equal("4761739001010010", h.Tags.GetStringValue(Element.Pan));
                Assert.Equal("2212", h.Tags.GetStringValue(Element.ExpiryDate));
                Assert.Equal(h.Script.Track2, h.Tags.GetStringValue(Element.EMVTrack2Equivalent));
                Assert.Equal("TEST/CARD", h.Tags.GetStringValue(Element.EMVCardholderName));
                Assert.Equal((int)PTxCore.Language.French, h.Tags.GetIntValue(Element.LanguageCode));
                Assert.Equal((int)CardEntryMode.Inserted, h.Tags.GetIntValue(Element.CardEntryMode));
                Assert.True(driver.EmvRemoveCard(""));    // the card counts as inserted: I02 until it is out
                // One chip read is D30 then C30, and the removal loop adds the single I02 that
                // finds the card out.
                Assert.Equal(new[] { "D30", "C30", "I02" }, h.Names());
                Assert.False(h.PinPad.CardInSlot);
            }
        }

        [Fact]
        public void GetSwipeOrInsertReadsASwipedCard()
        {
            using (var h = new PinPadHarness())
            {
                // With no Card set, the script's default is read here as a swipe, which
                // CardEntryMode confirms.
                Assert.True(h.Open().GetSwipeOrInsert());
                Assert.Equal(h.Script.Track1, h.Tags.GetStringValue(Element.Track1));
                Assert.Equal("4761739001010010", h.Tags.GetStringValue(Element.Pan));
                Assert.Equal("2212", h.Tags.GetStringValue(Element.ExpiryDate));
                Assert.Equal((int)CardEntryMode.Swiped, h.Tags.GetIntValue(Element.CardEntryMode));
            }
        }

        [Fact]
        public void GetSwipeOrInsertAsksTheOnlinePinOfATappedCardWhenItsCvmSaysSo()
        {
            using (var h = new PinPadHarness())
            {
                h.Config.Terminal.KeyManagement = PTxCore.KeyManagement.DukptVisa;
                h.Script.Card = "Tap";
                // Script.Set keeps any key in Values, so chip tags without a field of their own
                // are set this way. With this cardholder verification value, the tapped read must
                // ask for an online PIN: a 16-character PinBlock, and a last command starting with
                // S670 and the PAN.
                h.Script.Set("Chip9F34", "420300");
                Assert.True(h.Open().GetSwipeOrInsert());
                Assert.Equal((int)CardEntryMode.ContactlessChip, h.Tags.GetIntValue(Element.CardEntryMode));
                Assert.Equal(16, h.Tags.GetStringValue(Element.PinBlock).Length);
                Assert.StartsWith("S670" + "4761739001010010", h.Commands().Last());
            }
        }

        [Fact]
        public void AmountRequestStoresTheLanguagePromptsForCashbackAndAnswersTheAmounts()
        {
            using (var h = new PinPadHarness())
            {
                h.Script.Card = "Insert";
                h.Script.AmountRequest = true;
                h.Script.CardholderLanguage = "2";
                h.Script.Cashback = 2000;
                h.Tags.SetIntValue(Element.TransactionAmount, 1250);
                h.Tags.SetIntValue(Element.TrxType, (int)PTxCore.TxnType.Purchase);
                Assert.True(h.Open().GetSwipeOrInsert());
                Assert.Contains(h.Commands(), c => c.StartsWith("S21"));
                Assert.Equal(2000, h.Tags.GetIntValue(Element.AmountOther));
                Assert.Equal(new[] { 3250, 2000 }, new[] { h.PinPad.CardAmount, h.PinPad.CardOtherAmount });
                Assert.Equal((int)PTxCore.Language.French, h.Tags.GetIntValue(Element.LanguageCode));
            }
        }

        [Fact]
        public async Task CancellingTheCashbackPromptEndsTheCardRead()
        {
            using (var h = new PinPadHarness())
            {
                h.Script.Card = "Insert";
                h.Script.AmountRequest = true;
                h.Script.Cashback = -1;
                h.Tags.SetIntValue(Element.TransactionAmount, 1250);
                h.Tags.SetIntValue(Element.TrxType, (int)PTxCore.TxnType.Purchase);
                // The read runs on a task raced against a 10-second delay, so a driver left
                // waiting makes the test fail instead of hang.
                var read = Task.Run(() => h.Open().GetSwipeOrInsert());
                Assert.Same(read, await Task.WhenAny(read, Task.Delay(10000)));    // no U00 answer goes out: nothing more to wait for
                Assert.False(await read);
                // ResultCode 3 is expected, as for a card-read cancel.
                Assert.Equal(3, h.Tags.GetIntValue(Element.ResultCode));
            }
        }

        [Theory]
        [InlineData(true, new[] { "A0000000980840" })]
        [InlineData(false, new[] { "A0000000031010", "A0000000980840" })]
        public void ApplicationListDropsTheGlobalAidForCommonDebitWithTheSameIin(bool prefer, string[] kept)
        {
            using (var h = new PinPadHarness())
            {
                // Both scripted applications share the IIN 476173. When the preference is set,
                // only A0000000980840 is kept. Otherwise both stay, and the first in the list is
                // chosen as EMVAID.
                h.ChangeSettings(s => s.EnableUSCommonDebitPrefer = prefer);
                h.Script.Card = "Insert";
                h.Script.Applications = "A0000000031010:476173,A0000000980840:476173";
                Assert.True(h.Open().GetSwipeOrInsert());
                Assert.Equal(kept, h.PinPad.AidsKept);
                Assert.Equal(kept[0], h.Tags.GetStringValue(Element.EMVAID));
            }
        }

        [Theory]
        [InlineData("ChipError", "A0000000031010", Element.FALLBACK_FRAUD_FLG, (int)FraudCode.TechnicalFallback)]
        [InlineData("ChipError", "A0000000041010", Element.ErrorId, (int)TagsObject.ErrorCondition.Block)]
        [InlineData("Blocked", "A0000000031010", Element.ErrorId, (int)TagsObject.ErrorCondition.Block)]
        [InlineData("Error", "A0000000031010", Element.FALLBACK_FRAUD_FLG, (int)FraudCode.TechnicalFallback)]
        public void ChipFailuresSetFallbackOrErrorAndTakeTheCardOut(string card, string aid, Element flag, int value)
        {
            using (var h = new PinPadHarness())
            {
                // The same ChipError card gives a fallback flag under one AID in Chip4F and a
                // block error under the other, so the outcome hangs on the AID as well as the
                // failure.
                h.Script.Card = card;
                h.Script.AmountRequest = true;
                h.Script.AuxCode = "6985";
                h.Script.Set("Chip4F", aid);
                Assert.False(h.Open().GetSwipeOrInsert());
                Assert.Equal(value, h.Tags.GetIntValue(flag));
                Assert.Equal("I02", h.Commands().Last());
                Assert.False(h.PinPad.CardInSlot);
            }
        }

        [Fact]
        public void EmvRemoveCardPromptsUntilTheCardIsOutInTheSecondLanguageReversed()
        {
            using (var h = new PinPadHarness())
            {
                h.Config.Merchant.Language = PTxCore.Language.Second;
                // The driver is rebuilt after the language change so the new instance is made with
                // it.
                h.Driver = new TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI.VeriFoneXPIPINPad(h.Config, h.Tags);
                h.Script.CardInSlot = true;
                h.Script.RemoveAfter = 1;
                var driver = h.Open();
                Assert.True(driver.CheckCardInserted());
                Assert.True(driver.EmvRemoveCard("Remove card"));
                Assert.Equal(new[] { "drac evomeR", "drac evomeR" }, h.PinPad.RemovePrompts);
                Assert.False(driver.CheckCardInserted());
            }
        }

        [Theory]
        [InlineData("1", PINPadEvent.Entry, (int)TagsObject.TxnCardCategoryCode.Debit, -1)]
        [InlineData("2", PINPadEvent.Entry, (int)TagsObject.TxnCardCategoryCode.Credit, -1)]
        [InlineData("Timeout", PINPadEvent.Timeout, -1, 4)]
        public void SelectCreditOrDebitSetsTheCardCategory(string choice, PINPadEvent result, int category, int code)
        {
            using (var h = new PinPadHarness())
            {
                h.Script.MenuChoice = choice;
                Assert.Equal(result, h.Open().SelectCreditOrDebit());
                Assert.Equal(category, h.Tags.GetIntValue(Element.TrxCardCategory));
                Assert.Equal(code, h.Tags.GetIntValue(Element.ResultCode));
                // Both choices and the timeout leave the same six-line screen: the two title
                // lines, the two options, then two empty lines.
                Assert.Equal(new[] { "Credit", "or Debit", "DEBIT", "CREDIT", "", "" }, h.PinPad.Screen);
            }
        }
    }
}
