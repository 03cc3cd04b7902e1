/*
 * Converts between hex text and bytes, turns objects into XML strings, masks card numbers and
 * track data for logging, formats minor-unit amounts with a symbol and decimal count per currency,
 * reads an enum's Description, and loads and saves a settings object as an XML file. The helpers
 * are static and independent of one another. DriverSettings keeps the path given to Open, and Save
 * writes back to that path, so Open must be called first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace TELNOVO.PaymentTransactionEngine
{
    /// <summary>Hex conversions and XML serialisation.</summary>
    public static class B2Utilities
    {
        /// <summary>"0A1B" to { 0x0A, 0x1B }.</summary>
        public static byte[] StringToHexArray(string hex)
        {
            // Length / 2 drops a trailing odd digit, so "ABC" gives a single byte, 0xAB.
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each two-character pair is parsed on its own; a non-hex character makes
                // byte.Parse throw FormatException.
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return bytes;
        }

        public static string HexArrayToString(byte[] data)
        {
            return HexArrayToString(data, 0, data.Length);
        }

        public static string HexArrayToString(byte[] data, int offset, int count)
        {
            var text = new StringBuilder(count * 2);
            // Reads data[offset] through data[offset + count - 1], so the range must lie inside
            // the array; for example, { 0x0A, 0xFF } gives "0AFF".
            for (int i = offset; i < offset + count; i++)
            {
                text.Append(data[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        /// <summary>The object as an XML string, without declaration or namespaces.</summary>
        public static string SerializeData<T>(T data)
        {
            var text = new StringWriter(CultureInfo.InvariantCulture);
            // The using block must close before the text is read at the end, because disposing the
            // writer flushes its output into the StringWriter.
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                var namespaces = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops the serializer from adding
                // xsi and xsd declarations to the root element.
                namespaces.Add("", "");
                new XmlSerializer(typeof(T)).Serialize(writer, data, namespaces);
            }
            return text.ToString();
        }
    }

    /// <summary>Masks card data for logs (PCI DSS).</summary>
    public static class PciDss
    {
        /// <summary>Keeps the first 6 and last 4 digits.</summary>
        public static string MaskPan(string pan)
        {
            // Input of ten characters or fewer is masked entirely, so no digit shows; null gives
            // an empty string.
            if (string.IsNullOrEmpty(pan) || pan.Length <= 10)
            {
                return new string('*', (pan ?? "").Length);
            }
            // For example, "4761739001010010" becomes "476173******0010".
            return pan.Substring(0, 6) + new string('*', pan.Length - 10) + pan.Substring(pan.Length - 4);
        }

        /// <summary>Track 1 (%B PAN ^ NAME ^ ...): only the PAN, masked.</summary>
        public static string MaskTrack1(string track1)
        {
            // TrimStart removes any leading run of '%', 'B' and 'b', which strips the "%B" start
            // code; without a '^', the whole rest is treated as the PAN.
            string data = (track1 ?? "").TrimStart('%', 'B', 'b');
            int end = data.IndexOf('^');
            return MaskPan(end < 0 ? data : data.Substring(0, end));
        }

        /// <summary>Track 2 (;PAN=YYMM...): only the PAN, masked.</summary>
        public static string MaskTrack2(string track2)
        {
            string data = (track2 ?? "").TrimStart(';');
            // The PAN ends at the first '=' or 'D'/'d' separator; if none is found, the whole
            // remaining text is masked as the PAN.
            int end = data.IndexOfAny(new[] { '=', 'D', 'd' });
            return MaskPan(end < 0 ? data : data.Substring(0, end));
        }

        public static string MaskCvvDigits(string cvv)
        {
            return new string('*', (cvv ?? "").Length);
        }
    }

    /// <summary>Amounts in the merchant's currency.</summary>
    public static class LanguageUtils
    {
        /// <summary>
        /// Each entry holds the symbol, the ISO letters and the decimal count as text; the Egyptian
        /// and Jordanian symbols end with a right-to-left mark.
        /// </summary>
        private static readonly Dictionary<CurrencyCode, string[]> Currencies = new Dictionary<CurrencyCode, string[]>
        {
            // symbol, ISO letters, decimals
            { CurrencyCode.Canada, new[] { "$", "CAD", "2" } },
            { CurrencyCode.Egypt, new[] { "ج.م.\u200F", "EGP", "2" } },
            { CurrencyCode.Euro, new[] { "€", "EUR", "2" } },
            { CurrencyCode.India, new[] { "₹", "INR", "2" } },
            { CurrencyCode.Israel, new[] { "₪", "ILS", "2" } },
            { CurrencyCode.Jordan, new[] { "د.ا.\u200F", "JOD", "3" } },
            { CurrencyCode.Turkey, new[] { "₺", "TRY", "2" } },
            { CurrencyCode.UnitedKingdom, new[] { "£", "GBP", "2" } },
            { CurrencyCode.UnitedStates, new[] { "$", "USD", "2" } },
        };

        /// <summary>Minor units (cents) as an amount with the currency's symbol, e.g. 1234 → "$12.34".</summary>
        public static string GetAmountString(int minorUnits, CurrencyCode currency)
        {
            // A currency missing from the table throws KeyNotFoundException.
            string[] info = Currencies[currency];
            int decimals = int.Parse(info[2], CultureInfo.InvariantCulture);
            // For example, JOD has 3 decimals, so 1234 becomes 1.234 and "N3" gives "1.234". With
            // USD, 123456 becomes "$1,234.56", using the invariant group separator.
            decimal amount = minorUnits / (decimal)Math.Pow(10, decimals);
            return info[0] + amount.ToString("N" + decimals, CultureInfo.InvariantCulture);
        }

        public static string GetCurrencyIsoSymbol(CurrencyCode currency)
        {
            return Currencies[currency][1];
        }
    }

    public static class EnumExtensions
    {
        /// <summary>The enum value's [Description], or its name.</summary>
        public static string ToDescription(this Enum value)
        {
            // Combined flags or undefined values produce no single field name, so GetField returns
            // null and the code falls back to ToString.
            var field = value.GetType().GetField(value.ToString());
            var attributes = field == null ? null : (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes != null && attributes.Length > 0 ? attributes[0].Description : value.ToString();
        }
    }

    /// <summary>A driver's settings file, T read and written as XML.</summary>
    public class DriverSettings<T> where T : class
    {
        private string _path;

        public T DriverProperties { get; set; }

        /// <summary>Reads the file; false when it is missing or unreadable.</summary>
        public bool Open(string path)
        {
            // The path is stored before the existence check, so a later Save creates the file even
            // when Open returned false.
            _path = path;
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    DriverProperties = (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public void Save()
        {
            // File.Create truncates an existing file, so the whole file is replaced by the current
            // DriverProperties.
            using (var stream = File.Create(_path))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, DriverProperties);
            }
        }
    }
}
