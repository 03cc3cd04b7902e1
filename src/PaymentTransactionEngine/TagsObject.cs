/*
 * Holds one transaction's data in a locked dictionary keyed by Element, where each value keeps the
 * type it was last written as (int, string or bool) and the getters convert it on read. Aliased
 * Element names are one key, so writing through any alias replaces the value seen through all of
 * them. Unset values read back as -1, "" or false, which callers can't tell apart from stored
 * values of those kinds. Drivers and PTxCore share one instance, and GetValues takes a string
 * snapshot of it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TELNOVO.PaymentTransactionEngine
{
    /// <summary>
    /// The transaction's data, one value per element, shared between the PTE and its drivers.
    /// A value reads back as int, string or bool whichever way it was written.
    /// </summary>
    public class TagsObject
    {
        /// <summary>
        /// Data elements. EMV data elements carry their EMV tag number; the others take numbers no EMV tag uses.
        /// Names that the driver's versions give to one thing share one value.
        /// </summary>
        public enum Element
        {
            // EMV data elements (value = EMV tag)
            EMVAID = 0x4F, EMV_AID = EMVAID, ApplicationId = EMVAID, AppPAN = EMVAID,
            EMVApplication = 0x50,
            EMV_EQUIV_TRACK1 = 0x56, Track1 = EMV_EQUIV_TRACK1, SwipedTrack1 = EMV_EQUIV_TRACK1, Track1Data = EMV_EQUIV_TRACK1,
            TRACK1_49 = EMV_EQUIV_TRACK1, ISO_TRACK1_DATA = EMV_EQUIV_TRACK1,
            /// <summary>
            /// Track2 and SwipedTrack2 are the same key as tag 57, so a swiped track 2 and a chip
            /// track 2 equivalent overwrite each other.
            /// </summary>
            EMVTrack2Equivalent = 0x57, Track2 = EMVTrack2Equivalent, SwipedTrack2 = EMVTrack2Equivalent, Track2Data = EMVTrack2Equivalent,
            TRACK2_87 = EMVTrack2Equivalent, ISO_TRACK2_DATA = EMVTrack2Equivalent, EMV_EQUIV_TRACK2 = EMVTrack2Equivalent,
            /// <summary>
            /// PrimaryAcctNum is tag 5A; ParseTrack1 and ParseTrack2 both write the PAN here.
            /// </summary>
            EMVPAN = 0x5A, PrimaryAcctNum = EMVPAN, PrimaryAccountNumber = EMVPAN, Pan = EMVPAN, CardPAN = EMVPAN, CardNumber = EMVPAN,
            AccountNumber_90 = EMVPAN,
            EMVPinChangeCommand1 = 0x71,
            EMVPinChangeCommand2 = 0x72,
            EMVApplicationInterchange = 0x82,
            EMVDFName = 0x84,
            EMVAuthorizationResponseCode = 0x8A, AUTH_RESPONSE_CODE = EMVAuthorizationResponseCode,
            AuthorisationResponseCode = EMVAuthorizationResponseCode,
            EMVCertificateIndex = 0x8F,
            IssuerAuthenticationData = 0x91, AUTH_IAD_DATA = IssuerAuthenticationData,
            EMVTerminalVerificationResults = 0x95,
            EMVTerminalDate = 0x9A,
            EMVTransactionStatus = 0x9B,
            EMVTransactionType = 0x9C, TrxnCode = EMVTransactionType,
            EMVCardholderName = 0x5F20,
            /// <summary>
            /// ExpiryDate is tag 5F24; the track parsers store the four YYMM characters here.
            /// </summary>
            EMVExpirationDate = 0x5F24, ExpiryDate = EMVExpirationDate, CardExpiry = EMVExpirationDate, CardExpiryDate = EMVExpirationDate,
            EMVEffectiveDate = 0x5F25,
            EMVIssuerCountryCode = 0x5F28,
            EMVTransactionCurrency = 0x5F2A,
            EMVServiceCode = 0x5F30,
            EMVApplicationSequence = 0x5F34,
            EMVTransactionCurrencyExponent = 0x5F36,
            EMVAuthorizedAmount = 0x9F02, AmountAuthorized = EMVAuthorizedAmount, AMOUNT_AUTH = EMVAuthorizedAmount, AmountAuth = EMVAuthorizedAmount,
            /// <summary>
            /// TransactionAmount and AmountTotal are the same key as 9F02, so adding cashback to
            /// the total also changes the amount read back as the transaction amount.
            /// </summary>
            Amount = EMVAuthorizedAmount, TransactionAmount = EMVAuthorizedAmount, AmountTotal = EMVAuthorizedAmount,
            EMVOtherAmount = 0x9F03, AmountOther = EMVOtherAmount, AMOUNT_OTHER = EMVOtherAmount, AmountOthr = EMVOtherAmount,
            EMVAIDTerminal = 0x9F06,
            EMVApplicationControl = 0x9F07, ApplicationUsageControl = EMVApplicationControl,
            EMVAppVersionNumber = 0x9F08,
            EMVTermAppVersionNumber = 0x9F09,
            EMVIACDefault = 0x9F0D,
            EMVIACDenial = 0x9F0E,
            EMVIACOnline = 0x9F0F,
            EMVIssuerApplicationData = 0x9F10,
            EMVIssuerCodeTableIndex = 0x9F11,
            EMVName = 0x9F12,
            EMVTerminalCountryCode = 0x9F1A,
            EMVIFDSerialNumber = 0x9F1E,
            EMVApplicationCryptogram = 0x9F26,
            EMVCryptogramInformationData = 0x9F27, TrxCryptogram = EMVCryptogramInformationData,
            EMVTerminalCapabilities = 0x9F33,
            EMVCVMResult = 0x9F34,
            EMVTerminalType = 0x9F35,
            EMVAppTransactionCounter = 0x9F36,
            EMVUnpredictableNumber = 0x9F37,
            /// <summary>
            /// ExpressPayFFrameType shares 9F39 with the POS entry mode, so writing either one
            /// overwrites the other.
            /// </summary>
            EMVPOSEntryMode = 0x9F39, POS_ENTRY_MODE = EMVPOSEntryMode, ExpressPayFFrameType = EMVPOSEntryMode,
            EMVTransactionSequenceCounter = 0x9F41,
            EMVApplicationCurrency = 0x9F42,
            EMVTerminalTransactionQualifiers = 0x9F66,
            EMVCardTransactionQualifiers = 0x9F6C,
            EMVFormFactorIndicator = 0x9F6E,
            EMVCustomerExclusiveData = 0x9F7C,
            EMVTagDF53 = 0xDF53,
            EMVTagDF54 = 0xDF54,
            EMVTagDF55 = 0xDF55,
            EMVTagDF56 = 0xDF56,
            EMVTagDF57 = 0xDF57,
            EMVTagDF58 = 0xDF58,
            EMVTagDF59 = 0xDF59,

            // Other elements (numbers that no EMV tag uses)
            ResultCode = 0x1000001, PinPadValidationCode = ResultCode, CustomCodeSuffix = ResultCode, ResponseCode_2 = ResultCode,
            ErrorCode = ResultCode, StatusCode = ResultCode, VfiVfiResult = ResultCode, PinPadResponseCode = ResultCode,
            PINPadResponse = ResultCode, Status = ResultCode, UserResponseCancelOrTimeout = ResultCode, INTERNAL_BLACKBOARD_STATUS = ResultCode,
            /// <summary>
            /// Unnumbered members count up from the last real value: TrxType is 0x1000002,
            /// LanguageCode 0x1000003 and CARD_ENTRY_MODE 0x1000004. Inserting a member shifts the
            /// number of every member after it.
            /// </summary>
            TrxType, TxnType = TrxType, TrxnType = TrxType, PosTrxType = TrxType,
            LanguageCode, CrdStat1 = LanguageCode, VfiLang = LanguageCode, CARDHOLDER_LANGUAGE = LanguageCode, LanguageSelection = LanguageCode,
            CARD_ENTRY_MODE, CardEntryMode = CARD_ENTRY_MODE, ProcessingMethod = CARD_ENTRY_MODE,
            Cvv2, CVV = Cvv2,
            Cvv2PresenceIndicator, CVVStatus = Cvv2PresenceIndicator,
            INTERNAL_HOST_RESULT, VFIHostCode_EMV = INTERNAL_HOST_RESULT,
            PinBlock, PINPadData = PinBlock, EncryptedPIN_16 = PinBlock,
            PinPadSerialNo, RxDeviceSerialNumber = PinPadSerialNo,
            PinPadFirmVer, ApplicationVersion = PinPadFirmVer,
            ErrorId, ERROR_CONDITION = ErrorId,
            AUTH_FORCE_OFFLINE,
            AUTH_FORCE_ONLINE,
            AUTH_FORCE_SUSPEND_AMT,
            AUTH_FORCE_SUSPEND_PIN,
            AUTH_REQ_AAC,
            CardEntryResult,
            CardReadRetVal,
            CardSwiped,
            CardType,
            DebitAcctType,
            EncryptedData_50,
            FALLBACK_FRAUD_FLG,
            FundSource,
            HostTransType,
            KeySerialNumber_18,
            MID,
            MINIMUM_AUTHORIZATION_AMOUNT,
            NewPin,
            RePresentFlag,
            RequestId,
            ResponseData,
            SignatureFile_30,
            TID,
            TrxAccountSelection,
            TrxCardCategory,
            TrxSource,
        }

        /// <summary>How the card data was obtained; numbers match CardEntryMode.</summary>
        public enum TxnDataProcessingMethodCode { MagstripeRead = 2, EMVTags = 3, ContactlessMagstripe = 4, ContactlessEMVTags = 5, EMVTagsFallback = 6 }
        public enum ErrorCondition { noError, driverError, userCancel, timeoutExpired, Block }
        public enum TxnSourceCode { ICC, ICC_FAIL, ICC_CMD_REJECT }
        public enum TxnCardCategoryCode { Credit, Debit, EbtSelect }
        public enum HostTxnType { Null, Authorisation, Financial }
        /// <summary>
        /// AAC 0, TC 1 and ARQC 2 match the CID's two top bits as PTxCore.GetCryptogramType returns
        /// them; a value of 3 comes back as -1.
        /// </summary>
        public enum CryptogramType { AAC, TC, ARQC }
        public enum TxnFundSourceCode { NoAccount, DefaultAccount }
        public enum ReqId { None, PostHostResponse }

        /// <summary>
        /// Values are boxed ints, strings or bools, and every access locks this dictionary.
        /// </summary>
        private readonly Dictionary<Element, object> _values = new Dictionary<Element, object>();

        public void SetIntValue(Element element, int value)
        {
            // Replaces any earlier value, whatever its type.
            lock (_values) { _values[element] = value; }
        }

        public void SetIntValue(Element element, Enum value)
        {
            // Stores the enum's number, e.g. CardEntryMode.Inserted as 3, so GetStringValue then
            // gives "3" and not the name.
            SetIntValue(element, Convert.ToInt32(value, CultureInfo.InvariantCulture));
        }

        public void SetStringValue(Element element, string value)
        {
            lock (_values) { _values[element] = value; }
        }

        public void SetBoolValue(Element element, bool value)
        {
            lock (_values) { _values[element] = value; }
        }

        private object Get(Element element)
        {
            // Each call takes the lock on its own, so a read followed by a write is not one atomic
            // step.
            lock (_values) { return _values.TryGetValue(element, out object value) ? value : null; }
        }

        /// <summary>Value as int; -1 when unset or not a number.</summary>
        public int GetIntValue(Element element)
        {
            object value = Get(element);
            if (value is int number)
            {
                return number;
            }
            if (value is bool flag)
            {
                return flag ? 1 : 0;
            }
            // Strings parse as decimal with surrounding spaces and a sign allowed: " 42" gives 42,
            // while "9F" or "" gives -1. A stored -1 looks the same as an unset value.
            return int.TryParse(value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : -1;
        }

        /// <summary>Value as string; "" when unset.</summary>
        public string GetStringValue(Element element)
        {
            object value = Get(element);
            // Ints print as invariant digits and bools as "True" or "False", so SetBoolValue(true)
            // reads back as "True".
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Value as bool; false when unset.</summary>
        public bool GetBoolValue(Element element)
        {
            object value = Get(element);
            if (value is bool flag)
            {
                return flag;
            }
            if (value is int number)
            {
                // Any nonzero int is true, including -1.
                return number != 0;
            }
            string text = value as string;
            // Only "1" or "true" in any case count as true; "True" as written by GetStringValue
            // round-trips, while "0", "yes" or " true" read as false.
            return text != null && (text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Every element that holds a value, with the value as a string.</summary>
        public Dictionary<Element, string> GetValues()
        {
            // A snapshot taken under the lock: later writes don't change it, and each key appears
            // once, since aliases are one key.
            var copy = new Dictionary<Element, string>();
            lock (_values)
            {
                foreach (var pair in _values)
                {
                    copy[pair.Key] = Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                }
            }
            return copy;
        }

        /// <summary>One element and its value, for logs.</summary>
        public class TagItem
        {
            public Element Tag;
            public string Value;

            public TagItem(Element tag, string value)
            {
                Tag = tag;
                Value = value;
            }

            public string ToExtendedString()
            {
                // For Tag 0x5F28 and Value "0124" this gives "5F28 <name>: 0124 (2 bytes)", the
                // name being the enum's text; the byte count assumes hex and drops a trailing half
                // byte.
                return string.Format(CultureInfo.InvariantCulture, "{0:X} {1}{2} ({3} bytes)", (int)Tag, Tag.TagLabel(), Value, (Value ?? "").Length / 2);
            }
        }
    }

    public static class TagsObjectExtensions
    {
        /// <summary>Short label for logs, ending in ": ".</summary>
        public static string TagLabel(this TagsObject.Element element)
        {
            // Uses the enum's ToString, so a value with aliases shows whichever of its names the
            // runtime picks.
            return element + ": ";
        }
    }
}
