/*
 * Builds FormAgent-style XPI command requests for a VeriFone PIN pad, sends them and reads the
 * replies. Each method fills a byte buffer with an ASCII command name and then fields separated by
 * 0x1C, and hands the filled length to XpiSendMessage. Most methods then wait with
 * FormAgentRecvMessage and treat the shared _xpiResponseCode as success only when it equals 1.
 * Outcomes come back as return values, and several methods also write ResultCode, card data or
 * response data into _tagsObj for the caller to read. Some commands span several steps: XDAT sends
 * one packet per reply, XDLD runs the file transfer between its request and its reply, and SFL can
 * read a reply without sending a header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using TELNOVO.PaymentTransactionEngine;
using static TELNOVO.PaymentTransactionEngine.Message;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
    public partial class VeriFoneXPIPINPad : PINPadBase
    {
        /// <summary>
        /// Sends S04 with the signature box rectangle taken from _driverProperties. It returns only
        /// whether the send succeeded, because it reads no reply and never looks at
        /// _xpiResponseCode.
        /// </summary>
        private bool FormAgentS04ConfigureSignatureBox()
        {
            // The buffer has a fixed 100 bytes. requestBufferSize counts the bytes filled so far
            // and is the length passed to XpiSendMessage, so unused tail bytes are never sent.
            byte[] requestBufferBytes = new byte[100];
            int requestBufferSize = 0;

            TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: S04 Configure Signature Box (FormAgent)");

            Array.Copy(Encoding.ASCII.GetBytes("S04"), 0, requestBufferBytes, requestBufferSize, 3);
            requestBufferSize += 3;

            // Each coordinate is zero-padded to three digits and a literal 1 is appended. Corners
            // (10,20) and (300,150) give 0100203001501. A coordinate above 999 widens its field
            // and shifts every field after it.
            string pszValue = string.Format(CultureInfo.InvariantCulture, "{0:000}{1:000}{2:000}{3:000}1",
                _driverProperties.SignatureBoxCoordinates.UpperLeftX, _driverProperties.SignatureBoxCoordinates.UpperLeftY,
                _driverProperties.SignatureBoxCoordinates.LowerRightX, _driverProperties.SignatureBoxCoordinates.LowerRightY);
            Array.Copy(Encoding.ASCII.GetBytes(pszValue), 0, requestBufferBytes, requestBufferSize, pszValue.Length);
            requestBufferSize += pszValue.Length;

            TriggerEventLog(EventLogArgs.Level.Verbose, "Signature Box Coordinates: " + _driverProperties.SignatureBoxCoordinates.ToString());
            if (!XpiSendMessage(requestBufferBytes, requestBufferSize, "S04 Command")) return false;
            return true;
        }

        /// <summary>
        /// Stores a file on the device with SFL. With headerPacket true it sends the header and
        /// then reads a reply. With false it sends nothing and only reads the next SFL reply, so
        /// several calls can collect replies that follow one header. It succeeds only on return
        /// code 1.
        /// </summary>
        private bool FormAgentSflStoreFile(string fileName, int fileSize, int blockSize, bool headerPacket)
        {
            byte[] responseBuffer;

            if (headerPacket)
            {
                byte[] requestBuffer = new byte[100]; int requestBufferSize = 0;

                TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: SFL Store File (FormAgent)");

                Array.Copy(Encoding.ASCII.GetBytes("SFL"), 0, requestBuffer, requestBufferSize, 3);
                requestBufferSize += 3;
                // 0x1C is the ASCII field separator written between every field of these requests.
                requestBuffer[requestBufferSize++] = 0x1C;
                // ASCII encoding gives one byte per character, which is why fileName.Length is the
                // right byte count. The name and both numbers must fit in the 100-byte buffer, or
                // Array.Copy throws.
                Array.Copy(Encoding.ASCII.GetBytes(fileName), 0, requestBuffer, requestBufferSize, fileName.Length);
                requestBufferSize += fileName.Length;
                TriggerEventLog(EventLogArgs.Level.Verbose, "Filename: " + fileName);
                requestBuffer[requestBufferSize++] = 0x1C;
                // Sizes are written as plain decimal digits with no padding, so the width of each
                // field changes with its value.
                string value = string.Format(CultureInfo.InvariantCulture, "{0}", fileSize);
                Array.Copy(Encoding.ASCII.GetBytes(value), 0, requestBuffer, requestBufferSize, value.Length);
                requestBufferSize += value.Length;
                requestBuffer[requestBufferSize++] = 0x1C;
                value = string.Format(CultureInfo.InvariantCulture, "{0}", blockSize);
                Array.Copy(Encoding.ASCII.GetBytes(value), 0, requestBuffer, requestBufferSize, value.Length);
                requestBufferSize += value.Length;
                TriggerEventLog(EventLogArgs.Level.Verbose, "File Size: " + fileSize + " Block Size: " + blockSize);
                
                // The request ends with one more separator and the ASCII digit 1 (0x31).
                requestBuffer[requestBufferSize++] = 0x1C;
                requestBuffer[requestBufferSize++] = 0x31;
                
                if (!XpiSendMessage(requestBuffer, requestBufferSize, "SFL Command")) return false;
            }

            // _xpiResponseCode is read straight after this receive. Here and after every other
            // receive in this file, only the value 1 counts as success.
            responseBuffer = FormAgentRecvMessage(CommandResponseTimeOutValue, "SFL", "SFL Response");
            if (responseBuffer == null) return false;

            TriggerEventLog(EventLogArgs.Level.Verbose, "Return Value = " + string.Format(CultureInfo.InvariantCulture, "{0}", _xpiResponseCode), (_xpiResponseCode == 1) ? false : true);
            if (_xpiResponseCode == 1)
                return true;
            else
            {
                // The failure is also recorded as ErrorPINPad in the shared tags object, so
                // callers see more than the false return.
                _tagsObj.SetIntValue(TagsObject.Element.ResultCode, (int)Response.Code.ErrorPINPad);
                // Any bytes past the first six of the reply are logged as the device's message. A
                // reply of six bytes or fewer carries no message.
                if (responseBuffer.Length > 6)
                    TriggerEventLog(EventLogArgs.Level.Verbose, "Response Message: " + Encoding.ASCII.GetString(responseBuffer, 6, responseBuffer.Length - 6), true);

                return false;
            }
        }

        /// <summary>
        /// Sends several sub-commands in one XBATCH request and succeeds only if every return code
        /// in the reply is 1. Each sub-command is copied byte for byte, so the caller must pass it
        /// already encoded with its own fields.
        /// </summary>
        private bool FormAgentXbatchCommand(List<byte[]> subCommands)
        {
            // All sub-commands, plus one separator byte each, must fit in 3000 bytes, or
            // Array.Copy throws.
            byte[] requestBuffer = new byte[3000]; int requestBufferSize = 0;

            TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: XBATCH Batch Command (FormAgent)");

            Array.Copy(Encoding.ASCII.GetBytes("XBATCH"), 0, requestBuffer, requestBufferSize, 6);
            requestBufferSize += 6;
            requestBuffer[requestBufferSize++] = 0x1C;
            foreach (byte[] subCommand in subCommands)
            {
                // The log line shows each field separator as <FS> so the sub-command stays
                // readable.
                TriggerEventLog(EventLogArgs.Level.Verbose, Encoding.Default.GetString(subCommand).Replace(new string(Fs, 1), "<FS>"));
                Array.Copy(subCommand, 0, requestBuffer, requestBufferSize, subCommand.Length);
                requestBufferSize += subCommand.Length;
                // 0x1E, the ASCII record separator, follows each sub-command.
                requestBuffer[requestBufferSize++] = 0x1E;
            }
            // Stepping back one byte drops the trailing 0x1E. Sub-commands A and B therefore go
            // out as XBATCH, 0x1C, A, 0x1E, B, with nothing after B.
            requestBufferSize--;
            if (!XpiSendMessage(requestBuffer, requestBufferSize, "XBATCH Command")) return false;

            byte[] responseBuffer = FormAgentRecvMessage(CommandResponseTimeOutValue, "XBATCH", "XBATCH Response");
            if (responseBuffer == null) return false;
            // The reply needs at least one byte beyond the seven skipped below; a shorter reply is
            // flagged as ErrorPINPad.
            if (responseBuffer.Length < 8)
            {
                _tagsObj.SetIntValue(TagsObject.Element.ResultCode, (int)Response.Code.ErrorPINPad);
                return false;
            }
            // Skipping seven bytes passes over the six-letter name and one more byte. The rest is
            // split on 0x1E into one entry per sub-command reply.
            string[] responses = Encoding.Default.GetString(responseBuffer, 7, responseBuffer.Length - 7).Split(new char[] { (char)0x1E });
            if (responses.Length > 0)
            {
                bool validResponse = true;

                foreach (string resp in responses)
                {
                    // Each entry is split on Fs. The first field names the sub-command and the
                    // second is its return code. Entries with only one field are skipped, and a
                    // non-numeric code makes Convert.ToInt16 throw.
                    string[] values = resp.Split(new char[] { Fs });
                    if (values.Length > 1)
                    {
                        // _xpiResponseCode is overwritten for each entry, so after the loop it
                        // holds the last code parsed, not a summary of all of them.
                        _xpiResponseCode = Convert.ToInt16(values[1]);
                        TriggerEventLog(EventLogArgs.Level.Verbose, string.Format("{0} Return Value = {1}", values[0], _xpiResponseCode), (_xpiResponseCode == 1) ? false : true);
                        // One failing sub-command makes the batch return false. The loop still
                        // runs on, so every return code is logged.
                        if (_xpiResponseCode != 1) validResponse = false;
                    }
                }

                return validResponse;
            }
            else if (_xpiResponseCode == 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the device clock to the host's local time and succeeds only when the device returns
        /// 1.
        /// </summary>
        private bool FormAgentXclockSetDeviceClock()
        {
            byte[] requestBuffer = new byte[40]; int requestBufferSize = 0;

            TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: XCLOCK Set Device Clock (FormAgent)");

            Array.Copy(Encoding.ASCII.GetBytes("XCLOCK"), 0, requestBuffer, requestBufferSize, 6);
            requestBufferSize += 6;
            requestBuffer[requestBufferSize++] = 0x1C;
            // The pattern gives fourteen digits, from year down to second, with no separators.
            // InvariantCulture keeps the digits and calendar the same whatever the host locale.
            String dateTimeString = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMddHHmmss}", DateTime.Now);
            Array.Copy(Encoding.ASCII.GetBytes(dateTimeString), 0, requestBuffer, requestBufferSize, dateTimeString.Length);
            requestBufferSize += dateTimeString.Length;
            TriggerEventLog(EventLogArgs.Level.Verbose, "Date & Time: " + dateTimeString);

            if (!XpiSendMessage(requestBuffer, requestBufferSize, "XCLOCK Command")) return false;

            byte[] responseBuffer = FormAgentRecvMessage(CommandResponseTimeOutValue, "XCLOCK", "XCLOCK Response");
            if (responseBuffer == null) return false;

            TriggerEventLog(EventLogArgs.Level.Verbose, "Return Value = " + string.Format(CultureInfo.InvariantCulture, "{0}", _xpiResponseCode), (_xpiResponseCode == 1) ? false : true);
            if (_xpiResponseCode == 1)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Sends the bare XCLS name with no fields, waits for the reply and returns true only when
        /// its code is 1.
        /// </summary>
        private bool FormAgentXclsClearScreen()
        {
            byte[] requestBuffer = new byte[40]; int requestBufferSize = 0;

            TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: XCLS Clear Screen (FormAgent)");

            Array.Copy(Encoding.ASCII.GetBytes("XCLS"), 0, requestBuffer, requestBufferSize, 4);
            requestBufferSize += 4;

            if (!XpiSendMessage(requestBuffer, requestBufferSize, "XCLS Command")) return false;

            byte[] responseBuffer = FormAgentRecvMessage(CommandResponseTimeOutValue, "XCLS", "XCLS Response");
            if (responseBuffer == null) return false;

            TriggerEventLog(EventLogArgs.Level.Verbose, "Return Value = " + string.Format(CultureInfo.InvariantCulture, "{0}", _xpiResponseCode), (_xpiResponseCode == 1) ? false : true);
            if (_xpiResponseCode == 1)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Sends transmitData to the device as a series of XDAT packets of at most packetSize
        /// bytes, waiting for a reply to each before building the next. It stops at the first
        /// failed send, failed receive or return code other than 1. A transmitDataSize of zero
        /// sends nothing and returns true.
        /// </summary>
        private bool FormAgentXdatTransmitData(int packetSize, int transmitDataSize, byte[] transmitData)
        {
            // One buffer is reused for every packet. The 14 header bytes (name, separator, flag,
            // 4-digit size, 4-digit sequence number) fit within the 20 extra bytes.
            byte[] requestBuffer = new byte[packetSize + 20];
            bool validResponse = true;
            int packetNumber = 1;
            int ptr = 0;
            int dataSize = 0;

            while (ptr < transmitDataSize && validResponse)
            {
                int requestBufferSize = 0;

                TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: XDAT Transmit Data (FormAgent)");

                Array.Copy(Encoding.ASCII.GetBytes("XDAT"), 0, requestBuffer, requestBufferSize, 4);
                requestBufferSize += 4;
                requestBuffer[requestBufferSize++] = 0x1C;
                // The Y flag is used only while more than packetSize bytes remain. For 2500 bytes
                // with packetSize 1000, the packets are Y/1000, Y/1000 and N/500. If exactly 1000
                // bytes are left, they go as a single N packet.
                if (transmitDataSize - ptr > packetSize)
                {
                    requestBuffer[requestBufferSize++] = 0x59;
                    dataSize = packetSize;
                    TriggerEventLog(EventLogArgs.Level.Verbose, "More to come flag: Y");
                }
                else
                {
                    requestBuffer[requestBufferSize++] = 0x4E;
                    dataSize = transmitDataSize - ptr;
                    TriggerEventLog(EventLogArgs.Level.Verbose, "More to come flag: N");
                }
                // Size and sequence number are zero-padded to four digits. Sequence numbers start
                // at 1 and rise by one per packet, and a value above 9999 would not fit its
                // four-byte field.
                Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:0000}", dataSize)), 0, requestBuffer, requestBufferSize, 4);
                requestBufferSize += 4;
                TriggerEventLog(EventLogArgs.Level.Verbose, "Packet Size: " + dataSize);
                Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:0000}", packetNumber)), 0, requestBuffer, requestBufferSize, 4);
                requestBufferSize += 4;
                TriggerEventLog(EventLogArgs.Level.Verbose, "Packet Sequence Number: " + packetNumber);
                // ptr moves on by exactly the bytes copied, so the next packet starts where this
                // one ended. transmitData must hold at least transmitDataSize bytes.
                Array.Copy(transmitData, ptr, requestBuffer, requestBufferSize, dataSize);
                requestBufferSize += dataSize;
                ptr += dataSize;
                packetNumber++;

                if (!XpiSendMessage(requestBuffer, requestBufferSize, "XDAT Command")) return false;
                byte[] responseBuffer = FormAgentRecvMessage(CommandResponseTimeOutValue, "XDAT", "XDAT Response");
                if (responseBuffer == null) return false;

                TriggerEventLog(EventLogArgs.Level.Verbose, "Return Value = " + string.Format(CultureInfo.InvariantCulture, "{0}", _xpiResponseCode), (_xpiResponseCode == 1) ? false : true);
                if (_xpiResponseCode != 1)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Downloads fullFileName to the device. It sends XDLD to announce the file, runs the
        /// transfer through VeriFoneDdlDownload, and only then reads the XDLD reply, so that reply
        /// covers the whole download.
        /// </summary>
        private bool FormAgentXdldZontalkDownload(string fullFileName, char downloadType, bool forceRestart)
        {
            byte[] requestBuffer = new byte[200]; int requestBufferSize = 0;

            TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: XDLD Zontalk Download (FormAgent)");

            Array.Copy(Encoding.ASCII.GetBytes("XDLD"), 0, requestBuffer, requestBufferSize, 4);
            requestBufferSize += 4;
            requestBuffer[requestBufferSize++] = 0x1C;
            // Only the file name, without its directory, goes into the request. The full path is
            // still passed to the transfer.
            string fileName = Path.GetFileName(fullFileName);
            Array.Copy(Encoding.ASCII.GetBytes(fileName), 0, requestBuffer, requestBufferSize, fileName.Length);
            requestBufferSize += fileName.Length;
            TriggerEventLog(EventLogArgs.Level.Verbose, "File Name: " + fileName);

            requestBuffer[requestBufferSize++] = 0x1C;
            // downloadType is cast straight to a byte, so it must be a single-byte ASCII
            // character.
            requestBuffer[requestBufferSize++] = (byte)downloadType;
            TriggerEventLog(EventLogArgs.Level.Verbose, "Download Type: " + downloadType);

            requestBuffer[requestBufferSize++] = 0x1C;
            // Force restart is sent as the ASCII digit 1 or 0.
            if (forceRestart)
                requestBuffer[requestBufferSize++] = 0x31;
            else
                requestBuffer[requestBufferSize++] = 0x30;
            TriggerEventLog(EventLogArgs.Level.Verbose, "Force Restart: " + forceRestart.ToString());

            if (!XpiSendMessage(requestBuffer, requestBufferSize, "XDLD Command")) return false;
            // All X commands wait 5 seconds for a valid response. The VeriFone XDLD command needs to be sent
            // before downloading the file otherwise the file download request would timeout.

            if (!VeriFoneDdlDownload(fullFileName)) return false;

            // This receive passes 0 as its timeout rather than CommandResponseTimeOutValue; XGCD
            // below does the same.
            byte[] responseBuffer = FormAgentRecvMessage(0, "XDLD", "XDLD Response");
            if (responseBuffer == null) return false;

            TriggerEventLog(EventLogArgs.Level.Verbose, "Return Value = " + string.Format(CultureInfo.InvariantCulture, "{0}", _xpiResponseCode), (_xpiResponseCode == 1) ? false : true);
            // Five bytes are skipped below, the length of the four-letter name plus one byte, so
            // at least one more byte must follow. A shorter reply is flagged as ErrorPINPad.
            if (responseBuffer.Length < 6)
            {
                _tagsObj.SetIntValue(TagsObject.Element.ResultCode, (int)Response.Code.ErrorPINPad);
                return false;
            }
            string[] values = Encoding.ASCII.GetString(responseBuffer, 5, responseBuffer.Length - 5).Split(new char[] { Fs });
            // Fewer than two Fs fields fails without setting a result code. Otherwise the second
            // field is logged as the response text when it is not empty.
            if (values.Length < 2) return false;
            if (values[1].Length > 0) TriggerEventLog(EventLogArgs.Level.Verbose, "Response String = " + values[1]);
            if (_xpiResponseCode == 1) return true;

            return false;
        }

        /// <summary>
        /// Turns a form-event reply into a PINPadEvent. For cancels, timeouts and errors it also
        /// records a ResultCode in _tagsObj. It only reads the buffer it is given and sends
        /// nothing. After the first five bytes, the fields are control type, control ID, then a key
        /// event or control data.
        /// </summary>
        private PINPadEvent ParseXevtFormEvent(byte[] responseBuffer)
        {
            PINPadEvent returnValue;

            // A reply with nothing after the skipped bytes gives Cancel and sets ErrorPINPad.
            if (responseBuffer.Length < 6)
            {
                _tagsObj.SetIntValue(TagsObject.Element.ResultCode, (int)Response.Code.ErrorPINPad);
                return PINPadEvent.Cancel;
            }

            string[] responseString = Encoding.ASCII.GetString(responseBuffer, 5, responseBuffer.Length - 5).Split(new char[] { Fs });
            // Fewer than three fields also gives Cancel, but leaves ResultCode unchanged.
            if (responseString.Count() < 3) return PINPadEvent.Cancel;

            TriggerEventLog(EventLogArgs.Level.Verbose, "Return Value = " + string.Format(CultureInfo.InvariantCulture, "{0}", _xpiResponseCode));
            switch (responseString[0])
            {
                case "0": //Edit Field event
                    TriggerEventLog(EventLogArgs.Level.Verbose, string.Format(CultureInfo.InvariantCulture, "Control Type=EditField, Control ID={0}, KeyEvent={1}, Control Data={2}, ", responseString[1], responseString[2], responseString.ElementAtOrDefault(3)));
                    // For edit fields the third field is the key event, and an optional fourth
                    // field holds the entered text.
                    switch (responseString[2])
                    {
                        case "2": //ev_EditFieldClose
                            returnValue = PINPadEvent.GetEFData;
                            TriggerEventLog(EventLogArgs.Level.Verbose, "KeyEvent: " + returnValue.ToString());
                            // On close, the entered text is serialized into ResponseData.
                            // ElementAtOrDefault yields null when the fourth field is missing
                            // rather than throwing.
                            VeriFoneXPIPINPad.CustomFormResponseData customFormResponseData = new CustomFormResponseData();
                            customFormResponseData.EditFieldData = responseString.ElementAtOrDefault(3);
                            _tagsObj.SetStringValue(TagsObject.Element.ResponseData, B2Utilities.SerializeData<CustomFormResponseData>(customFormResponseData));
                            break;
                        case "3": //ev_Cancel - Pressing the Cancel button on the keypad; ALL Cancel operations go to the status screen.
                            returnValue = PINPadEvent.UserCancel;
                            _tagsObj.SetIntValue(TagsObject.Element.ResultCode, (int)Response.Code.CancelPINPad);
                            TriggerEventLog(EventLogArgs.Level.Verbose, "KeyEvent: " + returnValue.ToString(), true);
                            break;
                        case "4": //ev_TimerExpired
                            returnValue = PINPadEvent.Timeout;
                            _tagsObj.SetIntValue(TagsObject.Element.ResultCode, (int)Response.Code.TimeoutPINPad);
                            TriggerEventLog(EventLogArgs.Level.Verbose, "KeyEvent: " + returnValue.ToString(), true);
                            break;
                        case "5": //ev_FormCancel - Cancel performed because of something else (e.g. Attract screen) and FS_USERCANCEL Form style isn't set.
                            returnValue = PINPadEvent.ButtonCancel;
                            _tagsObj.SetIntValue(TagsObject.Element.ResultCode, (int)Response.Code.CancelPINPad);
                            TriggerEventLog(EventLogArgs.Level.Verbose, "KeyEvent: " + returnValue.ToString(), true);
                            break;
                        default:
                            returnValue = PINPadEvent.Cancel;
                            _tagsObj.SetIntValue(TagsObject.Element.ResultCode, (int)Response.Code.ErrorPINPad);
                            TriggerEventLog(EventLogArgs.Level.Verbose, "KeyEvent: " + returnValue.ToString(), true);
                            break;
                    }
                    break;
                case "2": //Button Event
                    TriggerEventLog(EventLogArgs.Level.Verbose, string.Format(CultureInfo.InvariantCulture, "Control Type=ButtonPress, Control ID={0}, Control Data={1}", responseString[1], responseString[2]));
                    // Button IDs map to PINPadEvent values in three ranges. An ID no greater than
                    // the number of names in PINPadEvent is cast directly. Above that, IDs 50 to
                    // 60 have 50 subtracted (52 gives 2), and any other ID becomes ID minus 55 (61
                    // gives 6, 70 gives 15). A non-numeric ID makes Convert throw.
                    int buttonValue = Convert.ToInt16(responseString[1], CultureInfo.InvariantCulture);
                    if (buttonValue <= Enum.GetNames(typeof(PINPadEvent)).Length)
                        returnValue = (PINPadEvent)buttonValue;
                    else
                    {
                        if (buttonValue >= 50 && buttonValue <= 60)
                            returnValue = (PINPadEvent)(buttonValue - 50);
                        else
                            returnValue = (PINPadEvent)(buttonValue - 61 + 6);
                    }
                    // Either cancel event records CancelPINPad and logs the event flagged. Every
                    // other button just logs the event.
                    if (returnValue == PINPadEvent.UserCancel || returnValue == PINPadEvent.ButtonCancel)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.ResultCode, (int)Response.Code.CancelPINPad);
                        TriggerEventLog(EventLogArgs.Level.Verbose, "Button Event - " + returnValue.ToString(), true);
                    }
                    else
                        TriggerEventLog(EventLogArgs.Level.Verbose, "Button Event - " + returnValue.ToString());
                    break;
                case "7": //List Box Event
                    TriggerEventLog(EventLogArgs.Level.Verbose, string.Format(CultureInfo.InvariantCulture, "Control Type=ListBox, Control ID={0}, List Event={1}, List Index={2}", responseString[1], responseString[2], responseString.ElementAtOrDefault(3)));
                    // List box events return ListResponse; the list event and index are only
                    // logged, not stored.
                    returnValue = PINPadEvent.ListResponse;
                    break;
                default:
                    // An unknown control type gives Cancel without setting a ResultCode.
                    returnValue = PINPadEvent.Cancel;
                    TriggerEventLog(EventLogArgs.Level.Verbose, "Response Code: Error - Unhandled Control Type");
                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// Prompts for manual card entry. It stores the PAN, expiry date, optional CVV and the
        /// Manual entry mode in _tagsObj. Prompt texts come from GetPINPadText in the cardholder's
        /// language.
        /// </summary>
        private bool FormAgentXgcdGetCardData()
        {
            byte[] requestBuffer = new byte[200]; int requestBufferSize = 0;

            TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: XGCD Get Card Data (FormAgent)");

            Array.Copy(Encoding.ASCII.GetBytes("XGCD"), 0, requestBuffer, requestBufferSize, 4);
            requestBufferSize += 4;
            requestBuffer[requestBufferSize++] = 0x1C;
            // After the swipe prompt, the request carries min and max digits, a literal 1, the
            // swiped prompt with 2, and the security-code prompt with 2 or 6, each part led by Fs.
            string pszValue = GetPINPadText(PINPadMessageID.FSWIPE, _cardHolderLanguage);
            Array.Copy(Encoding.ASCII.GetBytes(pszValue), 0, requestBuffer, requestBufferSize, pszValue.Length);
            requestBufferSize += pszValue.Length;

            pszValue = string.Format(CultureInfo.InvariantCulture, "{0}{1}{0}{2}", Fs, ManualEntryMinDigits, ManualEntryMaxDigits);
            Array.Copy(Encoding.ASCII.GetBytes(pszValue), 0, requestBuffer, requestBufferSize, pszValue.Length);
            requestBufferSize += pszValue.Length;

            pszValue = string.Format(CultureInfo.InvariantCulture, "{0}1", Fs);
            Array.Copy(Encoding.ASCII.GetBytes(pszValue), 0, requestBuffer, requestBufferSize, pszValue.Length);
            requestBufferSize += pszValue.Length;

            pszValue = string.Format(CultureInfo.InvariantCulture, "{0}{1}{0}2", Fs, GetPINPadText(PINPadMessageID.FSSwiped, _cardHolderLanguage));
            Array.Copy(Encoding.ASCII.GetBytes(pszValue), 0, requestBuffer, requestBufferSize, pszValue.Length);
            requestBufferSize += pszValue.Length;

            // Only the digit after the security-code prompt depends on EnableCVVCheck: 2 when the
            // check is on, 6 when it is off.
            if (_configObj.Terminal.EnableCVVCheck)
                pszValue = string.Format(CultureInfo.InvariantCulture, "{0}{1}{0}2", Fs, GetPINPadText(PINPadMessageID.SECCODE, _cardHolderLanguage));
            else
                pszValue = string.Format(CultureInfo.InvariantCulture, "{0}{1}{0}6", Fs, GetPINPadText(PINPadMessageID.SECCODE, _cardHolderLanguage));
            Array.Copy(Encoding.ASCII.GetBytes(pszValue), 0, requestBuffer, requestBufferSize, pszValue.Length);
            requestBufferSize += pszValue.Length;

            if (!XpiSendMessage(requestBuffer, requestBufferSize, "XGCD Command")) return false;

            byte[] responseBuffer = FormAgentRecvMessage(0, "XGCD", "XGCD Response");
            if (responseBuffer == null) return false;

            TriggerEventLog(EventLogArgs.Level.Verbose, "Return Value = " + string.Format(CultureInfo.InvariantCulture, "{0}", _xpiResponseCode), (_xpiResponseCode == 1) ? false : true);
            // On a return code other than 1, any text after the first seven reply bytes is logged.
            // Only the exact text USER CANCELLED ENTRY sets CancelPINPad; other failures leave
            // ResultCode unchanged.
            if (_xpiResponseCode != 1)
            {
                if (responseBuffer.Length > 7)
                {
                    string responseBufferString = Encoding.ASCII.GetString(responseBuffer, 7, responseBuffer.Length - 7);
                    TriggerEventLog(EventLogArgs.Level.Verbose, "Response Message: " + responseBufferString, true);
                    if (responseBufferString == "USER CANCELLED ENTRY") _tagsObj.SetIntValue(TagsObject.Element.ResultCode, (int)Response.Code.CancelPINPad);
                }
                return false;
            }
            if (responseBuffer.Length < 8)
            {
                _tagsObj.SetIntValue(TagsObject.Element.ResultCode, (int)Response.Code.ErrorPINPad);
                return false;
            }
            // On success the text after seven bytes is split on '|' into PAN, expiry and an
            // optional CVV. Fewer than two parts fails without storing anything.
            string[] values = Encoding.ASCII.GetString(responseBuffer, 7, responseBuffer.Length - 7).Split(new char[] { '|' });
            if (values.Length < 2) return false;
            _tagsObj.SetStringValue(TagsObject.Element.CardNumber, values[0]);
            // The PAN is masked before logging, and the CVV value is never logged.
            TriggerEventLog(EventLogArgs.Level.Verbose, "PAN: " + PciDss.MaskPan(values[0]));
            _tagsObj.SetStringValue(TagsObject.Element.CardExpiryDate, values[1]);
            TriggerEventLog(EventLogArgs.Level.Verbose, "Expiry Date: " + values[1]);
            // With the CVV check off, neither CVV nor CVVStatus is written. With it on, a missing
            // third part records NotProvided.
            if (_configObj.Terminal.EnableCVVCheck)
            {
                if (values.Length > 2)
                {
                    _tagsObj.SetStringValue(TagsObject.Element.CVV, values[2]);
                    _tagsObj.SetIntValue(TagsObject.Element.CVVStatus, (int)TELNOVO.PaymentTransactionEngine.Message.Response.CardCVVStatus.Verified);
                    TriggerEventLog(EventLogArgs.Level.Verbose, "CVV: ***");
                }
                else
                    _tagsObj.SetIntValue(TagsObject.Element.CVVStatus, (int)TELNOVO.PaymentTransactionEngine.Message.Response.CardCVVStatus.NotProvided);
            }
            // Manual entry mode is set only after the PAN and expiry are stored, so every
            // successful call sets it.
            _tagsObj.SetIntValue(TagsObject.Element.CardEntryMode, (int)Response.CardEntryMode.Manual);

            return true;
        }

        /// <summary>
        /// Sends XGPV naming a control, a property and a property type. The result is a boxed bool:
        /// true when the return code is 1, and false on a failed send or receive or any other code.
        /// The property's value itself is not returned.
        /// </summary>
        private object FormAgentXgpvGetPropValue(int controlID, string propName, string propType)
        {
            // The name, three separators, control ID, propName and propType must together fit in
            // 40 bytes, or Array.Copy throws.
            byte[] requestBuffer = new byte[40]; int requestBufferSize = 0;

            TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: XGPV GetPropValue (FormAgent)");

            Array.Copy(Encoding.ASCII.GetBytes("XGPV"), 0, requestBuffer, requestBufferSize, 4);
            requestBufferSize += 4;

            String controlIDString = controlID.ToString(CultureInfo.InvariantCulture);
            requestBuffer[requestBufferSize++] = 0x1C;
            Array.Copy(Encoding.ASCII.GetBytes(controlIDString), 0, requestBuffer, requestBufferSize, controlIDString.Length);
            requestBufferSize += controlIDString.Length;
            TriggerEventLog(EventLogArgs.Level.Verbose, "Control ID: " + controlIDString);
                                                
            requestBuffer[requestBufferSize++] = 0x1C;
            Array.Copy(Encoding.ASCII.GetBytes(propName), 0, requestBuffer, requestBufferSize, propName.Length);
            requestBufferSize += propName.Length;
            TriggerEventLog(EventLogArgs.Level.Verbose, "PropName: " + propName);
                                        
            requestBuffer[requestBufferSize++] = 0x1C;
            Array.Copy(Encoding.ASCII.GetBytes(propType), 0, requestBuffer, requestBufferSize, propType.Length);
            requestBufferSize += propType.Length;
            TriggerEventLog(EventLogArgs.Level.Verbose, "PropType: " + propType);

            if (!XpiSendMessage(requestBuffer, requestBufferSize, "XGPV Command")) return false;

            byte[] responseBuffer = FormAgentRecvMessage(CommandResponseTimeOutValue, "XGPV", "XGPV Response");
            if (responseBuffer == null) return false;

            TriggerEventLog(EventLogArgs.Level.Verbose, "Return Value = " + string.Format(CultureInfo.InvariantCulture, "{0}", _xpiResponseCode), (_xpiResponseCode == 1) ? false : true);
            if (_xpiResponseCode == 1)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Sets one device variable through XSETVAR, sending the parameter name and then the value.
        /// It succeeds only if every return code in the reply is 1.
        /// </summary>
        private bool FormAgentXSetVarCommand(string parameter, string value)
        {
            // Parameter and value share the 3000-byte buffer with the seven-letter name and two
            // separators, and they are copied at one byte per character.
            byte[] requestBuffer = new byte[3000]; int requestBufferSize = 0;

            TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: XSETVAR Command (FormAgent)");

            Array.Copy(Encoding.ASCII.GetBytes("XSETVAR"), 0, requestBuffer, requestBufferSize, 7);
            requestBufferSize += 7;
            requestBuffer[requestBufferSize++] = 0x1C;
            Array.Copy(Encoding.ASCII.GetBytes(parameter), 0, requestBuffer, requestBufferSize, parameter.Length);
            requestBufferSize += parameter.Length;
            requestBuffer[requestBufferSize++] = 0x1C;
            Array.Copy(Encoding.ASCII.GetBytes(value), 0, requestBuffer, requestBufferSize, value.Length);
            requestBufferSize += value.Length;
            TriggerEventLog(EventLogArgs.Level.Verbose, parameter + " = " + value);
            if (!XpiSendMessage(requestBuffer, requestBufferSize, "XSETVAR Command")) return false;

            byte[] responseBuffer = FormAgentRecvMessage(CommandResponseTimeOutValue, "XSETVAR", "XSETVAR Response");
            if (responseBuffer == null) return false;
            // Eight bytes are skipped below, the length of the seven-letter name plus one byte. At
            // least one more byte must follow, or ErrorPINPad is set.
            if (responseBuffer.Length < 9)
            {
                _tagsObj.SetIntValue(TagsObject.Element.ResultCode, (int)Response.Code.ErrorPINPad);
                return false;
            }
            // Every Fs field is parsed as a return code, and a non-numeric field makes
            // Convert.ToInt16 throw. After the loop _xpiResponseCode holds the last code parsed.
            string[] returnvalues = Encoding.Default.GetString(responseBuffer, 8, responseBuffer.Length - 8).Split(new char[] { Fs });
            if (returnvalues.Length > 0)
            {
                bool validResponse = true;

                foreach (string returnvalue in returnvalues)
                {
                    _xpiResponseCode = Convert.ToInt16(returnvalue);
                    TriggerEventLog(EventLogArgs.Level.Verbose, "Return Value = " + returnvalue, (_xpiResponseCode == 1) ? false : true);
                    // One code other than 1 makes the call return false, but the loop still logs
                    // every code.
                    if (_xpiResponseCode != 1) validResponse = false;
                }

                return validResponse;
            }
            else if (_xpiResponseCode == 1)
            {
                return true;
            }

            return false;
        }
    }
}
