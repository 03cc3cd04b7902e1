/*
 * Describes the terminal configuration that XmlSerializer reads from XML: one object per section,
 * plus lists of contact and contactless AIDs and CA keys. Every field has a default, so a section
 * or element missing from the XML keeps the value set here. Drivers and PTxCore read these values,
 * and nothing here checks them.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TELNOVO.PaymentTransactionEngine
{
    /// <summary>
    /// The terminal configuration the PTE hands to its drivers (PTxCore.xml).
    /// </summary>
    [XmlRoot("PTxCore")]
    public class PTxCoreConfig
    {
        public PINPadSection PINPad = new PINPadSection();
        public TerminalSection Terminal = new TerminalSection();
        public EMVSection EMV = new EMVSection();
        public ContactlessSection Contactless = new ContactlessSection();
        public MerchantSection Merchant = new MerchantSection();
        public HostSection Host = new HostSection();
        /// <summary>
        /// Serialized as &lt;CAKeys&gt; with one &lt;CAKey&gt; element per key.
        /// </summary>
        [XmlArrayItem("CAKey")]
        public List<PTxCoreConfigCaKey> CAKeys = new List<PTxCoreConfigCaKey>();

        public class PINPadSection
        {
            /// <summary>
            /// The default is a TCP/IP link to the local host, and IPPort is left at 0.
            /// </summary>
            public DeviceConnectionType ConnectionType = DeviceConnectionType.TCPIP;
            public string SerialCommPort = "COM1";
            public string IPAddress = "127.0.0.1";
            public int IPPort;
        }

        public class TerminalSection
        {
            public PTxCore.E2EEMode E2EEMode = PTxCore.E2EEMode.NotConfigured;
            public PTxCore.KeyManagement KeyManagement = PTxCore.KeyManagement.None;
            public bool EnablePinBypass;
            public bool EnableCVVCheck;
            public bool EnableDebitCashback;
            public bool EnableCreditCashback;
            /// <summary>Timeouts in seconds.</summary>
            public int CardEntryTimeout = 30;
            public int PinEntryTimeout = 30;
            public int StandardEntryTimeout = 30;
        }

        public class EMVSection
        {
            public bool EnableEMV;
            public bool EnableQuickChip;
            public bool EnableVisaDebitOptOut;
            public bool EnableBrandNotPresentFallback;
            [XmlArrayItem("AID")]
            public List<PTxCoreConfigAid> SupportedAIDs = new List<PTxCoreConfigAid>();
            /// <summary>
            /// Hex bytes of tag 9F33. PTxCore reads the second byte for CVMs: F8 here has both
            /// online PIN (0x40) and signature (0x20), and the contactless default's 68 has both as
            /// well.
            /// </summary>
            public string TerminalCapabilities = "E0F8C8";
            public string AddTerminalCapabilities = "F000F0A001";
            public string TerminalType = "22";
        }

        public class ContactlessSection
        {
            public bool EnableContactless;
            [XmlArrayItem("AID")]
            public List<PTxCoreConfigContactlessAid> SupportedAIDs = new List<PTxCoreConfigContactlessAid>();
            public string TerminalCapabilities = "E068C8";
            public string AddTerminalCapabilities = "F000F0A001";
        }

        public class MerchantSection
        {
            public PTxCore.Language Language = PTxCore.Language.English;
            /// <summary>
            /// The default country and currency are both 124, Canada.
            /// </summary>
            public CountryCode CountryCode = CountryCode.Canada;
            public CurrencyCode CurrencyCode = CurrencyCode.Canada;
            public string MerchantCatCode = "5999";
        }

        public class HostSection
        {
            /// <summary>
            /// Empty until the XML sets it.
            /// </summary>
            public string TerminalID = "";
            public string MerchantID = "";
        }
    }

    /// <summary>An EMV (contact) application the terminal supports.</summary>
    public class PTxCoreConfigAid
    {
        /// <summary>
        /// Matched against the card's AID by prefix in either direction, ignoring case, so a
        /// configured "A0000001" matches a card AID "A000000110".
        /// </summary>
        public string AID = "";
        public int TargetPercentage;
        public int MaxTargetPercentage;
        public int FloorLimit;
        public int Threshold;
        public bool DefaultUseTDOL;
        /// <summary>
        /// Decides magstripe fallback after a chip failure when the card's AID matches this entry;
        /// with no match, the EMV section's EnableBrandNotPresentFallback decides.
        /// </summary>
        public bool EnableFallback;
        public bool EnablePartialSelection;
        public string TACDefault = "";
        public string TACDenial = "";
        public string TACOnline = "";
        public string DefaultTDOL = "";
        public string DefaultDDOL = "";
        public string AppVersion = "";
    }

    /// <summary>A contactless application the terminal supports.</summary>
    public class PTxCoreConfigContactlessAid
    {
        public string AID = "";
        public int OfflineFloorLimit;
        public int CvmRequiredLimit;
        public int ContactlessTransactionLimit;
        public int MobileDeviceContactlessTransactionLimit;
        public int ReceiptRequiredLimit;
        public int MerchantTypeIndicator;
        public bool EnableMobileDeviceCvm;
        public string TACDefault = "";
        public string TACDenial = "";
        public string TACOnline = "";
        public string AppVersion = "";
        public string TerminalTransactionInformation = "";
        public string TerminalOptionStatus = "";
        public PTxCore.TxnClass CardType = PTxCore.TxnClass.Purchase;
    }

    /// <summary>An EMV certification authority public key.</summary>
    public class PTxCoreConfigCaKey
    {
        public string RID = "";
        public string Index = "";
        public string Modulus = "";
        public string Exponent = "";
        public string Hash = "";
        /// <summary>YYYYMMDD</summary>
        public string ExpiryDate = "";
    }
}
