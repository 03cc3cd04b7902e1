/*
 * Base class for PIN pad drivers: holds the configuration and the shared TagsObject, opens and
 * closes the serial link, raises log and trace events, and turns card data (track 1, track 2, tag
 * 57 and 5A hex) into tag values. Drivers call OpenPort before talking to the device, and the
 * link's trace events are forwarded through PINPadTraceEvent with their original sender. Parsed
 * card data goes into the same TagsObject the engine reads.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Threading;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers
{
    /// <summary>
    /// What every PIN pad driver of the PTE shares: configuration, tags, connection, logging and card data helpers.
    /// </summary>
    public abstract class PINPadBase
    {
        /// <summary>
        /// '\x1C' is the ASCII field separator character.
        /// </summary>
        public const char Fs = '\x1C';

        protected PTxCoreConfig _configObj;
        protected TagsObject _tagsObj;
        protected DeviceCommsBase _deviceComms;
        protected bool _open;
        protected bool _signatureCaptureSupported;
        protected bool _pinOperationsSupported;
        protected bool _cardInserted;
        protected PTxCore.Language _cardHolderLanguage;

        public event EventHandler<EventLogArgs> PINPadEventLog;
        public event EventHandler<TraceEventArgs> PINPadTraceEvent;

        protected PINPadBase(PTxCoreConfig config, TagsObject tagsObj)
        {
            _configObj = config;
            _tagsObj = tagsObj;
            // The cardholder language starts as the merchant's, and GetAmountConfirmationString
            // picks its prompt text by it.
            _cardHolderLanguage = config.Merchant.Language;
        }

        /// <summary>A tag-length-value item of a device answer.</summary>
        public class TLV
        {
            public int tag;
            public int length;
            public byte[] value;
        }

        /// <summary>Response codes; result codes share one number space (success 0, cancel 3, timeout 4, error 9).</summary>
        public class Response : Message.Response
        {
            public const int Error = 9;
        }

        protected void TriggerEventLog(EventLogArgs.Level level, string text)
        {
            TriggerEventLog(level, text, false);
        }

        protected void TriggerEventLog(EventLogArgs.Level level, string text, bool isError)
        {
            // With no subscribers nothing is raised and the log line is dropped.
            PINPadEventLog?.Invoke(this, new EventLogArgs(level, text, isError));
        }

        protected void TriggerPINPadTraceEvent(object sender, TraceEventArgs e)
        {
            PINPadTraceEvent?.Invoke(sender, e);
        }

        protected void OpenPort(string port, int baudRate)
        {
            OpenPort(port, baudRate, 8, Parity.None);
        }

        protected void OpenPort(string port, int baudRate, int dataBits, Parity parity)
        {
            try
            {
                // The trace handler is attached before Open, so any trace that Open raises is
                // already forwarded.
                _deviceComms = new DeviceCommsSerial();
                _deviceComms.TraceEvent += TriggerPINPadTraceEvent;
                _deviceComms.Open(port, baudRate, dataBits, parity);
                _deviceComms.ClearBuffer();
                _open = true;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as PTxCoreException with the original message and the
                // original exception's type name as Source; the inner exception is not kept.
                throw new PTxCoreException(ex.Message, ex.GetType().Name);
            }
        }

        protected void ClosePort()
        {
            if (_deviceComms != null)
            {
                _deviceComms.Close();
            }
            _open = false;
        }

        protected static void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        /// <summary>The transaction amount formatted for display; "" while no amount is set.</summary>
        protected virtual string GetTransactionString()
        {
            int amount = _tagsObj.GetIntValue(TagsObject.Element.TransactionAmount);
            // GetIntValue gives -1 for an unset or non-numeric amount, which yields ""; an amount
            // of zero is still formatted.
            return amount < 0 ? "" : LanguageUtils.GetAmountString(amount, _configObj.Merchant.CurrencyCode);
        }

        protected virtual string GetAmountConfirmationString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                Message.GetPINPadText(Message.PINPadMessageID.AmountConfirmation, _cardHolderLanguage), GetTransactionString());
        }

        /// <summary>True when the CA key's expiry date (YYYYMMDD) is before today.</summary>
        public static bool IsCapkExpired(string expiryDate)
        {
            DateTime expiry;
            // An empty or malformed date fails to parse and counts as not expired; today's date is
            // also not expired, since the test is strict.
            return DateTime.TryParseExact(expiryDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiry)
                && expiry < DateTime.Today;
        }

        /// <summary>Track 1 (%B PAN ^ NAME ^ YYMM ...): PAN, cardholder name and expiry into the tags.</summary>
        protected void ParseTrack1(string track1)
        {
            // For "%B1234^NAME^YYMM..." the fields are "B1234", "NAME" and "YYMM...", and the PAN
            // drops the leading format letter to give "1234". Fewer than three fields, or no PAN
            // digits after that letter, leaves the tags unchanged.
            string[] fields = (track1 ?? "").TrimStart('%').Split('^');
            if (fields.Length < 3 || fields[0].Length < 2)
            {
                return;
            }
            _tagsObj.SetStringValue(TagsObject.Element.PrimaryAcctNum, fields[0].Substring(1));
            _tagsObj.SetStringValue(TagsObject.Element.EMVCardholderName, fields[1].Trim());
            if (fields[2].Length >= 4)
            {
                _tagsObj.SetStringValue(TagsObject.Element.ExpiryDate, fields[2].Substring(0, 4));
            }
        }

        /// <summary>Track 2 of the tags (;PAN=YYMM... or PAN D YYMM...): PAN and expiry into the tags.</summary>
        protected void ParseTrack2()
        {
            string track2 = _tagsObj.GetStringValue(TagsObject.Element.Track2).TrimStart(';');
            // Track2 is the same key as tag 57, so this reads either a swiped or a chip track 2;
            // GetStringValue gives "" when unset. '=' separates swiped data, 'D' the hex form.
            int separator = track2.IndexOfAny(new[] { '=', 'D', 'd' });
            // No separator, or one at the very start, means no PAN, so nothing is written.
            if (separator <= 0)
            {
                return;
            }
            _tagsObj.SetStringValue(TagsObject.Element.PrimaryAcctNum, track2.Substring(0, separator));
            // Expiry is written only when four characters follow the separator, e.g. "1234=YYMM"
            // gives PAN "1234" and the four characters after '='.
            if (track2.Length >= separator + 5)
            {
                _tagsObj.SetStringValue(TagsObject.Element.ExpiryDate, track2.Substring(separator + 1, 4));
            }
        }

        /// <summary>Tag 57 as hex: drops the padding 'F' nibble.</summary>
        protected string TrimT57Track2Data(string track2)
        {
            // E.g. "1234D5678F" becomes "1234D5678".
            return track2 == null ? null : track2.TrimEnd('F', 'f');
        }

        /// <summary>Tag 5A as hex: drops the padding 'F' nibbles.</summary>
        protected string TrimT5AAppPan(string pan)
        {
            return pan == null ? null : pan.TrimEnd('F', 'f');
        }

        /// <summary>XOR of count bytes from offset.</summary>
        protected static byte CalcLrc(byte[] data, int offset, int count)
        {
            byte lrc = 0;
            // For bytes 02 31 03 the result is 02^31 = 33, then 33^03 = 30; a count of 0 gives 0.
            for (int i = offset; i < offset + count; i++)
            {
                lrc ^= data[i];
            }
            return lrc;
        }
    }
}
