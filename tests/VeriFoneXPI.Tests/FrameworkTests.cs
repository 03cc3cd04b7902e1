using System;
using System.IO;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI;
using Xunit;
using Element = TELNOVO.PaymentTransactionEngine.TagsObject.Element;

namespace VeriFoneXPI.Tests
{
    /// <summary>The framework rules the driver's jobs rest on (TagsObject, PINPadBase helpers, PTxCore, PciDss, amounts, settings).</summary>
    public class FrameworkTests
    {
        /// <summary>PINPadBase's protected helpers, reached as a driver reaches them.</summary>
        private sealed class Probe : PINPadBase
        {
            public Probe(TagsObject tags) : base(new PTxCoreConfig(), tags)
            {
            }

            public static byte Lrc(byte[] data, int offset, int count) => CalcLrc(data, offset, count);
            public void Track1(string track1) => ParseTrack1(track1);
            public void Track2() => ParseTrack2();
            public string T57(string track2) => TrimT57Track2Data(track2);
        }

        private sealed class Driver : VeriFoneXPIPINPad
        {
            public Driver(PTxCoreConfig config, TagsObject tags) : base(config, tags)
            {
            }

            public string AmountConfirmation() => GetAmountConfirmationString();
        }

        [Fact]
        public void TagsReadBackInAnotherTypeAndUnsetDefaults()
        {
            var tags = new TagsObject();
            Assert.Equal(-1, tags.GetIntValue(Element.TransactionAmount));     // GetSwipe: ">= 0" means the amount is loaded
            Assert.Equal("", tags.GetStringValue(Element.Track2));
            Assert.False(tags.GetBoolValue(Element.RePresentFlag));

            tags.SetIntValue(Element.ResultCode, SystemError.CustCancelledTxn);
            tags.SetStringValue(Element.EMVAuthorizedAmount, "000000001250");   // EMV tag as hex (n12)
            tags.SetIntValue(Element.AUTH_FORCE_ONLINE, 1);
            Assert.Equal("3", tags.GetStringValue(Element.ResultCode));
            Assert.Equal(1250, tags.GetIntValue(Element.EMVAuthorizedAmount));
            Assert.True(tags.GetBoolValue(Element.AUTH_FORCE_ONLINE));
        }

        [Theory]
        [InlineData(Element.SwipedTrack2, Element.Track2)]                   // S20 swipe, then ParseTrack2
        [InlineData(Element.TRACK1_49, Element.SwipedTrack1)]
        [InlineData(Element.PrimaryAcctNum, Element.CardNumber)]
        [InlineData(Element.AppPAN, Element.ApplicationId)]                   // SRC/U01 AID, read by MRX
        [InlineData(Element.ExpiryDate, Element.EMVExpirationDate)]
        [InlineData(Element.Amount, Element.AmountTotal)]
        [InlineData(Element.AmountOthr, Element.EMVOtherAmount)]
        [InlineData(Element.TrxnType, Element.PosTrxType)]
        [InlineData(Element.VfiLang, Element.LanguageCode)]
        [InlineData(Element.ProcessingMethod, Element.CARD_ENTRY_MODE)]
        [InlineData(Element.TrxCryptogram, Element.EMVCryptogramInformationData)]
        [InlineData(Element.PINPadData, Element.PinBlock)]
        [InlineData(Element.CustomCodeSuffix, Element.INTERNAL_BLACKBOARD_STATUS)]   // one result code across the files
        public void AliasedElementReadsWhatTheOtherSpellingWrote(Element written, Element read)
        {
            var tags = new TagsObject();
            tags.SetStringValue(written, "4761");
            Assert.Equal("4761", tags.GetStringValue(read));
        }

        [Theory]
        [InlineData(PINPadEvent.Successful, PINPadEvent.Entry)]                  // S21 answer, checked by MRX
        [InlineData(PINPadEvent.UserCancel, PINPadEvent.Cancelled)]
        [InlineData(DeviceConnectionType.SerialPort, DeviceConnectionType.SerialCOMPort)]
        [InlineData(DeviceConnectionType.IPAddress, DeviceConnectionType.TCPIP)]
        [InlineData(SystemError.CustCancelledTxn, B2TransactionError.UserCancel)]
        [InlineData(PinPadResponseCode.Timeout, SystemError.UserPromptTimeout)]  // X2's form timer, read "== 4" by DEP
        [InlineData(PINPadBase.Response.Error, TransactionError.PinPadError)]
        [InlineData(CardEntryMode.Swiped, TagsObject.TxnDataProcessingMethodCode.MagstripeRead)]
        [InlineData(CardEntryMode.ContactlessChip, TagsObject.TxnDataProcessingMethodCode.ContactlessEMVTags)]
        public void OneThingUnderSeveralNamesIsOneNumber(object one, object other)
        {
            Assert.Equal(Convert.ToInt32(one), Convert.ToInt32(other));
        }

