using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace TELNOVO.PaymentTransactionEngine
{
    /// <summary>
    /// Payment Transaction Engine core rules that the drivers call.
    /// </summary>
    public static class PTxCore
    {
        public enum Language { English, French, Hebrew, Arabic, Second }

        public enum TxnType
        {
            Purchase, Sale = Purchase, Goods, Service, Cash, EMVLoad, Refund, BalanceInquiry, Balance = BalanceInquiry,
            SaleVoid, RefundVoid, PinVerify, PinUnblock, PinChange
        }

        public enum TxnClass { Purchase, Refund }
        public enum HostResult { Approved, Approved_CP2, Declined, Unavailable }
        public enum E2EEMode { NotConfigured, VSP, EMV_DUKPT_VSD, VeriShield = VSP, VeriFone = EMV_DUKPT_VSD }
        public enum KeyManagement { None, SADE, DukptVisa, MAC }

        // Terminal capabilities (9F33) byte 2: CVM capabilities
        private const byte CvmOnlinePin = 0x40;
        private const byte CvmSignature = 0x20;

        private static byte CvmByte(string terminalCapabilities)
        {
            byte[] caps = B2Utilities.StringToHexArray(terminalCapabilities ?? "");
            return caps.Length >= 2 ? caps[1] : (byte)0;
        }

        /// <summary>Reader capabilities byte 1 of a TTQ (9F66) from the CVMs the terminal supports.</summary>
        private static byte TtqByte1(string contactCaps, string contactlessCaps)
        {
            byte cvm = CvmByte(string.IsNullOrEmpty(contactlessCaps) ? contactCaps : contactlessCaps);
            byte b1 = 0x20;                                                 // EMV mode supported
            if (!string.IsNullOrEmpty(contactCaps))
            {
                b1 |= 0x10;                                                 // EMV contact chip supported
            }
            if ((cvm & CvmOnlinePin) != 0)
            {
                b1 |= 0x04;                                                 // Online PIN supported
            }
            if ((cvm & CvmSignature) != 0)
            {
                b1 |= 0x02;                                                 // Signature supported
            }
            return b1;
        }

        private static string Ttq(byte b1, int floorLimit, bool mobileCvm, byte b4)
        {
            byte b2 = floorLimit <= 0 ? (byte)0x80 : (byte)0x00;            // Online cryptogram required
            byte b3 = mobileCvm ? (byte)0x40 : (byte)0x00;                  // Consumer device CVM supported
            return B2Utilities.HexArrayToString(new[] { b1, b2, b3, b4 });
        }

        public static string SetVisaTTQ(string emvCapabilities, string contactlessCapabilities, int floorLimit, bool mobileCvm)
        {
            return Ttq(TtqByte1(emvCapabilities, contactlessCapabilities), floorLimit, mobileCvm, 0x00);
        }

        public static string SetDiscoverDpasTTQ(string emvCapabilities, string contactlessCapabilities, int floorLimit, bool mobileCvm)
        {
            return Ttq(TtqByte1(emvCapabilities, contactlessCapabilities), floorLimit, mobileCvm, 0x00);
        }

        public static string SetUnionPayTTQ(string emvCapabilities, bool mobileCvm)
        {
            return Ttq(TtqByte1(emvCapabilities, null), 0, mobileCvm, 0x80);   // Always online, fDDA v01 supported
        }

        /// <summary>Fallback to magstripe after a chip failure: the card AID's EnableFallback, or the brand-not-present switch.</summary>
        public static bool IsTechnicalFallbackAllowed(TagsObject tags, PTxCoreConfig config)
        {
            string aid = tags.GetStringValue(TagsObject.Element.EMVAID);
            PTxCoreConfigAid configAid = aid.Length == 0 ? null
                : config.EMV.SupportedAIDs.Find(x => aid.StartsWith(x.AID, StringComparison.OrdinalIgnoreCase)
                                                  || x.AID.StartsWith(aid, StringComparison.OrdinalIgnoreCase));
            return configAid != null ? configAid.EnableFallback : config.EMV.EnableBrandNotPresentFallback;
        }

        /// <summary>Cashback on a purchase, when the config allows it for the card's category and the card's usage control
        /// (9F07), where it gave one, allows it domestically (issuer country 5F28 = the terminal's) or internationally.</summary>
        public static bool IsCashbackAllowed(this TagsObject tags, PTxCoreConfig config)
        {
            TxnType type = (TxnType)tags.GetIntValue(TagsObject.Element.TrxType);
            if (type != TxnType.Purchase && type != TxnType.Goods)
            {
                return false;
            }
            byte[] usageControl = B2Utilities.StringToHexArray(tags.GetStringValue(TagsObject.Element.ApplicationUsageControl));
            if (usageControl.Length >= 2)
            {
                int.TryParse(tags.GetStringValue(TagsObject.Element.EMVIssuerCountryCode), NumberStyles.None, CultureInfo.InvariantCulture, out int issuerCountry);
                byte cashbackBit = issuerCountry == (int)config.Merchant.CountryCode ? (byte)0x80 : (byte)0x40;   // domestic : international
                if ((usageControl[1] & cashbackBit) == 0)
                {
                    return false;
                }
            }
            switch ((TagsObject.TxnCardCategoryCode)tags.GetIntValue(TagsObject.Element.TrxCardCategory))
            {
                case TagsObject.TxnCardCategoryCode.Debit:
                    return config.Terminal.EnableDebitCashback;
                case TagsObject.TxnCardCategoryCode.Credit:
                    return config.Terminal.EnableCreditCashback;
                default:
                    return config.Terminal.EnableDebitCashback || config.Terminal.EnableCreditCashback;
            }
        }

        /// <summary>Sets the cashback (other amount) and adds it to the transaction total.</summary>
        public static void SetCashbackAmount(int cashback, TagsObject tags)
        {
            int total = Math.Max(0, tags.GetIntValue(TagsObject.Element.AmountTotal));
            int previous = Math.Max(0, tags.GetIntValue(TagsObject.Element.AmountOther));
            tags.SetIntValue(TagsObject.Element.AmountOther, cashback);
            tags.SetIntValue(TagsObject.Element.AmountTotal, total - previous + cashback);
        }

        /// <summary>True when the transaction goes through the full EMV flow (not a refund or a void, card AID known).</summary>
        public static bool IsFullEmvDataTransaction(TxnType type, string aid)
        {
            return !string.IsNullOrEmpty(aid) && type != TxnType.Refund && type != TxnType.SaleVoid && type != TxnType.RefundVoid;
        }

        /// <summary>Contactless online PIN: the CVM result (9F34) names enciphered PIN verified online.</summary>
        public static bool IsContactlessOnlinePinRequired(TagsObject tags)
        {
            byte[] cvmResult = B2Utilities.StringToHexArray(tags.GetStringValue(TagsObject.Element.EMVCVMResult));
            return cvmResult.Length > 0 && (cvmResult[0] & 0x3F) == 0x02;
        }

        /// <summary>Cryptogram type from the CID (9F27) bits 7-8, as TagsObject.CryptogramType; -1 when unknown.</summary>
        public static int GetCryptogramType(string cid)
        {
            byte[] value = B2Utilities.StringToHexArray(cid ?? "");
            if (value.Length == 0)
            {
                return -1;
            }
            int type = value[0] >> 6;
            return type == 3 ? -1 : type;
        }
    }

    /// <summary>Settings of the running PTE.</summary>
    public static class PTxCoreProperties
    {
        /// <summary>Folder of the driver files, ending with a directory separator.</summary>
        public static string DriversFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers") + Path.DirectorySeparatorChar;

        public static string Version = typeof(PTxCoreProperties).Assembly.GetName().Version.ToString();

        public static bool EnableEmvAmountConfirmPrompt = true;

        /// <summary>Proprietary EMV tags to ask the card for (EmvStart); may be null.</summary>
        public static List<TagsObject.Element> ProprietaryEmvTags;
    }

    public class PTxCoreException : Exception
    {
        public PTxCoreException(string message) : base(message) { }

        public PTxCoreException(string message, string source) : base(message)
        {
            Source = source;
        }
    }
}
