/*
 * Looks up texts by id: operator messages exist only in English, while PIN pad prompts are kept as
 * three-entry arrays from which GetPINPadText picks one by PTxCore.Language. Both tables are
 * filled once when the class initialises. Every declared OperatorMessageID and PINPadMessageID has
 * an entry, so lookups fail only for a value cast from an undeclared number. Response groups the
 * numeric codes and card states that are reported back.
 */
using System.Collections.Generic;

namespace TELNOVO.PaymentTransactionEngine
{
    /// <summary>
    /// Operator texts and cardholder prompts. Prompts come in English, French and Hebrew; other languages fall back to English.
    /// </summary>
    public static class Message
    {
        public enum OperatorMessageID
        {
            ConfigurationError, DeviceNotOpen, DriverFileMissing, E2EEModeNotSupported, E2EERequired, EntryError,
            ExecutionError, FileIOError, FormAgentRequired, InvalidConnType, KeyManagementNotSADE, NoEMVAids,
            ObjectNotDisabled, ObjectNotOpen, PINPadDriverNotFound, PTxCoreUnsupportedAID
        }

        public enum PINPadMessageID
        {
            AmountConfirmation, CHEQUING, Cancel, CreditOrDebit, DEFAULT, EnterAccountType, EnterPin, ExpiryDate, FSSwiped,
            FSWIPE, IncorrectPinPresentYourCardToTryAgain, InsertChipCard, ManualEntry, PIN_RE_ENTRY_53, PresentYourCard,
            SAVINGS, SECCODE, ShowWelcome, SwipeCard, SwipeChipCard, SwipeChipContactlessCard, WaitPINPad, CREDIT, DEBIT
        }

        /// <summary>Response codes reported to the PTE; result codes share one number space (success 0, cancel 3, timeout 4, error 9).</summary>
        public class Response
        {
            /// <summary>
            /// Numbers are explicit; 1, 2 and 5 to 8 have no member, so casting them gives unnamed
            /// values.
            /// </summary>
            public enum Code { Success = 0, CancelPINPad = 3, TimeoutPINPad = 4, ErrorPINPad = 9 }
            /// <summary>
            /// Numbering starts at 1, so the default value 0 has no name.
            /// </summary>
            public enum CardEntryMode { Manual = 1, Swiped = 2, Inserted = 3, ContactlessSwipe = 4, ContactlessChip = 5 }
            public enum CardCVVStatus { NotProvided, Verified }
        }

        /// <summary>
        /// Each id appears once; a duplicate key would make the initializer throw when the type
        /// initialises.
        /// </summary>
        private static readonly Dictionary<OperatorMessageID, string> OperatorTexts = new Dictionary<OperatorMessageID, string>
        {
            { OperatorMessageID.ConfigurationError, "Configuration error" },
            { OperatorMessageID.DeviceNotOpen, "The device is not open" },
            { OperatorMessageID.DriverFileMissing, "Driver file missing" },
            { OperatorMessageID.E2EEModeNotSupported, "E2EE mode not supported by the PINPad" },
            { OperatorMessageID.E2EERequired, "E2EE mode required" },
            { OperatorMessageID.EntryError, "Entry error" },
            { OperatorMessageID.ExecutionError, "Execution error" },
            { OperatorMessageID.FileIOError, "File I/O error" },
            { OperatorMessageID.FormAgentRequired, "FormAgent mode required" },
            { OperatorMessageID.InvalidConnType, "Invalid connection type" },
            { OperatorMessageID.KeyManagementNotSADE, "Key management is not SADE" },
            { OperatorMessageID.NoEMVAids, "No EMV AIDs configured" },
            { OperatorMessageID.ObjectNotDisabled, "Object not disabled" },
            { OperatorMessageID.ObjectNotOpen, "Object not open" },
            { OperatorMessageID.PINPadDriverNotFound, "PINPad driver settings not found" },
            { OperatorMessageID.PTxCoreUnsupportedAID, "Unsupported AID" },
        };

