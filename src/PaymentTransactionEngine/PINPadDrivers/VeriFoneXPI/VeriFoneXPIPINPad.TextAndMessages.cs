/*
 * Builds the text shown on the VeriFone pad and carries XPI messages over the device link. Prompt,
 * transaction and amount strings come from shared message tables and are reversed character by
 * character when the language is Hebrew, and the encoding helpers turn text into code page 1255 or
 * 1252 bytes. XpiSendMessage frames a payload as STX, data, ETX and LRC, sends it and waits in
 * XpiRecvAck, resending on NAK. XpiRecvMessage and FormAgentRecvMessage check incoming frames,
 * answer with ACK or NAK, and store the parsed status digits in _xpiResponseCode. Failures are
 * written to the shared tag object's ErrorCode (7 for timeouts, 8 for general comms errors, 9 for
 * protocol errors) and logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using TELNOVO.PaymentTransactionEngine;
using static TELNOVO.PaymentTransactionEngine.PTxCore;
using Level = TELNOVO.PaymentTransactionEngine.EventLogArgs.Level;
using PINPadMessageID = TELNOVO.PaymentTransactionEngine.Message.PINPadMessageID;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
    /// <summary>
    /// VeriFone Application Specific Protocol (XPI) Driver
    /// Verifone application specific protocol.
    /// </summary>
	public partial class VeriFoneXPIPINPad : PINPadBase, IPINPad
    {
        #region Private Versions Fields / Constants

	    /// <summary>
	    /// Explicit IPINPad events forward each subscription to the class's own PINPadEventLog and
	    /// PINPadTraceEvent, so handlers added through the interface see the same raises as direct
	    /// subscribers.
	    /// </summary>
	    event EventHandler<EventLogArgs> IPINPad.PINPadEventLog
	    {
	        add { PINPadEventLog += value; }
	        remove { PINPadEventLog -= value; }
	    }
	    event EventHandler<TraceEventArgs> IPINPad.PINPadTraceEvent
	    {
	        add { PINPadTraceEvent += value; }
	        remove { PINPadTraceEvent -= value; }
	    }

	    /// <summary>
	    /// Tag numbers are held as ints so one-byte tags such as 0x50 and two-byte tags such as
	    /// 0x9F02 fit in the same array.
	    /// </summary>
	    private static readonly int[] RequiredTags =
	                                               new[]
	                                               {
	                                                   0x50,
	                                                   0x82,
	                                                   0x84,
	                                                   0x8F,
	                                                   0x95,
	                                                   0x9A,
	                                                   0x9C,
	                                                   0x5F28,
	                                                   0x5F2A,
	                                                   0x5F36,
	                                                   0x9F02,
	                                                   0x9F03,
	                                                   0x9F06,
	                                                   0x9F07,
	                                                   0x9F08,
	                                                   0x9F09,
	                                                   0x9F0D,
	                                                   0x9F0E,
	                                                   0x9F0F,
	                                                   0x9F10,
	                                                   0x9F11,
	                                                   0x9F12,
	                                                   0x9F1A,
	                                                   0x9F1E,
	                                                   0x9F33,
	                                                   0x9F34,
	                                                   0x9F35,
	                                                   0x9F37,
	                                                   0x9F41,
	                                                   0x9F42
	                                               };

        #endregion

        #region Creation and Destruction

        /// <summary>
        /// Reverse Text String.
        /// </summary>
        /// <param name="text">
        /// Text to be reversed.
        /// </param>
        /// <returns>
        /// Reversed Text.
        /// </returns>
        private static string ReverseText(string text)
        {
            // Reverses by UTF-16 code unit, so the result reads backwards character for character;
            // a null text throws on ToCharArray.
            var arr = text.ToCharArray();
            Array.Reverse(arr);
            return new string(arr);
        }

        /// <summary>
        /// Get PIN Pad Text
        /// </summary>
        /// <param name="id">
        /// Prompt ID.
        /// </param>
        /// <param name="language">
        /// Language.
        /// </param>
        /// <returns>
        /// PIN Pad Text.
        /// </returns>
        private static string GetPINPadText(
            PINPadMessageID id,
            Language language)
        {
            // Hebrew text from the shared table is returned reversed; every other language passes
            // through unchanged.
            if (language == Language.Hebrew)
            {
                return ReverseText(Message.GetPINPadText(id, language));
            }

            return Message.GetPINPadText(id, language);
        }

        #endregion

        #region Protected Overrides

        /// <summary>
        /// Get transaction string.
        /// </summary>
        /// <returns>
        /// Transaction String.
        /// </returns>
        protected override string GetTransactionString()
        {
            // Keyed on the cardholder language, so the base transaction string is reversed for
            // Hebrew, the same way as the prompt texts.
            if (_cardHolderLanguage == Language.Hebrew)
            {
                return ReverseText(base.GetTransactionString());
            }

            return base.GetTransactionString();
        }
        
        /// <summary>
        /// Get AmountConfirmation String.
        /// </summary>
        /// <returns>
        /// Amount Confirmation String.
        /// </returns>
        protected override string GetAmountConfirmationString()
        {
            // Formats the authorized amount, read as an integer tag, in the merchant's currency
            // before any sign substitution.
            var amount = LanguageUtils.GetAmountString(_tagsObj.GetIntValue(TagsObject.Element.AmountAuthorized),
                _configObj.Merchant.CurrencyCode);

            // Each Regex.Replace swaps one local currency sign in the formatted amount for that
            // currency's ISO symbol; an amount without that sign is left as it is.
            amount = Regex.Replace(amount, "₹",
                LanguageUtils.GetCurrencyIsoSymbol(CurrencyCode.India));
            amount = Regex.Replace(amount, "د.ا.\u200F",
                LanguageUtils.GetCurrencyIsoSymbol(CurrencyCode.Jordan));
            amount = Regex.Replace(amount, "ج.م.\u200F",
                LanguageUtils.GetCurrencyIsoSymbol(CurrencyCode.Egypt));
            amount = Regex.Replace(amount, "₺",
                LanguageUtils.GetCurrencyIsoSymbol(CurrencyCode.Turkey));

            // The Hebrew template arrives already reversed, so its {0} placeholder reads }0{. It
            // is removed and the amount is put in front instead of being formatted in. A template
            // "AB {0}" reverses to "}0{ BA", which becomes " BA", so an amount of 12.50 gives
            // "12.50  BA".
            if (_cardHolderLanguage == Language.Hebrew)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0} {1}", amount,
                    GetPINPadText(PINPadMessageID.AmountConfirmation, _cardHolderLanguage).Replace("}0{", ""));
            }
            else
            { 
                // Other languages keep the placeholder, so the template must contain {0} for the
                // amount to appear at all.
                return string.Format(CultureInfo.InvariantCulture,
                    GetPINPadText(PINPadMessageID.AmountConfirmation, _cardHolderLanguage), amount);
            }
            
        }

        #endregion

        public static byte[] GetEncodedLanguageByteArray(string text)
        {
            // Any character in the Hebrew block, or the new shekel sign U+20AA, selects code page
            // 1255 for the whole string. Otherwise code page 1252 is used, and characters it
            // cannot hold are replaced by the encoding's fallback.
            if (Regex.IsMatch(text, "[\\p{IsHebrew}\u20AA]"))
            {
                return Encoding.GetEncoding("Windows-1255").GetBytes(text);
            }
            else
            {
                return Encoding.GetEncoding(1252).GetBytes(text);
            }
            
        }

        public static string GetEncodedLanguageString(byte[] text, int index, int length)
        {
            // Decodes length bytes starting at index, and always uses code page 1255 whatever the
            // text.
            return Encoding.GetEncoding("Windows-1255").GetString(text, index, length);
        }

        private bool XpiSendMessage(
           byte[] data,
           int dataLength,
           string traceMessage)
        {
            // The frame adds three bytes around the payload, and data must hold at least
            // dataLength bytes. With dataLength 4 the buffer has 7 bytes: STX at 0, the data at 1
            // to 4, ETX at 5 and the LRC at 6. The LRC covers positions 1 to 5, so STX is left out
            // and ETX is included.
            var buffer = new byte[dataLength + 3];

            buffer[0] = AsciiChars.Stx;
            Array.Copy(data, 0, buffer, 1, dataLength);
            buffer[dataLength + 1] = AsciiChars.Etx;
            buffer[dataLength + 2] = CalcLrc(buffer, 1, dataLength + 1);

            // Allows up to three sends. Only a NAK loops again; success and every other caught
            // case reach the break after the try. Because tries is decremented on each test, three
            // NAKs leave it at -1, while stopping on the first attempt leaves it at 2, so the
            // check below fires only when all three sends were NAKed.
            var tries = 3;
            var success = false;

            while (tries-- > 0)
            {
                try
                {
                    _deviceComms.Send(buffer, dataLength + 3, traceMessage);
                    // XpiRecvAck reports through exceptions, so reaching the next line means an
                    // ACK came back.
                    XpiRecvAck();
                    success = true;
                }
                catch (NakReceivedException)
                {
                    // gets here if NAK is received, resend data
                    continue;
                }
                catch (UnexpectedResponseException)
                {
                    // gets here if ACK is not received
                    success = false;
                }
                catch (DeviceCommsBase.CommandTimeoutException)
                {
                    _tagsObj.SetIntValue(TagsObject.Element.ErrorCode, 7);
                    TriggerEventLog(Level.Critical, "RecvAck - Timeout, No Character Received", true);
                    success = false;
                }
                catch (DeviceCommsBase.ReceiveCancelledException)
                {
                    TriggerEventLog(Level.Critical, "SendMessage - Thread Cancelled");
                    success = false;
                }
                catch (DeviceCommsBase.SystemTimeoutException)
                {
                    _tagsObj.SetIntValue(TagsObject.Element.ErrorCode, 7);
                    TriggerEventLog(Level.Critical, "SendMessage - System Timeout", true);

                    success = false;
                }
                catch (DeviceCommsBase.GeneralErrorException ge)
                {
                    _tagsObj.SetIntValue(TagsObject.Element.ErrorCode, 8);
                    TriggerEventLog(Level.Critical, "SendMessage - Error: " + ge.InnerException, true);
                    // Rethrows the wrapped exception, so a general comms error leaves this method
                    // instead of returning false.
                    throw ge.InnerException;
                }

                break;
            }

            // Sets error code 9 and reports failure; a loop that ended at the break keeps the
            // success value it set.
            if (tries < 0)
            {
                _tagsObj.SetIntValue(TagsObject.Element.ErrorCode, 9);
                TriggerEventLog(Level.Critical, "SendMessage - Attempts to send exhausted", true);
                success = false;
            }

            return success;
        }

        private bool XpiRecvAck()
        {
            // Waits up to AckTimeOutValue and decides on the first byte alone. In every case
            // exactly one byte is removed from the receive buffer before the method returns or
            // throws.
            var buffer = _deviceComms.Receive(AckTimeOutValue);

            switch (buffer[0])
            {
                case AsciiChars.Ack:
                    TriggerEventLog(Level.Critical, "RecvAck - ACK");
                    _deviceComms.RemoveFromReceiveBuffer(1, "");
                    break;

                case AsciiChars.Nack:
                    TriggerEventLog(Level.Critical, "RecvAck - NAK", true);
                    _deviceComms.RemoveFromReceiveBuffer(1, "");
                    // This exception is what makes XpiSendMessage resend the frame.
                    throw new NakReceivedException();

                default:
                    _tagsObj.SetIntValue(TagsObject.Element.ErrorCode, 9);
                    TriggerEventLog(Level.Critical, "RecvAck - No ACK received", true);
                    _deviceComms.RemoveFromReceiveBuffer(1, "");
                    // Any other byte sets error code 9 and throws, and XpiSendMessage turns that
                    // into a false result without retrying.
                    throw new UnexpectedResponseException();
            }

            return true;
        }

        private byte[] XpiRecvMessage(
            double commandTimeoutValue,
            string expectedResponseType,
            string traceMessage)
        {
            // An empty traceMessage skips this log line and also the frame removal and ACK further
            // down.
            if (traceMessage.Length != 0)
            {
                TriggerEventLog(Level.Information, "VeriFoneXPI: " + traceMessage);
            }
            byte[] retVal;

            // The loop repeats only through continue, when a frame is malformed or fails its LRC.
            // Every other path, including each caught exception, ends at the break below with
            // retVal set.
            while (true)
            {
                try
                {
                    var responseData = _deviceComms.Receive(commandTimeoutValue);

                    // Any received data stops the form agent timer, even data that is then
                    // discarded as malformed.
                    FormAgentStopTimer();

                    // A lone EOT is removed from the buffer and returned as the one-byte result,
                    // with no ACK and no response-code parsing.
                    if (responseData.Length == 1
                        && responseData[0] == AsciiChars.Eot)
                    {
                        _deviceComms.RemoveFromReceiveBuffer(responseData.Length, traceMessage);
                        retVal = responseData;
                        break;
                    }
                    // A leading ACK is removed from the buffer, and the array is shifted left one
                    // place so STX sits at index 0; the array keeps its length.
                    if (responseData[0] == AsciiChars.Ack)
                    {
                        _deviceComms.RemoveFromReceiveBuffer(1, "");
                        Array.Copy(responseData, 1, responseData, 0, (responseData.Length - 1));
                    }

                    // A valid frame needs at least three bytes, STX first and ETX second to last.
                    // Anything else is ignored and the receive is repeated without sending a NAK.
                    if (responseData[0] != AsciiChars.Stx
                        || responseData.Length < 3 || responseData[responseData.Length - 2] != AsciiChars.Etx)
                    {
                        continue;
                    }

                    // The LRC is checked over the bytes after STX up to and including ETX, the
                    // same span XpiSendMessage uses. A mismatch drops the frame, sends a NAK so
                    // the pad resends, and waits again.
                    if (responseData[responseData.Length - 1] != CalcLrc(responseData, 1, responseData.Length - 2))
                    {
                        TriggerEventLog(Level.Critical, "RecvMessage - Format Error LRC", true);
                        _deviceComms.RemoveFromReceiveBuffer(responseData.Length, "");
                        XpiSendChar(AsciiChars.Nack);
                        continue;
                    }
                    // The frame is removed and acknowledged only when a trace message is given;
                    // with an empty one, neither happens here. On serial links a 100 ms pause
                    // follows the ACK.
                    if (traceMessage.Length != 0)
                    {
                        _deviceComms.RemoveFromReceiveBuffer(responseData.Length, traceMessage);
                        XpiSendChar(AsciiChars.Ack);

                        if (_configObj.PINPad.ConnectionType == DeviceConnectionType.Serial)
                        {
                            Sleep(100);
                        }
                    }
                    // The payload is the frame without STX, ETX and LRC, so a 10-byte frame gives
                    // 7 bytes.
                    var data = new byte[responseData.Length - 3];

                    Array.Copy(responseData, 1, data, 0, (responseData.Length - 3));

                    // The response code is built from ASCII digits in the payload. With no
                    // expected type, or a two-byte payload, the first two bytes are read, so "05"
                    // gives 5. For I02 and I05 a single digit at index 3 is used. Otherwise the
                    // digits at indexes 3 and 4 are read, so "S1103" gives 3. The payload must be
                    // long enough for the indexes chosen.
                    _xpiResponseCode = (expectedResponseType.Length == 0 || data.Length == 2) ? (data[0] - 0x30) * 10 + (data[1] - 0x30) : 
                        (expectedResponseType == "I02" || expectedResponseType == "I05") ? (data[3] - 0x30) :
                        (data[3] - 0x30) * 10 + (data[4] - 0x30);


                    // The type prefix is compared only when the payload is at least as long as the
                    // expected type; a shorter payload skips the check and is returned as data. A
                    // mismatch sets error code 9 and returns null.
                    if (expectedResponseType.Length != 0 && data.Length >= expectedResponseType.Length)
                    {
                        var type = Encoding.ASCII.GetString(data, 0, expectedResponseType.Length);

                        if (expectedResponseType != type)
                        {
                            _tagsObj.SetIntValue(TagsObject.Element.ErrorCode, 9);
                            TriggerEventLog(Level.Critical, "RecvMessage - Unexpected Response", true);
                            retVal = null;
                            break;
                        }
                    }

                    retVal = data;
                }
                catch (DeviceCommsBase.CommandTimeoutException)
                {
                    _tagsObj.SetIntValue(TagsObject.Element.ErrorCode, 7);
                    TriggerEventLog(Level.Critical, "RecvMessage - Timeout, No Response Received", true);
                    // A command timeout sends the S00 cancel and returns null. The form agent
                    // session is cancelled only in the thread-cancel and system-timeout cases, and
                    // only when EnableFormAgent is set.
                    XpiS00Cancel();
                    retVal = null;
                }
                catch (DeviceCommsBase.ReceiveCancelledException)
                {
                    TriggerEventLog(Level.Critical, "RecvMessage - Thread Cancelled");
                    XpiS00Cancel();
                    if (_driverProperties.EnableFormAgent)
                    {
                        FormAgent72CancelSession();
                    }
                    Sleep(500);
                    retVal = null;
                }
                catch (DeviceCommsBase.SystemTimeoutException)
                {
                    _tagsObj.SetIntValue(TagsObject.Element.ErrorCode, 7);
                    TriggerEventLog(Level.Critical, "RecvMessage - System Timeout", true);

                    XpiS00Cancel();
                    if (_driverProperties.EnableFormAgent)
                    {
                        FormAgent72CancelSession();
                    }
                    Sleep(500);
                    retVal = null;
                }
                catch (DeviceCommsBase.GeneralErrorException ge)
                {
                    _tagsObj.SetIntValue(TagsObject.Element.ErrorCode, 8);
                    TriggerEventLog(Level.Critical, "RecvMessage - Error: " + ge.InnerException, true);
                    throw ge.InnerException;
                }

                break;
            }

            return retVal;
        }

        /// <summary>
        /// Uses the same receive loop as XpiRecvMessage, but without EOT or leading-ACK handling
        /// and with a different response-code layout. On a timeout it never sends the S00 cancel,
        /// and it cancels the form agent session whether or not EnableFormAgent is set.
        /// </summary>
        private byte[] FormAgentRecvMessage(
            double commandTimeoutValue,
            string expectedResponseType,
            string traceMessage)
        {
            if (traceMessage.Length != 0)
            {
                TriggerEventLog(Level.Information, "VeriFoneXPI: " + traceMessage);
            }
            byte[] retVal;

            while (true)
            {
                try
                {
                    var responseData = _deviceComms.Receive(commandTimeoutValue);

                    FormAgentStopTimer();

                    if (responseData[0] != AsciiChars.Stx
                        || responseData.Length < 3 || responseData[responseData.Length - 2] != AsciiChars.Etx)
                    {
                        continue;
                    }

                    if (responseData[responseData.Length - 1] != CalcLrc(responseData, 1, responseData.Length - 2))
                    {
                        TriggerEventLog(Level.Critical, "RecvMessage - Format Error LRC", true);
                        _deviceComms.RemoveFromReceiveBuffer(responseData.Length, "");
                        XpiSendChar(AsciiChars.Nack);
                        continue;
                    }
                    if (traceMessage.Length != 0)
                    {
                        _deviceComms.RemoveFromReceiveBuffer(responseData.Length, traceMessage);
                        XpiSendChar(AsciiChars.Ack);

                        if (_configObj.PINPad.ConnectionType == DeviceConnectionType.Serial)
                        {
                            Sleep(100);
                        }
                    }

                    var data = new byte[responseData.Length - 3];

                    Array.Copy(responseData, 1, data, 0, (responseData.Length - 3));

                    // When the payload is at least as long as the expected type, the code is the
                    // single digit one byte past the type. An expected type of three characters
                    // therefore reads index 4, and the payload needs at least five bytes. An empty
                    // expected type always takes this branch and reads index 1 without comparing
                    // types.
                    if (expectedResponseType.Length <= data.Length)
                    {
                        _xpiResponseCode = data[expectedResponseType.Length + 1] - 0x30;

                        var type = Encoding.ASCII.GetString(data, 0, expectedResponseType.Length);

                        if (expectedResponseType.Length != 0 && expectedResponseType != type)
                        {
                            _tagsObj.SetIntValue(TagsObject.Element.ErrorCode, 9);
                            TriggerEventLog(Level.Critical, "RecvMessage - Unexpected Response", true);
                            retVal = null;
                            break;
                        }
                    }
                    else
                    {
                        // Reached only when the payload is shorter than a non-empty expected type;
                        // the first two bytes are read as a two-digit code.
                        _xpiResponseCode = (data[0] - 0x30) * 10 + (data[1] - 0x30);
                    }
                    retVal = data;
                }
                catch (DeviceCommsBase.CommandTimeoutException)
                {
                    // A command timeout here only records error 7 and returns null, without
                    // cancelling anything on the pad.
                    _tagsObj.SetIntValue(TagsObject.Element.ErrorCode, 7);
                    TriggerEventLog(Level.Critical, "RecvMessage - Timeout, No Response Received", true);

                    retVal = null;
                }
                catch (DeviceCommsBase.ReceiveCancelledException)
                {
                    TriggerEventLog(Level.Critical, "RecvMessage - Thread Cancelled");
                    FormAgent72CancelSession();
                    Sleep(500);
                    retVal = null;
                }
                catch (DeviceCommsBase.SystemTimeoutException)
                {
                    _tagsObj.SetIntValue(TagsObject.Element.ErrorCode, 7);
                    TriggerEventLog(Level.Critical, "RecvMessage - System Timeout", true);

                    FormAgent72CancelSession();
                    Sleep(500);
                    retVal = null;
                }
                catch (DeviceCommsBase.GeneralErrorException ge)
                {
                    _tagsObj.SetIntValue(TagsObject.Element.ErrorCode, 8);
                    TriggerEventLog(Level.Critical, "RecvMessage - Error: " + ge.InnerException, true);
                    throw ge.InnerException;
                }

                break;
            }

            return retVal;
        }

        /// <summary>
        /// XmlSerializer maps this class to a Response root element, and fills the public field
        /// from a child element named EditFieldData.
        /// </summary>
        [XmlRoot("Response")]
        public class CustomFormResponseData
        {
            public string EditFieldData;
        }

        public class FormAgentControl
        {
            public enum ControlType
            {
                Label,
                Textbox
            }

            public ControlType Control;
            public int ControlId;
            public string Text;

            /// <summary>
            /// Public parameterless constructor, which XmlSerializer requires for any type it
            /// creates; the other constructor fills all three fields.
            /// </summary>
            public FormAgentControl()
            {
            }

            public FormAgentControl(ControlType controlType, int controlId, string text)
            {
                Control = controlType;
                ControlId = controlId;
                Text = text;
            }
        }

        #region VeriFoneXPIPINPad - UKPD Private (Classes)

        private class U01AidTagDetail
        {
            public string IssuerIdentificationNumber = "";
            public string ApplicationIdentifier = "";
            public string t87ApplicationPriorityIndicator = "";
            public string t5F53InternationalBankAccountNumber = "";
            public string t5F54BankIdentifierCode = "";
            public string t5F55IssuerCountryCode = "";

            /// <summary>
            /// Takes each TLV whose tag is one of six known tags. Other tags are ignored, a
            /// repeated tag overwrites the earlier value, and an absent tag leaves its field empty.
            /// Values become hex text, except 0x5F55, which is read as ASCII.
            /// </summary>
            public U01AidTagDetail(List<TLV> aidTags)
            {
                foreach (var tlv in aidTags)
                {
                    switch (tlv.tag)
                    {
                        case 0x42:
                            IssuerIdentificationNumber = B2Utilities.HexArrayToString(tlv.value);
                            break;
                        case 0x4F:
                            ApplicationIdentifier = B2Utilities.HexArrayToString(tlv.value);
                            break;
                        case 0x87:
                            t87ApplicationPriorityIndicator = B2Utilities.HexArrayToString(tlv.value);
                            break;
                        case 0x5F53:
                            t5F53InternationalBankAccountNumber = B2Utilities.HexArrayToString(tlv.value);
                            break;
                        case 0x5F54:
                            t5F54BankIdentifierCode = B2Utilities.HexArrayToString(tlv.value);
                            break;
                        case 0x5F55:
                            t5F55IssuerCountryCode = Encoding.ASCII.GetString(tlv.value);
                            break;
                    }
                }
            }

            public override string ToString()
            {
                // Joins the six fields with slashes in a fixed order that differs from the field
                // order. With only the application identifier set, to A0, the result is ///A0//.
                return string.Format("{0}/{1}/{2}/{3}/{4}/{5}", t5F53InternationalBankAccountNumber, 
                    t5F54BankIdentifierCode, t5F55IssuerCountryCode, ApplicationIdentifier, t87ApplicationPriorityIndicator, IssuerIdentificationNumber);
            }
        }

        #endregion

        #region VeriFoneXPIPINPad - UKPD Private (Enums)

        /// <summary>
        /// The values 48 to 51 are the ASCII codes of the digits 0 to 3.
        /// </summary>
        private enum S67Prompt
        {
            EnterPin = 48,
            ReEnterPin = 49,
            EnterCurrentPin = 50,
            EnterAssignedPin = 51,
        }
	
	    public enum VclAdminFunction
	    {
	        DEVICE_REG,
            ADVANCE_DDK,
            SWITCH_UKPD,
            UPDATE_SETTINGS
	    }
        
        #endregion

        /// <summary>
        /// Matches the signature of the Process output events and logs each line at Critical level.
        /// At the end of the stream Process passes null Data, which logs just the prefix.
        /// </summary>
        private void OnDdlOutputReceived(object sender, DataReceivedEventArgs args)
        {
            TriggerEventLog(Level.Critical, "DDL Output: " + args.Data);
        }
    }
}
