/*
 * Checks the framework helpers the driver relies on: LRC framing, track and tag-57 parsing, CAPK
 * expiry, PCI DSS masking, amount text, cashback rules and several EMV helpers in PTxCore. Two
 * private subclasses expose protected members: Probe reaches PINPadBase's helpers and Driver
 * reaches the amount confirmation text. Most tests build a fresh TagsObject and PTxCoreConfig,
 * call one helper directly and compare its result, with no pin pad involved.
 */
using System;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI;
using Xunit;
using Element = TELNOVO.PaymentTransactionEngine.TagsObject.Element;

namespace VeriFoneXPI.Tests
{
    /// <summary>The framework rules the driver's jobs rest on (TagsObject, PINPadBase helpers, PTxCore, PciDss, amounts).</summary>
    public class FrameworkTests
    {
        /// <summary>PINPadBase's protected helpers, reached as a driver reaches them.</summary>
        private sealed class Probe : PINPadBase
        {
            /// <summary>
            /// A default config is enough, since the helpers reached here read only the tags or
            /// their arguments.
            /// </summary>
            public Probe(TagsObject tags) : base(new PTxCoreConfig(), tags)
            {
            }

            /// <summary>
            /// Each member forwards to a protected helper so tests can call it as a driver would.
            /// </summary>
            public static byte Lrc(byte[] data, int offset, int count) => CalcLrc(data, offset, count);
            public void Track1(string track1) => ParseTrack1(track1);
            public void Track2() => ParseTrack2();
            public string T57(string track2) => TrimT57Track2Data(track2);
        }

        /// <summary>
        /// Subclasses the real driver only to expose its protected amount confirmation text.
        /// </summary>
        private sealed class Driver : VeriFoneXPIPINPad
        {
            public Driver(PTxCoreConfig config, TagsObject tags) : base(config, tags)
            {
            }

            public string AmountConfirmation() => GetAmountConfirmationString();
        }

        [Fact]
        public void CalcLrcIsTheXorOfDataAndEtxWithoutTheStx()
        {
            byte[] frame = { AsciiChars.Stx, (byte)'S', (byte)'9', (byte)'5', AsciiChars.Etx };
            // Worked XOR from offset 1, leaving out STX: 0x53 ^ 0x39 = 0x6A, ^ 0x35 = 0x5F, ^ 0x03
            // (ETX) = 0x5C.
            Assert.Equal(0x5C, Probe.Lrc(frame, 1, 4));
        }

        [Theory]
        [InlineData("4761739001010010D2212201114380440000F", "4761739001010010", "2212")]   // tag 57, padded
        [InlineData("4761739001010010", "", "")]
        public void Track2GivesPanAndExpiry(string track2, string pan, string expiry)
        {
            var tags = new TagsObject();
            var probe = new Probe(tags);
            // T57 trims the tag 57 value before ParseTrack2 reads it from EMVTrack2Equivalent.
            tags.SetStringValue(Element.EMVTrack2Equivalent, probe.T57(track2));
            probe.Track2();
            // The trailing F padding must not survive into Track2.
            Assert.DoesNotContain("F", tags.GetStringValue(Element.Track2));
            // PAN is the digits before D and expiry the four after it, so 2212; without a D, both
            // come back empty.
            Assert.Equal(pan, tags.GetStringValue(Element.PrimaryAcctNum));
            Assert.Equal(expiry, tags.GetStringValue(Element.ExpiryDate));
        }

        [Fact]
        public void Track1GivesPanNameAndExpiry()
        {
            var tags = new TagsObject();
            // The name field has a trailing space and the expiry follows the second caret.
            new Probe(tags).Track1("%B4761739001010010^TEST/CARD ^2212201114380000000?");
            Assert.Equal("4761739001010010", tags.GetStringValue(Element.Pan));
            // The name is stored with the trailing space removed.
            Assert.Equal("TEST/CARD", tags.GetStringValue(Element.EMVCardholderName));
            Assert.Equal("2212", tags.GetStringValue(Element.CardExpiryDate));
        }