        /// <summary>
        /// Each array needs exactly three entries in English, French, Hebrew order, because
        /// GetPINPadText indexes 0 to 2 directly. AmountConfirmation holds a {0} placeholder for
        /// the caller to format.
        /// </summary>
        private static readonly Dictionary<PINPadMessageID, string[]> PINPadTexts = new Dictionary<PINPadMessageID, string[]>
        {
            // English, French, Hebrew
            { PINPadMessageID.AmountConfirmation, new[] { "Amount {0} OK?", "Montant {0} OK?", "אשר סכום {0}" } },
            { PINPadMessageID.CHEQUING, new[] { "CHEQUING", "CHEQUE", "עובר ושב" } },
            { PINPadMessageID.CREDIT, new[] { "CREDIT", "CREDIT", "אשראי" } },
            { PINPadMessageID.Cancel, new[] { "Cancel", "Annuler", "ביטול" } },
            { PINPadMessageID.CreditOrDebit, new[] { "Credit or Debit", "Credit ou Debit", "אשראי או חיוב" } },
            { PINPadMessageID.DEBIT, new[] { "DEBIT", "DEBIT", "חיוב" } },
            { PINPadMessageID.DEFAULT, new[] { "DEFAULT", "DEFAUT", "ברירת מחדל" } },
            { PINPadMessageID.EnterAccountType, new[] { "Account type", "Type de compte", "סוג חשבון" } },
            { PINPadMessageID.EnterPin, new[] { "Enter PIN", "Entrez NIP", "הקש קוד סודי" } },
            { PINPadMessageID.ExpiryDate, new[] { "Expiry date", "Date d'expiration", "תוקף" } },
            { PINPadMessageID.FSSwiped, new[] { "Card swiped", "Carte glissee", "הכרטיס הועבר" } },
            { PINPadMessageID.FSWIPE, new[] { "Swipe card", "Glissez carte", "העבר כרטיס" } },
            { PINPadMessageID.IncorrectPinPresentYourCardToTryAgain, new[] { "Incorrect PIN, try again", "NIP errone, reessayez", "קוד שגוי, נסה שוב" } },
            { PINPadMessageID.InsertChipCard, new[] { "Insert chip card", "Inserez carte a puce", "הכנס כרטיס שבב" } },
            { PINPadMessageID.ManualEntry, new[] { "Manual entry", "Entree manuelle", "הקשה ידנית" } },
            { PINPadMessageID.PIN_RE_ENTRY_53, new[] { "Re-enter PIN", "Entrez NIP a nouveau", "הקש קוד שוב" } },
            { PINPadMessageID.PresentYourCard, new[] { "Present card", "Presentez carte", "הצג כרטיס" } },
            { PINPadMessageID.SAVINGS, new[] { "SAVINGS", "EPARGNE", "חיסכון" } },
            { PINPadMessageID.SECCODE, new[] { "Security code", "Code de securite", "קוד אבטחה" } },
            { PINPadMessageID.ShowWelcome, new[] { "Welcome", "Bienvenue", "ברוכים הבאים" } },
            { PINPadMessageID.SwipeCard, new[] { "Swipe card", "Glissez carte", "העבר כרטיס" } },
            { PINPadMessageID.SwipeChipCard, new[] { "Insert or swipe", "Inserez ou glissez", "הכנס או העבר" } },
            { PINPadMessageID.SwipeChipContactlessCard, new[] { "Tap, insert or swipe", "Presentez, inserez ou glissez", "קרב, הכנס או העבר" } },
            { PINPadMessageID.WaitPINPad, new[] { "Please wait", "Veuillez patienter", "נא להמתין" } },
        };

        public static string GetOperatorText(OperatorMessageID id)
        {
            // The indexer throws KeyNotFoundException for an id that has no entry.
            return OperatorTexts[id];
        }

        public static string GetPINPadText(PINPadMessageID id, PTxCore.Language language)
        {
            string[] texts = PINPadTexts[id];
            // Only French and Hebrew have their own entries; English, Arabic and Second all get
            // index 0. Example: ShowWelcome gives "Bienvenue" for French and "Welcome" for Arabic.
            return language == PTxCore.Language.French ? texts[1] : language == PTxCore.Language.Hebrew ? texts[2] : texts[0];
        }
    }
}
