/*
 * Builds the VeriFone XPI commands for MAC creation and checking, PIN entry, Interac account and
 * PIN requests, balance display, working-key loading, device information and EMV tag reads. Each
 * command goes into an ASCII byte buffer: a three-character command code, then fields separated by
 * 0x1C. The buffer is sent with XpiSendMessage and the reply is awaited with XpiRecvMessage. Only
 * after a non-null reply does the code branch on _xpiResponseCode. Inputs come from _tagsObj and
 * _configObj, and results such as PIN blocks, account type, serial number and PinPadValidationCode
 * are written back to _tagsObj.
 */
using static TELNOVO.PaymentTransactionEngine.TagsObject;
using static TELNOVO.PaymentTransactionEngine.PTxCore;
using static TELNOVO.PaymentTransactionEngine.EventLogArgs;
using System.IO.Ports;
using System;
using System.Globalization;
using System.Text;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
    public partial class VeriFoneXPIPINPad : PINPadBase, IPINPad
    // Class start
    {
        //=== Functions ========================================================================================

        //*******************************************************************************************
        // S66 Command - Create MAC
        //*******************************************************************************************
        private string XpiS66CreateMac(string macText)
        {
            // The buffer is sized exactly: three bytes for "S66" plus one byte per character of
            // macText, which holds because ASCII encoding gives one byte per char. For example, a
            // 40-character text makes a 43-byte command.
            byte[] s66Data = new byte[3 + macText.Length];
            int index = 0;

            TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: S66 Create MAC");

            // File Command         
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("S66"), 0, s66Data, index, 3);
            index += 3;
            
            // macText follows the command code directly, with no separator. index ends equal to
            // the buffer length, so the whole buffer is sent.
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(macText), 0, s66Data, index, macText.Length);
            index += macText.Length;
            TriggerEventLog(EventLogArgs.Level.Verbose, "MAC Data: " + macText);

            // Send File Command and wait for response      
            if (XpiSendMessage(s66Data, index, "S66 Command") == false)
                return "";

            // The wait uses CommandResponseTimeOutValue, not the longer PIN-entry wait used by S67
            // and S70. A null reply, like a failed send, returns "" without touching
            // PinPadValidationCode.
            byte[] s66Response = XpiRecvMessage(CommandResponseTimeOutValue, "", "S66 Response");
            if (s66Response == null)
                return "";

            TriggerEventLog(EventLogArgs.Level.Verbose, "S66 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));

            // Every path except a well-formed success returns "" with PinPadValidationCode set to
            // InvalidMessageContent. Codes 1 and 79 differ from unlisted codes only in being
            // logged.
            switch (_xpiResponseCode)
            {
                case 0: // Success - MAC Calculated.
                    // The MAC is 8 characters that start after the first two reply bytes, so at
                    // least 10 bytes are needed. A 9-byte reply fails here instead of throwing in
                    // GetString.
                    if (s66Response.Length < 2 + 8)
                    {
                        _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                        return "";
                    }
                    
                    string macValue = Encoding.ASCII.GetString(s66Response, 2, 8);
                    TriggerEventLog(EventLogArgs.Level.Verbose, "MAC Value: " + macValue);
                    return macValue;

                case 1: // Unsuccessful
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                    TriggerEventLog(EventLogArgs.Level.Verbose, "Response Code: 01 - Unsuccessful", true);
                    return "";

                case 79: // No Keys, No Data
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                    TriggerEventLog(EventLogArgs.Level.Verbose, "Response Code: 79 - No Keys, No Data", true);
                    return "";
            }

            // Any response code not listed in the switch falls through to this failure.
            _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
            return "";
        }

        //*******************************************************************************************
        // S67 Command - PIN Re-entry
        //*******************************************************************************************
        private PINPadEvent XpiS67PinReentry(S67Prompt prompt)
        {
            // The command has 10 fixed bytes (code, language, two FS, prompt, three-digit timeout)
            // plus the PAN, so a PAN of up to 90 characters fits in 100 bytes.
            byte[] s67Data = new byte[100];
            int index = 0;

            TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: S67 PIN Re-entry");

            // File Command
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("S67"), 0, s67Data, index, 3);
            index += 3;

            // Language
            s67Data[index++] = (byte) ('0' + _tagsObj.GetIntValue(Element.CrdStat1));
            // The byte just written is the language as one ASCII digit, '0' plus CrdStat1. For
            // example, 1 becomes '1' (0x31).
            TriggerEventLog(EventLogArgs.Level.Verbose, "Language Code: " + _tagsObj.GetIntValue(Element.CrdStat1));

            // Pan
            var pan = _tagsObj.GetStringValue(Element.CardPAN);
            // The PAN is copied as raw ASCII with no length prefix, and the FS after it ends the
            // field. Only the masked PAN reaches the log.
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(pan), 0, s67Data, index, pan.Length);
            index += pan.Length;
            TriggerEventLog(EventLogArgs.Level.Verbose, "Account: " + PciDss.MaskPan(pan));

            // FS
            s67Data[index++] = 0x1C;

            // Prompt Type
            s67Data[index++] = (byte) prompt;
            // The prompt was sent as the enum's numeric value cast to one byte, so each S67Prompt
            // value must equal the byte the pad expects.
            TriggerEventLog(EventLogArgs.Level.Verbose, "Prompt Type: " + prompt.ToString());

            // FS
            s67Data[index++] = 0x1C;

            // Time Out
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:000}", _configObj.Terminal.PinEntryTimeout)), 0, s67Data, index, 3);
            // The timeout was written as three zero-padded digits, so 30 becomes "030".
            index += 3;
            TriggerEventLog(EventLogArgs.Level.Verbose, "Timeout Value: " + _configObj.Terminal.PinEntryTimeout);

            // Send File Command and wait for response      
            if (XpiSendMessage(s67Data, index, "S67 Command") == false)
                return PINPadEvent.Fail;

            // The wait is PinEntryTimeout * 1000 + 5000. For example, 30 gives 35000, which keeps
            // listening 5000 beyond the scaled prompt timeout that was sent to the pad.
            byte[] s67Response = XpiRecvMessage(_configObj.Terminal.PinEntryTimeout*1000 + 5000, "", "S67 Response");
            if (s67Response == null)
                return PINPadEvent.Fail;

            TriggerEventLog(EventLogArgs.Level.Verbose, "S67 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));

            // The response code maps to a PINPadEvent: 0 gives Finish, 2 gives Cancel, 3 and 4
            // give Back, and everything else gives Fail. Each non-success path also records a
            // PinPadValidationCode.
            switch (_xpiResponseCode)
            {
                case 0: // Success - PIN Block Created.
                    // The PIN block is 16 characters after the two leading bytes, so the reply
                    // needs at least 18 bytes.
                    if (s67Response.Length < 2 + 16)
                    {
                        _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                        return PINPadEvent.Fail;
                    }

                    string pinBlock = Encoding.ASCII.GetString(s67Response, 2, 16);
                    // The PIN block is kept in PINPadData for later use. Logs show it only as
                    // asterisks.
                    _tagsObj.SetStringValue(Element.PINPadData, pinBlock);
                    TriggerEventLog(EventLogArgs.Level.Verbose, "PIN Block: " + MaskLogValue(pinBlock));
                    return PINPadEvent.Finish;

                case 2: // User Timeout
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.UserPromptTimeout); // 4
                    TriggerEventLog(EventLogArgs.Level.Verbose, "Response Code: 02 - User Timeout", true);
                    return PINPadEvent.Cancel;

                case 3: // Cancel
                // Code 4 shares the cancel handling and logs the same "03 - User Cancel" text.
                case 4: // F4 Key
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.CustCancelledTxn); // 3
                    TriggerEventLog(EventLogArgs.Level.Verbose, "Response Code: 03 - User Cancel", true);
                    return PINPadEvent.Back;

                // These codes get no log line of their own, and end the same way as an unlisted
                // code.
                case 1: // Unsuccessful
                case 5: // Stop Key Pressed
                case 6: // Cancel Pressed
                case 79: // No Keys, No Data
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                    return PINPadEvent.Fail;
            }

            _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
            return PINPadEvent.Fail;
        }
        //*******************************************************************************************
        // S70 Command - Interac Txn Request
        //*******************************************************************************************
        private PINPadEvent XpiS70InteracRequest()
        {
            // The command has 7 fixed bytes (code, language, transaction ID, two FS) plus the
            // amount text and the PAN, all within 100 bytes.
            byte[] s70Data = new byte[100];
            int index = 0;

            TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: S70 Interac Txn Request");

            // File Command
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("S70"), 0, s70Data, index, 3);
            index += 3;

            // Language
            s70Data[index++] = (byte)('0' + _tagsObj.GetIntValue(Element.CrdStat1));
            TriggerEventLog(EventLogArgs.Level.Verbose, "Language Code: " + _tagsObj.GetIntValue(Element.CrdStat1));

            // Transaction Name ID
            byte ch;
            string xpiTxn;

            // TxnType maps to a one-character transaction name ID. '2' is never produced, and
            // every other type, including unknown values, is sent as purchase '0'.
            switch ((TxnType)(_tagsObj.GetIntValue(Element.TxnType)))
            {
                case TxnType.Sale:
                    ch = 0x30; // '0'
                    xpiTxn = "0 - Purchase/Achat";
                    break;

                case TxnType.Refund:
                    ch = 0x31; // '1'
                    xpiTxn = "1 - Refund/Remise D'achat";
                    break;

                case TxnType.SaleVoid:
                    ch = 0x33; // '3'
                    xpiTxn = "3 - Purchase Correction/Corriger Achat";
                    break;

                case TxnType.RefundVoid:
                    ch = 0x34; // '4'
                    xpiTxn = "4 - Return Correction/Corriger Remise";
                    break;

                default:
                    ch = 0x30; // '0'
                    xpiTxn = "0 - Purchase/Achat";
                    break;
            }

            // ch is assigned on every switch path, including default, so it is always set here.
            s70Data[index++] = ch;
            TriggerEventLog(EventLogArgs.Level.Verbose, "Transaction Name ID: " + xpiTxn);

            // Amount
            var amount = _tagsObj.GetIntValue(Element.AmountAuth);
            // AmountAuth is split into whole units and a two-digit fraction with no padding. For
            // example, 1234 becomes "12.34", 5 becomes "0.05" and 100000 becomes "1000.00".
            var amountText = string.Format(CultureInfo.InvariantCulture, "{0}.{1:00}", amount/100, amount%100);
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(amountText), 0, s70Data, index, amountText.Length);
            index += amountText.Length;
            TriggerEventLog(EventLogArgs.Level.Verbose, "Amount: " + amountText);

            // FS
            s70Data[index++] = 0x1C;

            // Pan
            var pan = _tagsObj.GetStringValue(Element.CardPAN);
            // The PAN comes after the amount's FS and is itself ended by an FS.
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(pan), 0, s70Data, index, pan.Length);
            index += pan.Length;
            TriggerEventLog(EventLogArgs.Level.Verbose, "Account: " + PciDss.MaskPan(pan));

            // FS
            s70Data[index++] = 0x1C;

            // Send File Command and wait for response
            if (XpiSendMessage(s70Data, index, "S70 Command") == false)
                return PINPadEvent.Fail;

            // This uses the same PIN-entry-based wait as S67, not the generic command timeout.
            byte[] s70Response = XpiRecvMessage(_configObj.Terminal.PinEntryTimeout * 1000 + 5000, "", "S70 Response");
            if (s70Response == null)
                return PINPadEvent.Fail;

            TriggerEventLog(EventLogArgs.Level.Verbose, "S70 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));

            switch (_xpiResponseCode)
            {
                // Byte 2 of the reply holds the account selection. 'A' or '1' sets chequing, 'B'
                // or '2' sets saving, and anything else fails before the PIN block is read.
                case 0: // Success - PIN Block Created.
                    if ((s70Response[2] == 'A') || // Chequing
                        (s70Response[2] == '1'))
                        _tagsObj.SetIntValue(Element.DebitAcctType, (int)DebitAccountType.Chequings); // 0
                    else if ((s70Response[2] == 'B') || // Saving
                             (s70Response[2] == '2'))
                        _tagsObj.SetIntValue(Element.DebitAcctType, (int)DebitAccountType.Saving); // 1
                    else
                    {
                        _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                        TriggerEventLog(EventLogArgs.Level.Verbose, "Unexpected Account Type", true);
                        return PINPadEvent.Fail;
                    }

                    // The description logged here is read back from the tag just set.
                    TriggerEventLog(EventLogArgs.Level.Verbose, "Account Type: " + ((DebitAccountType)_tagsObj.GetIntValue(Element.DebitAcctType)).ToDescription());

                    // The PIN block is 16 characters at offset 11 (2 leading bytes, 1 account
                    // byte, then 8 bytes that are not read), so 11 + 16 = 27 bytes are needed.
                    if (s70Response.Length < 27)
                    {
                        _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                        return PINPadEvent.Fail;
                    }

                    var pinBlock = Encoding.ASCII.GetString(s70Response, 2+1+8, 16);
                    _tagsObj.SetStringValue(Element.PINPadData, pinBlock);
                    TriggerEventLog(EventLogArgs.Level.Verbose, "PIN Block: " + MaskLogValue(pinBlock));
                    return PINPadEvent.Finish;

                // The timeout, cancel and failure mappings below match XpiS67PinReentry, so
                // callers can treat both commands' results alike.
                case 2: // User Timeout
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.UserPromptTimeout); // 4
                    TriggerEventLog(EventLogArgs.Level.Verbose, "Response Code: 02 - User Timeout", true);
                    return PINPadEvent.Cancel;

                case 3: // Cancel
                case 4: // F4 Key
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.CustCancelledTxn); // 3
                    TriggerEventLog(EventLogArgs.Level.Verbose, "Response Code: 03 - User Cancel", true);
                    return PINPadEvent.Back;

                case 1: // Unsuccessful
                case 5: // Stop Key Pressed
                case 6: // Cancel Pressed
                case 79: // No Keys, No Data
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                    return PINPadEvent.Fail;
            }

            _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
            return PINPadEvent.Fail;
        }

        //*******************************************************************************************
        // S72 Command - Decrypt Balance
        //*******************************************************************************************
        private bool XpiS72DecryptBalance(string encryptedBalance, string displayText, string msgSessionKey)
        {
            // The command has 9 fixed bytes (code, language, five FS) plus the MAC block, display
            // text, MAC data, session key and balance. Together they must fit in 200 bytes or the
            // copies throw.
            byte[] s72Data = new byte[200];
            int index = 0;

            TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: S72 Interac Host Response with Balance");

            // File Command
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("S72"), 0, s72Data, index, 3);
            index += 3;

            // Language
            s72Data[index++] = (byte)('0' + _tagsObj.GetIntValue(Element.CrdStat1));
            TriggerEventLog(EventLogArgs.Level.Verbose, "Language Code: " + _tagsObj.GetIntValue(Element.CrdStat1));

            // MAC Block
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(_savedMACBlock), 0, s72Data, index, _savedMACBlock.Length);
            index += _savedMACBlock.Length;
            TriggerEventLog(EventLogArgs.Level.Verbose, "MAC Block: " + _savedMACBlock);

            // FS
            s72Data[index++] = 0x1C;

            // Display Message
            var encodedText = GetEncodedLanguageByteArray(displayText);
            Buffer.BlockCopy(encodedText, 0, s72Data, index, encodedText.Length);
            index += encodedText.Length;
            TriggerEventLog(EventLogArgs.Level.Verbose, "Display Message: " + displayText);

            // FS
            s72Data[index++] = 0x1C;
            // The second FS leaves an empty field between the display message and the MAC data.
            s72Data[index++] = 0x1C;

            // MAC Data
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(_savedMACData), 0, s72Data, index, _savedMACData.Length);
            index += _savedMACData.Length;
            TriggerEventLog(EventLogArgs.Level.Verbose, "MAC Data to be verified: " + _savedMACData);

            // FS
            s72Data[index++] = 0x1C;

            // Msg Session Key
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(msgSessionKey), 0, s72Data, index, msgSessionKey.Length);
            index += msgSessionKey.Length;
            TriggerEventLog(EventLogArgs.Level.Verbose, "New MSG Working Key: " + MaskLogValue(msgSessionKey));

            // FS
            s72Data[index++] = 0x1C;

            // Txn Data PIN
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(encryptedBalance), 0, s72Data, index, encryptedBalance.Length);
            // encryptedBalance is the last field and has no trailing FS. Its log label says PIN
            // block, but it carries the encryptedBalance argument.
            index += encryptedBalance.Length;
            TriggerEventLog(EventLogArgs.Level.Verbose, "Encrypted PIN block: " + MaskLogValue(encryptedBalance));

            // Send File Command and wait for response     
            if (XpiSendMessage(s72Data, index, "S72 Command") == false)
                return false;

            byte[] s72Response = XpiRecvMessage(CommandResponseTimeOutValue, "", "S72 Response");
            if (s72Response == null)
                return false;

            TriggerEventLog(EventLogArgs.Level.Verbose, "S72 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));

            // Only code 0 succeeds. Every other code returns false with InvalidMessageContent and
            // no per-code log line.
            switch (_xpiResponseCode)
            {
                case 0: // Success
                    break;

                default:
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                    return false;
            }

            return true;
        }

        //*******************************************************************************************
        // S73 Command - Validate MAC
        //*******************************************************************************************
        private bool XpiS73ValidateMac(string macText, string macValue)
        {
            // Each packet has a 16-byte header: 3 for the code, 1 for the block flag, 8 for the
            // MAC and 4 for the FS bytes. So S73PacketSize must not exceed 964 for a block to fit
            // in 980 bytes.
            byte[] s73Data = new byte[980];
            int index = 0;
            int macCount = 0;
            bool first = true;
            bool final = false;

            // macText is sent in chunks, one S73 command per chunk, and each reply is awaited
            // before the next chunk goes out. An empty macText skips the loop and returns false
            // without sending anything.
            while (macCount < macText.Length)
            {
                TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: S73 Validate MAC");

                // File Command         
                Buffer.BlockCopy(Encoding.ASCII.GetBytes("S73"), 0, s73Data, index, 3);
                // index is reset to 3, not advanced, so each pass overwrites the same buffer from
                // the start. Bytes left past index from a longer earlier block are not sent.
                index = 3;

                // The test is strictly greater, so a remainder exactly S73PacketSize long goes out
                // as the last block. With packet size P and a text 2.5P long, the blocks are '0'
                // with P chars, '1' with P chars and '2' with 0.5P chars. Any text of P chars or
                // fewer is a single '2' block.
                if ((macText.Length - macCount) > S73PacketSize)
                {
                    if (first)
                        s73Data[index++] = 0x30;    // '0' - First Block
                    else
                        s73Data[index++] = 0x31;    // '1' - Middle Block

                    // MAC Block
                    Buffer.BlockCopy(Encoding.ASCII.GetBytes("00000000"), 0, s73Data, index, 8);
                    // Non-final blocks carry eight '0' characters in the MAC field. Only the last
                    // block carries macValue.
                    index += 8;
                    TriggerEventLog(EventLogArgs.Level.Verbose, "MAC Block: 00000000");

                    // FS FS FS FS
                    s73Data[index++] = 0x1C;
                    s73Data[index++] = 0x1C;
                    s73Data[index++] = 0x1C;
                    s73Data[index++] = 0x1C;

                    // MAC Data
                    Buffer.BlockCopy(Encoding.ASCII.GetBytes(macText.Substring(macCount, S73PacketSize)), 0, s73Data, index, S73PacketSize);
                    index += S73PacketSize;
                    // Only the first 10 characters of the chunk are logged.
                    TriggerEventLog(EventLogArgs.Level.Verbose, "MAC Data: " + macText.Substring(macCount, 10) + "...");
                    macCount += S73PacketSize;

                    first = false;
                }
                else
                {
                    s73Data[index++] = 0x32;    // '2' - Last Block

                    // MAC Block
                    Buffer.BlockCopy(Encoding.ASCII.GetBytes(macValue), 0, s73Data, index, 8);
                    // macValue must supply at least 8 ASCII bytes, since exactly 8 are copied. Any
                    // extra characters are not sent.
                    index += 8;
                    TriggerEventLog(EventLogArgs.Level.Verbose, "MAC Block: " + macValue);

                    // FS FS FS FS
                    s73Data[index++] = 0x1C;
                    s73Data[index++] = 0x1C;
                    s73Data[index++] = 0x1C;
                    s73Data[index++] = 0x1C;

                    // MAC Data
                    Buffer.BlockCopy(Encoding.ASCII.GetBytes(macText.Substring(macCount)), 0, s73Data, index, macText.Length - macCount);
                    index += macText.Length - macCount;
                    TriggerEventLog(EventLogArgs.Level.Verbose, "MAC Data: " + macText.Substring(macCount, Math.Min(10, macText.Length - macCount)) + "...");
                    // This sets macCount to macText.Length, so the loop ends after this pass.
                    macCount += macText.Length - macCount;

                    // final marks that the reply to this send decides the overall result.
                    final = true;
                }

                // Send File Command and wait for response      
                if (XpiSendMessage(s73Data, index, "S73 Command") == false)
                    return false;

                byte[] s73Response = XpiRecvMessage(CommandResponseTimeOutValue, "", "S73 Response");
                if (s73Response == null)
                    return false;

                TriggerEventLog(EventLogArgs.Level.Verbose, "S73 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));

                switch (_xpiResponseCode)
                {
                    case 0: // Success
                        // Success on a non-final block only lets the loop continue. true is
                        // returned only when the pad accepts the last block.
                        if (final)
                        {
                            TriggerEventLog(EventLogArgs.Level.Verbose, "Success: MAC Verification Successful");
                            return true;
                        }
                        else
                        {
                            TriggerEventLog(EventLogArgs.Level.Verbose, "Success: ");
                        }
                        break;

                    case 1: // Unsuccessful
                        _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                        TriggerEventLog(EventLogArgs.Level.Verbose, "Response Code: 01 - Unsuccessful", true);
                        return false;

                    // Any non-zero code aborts the remaining blocks.
                    case 7: // MAC did not verify.
                        _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                        TriggerEventLog(EventLogArgs.Level.Verbose, "Response Code: 07 - MAC did not verify", true);
                        return false;

                    default:
                        _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                        return false;
                }
            }

            // This line is reached only when macText is empty, because the last block always
            // returns from the switch.
            return false;
        }

        //*******************************************************************************************
        // S84 Command - Working Keyset Load
        //*******************************************************************************************
        private bool XpiS84LoadWorkingKeys(string macSessionKey, string pinSessionKey, string msgSessionKey)
        {
            // The largest command is "S84" plus three 16-character keys and two FS, which is 53
            // bytes, within the 55-byte buffer.
            byte[] s84Data = new byte[55];
            int index = 0;

            if ((macSessionKey == null || macSessionKey.Length != 16) &&
                (pinSessionKey == null || pinSessionKey.Length != 16) &&
                (msgSessionKey == null || msgSessionKey.Length != 16))
            {
                return false;
            }
            TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: S84 Working Keyset Load");

            // File Command         
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("S84"), 0, s84Data, index, 3);
            index += 3;

            // Message Working Key
            if (msgSessionKey != null && msgSessionKey.Length > 0)
            {
                // "{0,-16}" left-aligns the key in 16 characters and pads shorter keys with
                // trailing spaces, so a 10-character key gains 6 spaces. Only 16 bytes are copied,
                // so longer keys are cut to 16.
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0,-16}", msgSessionKey)), 0, s84Data, index, 16);
                index += 16;
            }
            // A null or empty key leaves its field empty, but the FS after it is still written, so
            // the later keys keep their positions. For example, only a PIN key gives "S84", FS,
            // key, FS. For a null key, MaskLogValue logs "(none)".
            TriggerEventLog(EventLogArgs.Level.Verbose, "MSG Working Key: " + MaskLogValue(msgSessionKey));

            // FS
            s84Data[index++] = 0x1C;

            // PIN Working Key
            if (pinSessionKey != null && pinSessionKey.Length > 0)
            {
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0,-16}", pinSessionKey)), 0, s84Data, index, 16);
                index += 16;
            }
            TriggerEventLog(EventLogArgs.Level.Verbose, "PIN Working Key: " + MaskLogValue(pinSessionKey));

            // FS
            s84Data[index++] = 0x1C;

            // MAC Working Key
            if (macSessionKey != null && macSessionKey.Length > 0)
            {
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0,-16}", macSessionKey)), 0, s84Data, index, 16);
                index += 16;
            }
            TriggerEventLog(EventLogArgs.Level.Verbose, "MAC Working Key: " + MaskLogValue(macSessionKey));

            // Send File Command and wait for response      
            if (XpiSendMessage(s84Data, index, "S84 Command") == false)
                return false;

            byte[] s84Response = XpiRecvMessage(CommandResponseTimeOutValue, "", "S84 Response");
            if (s84Response == null)
                return false;

            TriggerEventLog(EventLogArgs.Level.Verbose, "S84 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));


            // Codes 1, 11, 13 and 14 are logged by name. Any other non-zero code fails the same
            // way without a log line.
            switch (_xpiResponseCode)
            {
                case 0: // Success
                    break;

                case 1: // Unsuccessful
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                    TriggerEventLog(EventLogArgs.Level.Verbose, "Response Code: 01 - Unsuccessful", true);
                    return false;

                case 11: // Decryption Key Error
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                    TriggerEventLog(EventLogArgs.Level.Verbose, "Response Code: 11 - Decryption Key Error", true);
                    return false;

                case 13: // Invalid Key Location
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                    TriggerEventLog(EventLogArgs.Level.Verbose, "Response Code: 13 - Invalid Key Location", true);
                    return false;

                case 14: // MTK is not selected.
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                    TriggerEventLog(EventLogArgs.Level.Verbose, "Response Code: 14 - MTK is not selected", true);
                    return false;

                default:
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                    return false;
            }

            return true;
        }

        //*******************************************************************************************
        // S95 Command - Request Serial Number
        //*******************************************************************************************
        private string XpiS95RequestSerialNumber()
        {
            // Only the 3-byte command code is sent. S95 takes no parameters.
            byte[] s95Data = new byte[100];
            int index = 0;

            TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: S95 Request Serial Number");

            // File Command         
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("S95"), 0, s95Data, index, 3);
            index += 3;

            // Send File Command and wait for response      
            if (XpiSendMessage(s95Data, index, "S95 Command") == false)
                return "";

            byte[] s95Response = XpiRecvMessage(CommandResponseTimeOutValue, "", "S95 Response");
            if (s95Response == null)
                return "";

            TriggerEventLog(EventLogArgs.Level.Verbose, "S95 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));

            switch (_xpiResponseCode)
            {
                case 0: // Success
                    // At least 3 bytes are required, so that one character of device information
                    // follows the two leading bytes.
                    if (s95Response.Length < 3)
                    {
                        _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                        return "";
                    }

                    string serialNumber = "";
                    // The rest of the reply is split on Fs into up to four fields: application
                    // name, application version, core/EMV/serial, and ROM OS/CTLS. Missing
                    // trailing fields are skipped.
                    var deviceInfo = Encoding.ASCII.GetString(s95Response, 2, s95Response.Length - 2);
                    var infoData = deviceInfo.Split(Fs);

                    if (infoData.Length > 0)
                    {
                        // The model is overwritten from field 0 only when EnableFormAgent is off,
                        // after removing " PINPad" and trailing spaces. For example, "ABC PINPad "
                        // becomes "ABC".
                        if (!_driverProperties.EnableFormAgent)
                            _driverProperties.Model = infoData[0].Replace(" PINPad", string.Empty).TrimEnd(' ');
                        TriggerEventLog(EventLogArgs.Level.Verbose, "Application Name: " + infoData[0]);
                    }

                    if (infoData.Length > 1)
                    {
                        // Leading zeros are stripped, so "000105" is stored as "105".
                        var appVersion = infoData[1].TrimStart('0');
                        _tagsObj.SetStringValue(Element.PinPadFirmVer, appVersion); // 29
                        TriggerEventLog(EventLogArgs.Level.Verbose, "Application Version: " + appVersion);
                    }

                    // Field 2 is fixed-width: 9 characters of core library version, 9 of EMV
                    // kernel version, and the rest is the serial number. Requiring more than 18
                    // characters guarantees Substring(18) is non-empty. A 25-character field
                    // yields a 7-character serial before trailing spaces are trimmed.
                    if (infoData.Length > 2 && infoData[2].Length > 18)
                    {
                        var coreLibVer = infoData[2].Substring(0, 9).TrimEnd(' ');
                        var emvKernelVer = infoData[2].Substring(9, 9).TrimStart('0');
                        serialNumber = infoData[2].Substring(18).TrimEnd(' ');
                        TriggerEventLog(EventLogArgs.Level.Verbose, 
                                        string.Format(CultureInfo.InvariantCulture, 
                                                      "Core Lib Version: {0}, EMV Kernel Version: {1}, Serial Number: {2}", coreLibVer, emvKernelVer, serialNumber));
                    }

                    // Field 3 has a 9-character ROM OS version (leading spaces trimmed) and then
                    // the CTLS version (leading zeros stripped). Both values are only logged.
                    if (infoData.Length > 3 && infoData[3].Length > 9)
                    {
                        var romOsVer = infoData[3].Substring(0, 9).TrimStart(' ');
                        var ctlsFirmwareVer = infoData[3].Substring(9).TrimStart('0');
                        TriggerEventLog(EventLogArgs.Level.Verbose, 
                                        string.Format(CultureInfo.InvariantCulture, 
                                                      "ROM OS Version: {0}, CTLS Firmware Version: {1}", romOsVer, ctlsFirmwareVer));
                    }

                    // The serial is stored and NoError is set even when field 2 was missing or
                    // short, so success can return "". Callers can tell that apart from a response
                    // failure only through PinPadValidationCode.
                    _tagsObj.SetStringValue(Element.PinPadSerialNo, serialNumber); // 28
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.NoError); // 0
                    return serialNumber;

                // Code 1 breaks to the common failure below, the same as any unlisted code.
                case 1: // Unsuccessful
                    break;
            }

            _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
            return "";
        }

        //*******************************************************************************************
        // C20 Command - Get EMV Tag
        //*******************************************************************************************
        private bool XpiC20GetEmvTag(Element tag)
        {
            byte[] c20Data = new byte[30];
            int index = 0;

            TriggerEventLog(EventLogArgs.Level.Normal, "VeriFoneXPI: C20 Get EMV Tag");

            // File Command         
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("C20"), 0, c20Data, index, 3);
            index += 3;

            // Tag
            var tagstr = string.Format(CultureInfo.InvariantCulture, "{0:X}", (int)tag).PadRight(4, '0');
            // The tag number is written as uppercase hex, padded on the right with '0' to four
            // characters and prefixed with "01". For example, 0x9F27 becomes "019F27" and 0x5A
            // becomes "015A00". Exactly 6 bytes are copied.
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("01" + tagstr), 0, c20Data, index, 6);
            index += 6;
            
            // Send File Command and wait for response      
            if (XpiSendMessage(c20Data, index, "C20 Command") == false)
                return false;

            byte[] c20Response = XpiRecvMessage(CommandResponseTimeOutValue, "C20", "C20 Response");
            if (c20Response == null)
                return false;

            TriggerEventLog(EventLogArgs.Level.Verbose, "C20 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));

            if (_xpiResponseCode == 0)
            {
                // Three ASCII digits at offset 5 give the tag length in bytes, and the value
                // starts at offset 8 as two hex characters per byte. At least 8 bytes are needed
                // just to read the length.
                if (c20Response.Length < 5 + 3)
                {
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                    return false;
                }

                // Convert.ToInt32 throws FormatException if those three characters are not digits,
                // and nothing here catches it.
                var tagDataLen = Convert.ToInt32(Encoding.ASCII.GetString(c20Response, 5, 3), CultureInfo.InvariantCulture);
                // A length of "004" needs 8 + 8 = 16 bytes, and the value read is those 8 hex
                // characters.
                if (c20Response.Length < 5 + 3 + tagDataLen*2)
                {
                    _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                    return false;
                }

                var tagData = Encoding.ASCII.GetString(c20Response, 5 + 3, tagDataLen*2);
                // The value is stored as hex text under the same Element used to request it.
                _tagsObj.SetStringValue(tag, tagData);
                TriggerEventLog(EventLogArgs.Level.Verbose, string.Format(CultureInfo.InvariantCulture, "Tag: {0:X}, Value: {1}", (int)tag, tagData), false);
            }
            else
            {
                // Any non-zero code fails with InvalidMessageContent, and the numeric code is
                // included in the log.
                _tagsObj.SetIntValue(Element.PinPadValidationCode, (int)SystemError.InvalidMessageContent); // 9
                TriggerEventLog(EventLogArgs.Level.Verbose, "Response Code: " + _xpiResponseCode + " - Unsuccessful", true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every character is replaced with '*', so logs reveal only the length. A 16-character key
        /// becomes 16 asterisks, and null or empty input becomes "(none)".
        /// </summary>
        private static string MaskLogValue(string value)
        {
            return string.IsNullOrEmpty(value) ? "(none)" : new string('*', value.Length);
        }

        //=== Class Ending =========================================================================================

    // Class end
    }
// Namespace end
}