        [Theory]
        [InlineData(-1, true)]
        [InlineData(0, false)]
        public void CapkExpiresAfterItsDate(int daysFromToday, bool expired)
        {
            // A CAPK dated yesterday is expired; one dated today is still valid.
            Assert.Equal(expired, PINPadBase.IsCapkExpired(DateTime.Today.AddDays(daysFromToday).ToString("yyyyMMdd")));
        }
        [Theory]
        [InlineData("Pan", "4761739001010010", "476173******0010")]
        [InlineData("Track2", ";4761739001010010=22122011143804400000?", "476173******0010")]
        [InlineData("Track1", "B4761739001010010^TEST/CARD^2212201114380000000", "476173******0010")]
        [InlineData("Cvv", "123", "***")]
        public void PciDssMasksCardData(string kind, string data, string masked)
        {
            // Method groups have no type of their own, so one branch is cast to give the nested
            // conditionals a delegate type.
            Func<string, string> mask = kind == "Pan" ? PciDss.MaskPan
                : kind == "Track1" ? PciDss.MaskTrack1
                : kind == "Track2" ? (Func<string, string>)PciDss.MaskTrack2
                : PciDss.MaskCvvDigits;
            // PAN, Track1 and Track2 all reduce to the first six and last four digits with six
            // asterisks between; a CVV becomes asterisks of the same length.
            Assert.Equal(masked, mask(data));
        }

        [Fact]
        public void AmountStringFormatsMinorUnitsWithTheCurrencySymbol()
        {
            // Jordan's currency has three decimals, so 1234 minor units shows as 1.234 after the
            // symbol and a right-to-left mark.
            Assert.Equal("د.ا.\u200F1.234", LanguageUtils.GetAmountString(1234, CurrencyCode.Jordan));    // three decimals
        }

        [Theory]
        [InlineData(PTxCore.Language.English, CurrencyCode.India, "Amount INR12.50 OK?")]
        [InlineData(PTxCore.Language.French, CurrencyCode.Turkey, "Montant TRY12.50 OK?")]
        [InlineData(PTxCore.Language.Hebrew, CurrencyCode.Israel, "₪12.50  םוכס רשא")]
        public void AmountConfirmationShowsIsoLettersInTheCardholderLanguage(PTxCore.Language language, CurrencyCode currency, string text)
        {
            var config = new PTxCoreConfig();
            config.Merchant.Language = language;
            config.Merchant.CurrencyCode = currency;
            var tags = new TagsObject();
            tags.SetIntValue(Element.TransactionAmount, 1250);
            // 1250 shows as 12.50 with the ISO letters in the merchant's language; the Hebrew text
            // is expected in this reversed order.
            Assert.Equal(text, new Driver(config, tags).AmountConfirmation());
        }

        // usage control FF40: valid for international cashback only, and the card comes from the terminal's country
        [Theory]
        [InlineData(PTxCore.TxnType.Purchase, TagsObject.TxnCardCategoryCode.Debit, "", true)]
        [InlineData(PTxCore.TxnType.Refund, TagsObject.TxnCardCategoryCode.Debit, "", false)]
        [InlineData(PTxCore.TxnType.Purchase, TagsObject.TxnCardCategoryCode.Credit, "", false)]
        [InlineData(PTxCore.TxnType.Purchase, TagsObject.TxnCardCategoryCode.Debit, "FF40", false)]
        public void CashbackIsAllowedOnAPurchaseWhenTheCardCategorySwitchIsOn(PTxCore.TxnType type, TagsObject.TxnCardCategoryCode category, string usageControl, bool allowed)
        {
            var config = new PTxCoreConfig();
            // The debit cashback switch is on in every row, so only type, category and usage
            // control change the result.
            config.Terminal.EnableDebitCashback = true;
            var tags = new TagsObject();
            tags.SetIntValue(Element.TrxType, type);
            tags.SetIntValue(Element.TrxCardCategory, category);
            tags.SetStringValue(Element.ApplicationUsageControl, usageControl);
            tags.SetStringValue(Element.EMVIssuerCountryCode, "124");
            // Only a debit purchase with no usage control allows cashback; a refund, a credit card
            // or FF40 with this issuer country each deny it.
            Assert.Equal(allowed, tags.IsCashbackAllowed(config));
        }