        [Fact]
        public void CalcLrcIsTheXorOfDataAndEtxWithoutTheStx()
        {
            byte[] frame = { AsciiChars.Stx, (byte)'S', (byte)'9', (byte)'5', AsciiChars.Etx };
            Assert.Equal(0x5C, Probe.Lrc(frame, 1, 4));
        }

        [Theory]
        [InlineData(";4761739001010010=22122011143804400000?", "4761739001010010", "2212")]
        [InlineData("4761739001010010D2212201114380440000F", "4761739001010010", "2212")]   // tag 57, padded
        [InlineData("4761739001010010", "", "")]
        public void Track2GivesPanAndExpiry(string track2, string pan, string expiry)
        {
            var tags = new TagsObject();
            var probe = new Probe(tags);
            tags.SetStringValue(Element.EMVTrack2Equivalent, probe.T57(track2));
            probe.Track2();
            Assert.DoesNotContain("F", tags.GetStringValue(Element.Track2));
            Assert.Equal(pan, tags.GetStringValue(Element.PrimaryAcctNum));
            Assert.Equal(expiry, tags.GetStringValue(Element.ExpiryDate));
        }

        [Theory]
        [InlineData("%B4761739001010010^TEST/CARD ^2212201114380000000?")]
        [InlineData("B4761739001010010^TEST/CARD^2212201114380000000")]
        public void Track1GivesPanNameAndExpiry(string track1)
        {
            var tags = new TagsObject();
            new Probe(tags).Track1(track1);
            Assert.Equal("4761739001010010", tags.GetStringValue(Element.Pan));
            Assert.Equal("TEST/CARD", tags.GetStringValue(Element.EMVCardholderName));
            Assert.Equal("2212", tags.GetStringValue(Element.CardExpiryDate));
        }

        [Theory]
        [InlineData(-1, true)]
        [InlineData(0, false)]
        [InlineData(1, false)]
        public void CapkExpiresAfterItsDate(int daysFromToday, bool expired)
        {
            Assert.Equal(expired, PINPadBase.IsCapkExpired(DateTime.Today.AddDays(daysFromToday).ToString("yyyyMMdd")));
        }

