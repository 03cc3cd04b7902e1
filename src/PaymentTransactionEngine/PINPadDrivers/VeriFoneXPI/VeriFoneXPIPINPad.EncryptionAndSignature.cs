/*
 * Drives a serial PIN pad through one request/response exchange per method, each building an ASCII
 * command in a fixed-size buffer and sending it with XpiSendMessage. Most then read the reply with
 * XpiRecvMessage and parse fixed offsets, or a length prefix or FS-separated fields, after the
 * shared _xpiResponseCode has been set. Results go into the shared _tagsObj store, which is also
 * where ResponseCode_2 records the failure reason for the caller: 3 for a cardholder cancel, 9 for
 * a malformed or rejected reply. The FormAgent group switches the device mode, cancels a session,
 * configures signature capture, and fetches signature packets to rebuild them as raw and bitmap
 * files.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using static TELNOVO.PaymentTransactionEngine.Message;
using static TELNOVO.PaymentTransactionEngine.EventLogArgs;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
    #region VeriFoneXPIPINPad

    public partial class VeriFoneXPIPINPad : PINPadBase, IPINPad
    {
        #region XPI PIN Entry methods

        /// <summary>
        /// Returns Cancel, Error or Success and leaves the results in _tagsObj: the KSN and PIN
        /// block on success, and ResponseCode_2 on cancel or on most failures. The request is
        /// "Z62.", the account digits, FS, "0412", a Y/N null-PIN flag, the first prompt, FS FS,
        /// then the re-entry prompt with no terminator.
        /// </summary>
        private PINPadEvent XpiZ62AcceptAndEncryptPinDisplayMessage(PINPadMessageID prompt)
        {
            // The 100-byte buffer has to hold every field at once, so the account and both prompt
            // texts together must fit in what remains after the fixed fields.
            byte[] data = new byte[100];
            int dataLength = 0;
            TriggerEventLog(Level.Information, "VeriFoneXPI: Z62 Accept And Encrypt PIN, Display Custom Message");

            Array.Copy(Encoding.ASCII.GetBytes("Z62."), 0, data, dataLength, 4);
            dataLength += 4;

            // Account number. Up to 19 digits, terminated by FS.
            string accountNumber = _tagsObj.GetStringValue(TagsObject.Element.AccountNumber_90);
            // Copies accountNumber.Length bytes, which equals the byte count only because ASCII
            // encodes one byte per character.
            Array.Copy(Encoding.ASCII.GetBytes(accountNumber), 0, data, dataLength, accountNumber.Length);
            dataLength += accountNumber.Length;
            // Only a masked form of the account number goes to the log.
            TriggerEventLog(Level.Detail, "Account: " + PciDss.MaskPan(accountNumber));
            data[dataLength++] = 0x1C; // FS

            // Transaction language. ASCII 04, ASCII 12 = English
            Array.Copy(Encoding.ASCII.GetBytes("0412"), 0, data, dataLength, 4);
            dataLength += 4;

            // Null PIN allowed. Y = null PIN is OK, N = at least 1 PIN digit required before pressing the OK key in order to proceed.
            if (_configObj.Terminal.EnablePinBypass)
                data[dataLength++] = 0x59;
            else
                data[dataLength++] = 0x4E;
            // The bypass setting is read again here so that the log shows the same flag that was
            // written into the request.
            TriggerEventLog(Level.Detail, "Enable Null PIN: " + (_configObj.Terminal.EnablePinBypass ? 'Y' : 'N'));

            // Display this message. Terminated by two FS.
            byte[] msgBytes = GetEncodedLanguageByteArray(GetPINPadText(prompt, _cardHolderLanguage));
            // The prompt is encoded by GetEncodedLanguageByteArray rather than ASCII, so its byte
            // length comes from the encoded array and not from the string.
            Array.Copy(msgBytes, 0, data, dataLength, msgBytes.Length);
            dataLength += msgBytes.Length;
            TriggerEventLog(Level.Detail, "First Message: " + GetPINPadText(prompt, _cardHolderLanguage));
            data[dataLength++] = 0x1C; // FS
            data[dataLength++] = 0x1C; // FS

            // Will follow ENTER key. Displayed formatted for enter and confirm PIN feature.
            msgBytes = GetEncodedLanguageByteArray(GetPINPadText(PINPadMessageID.PIN_RE_ENTRY_53, _cardHolderLanguage));
            Array.Copy(msgBytes, 0, data, dataLength, msgBytes.Length);
            dataLength += msgBytes.Length;
            TriggerEventLog(Level.Detail, "Second Message: " + GetPINPadText(PINPadMessageID.PIN_RE_ENTRY_53, _cardHolderLanguage));

            // A send failure ends the call before any reply is read, and ResponseCode_2 is not set
            // on this path.
            if (!XpiSendMessage(data, dataLength, "Z62 Command"))
                return PINPadEvent.Error;

            // The wait covers the whole cardholder entry plus 5 seconds, in milliseconds. With a
            // PinEntryTimeout of 30 it waits 35000 ms.
            byte[] recvData = XpiRecvMessage(_configObj.Terminal.PinEntryTimeout * 1000 + 5000, "", "Z62 Response");
            // A null reply returns Error without setting ResponseCode_2 here.
            if (recvData == null)
                return PINPadEvent.Error;
            else if ((recvData.Length == 1) && (recvData[0] == AsciiChars.Eot)) // End-of-transmission
            {
                // A bare one-byte EOT reply means the cardholder cancelled before any status came
                // back.
                _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 3);
                TriggerEventLog(Level.Detail, "EOT - User Cancel", true);
                return PINPadEvent.Cancel;
            }
            TriggerEventLog(Level.Detail, "Z62 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
            switch (_xpiResponseCode)
            {
                // Codes 71 and 73 are both treated as completed PIN entry. Any other code falls to
                // the default branch as an error.
                case 71:
                case 73:
                    // A reply shorter than 35 bytes carries no KSN or PIN block. The cases are
                    // then a cancel, an error when a PIN was required, or success with an empty
                    // PIN when bypass is enabled.
                    if (recvData.Length < 35)
                    {
                        // A 4-byte reply ending in EOT is a cancel sent after the status bytes
                        // rather than a bare EOT.
                        if ((recvData.Length == 4) && (recvData[3] == AsciiChars.Eot)) // EOT
                        {
                            TriggerEventLog(Level.Detail, "Key Entered: Cancel", true);
                            _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 3);
                            return PINPadEvent.Cancel;
                        }
                        if (!_configObj.Terminal.EnablePinBypass)
                        {
                            TriggerEventLog(Level.Detail, "Missing PIN Block Data in Z62 response", true);
                            _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                            return PINPadEvent.Error;
                        }
                        // Success here leaves KeySerialNumber_18 and EncryptedPIN_16 unchanged, so
                        // callers have to allow for a bypassed PIN with no block.
                        return PINPadEvent.Success;
                    }
                    if (recvData.Length < 20)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                        return PINPadEvent.Error;
                    }
                    // The KSN is everything between the 3-byte header and the trailing
                    // 16-character PIN block. A 39-byte reply gives a 20-character KSN taken from
                    // offsets 3 through 22.
                    string ksn = Encoding.ASCII.GetString(recvData, 3, recvData.Length - (3 + 16));
                    _tagsObj.SetStringValue(TagsObject.Element.KeySerialNumber_18, ksn);
                    TriggerEventLog(Level.Detail, "KSN: " + ksn);
                    if (recvData.Length < 16)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                        return PINPadEvent.Error;
                    }
                    // The PIN block is always the last 16 bytes. In the 39-byte example it is
                    // taken from offsets 23 through 38.
                    string pinBlock = Encoding.ASCII.GetString(recvData, recvData.Length - 16, 16);
                    _tagsObj.SetStringValue(TagsObject.Element.EncryptedPIN_16, pinBlock);
                    TriggerEventLog(Level.Detail, "PIN Block: " + pinBlock);
                    return PINPadEvent.Success;

                default:
                    // Unexpected response codes are reported as a general error (9).
                    _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                    return PINPadEvent.Error;
            }
        }

        /// <summary>
        /// Returns the 3-character mode the device reports, or an empty string on a send failure, a
        /// missing reply or a short reply. Only the short-reply case sets ResponseCode_2 to 9.
        /// </summary>
        private string XpiE00GetEncryptionMode()
        {
            byte[] data = new byte[10];
            int dataLength = 0;
            TriggerEventLog(Level.Information, "VeriFoneXPI: E00 Get Encryption Mode");

            Array.Copy(Encoding.ASCII.GetBytes("E00"), 0, data, dataLength, 3);
            dataLength += 3;

            if (!XpiSendMessage(data, dataLength, "E00 Command"))
                return string.Empty;

            // The reply is expected to start with "E01", the answer code for E00, and the mode
            // follows that 3-byte prefix.
            byte[] recvData = XpiRecvMessage(CommandResponseTimeOutValue, "E01", "E01 Response");
            if (recvData == null)
                return string.Empty;
            else if (recvData.Length < 3 + 3)
            {
                _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                return string.Empty;
            }
            string encryptionMode = Encoding.ASCII.GetString(recvData, 3, 3);
            TriggerEventLog(Level.Detail, "E01 Response = " + encryptionMode);
            return encryptionMode;
        }

        /// <summary>
        /// On code 0 it stores the EParms text in EncryptedData_50 and returns true. Every other
        /// code sets ResponseCode_2 to 9 and returns false.
        /// </summary>
        private bool XpiE02RetrieveEParmsData()
        {
            byte[] data = new byte[10];
            int dataLength = 0;
            TriggerEventLog(Level.Information, "VeriFoneXPI: E02 Retrieve EParms Data");

            Array.Copy(Encoding.ASCII.GetBytes("E02"), 0, data, dataLength, 3);
            dataLength += 3;

            if (!XpiSendMessage(data, dataLength, "E02 Command"))
                return false;

            // An empty expected prefix is passed, unlike the other E commands, so the reply header
            // is not matched here.
            byte[] recvData = XpiRecvMessage(CommandResponseTimeOutValue, "", "E02 Response");
            if (recvData == null)
                return false;
            TriggerEventLog(Level.Detail, "E02 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
            switch (_xpiResponseCode)
            {
                case 1:
                    _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                    TriggerEventLog(Level.Detail, "Response Code: 01 - VSP Module Error, no data", true);
                    return false;
                case 2:
                    _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                    TriggerEventLog(Level.Detail, "Response Code: 02 - EParms Error", true);
                    return false;
                case 99:
                    _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                    TriggerEventLog(Level.Detail, "Response Code: 99 - Error, no VSP / Invalid command format", true);
                    return false;
                case 0:
                    // Parsing starts at offset 2. The 2 bytes at offsets 2–3 are skipped as
                    // status, a 3-digit ASCII length sits at offsets 4–6, and the EParms text
                    // starts at offset 7.
                    int index = 2;

                    // Status
                    if (recvData.Length < index + (2 + 3))
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                        return false;
                    }
                    index += 2;

                    // Length
                    int eparmsLength = Convert.ToInt32(Encoding.ASCII.GetString(recvData, index, 3));
                    index += 3;

                    // EParms
                    string eparms = Encoding.ASCII.GetString(recvData, index, eparmsLength);
                    // This is the same tag that XpiE06GetEncryptedData fills, so whichever of the
                    // two runs last sets its value.
                    _tagsObj.SetStringValue(TagsObject.Element.EncryptedData_50, eparms);
                    TriggerEventLog(Level.Detail, "EParms: " + eparms);
                    return true;
            }
            _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
            return false;
        }

        /// <summary>
        /// Returns the TGK text on success and an empty string otherwise. Device error codes 1, 2
        /// and 99 are only logged and do not set ResponseCode_2, but a short or truncated payload
        /// sets it to 9.
        /// </summary>
        private string XpiE04PerformTGKUpdateRequest()
        {
            byte[] data = new byte[10];
            int dataLength = 0;
            TriggerEventLog(Level.Information, "VeriFoneXPI: E04 Perform TGK Update Request");

            Array.Copy(Encoding.ASCII.GetBytes("E04"), 0, data, dataLength, 3);
            dataLength += 3;

            if (!XpiSendMessage(data, dataLength, "E04 Command"))
                return string.Empty;

            byte[] recvData = XpiRecvMessage(CommandResponseTimeOutValue, "E04", "E04 Response");
            if (recvData == null)
                return string.Empty;
            TriggerEventLog(Level.Detail, "E04 Response = " + _xpiResponseCode);
            switch (_xpiResponseCode)
            {
                case 1:
                    TriggerEventLog(Level.Detail, "Response Code: 01 - VSP Module Error, no data", true);
                    return string.Empty;
                case 2:
                    TriggerEventLog(Level.Detail, "Response Code: 02 - TGK/DDK Error", true);
                    return string.Empty;
                case 99:
                    TriggerEventLog(Level.Detail, "Response Code: 99 - Error, no VSP / Invalid command format", true);
                    return string.Empty;
                case 0:
                    // The reply has the "E04" prefix at offsets 0–2, one status byte at 3, a
                    // 3-digit length at 4–6 and the TGK from offset 7.
                    int index = 3;

                    // Status and TGK/DDK
                    if (recvData.Length < index + 1 + 3)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                        return string.Empty;
                    }
                    index++;

                    // Length
                    int tgkLength = Convert.ToInt32(Encoding.ASCII.GetString(recvData, index, 3));
                    index += 3;
                    // Checks that the declared length actually fits. With a length of "016", the
                    // reply must be at least 7 + 16 = 23 bytes.
                    if (recvData.Length < index + tgkLength)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                        return string.Empty;
                    }

                    // TGK
                    string tgk = Encoding.ASCII.GetString(recvData, index, tgkLength);
                    // The TGK text is written to the log in plain form.
                    TriggerEventLog(Level.Detail, "TGK: " + tgk);
                    return tgk;
            }
            // Any response code not listed above returns empty without setting ResponseCode_2.
            return string.Empty;
        }

        /// <summary>
        /// Reads the encrypted track payload. On code 0 it decodes the Base64 TLV field and stores
        /// the two required tag values joined by a colon in EncryptedData_50.
        /// </summary>
        private bool XpiE06GetEncryptedData()
        {
            byte[] data = new byte[10];
            int dataLength = 0;
            TriggerEventLog(Level.Information, "VeriFoneXPI: E06 Get Encrypted Data Request");

            Array.Copy(Encoding.ASCII.GetBytes("E06"), 0, data, dataLength, 3);
            dataLength += 3;

            if (!XpiSendMessage(data, dataLength, "E06 Command"))
                return false;

            // The reply to E06 arrives under the "E07" code.
            byte[] recvData = XpiRecvMessage(CommandResponseTimeOutValue, "E07", "E07 Response");
            if (recvData == null)
                return false;
            TriggerEventLog(Level.Detail, "E07 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
            switch (_xpiResponseCode)
            {
                case 1:
                    _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                    TriggerEventLog(Level.Detail, "Response Code: 01 - No Encrypted Track Data", true);
                    return false;
                case 2:
                    _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                    TriggerEventLog(Level.Detail, "Response Code: 02 - Crypto Error", true);
                    return false;
                case 99:
                    _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                    TriggerEventLog(Level.Detail, "Response Code: 99 - Command Not Supported", true);
                    return false;
                case 0:
                    // Eight bytes is only the minimum needed to reach the field area at offset 5.
                    if (recvData.Length < 3 + 5)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                        return false;
                    }

                    // From offset 5 the text is split on the FS character. The fields are the
                    // encryption type, the key ID and a Base64 blob, and anything after the third
                    // field is ignored.
                    string[] fields = Encoding.ASCII.GetString(recvData, 5, recvData.Length - 5).Split(new char[] { Fs });
                    if (fields.Length < 3)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                        return false;
                    }
                    TriggerEventLog(Level.Detail, "Encryption Type: " + fields[0]);
                    TriggerEventLog(Level.Detail, "Key ID: " + fields[1]);
                    // Convert.FromBase64String throws FormatException if the third field is not
                    // valid Base64. ParseE07Tags turns the decoded bytes into a map from tag
                    // number to value text.
                    Dictionary<int, string> tags = ParseE07Tags(Convert.FromBase64String(fields[2]));
                    // Both DF9020 and DF9021 must be present. A payload with only one of them is
                    // treated as malformed (9).
                    if ((!tags.ContainsKey(0xDF9020)) || (!tags.ContainsKey(0xDF9021)))
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                        return false;
                    }
                    // The stored form is "<DF9020 value>:<DF9021 value>", so callers split it on
                    // the first colon.
                    _tagsObj.SetStringValue(TagsObject.Element.EncryptedData_50, tags[0xDF9020] + ":" + tags[0xDF9021]);
                    return true;
            }
            _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
            return false;
        }

        /// <summary>
        /// Asks the device to switch to encryptionMode and returns true only when the E11 reply
        /// echoes the same 3-character mode back.
        /// </summary>
        private bool XpiE10SelectEncryptionMode(string encryptionMode, int keyIndex = 0)
        {
            // The 40-byte buffer leaves room for the 3-byte code, the mode, one FS and one index
            // digit, so the mode can be at most 35 characters.
            byte[] data = new byte[40];
            int dataLength = 0;
            TriggerEventLog(Level.Information, "VeriFoneXPI: E10 Select Encryption Mode");

            Array.Copy(Encoding.ASCII.GetBytes("E10"), 0, data, dataLength, 3);
            dataLength += 3;
            Array.Copy(Encoding.ASCII.GetBytes(encryptionMode), 0, data, dataLength, encryptionMode.Length);
            dataLength += encryptionMode.Length;
            TriggerEventLog(Level.Detail, "Encryption Mode: " + encryptionMode);
            data[dataLength++] = 0x1C;
            // Only the first character of keyIndex.ToString() is sent, so the index must be a
            // single digit 0–9. For 12 only "1" would be sent.
            Array.Copy(Encoding.ASCII.GetBytes(keyIndex.ToString()), 0, data, dataLength, 1);
            dataLength++;

            if (!XpiSendMessage(data, dataLength, "E10 Command"))
                return false;

            byte[] recvData = XpiRecvMessage(CommandResponseTimeOutValue, "E11", "E11 Response");
            if (recvData == null)
                return false;
            else if (recvData.Length < 6)
            {
                _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                return false;
            }

            // The mode is read from offsets 3–5 of the E11 reply, and the 6-byte check above
            // guarantees those bytes exist.
            string mode = Encoding.ASCII.GetString(recvData, 3, 3);
            if (mode == encryptionMode)
            {
                TriggerEventLog(Level.Detail, "E11 Response = " + mode);
                return true;
            }
            // A different echoed mode is logged as an error entry and returns false without
            // setting ResponseCode_2.
            TriggerEventLog(Level.Detail, "E11 Response = " + mode, true);
            return false;
        }
        
        /// <summary>
        /// Sends E20 with the given command code. On code 0 it takes three FS-separated track
        /// fields from offset 6 of the E21 reply: track 2 and track 1 are stored, and track 3 is
        /// only logged.
        /// </summary>
        private bool XpiE20DerivedKeySupport(string commandCode)
        {
            byte[] data = new byte[40];
            int dataLength = 0;
            TriggerEventLog(Level.Information, "VeriFoneXPI: E20 Derived Key Support");

            Array.Copy(Encoding.ASCII.GetBytes("E20"), 0, data, dataLength, 3);
            dataLength += 3;
            Array.Copy(Encoding.ASCII.GetBytes(commandCode), 0, data, dataLength, commandCode.Length);
            dataLength += commandCode.Length;
            TriggerEventLog(Level.Detail, "Command Code: " + commandCode);

            if (!XpiSendMessage(data, dataLength, "E20 Command"))
                return false;

            byte[] recvData = XpiRecvMessage(CommandResponseTimeOutValue, "E21", "E21 Response");
            if (recvData == null)
                return false;
            TriggerEventLog(Level.Detail, "E21 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
            if (_xpiResponseCode == 0)
            {
                int index = 6;

                // The first 6 bytes of the reply are skipped as header before the split.
                string[] tracks = Encoding.ASCII.GetString(recvData, index, recvData.Length - index).Split(new char[] { Fs });
                // Fewer than three fields is treated as malformed. Extra fields beyond the third
                // are ignored.
                if (tracks.Length < 3)
                {
                    _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                    TriggerEventLog(Level.Detail, "Response Code: Error", true);
                    return false;
                }
                _tagsObj.SetStringValue(TagsObject.Element.TRACK2_87, tracks[0]);
                TriggerEventLog(Level.Detail, "Track2 Data: " + PciDss.MaskTrack2(tracks[0]));


                _tagsObj.SetStringValue(TagsObject.Element.TRACK1_49, tracks[1]);
                TriggerEventLog(Level.Detail, "Track1 Data: " + PciDss.MaskTrack1(tracks[1]));
                // ParseTrack1 is called after TRACK1_49 is stored and receives the raw track 1
                // text.
                ParseTrack1(tracks[1]);


                // Track 3 is logged with the track 2 masking routine and is not written to
                // _tagsObj.
                TriggerEventLog(Level.Detail, "Track3 Data: " + PciDss.MaskTrack2(tracks[2]));

                return true;
            }
            // Non-zero response codes return false without setting ResponseCode_2.
            TriggerEventLog(Level.Detail, "Response Code: Error", true);
            return false;
        }

        /// <summary>
        /// Returns the version text on code 0 and an empty string otherwise. Short or truncated
        /// payloads set ResponseCode_2 to 9, but code 1 only logs.
        /// </summary>
        private string XpiE22GetVSPVersionInformation()
        {
            byte[] data = new byte[10];
            int dataLength = 0;
            TriggerEventLog(Level.Information, "VeriFoneXPI: E22 Get VSP Version Information");

            Array.Copy(Encoding.ASCII.GetBytes("E22"), 0, data, dataLength, 3);
            dataLength += 3;

            if (!XpiSendMessage(data, dataLength, "E22 Command"))
                return string.Empty;

            byte[] recvData = XpiRecvMessage(CommandResponseTimeOutValue, "E22", "E22 Response");
            if (recvData == null)
                return string.Empty;
            TriggerEventLog(Level.Detail, "E22 Response = " + _xpiResponseCode);
            switch (_xpiResponseCode)
            {
                case 1:
                    TriggerEventLog(Level.Detail, "Response Code: 01 - Bad format for input", true);
                    return string.Empty;
                case 0:
                    // The first 5 bytes are skipped, one status byte sits at offset 5, a 3-digit
                    // length at offsets 6–8, and the text starts at offset 9.
                    int index = 5;

                    // Status
                    if (recvData.Length < index + 1 + 3)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                        return string.Empty;
                    }
                    index++;

                    // Length
                    int infoLength = Convert.ToInt32(Encoding.ASCII.GetString(recvData, index, 3));
                    index += 3;
                    // With a length of "010", the reply must be at least 9 + 10 = 19 bytes.
                    if (recvData.Length < index + infoLength)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                        return string.Empty;
                    }

                    // Version information
                    string info = Encoding.ASCII.GetString(recvData, index, infoLength);
                    TriggerEventLog(Level.Detail, "VSP version information: " + info);
                    return info;
            }
            // Response codes other than 0 and 1 return empty without setting ResponseCode_2.
            return string.Empty;
        }
#endregion

        #region FormAgent methods

        /// <summary>
        /// Sends "XPI", FS, then '1' to turn the mode on or '0' to turn it off. No reply is read,
        /// so true only means the send succeeded.
        /// </summary>
        private bool FormAgentXpiOn(bool xpiOn)
        {
            byte[] data = new byte[20];
            int dataLength = 0;
            TriggerEventLog(Level.Information, "VeriFoneXPI: XPI On");

            Array.Copy(Encoding.ASCII.GetBytes("XPI"), 0, data, dataLength, 3);
            dataLength += 3;
            data[dataLength++] = 0x1C;
            if (xpiOn)
                data[dataLength++] = 0x31;
            else
                data[dataLength++] = 0x30;
            TriggerEventLog(Level.Detail, "XPI On: " + xpiOn.ToString());

            if (!XpiSendMessage(data, dataLength, "XPI On Command"))
                return false;
            return true;
        }

        /// <summary>
        /// Sends "72" and then clears at most one stray incoming message so that it does not stay
        /// in the receive buffer for the next command.
        /// </summary>
        private bool FormAgent72CancelSession()
        {
            byte[] data = new byte[10];
            int dataLength = 0;
            TriggerEventLog(Level.Information, "VeriFoneXPI: 72 Cancel Session (FormAgent)");

            Array.Copy(Encoding.ASCII.GetBytes("72"), 0, data, dataLength, 2);
            dataLength += 2;

            if (!XpiSendMessage(data, dataLength, "72 Command"))
                return false;

            // For some reason, we get a random S00 request signature message, the discard it if needed.
            try
            {
                // Waits up to 1000 ms for anything. Whatever arrives is removed from the receive
                // buffer and acknowledged, without being checked.
                byte[] recvData = _deviceComms.Receive(1000);
                if ((recvData != null) && (recvData.Length > 0))
                {
                    _deviceComms.RemoveFromReceiveBuffer(recvData.Length, "S00 Response");
                    XpiSendChar(AsciiChars.Ack);
                }
            }
            catch
            { }

            return true;
        }

        /// <summary>
        /// Requests the captured signature, collects the S02 packets into one byte list, writes
        /// them as a raw file and records its path in SignatureFile_30, then renders the strokes to
        /// a bitmap file beside it.
        /// </summary>
        private PINPadEvent FormAgentS00RequestSignature()
        {
            byte[] data = new byte[40];
            int dataLength = 0;
            List<byte> fileData = new List<byte>();

            TriggerEventLog(Level.Information, "VeriFoneXPI: S00 Request Signature (FormAgent)");

            Array.Copy(Encoding.ASCII.GetBytes("S00"), 0, data, dataLength, 3);
            dataLength += 3;

            if (!XpiSendMessage(data, dataLength, "S00 Command"))
                return PINPadEvent.Error;

            // A timeout argument of 0 is passed to FormAgentRecvMessage for the S01 header. The
            // null case then uses ResponseCode_2 == 4, as left by that call, to tell a timeout
            // apart from other errors.
            byte[] recvData = FormAgentRecvMessage(0, "S01", "S01 Request Signature (FormAgent) Response");
            if (recvData == null)
            {
                if (_tagsObj.GetIntValue(TagsObject.Element.ResponseCode_2) == 4)
                    return PINPadEvent.Timeout;
                else
                    return PINPadEvent.Error;
            }
            else if ((recvData == null) || (recvData.Length < 3 + 5 + 4 + 1 + 1 + 3))
            {
                _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 9);
                return PINPadEvent.Error;
            }
            // If the header is not "S01", no packets are read and fileData stays empty, so the
            // method ends with Success and writes no signature files.
            if (Encoding.ASCII.GetString(recvData, 0, 3) == "S01")
            {
                string totByteCount = Encoding.ASCII.GetString(recvData, 3, 5);
                TriggerEventLog(Level.Detail, "Total Byte Count: " + totByteCount);
                string bytesPerPacket = Encoding.ASCII.GetString(recvData, 3 + 5, 4);
                TriggerEventLog(Level.Detail, "Bytes Per Packet: " + bytesPerPacket);
                string fileFormat = Encoding.ASCII.GetString(recvData, 3 + 5 + 4, 1);
                TriggerEventLog(Level.Detail, "File Format: " + fileFormat);
                string endian = Encoding.ASCII.GetString(recvData, 3 + 5 + 4 + 1, 1);
                TriggerEventLog(Level.Detail, "Endian: " + endian);
                string signatureResolution = Encoding.ASCII.GetString(recvData, 3 + 5 + 4 + 1 + 1, 3);
                TriggerEventLog(Level.Detail, "Signature File Resolution: " + signatureResolution);

                // A total byte count of 0 means no signature was captured, which is reported as a
                // cardholder cancel (3).
                if (Convert.ToInt32(totByteCount, CultureInfo.InvariantCulture) == 0)
                {
                    _tagsObj.SetIntValue(TagsObject.Element.ResponseCode_2, 3);
                    return PINPadEvent.Cancel;
                }
                
                // More bytes to receive, i.e. signature data is available
                bool isLastPacket = false;
                // Each S02 packet has "S02" at offsets 0–2, a flag byte at 3 where 'N' marks the
                // final packet, a 4-character byte count at 4–7 and payload from offset 8. The
                // loop runs until the 'N' packet arrives.
                while (!isLastPacket)
                {
                    byte[] recvData2 = FormAgentRecvMessage(CommandResponseTimeOutValue, "S02", "S02 Request Signature (FormAgent) Packet");
                    // A missing packet aborts with Error, and any packets already collected are
                    // dropped.
                    if(recvData2 == null)
                        return PINPadEvent.Error;
                    if (recvData2[3] == 0x4E) // = 'N'
                        isLastPacket = true;
                    // The per-packet byte count is only logged. The payload length used is the
                    // received length minus the 8 header bytes.
                    string byteCount = Encoding.ASCII.GetString(recvData2, 3 + 1, 4);
                    TriggerEventLog(Level.Detail, "Byte Count: " + byteCount);
                    byte[] fileTemp = new byte[recvData2.Length - (3 + 1 + 4)];
                    Array.Copy(recvData2, 3 + 1 + 4, fileTemp, 0, fileTemp.Length);
                    fileData.AddRange(fileTemp);
                }

                if (fileData.Count > 0)
                {
                    // Save raw signature data
                    string sigPath = PTxCoreProperties.DriversFolder;
                    if (!Directory.Exists(sigPath))
                        Directory.CreateDirectory(sigPath);
                    // The path is built by string concatenation, so DriversFolder must end with a
                    // directory separator.
                    string sigFileName = sigPath + "VeriFoneXPI.sig";
                    // Any existing file is deleted first so that File.OpenWrite does not leave old
                    // trailing bytes when the new data is shorter.
                    if (File.Exists(sigFileName))
                        File.Delete(sigFileName);
                    using (FileStream sigFile = File.OpenWrite(sigFileName))
                    {
                        sigFile.Write(fileData.ToArray(), 0, fileData.Count);
                    }
                    _tagsObj.SetStringValue(TagsObject.Element.SignatureFile_30, sigFileName);
                }
            }

            if (fileData.Count > 0)
            {
                // Point data starts after a 10-byte header. Each point is 4 bytes: X then Y, each
                // a 16-bit big-endian value, so bytes 0x01 0x2C give 300.
                int index = 10;
                int maxX = 0;
                int minX = int.MaxValue;
                int maxY = 0;
                int minY = int.MaxValue;
                while (index < fileData.Count)
                {
                    int x = fileData[index++] * 256 + fileData[index++];
                    if(x < minX)
                        minX = x;
                    // The value 65535 marks a pen lift and is left out of the maximums. It can
                    // still set a minimum only when every value in that axis is 65535.
                    if ((x < 65535) && (x > maxX))
                        maxX = x;
                    int y = fileData[index++] * 256 + fileData[index++];
                    if (y < minY)
                        minY = y;
                    if ((y < 65535) && (y > maxY))
                        maxY = y;
                }
                // If no real point was found (for example all pen lifts, giving minX 65535 and
                // maxX 0), the raw file is kept and no bitmap is made.
                if (maxX < minX || maxY < minY)
                    return PINPadEvent.Success;
                // The bitmap is cropped to the drawn area. X values from 100 to 300 give a width
                // of 201.
                using (Bitmap targetBitmap = new Bitmap((maxX - minX + 1), (maxY - minY + 1)))
                {
                    using (Graphics targetGraphics = Graphics.FromImage(targetBitmap))
                    {
                        using (Pen pen = new Pen(Color.Black))
                        {
                            List<Point> points = new List<Point>();
                            index = 10;
                            while (index < fileData.Count)
                            {
                                int x = fileData[index++] * 256 + fileData[index++];
                                int y = fileData[index++] * 256 + fileData[index++];
                                // Points are shifted by the minimums so that the leftmost and
                                // topmost pixels land at 0.
                                if ((x < 65535) && (y < 65535))
                                    points.Add(new Point(x - minX, y - minY));
                                else
                                {
                                    // A stroke with a single point is drawn as one black pixel,
                                    // since DrawLines needs at least two points.
                                    if (points.Count == 1)
                                    {
                                        using (Bitmap dot = new Bitmap(1, 1))
                                        {
                                            dot.SetPixel(0, 0, Color.Black);
                                            targetGraphics.DrawImageUnscaled(dot, points[0]);
                                        }
                                    }
                                    if (points.Count > 1)
                                    {
                                        // A stroke of two or more points is drawn as a connected
                                        // polyline and then cleared, so the next stroke starts
                                        // fresh after each pen lift.
                                        targetGraphics.DrawLines(pen, points.ToArray());
                                    }
                                    points.Clear();
                                }
                            }

                            // Save image signature
                            string destPath = PTxCoreProperties.DriversFolder;
                            if (!Directory.Exists(destPath))
                                Directory.CreateDirectory(destPath);
                            string destFile = destPath + "VeriFoneXPI.sig.bmp";
                            // The previous image is deleted before saving so that the file always
                            // matches the latest capture.
                            if (File.Exists(destFile))
                                File.Delete(destFile);
                            targetBitmap.Save(destFile);
                        }
                    }
                }
            }
            return PINPadEvent.Success;
        }

        /// <summary>
        /// Sends S03 with every parameter zero: clear-line style "000", X start "000", Y start
        /// "00", confirmation delay "000" and endian '0'. That makes 15 bytes, and no reply is
        /// read, so true only means the send succeeded.
        /// </summary>
        private bool FormAgentS03ConfigureSignatureParameters()
        {
            byte[] data = new byte[100];
            int dataLength = 0;
            TriggerEventLog(Level.Information, "VeriFoneXPI: S03 Configure Signature Parameters (FormAgent)");

            Array.Copy(Encoding.ASCII.GetBytes("S03"), 0, data, dataLength, 3);
            dataLength += 3;
            Array.Copy(Encoding.ASCII.GetBytes("000"), 0, data, dataLength, 3);
            dataLength += 3; // Clear line style (Preserve, clear all, clear lines)
            Array.Copy(Encoding.ASCII.GetBytes("000"), 0, data, dataLength, 3);
            dataLength += 3; // X Start location
             // Y start location is two ASCII '0' bytes, one character shorter than the X field.
             data[dataLength++] = 0x30; 
            data[dataLength++] = 0x30; // Y Start Location
            Array.Copy(Encoding.ASCII.GetBytes("000"), 0, data, dataLength, 3);
            dataLength += 3; // Confirmation Delay
            // A '0' is sent for the endian setting. How the device maps that value to byte order
            // is not shown here.
            data[dataLength++] = 0x30; // Big or little endian

            if (!XpiSendMessage(data, dataLength, "S03 Command"))
                return false;
            return true;
        }
#endregion
    }

    #endregion
}