        [Fact]
        public void CashbackIsAddedToTheTotalOnceWhenAskedAgain()
        {
            var tags = new TagsObject();
            tags.SetIntValue(Element.TransactionAmount, 1000);
            PTxCore.SetCashbackAmount(500, tags);
            // SetCashbackAmount stores the cashback and adds it to the total: 1000 + 500 = 1500.
            Assert.Equal(500, tags.GetIntValue(Element.AmountOther));
            Assert.Equal(1500, tags.GetIntValue(Element.AmountAuthorized));
            PTxCore.SetCashbackAmount(200, tags);
            // A second call replaces the earlier cashback instead of adding to it: 1000 + 200 =
            // 1200, not 1700.
            Assert.Equal(1200, tags.GetIntValue(Element.AmountAuthorized));
        }

        [Fact]
        public void TechnicalFallbackWithoutACardAidFollowsBrandNotPresent()
        {
            var config = new PTxCoreConfig();
            config.EMV.EnableBrandNotPresentFallback = false;
            config.EMV.SupportedAIDs.Add(new PTxCoreConfigAid { AID = "A0000000031010", EnableFallback = true });
            // The configured AID allows fallback, but the tags carry no card AID, so
            // brand-not-present decides and, being off, refuses.
            Assert.False(PTxCore.IsTechnicalFallbackAllowed(new TagsObject(), config));
        }

        [Fact]
        public void CryptogramTypeComesFromCidBits7And8()
        {
            // CID 80 has bit 8 set and bit 7 clear, which gives ARQC.
            Assert.Equal((int)TagsObject.CryptogramType.ARQC, PTxCore.GetCryptogramType("80"));
        }

        [Theory]
        [InlineData("420300", true)]     // enciphered PIN verified online
        [InlineData("", false)]
        public void ContactlessOnlinePinFollowsTheCvmResult(string cvmResult, bool required)
        {
            var tags = new TagsObject();
            tags.SetStringValue(Element.EMVCVMResult, cvmResult);
            // An empty CVM result does not require an online PIN.
            Assert.Equal(required, PTxCore.IsContactlessOnlinePinRequired(tags));
        }

        [Theory]
        [InlineData(PTxCore.TxnType.Purchase, "A0000000041010", true)]
        [InlineData(PTxCore.TxnType.Refund, "A0000000041010", false)]
        [InlineData(PTxCore.TxnType.Purchase, "", false)]
        public void FullEmvDataTransactionNeedsAnAidAndNoRefund(PTxCore.TxnType type, string aid, bool full)
        {
            // Full EMV data needs both an AID and a type other than refund; missing either gives
            // false.
            Assert.Equal(full, PTxCore.IsFullEmvDataTransaction(type, aid));
        }

        [Theory]
        [InlineData(0, false, "36800000")]      // floor limit 0: online cryptogram required
        [InlineData(5000, true, "36004000")]    // consumer device CVM
        public void VisaTtqFollowsCapabilitiesFloorLimitAndMobileCvm(int floorLimit, bool mobileCvm, string ttq)
        {
            // Both rows pass the same two capability strings, so only the floor limit and the
            // mobile CVM flag change the TTQ.
            Assert.Equal(ttq, PTxCore.SetVisaTTQ("E0F8C8", "E068C8", floorLimit, mobileCvm));
        }
    }
}