        [Fact]
        public void DriverSettingsRoundTripAndMissingFile()
        {
            string saved = PTxCoreProperties.DriversFolder;
            string folder = Path.Combine(Path.GetTempPath(), "xpi-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            PTxCoreProperties.DriversFolder = folder;
            try
            {
                Assert.False(new DriverSettings<VeriFoneXPIDriverConfig>().Open(folder + "VeriFoneXPI.xml"));
                Assert.Throws<PTxCoreException>(() => VeriFoneXPIPINPad.GetDriverConfigObject());

                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers", "VeriFoneXPI.xml"), folder + "VeriFoneXPI.xml");
                VeriFoneXPIDriverConfig settings = VeriFoneXPIPINPad.GetDriverConfigObject();
                settings.EnableFormAgent = true;
                settings.SignatureBoxCoordinates.LowerRightX = 300;
                VeriFoneXPIPINPad.SetDriverConfigObject(settings);

                VeriFoneXPIDriverConfig read = VeriFoneXPIPINPad.GetDriverConfigObject();
                Assert.True(read.EnableFormAgent);
                Assert.Equal(300, read.SignatureBoxCoordinates.LowerRightX);
                Assert.Equal("FA_WELC.frm", read.WelcomeScreenForm);
            }
            finally
            {
                PTxCoreProperties.DriversFolder = saved;
                Directory.Delete(folder, true);
            }
        }

        [Theory]
        [InlineData("Pan", "4761739001010010", "476173******0010")]
        [InlineData("Track2", ";4761739001010010=22122011143804400000?", "476173******0010")]
        [InlineData("Track2", "4761739001010010D2212201114380440000", "476173******0010")]
        [InlineData("Track1", "B4761739001010010^TEST/CARD^2212201114380000000", "476173******0010")]
        [InlineData("Cvv", "123", "***")]
        public void PciDssMasksCardData(string kind, string data, string masked)
        {
            Func<string, string> mask = kind == "Pan" ? PciDss.MaskPan
                : kind == "Track1" ? PciDss.MaskTrack1
                : kind == "Track2" ? (Func<string, string>)PciDss.MaskTrack2
                : PciDss.MaskCvvDigits;
            Assert.Equal(masked, mask(data));
        }

        [Theory]
        [InlineData(1234, CurrencyCode.Canada, "$12.34")]
        [InlineData(123456, CurrencyCode.UnitedStates, "$1,234.56")]
        [InlineData(1234, CurrencyCode.Jordan, "د.ا.\u200F1.234")]
        public void AmountStringFormatsMinorUnitsWithTheCurrencySymbol(int minorUnits, CurrencyCode currency, string text)
        {
            Assert.Equal(text, LanguageUtils.GetAmountString(minorUnits, currency));
        }

        [Theory]
        [InlineData(PTxCore.Language.English, CurrencyCode.India, "Amount INR12.50 OK?")]
        [InlineData(PTxCore.Language.French, CurrencyCode.Turkey, "Montant TRY12.50 OK?")]
        public void AmountConfirmationShowsIsoLettersInTheCardholderLanguage(PTxCore.Language language, CurrencyCode currency, string text)
        {
            var config = new PTxCoreConfig();
            config.Merchant.Language = language;
            config.Merchant.CurrencyCode = currency;
            var tags = new TagsObject();
            tags.SetIntValue(Element.TransactionAmount, 1250);
            Assert.Equal(text, new Driver(config, tags).AmountConfirmation());
        }

        [Theory]
        [InlineData(PTxCore.TxnType.Purchase, TagsObject.TxnCardCategoryCode.Debit, true)]
        [InlineData(PTxCore.TxnType.Refund, TagsObject.TxnCardCategoryCode.Debit, false)]
        [InlineData(PTxCore.TxnType.Purchase, TagsObject.TxnCardCategoryCode.Credit, false)]
        public void CashbackIsAllowedOnAPurchaseWhenTheCardCategorySwitchIsOn(PTxCore.TxnType type, TagsObject.TxnCardCategoryCode category, bool allowed)
        {
            var config = new PTxCoreConfig();
            config.Terminal.EnableDebitCashback = true;
            var tags = new TagsObject();
            tags.SetIntValue(Element.TrxType, type);
            tags.SetIntValue(Element.TrxCardCategory, category);
            Assert.Equal(allowed, tags.IsCashbackAllowed(config));
        }

        [Fact]
        public void CashbackIsAddedToTheTotalOnceWhenAskedAgain()
        {
            var tags = new TagsObject();
            tags.SetIntValue(Element.TransactionAmount, 1000);
            PTxCore.SetCashbackAmount(500, tags);
            Assert.Equal(500, tags.GetIntValue(Element.AmountOther));
            Assert.Equal(1500, tags.GetIntValue(Element.AmountAuthorized));
            PTxCore.SetCashbackAmount(200, tags);
            Assert.Equal(1200, tags.GetIntValue(Element.AmountAuthorized));
        }

        [Theory]
        [InlineData("A0000000031010", false, true)]
        [InlineData("A0000000041010", true, false)]
        [InlineData("", true, true)]
        [InlineData("", false, false)]
        public void TechnicalFallbackFollowsTheCardAidOrBrandNotPresent(string aid, bool brandNotPresent, bool allowed)
        {
            var config = new PTxCoreConfig();
            config.EMV.EnableBrandNotPresentFallback = brandNotPresent;
            config.EMV.SupportedAIDs.Add(new PTxCoreConfigAid { AID = "A0000000031010", EnableFallback = true });
            config.EMV.SupportedAIDs.Add(new PTxCoreConfigAid { AID = "A0000000041010", EnableFallback = false });
            var tags = new TagsObject();
            tags.SetStringValue(Element.EMVAID, aid);
            Assert.Equal(allowed, PTxCore.IsTechnicalFallbackAllowed(tags, config));
        }

        [Theory]
        [InlineData("80", TagsObject.CryptogramType.ARQC)]
        [InlineData("40", TagsObject.CryptogramType.TC)]
        [InlineData("00", TagsObject.CryptogramType.AAC)]
        public void CryptogramTypeComesFromCidBits7And8(string cid, TagsObject.CryptogramType type)
        {
            Assert.Equal((int)type, PTxCore.GetCryptogramType(cid));
        }

        [Theory]
        [InlineData("420300", true)]     // enciphered PIN verified online
        [InlineData("1E0300", false)]    // signature
        [InlineData("", false)]
        public void ContactlessOnlinePinFollowsTheCvmResult(string cvmResult, bool required)
        {
            var tags = new TagsObject();
            tags.SetStringValue(Element.EMVCVMResult, cvmResult);
            Assert.Equal(required, PTxCore.IsContactlessOnlinePinRequired(tags));
        }

        [Theory]
        [InlineData(PTxCore.TxnType.Purchase, "A0000000041010", true)]
        [InlineData(PTxCore.TxnType.Refund, "A0000000041010", false)]
        [InlineData(PTxCore.TxnType.Purchase, "", false)]
        public void FullEmvDataTransactionNeedsAnAidAndNoRefund(PTxCore.TxnType type, string aid, bool full)
        {
            Assert.Equal(full, PTxCore.IsFullEmvDataTransaction(type, aid));
        }

        [Theory]
        [InlineData(0, false, "36800000")]      // floor limit 0: online cryptogram required
        [InlineData(5000, true, "36004000")]    // consumer device CVM
        public void VisaTtqFollowsCapabilitiesFloorLimitAndMobileCvm(int floorLimit, bool mobileCvm, string ttq)
        {
            Assert.Equal(ttq, PTxCore.SetVisaTTQ("E0F8C8", "E068C8", floorLimit, mobileCvm));
        }
    }
}
