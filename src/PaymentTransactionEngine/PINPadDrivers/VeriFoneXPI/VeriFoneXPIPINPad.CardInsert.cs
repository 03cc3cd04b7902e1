/*
 * Builds the card-entry commands for an XPI PIN pad and runs the exchange. XpiC25WriteToScriptFile
 * sends one script entry and checks the reply. XpiC30EnableCardInsert starts card entry and then
 * loops on messages from the pad with no timeout, ACKing each one. U00 and U01 requests are
 * answered by ParseU00Request and ParseU01Request, after which the loop waits again; a C31 message
 * ends the loop through ParseC31Response. The C30, U00 and U01 frames are a three-letter ASCII
 * command followed by a length and tag-length-value fields, where AddTagLengthValue returns the
 * next free index. The methods share _tagsObj for transaction values and results, _configObj and
 * _driverProperties for settings, and _xpiResponseCode for the reply status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using static TELNOVO.PaymentTransactionEngine.TagsObject;
using static TELNOVO.PaymentTransactionEngine.TagsObject.Element;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
    using static TELNOVO.PaymentTransactionEngine.PTxCore;

    public partial class VeriFoneXPIPINPad : PINPadBase, IPINPad
    {
        /// <summary>
        /// Sends one C25 frame, all ASCII: "C25", the script tag as two hex digits, '0' or '1' for
        /// the entry index, a two-digit script count, a three-digit byte count and the script data.
        /// The data is a hex string, so its byte count is half its length. For example, tag value
        /// 0x71, count 3, index 0 and data "9F1801" give "C25710030039F1801". Returns true only
        /// when the reply arrives and its response code is zero.
        /// </summary>
        private bool XpiC25WriteToScriptFile(Element scriptTag, Int32 scriptCount, Int32 scriptIndex, String scriptData)
        {
            // The fixed header takes 11 bytes, so scriptData must be at most 289 characters to fit
            // in this buffer.
            Byte[] commandBuffer = new Byte[300];                                       // Outgoing command buffer
            Int32 comNdx = 0;                                                           // Index to next character in commandBuffer to send

            TriggerEventLog(EventLogArgs.Level.INFO, "VeriFoneXPI: C25 Write To Script File");
            // Build C25 Command
            Array.Copy(Encoding.ASCII.GetBytes("C25"), 0, commandBuffer, comNdx, 3);    // C25
            comNdx += 3;
            String ScriptTagString = String.Format(CultureInfo.InvariantCulture, "{0:X2}", (int)scriptTag);     // Script Type
            Array.Copy(Encoding.ASCII.GetBytes(ScriptTagString), 0, commandBuffer, comNdx, 2);
            comNdx += 2;
            TriggerEventLog(EventLogArgs.Level.DEBUG, "Script Type: " + ScriptTagString);



            // Only the first entry (index 0) is sent as '0'. Every later index is sent as '1',
            // whatever its value.
            if (scriptIndex == 0)                                                                       // Entry Index
                Array.Copy(Encoding.ASCII.GetBytes("0"), 0, commandBuffer, comNdx, 1);
            else
                Array.Copy(Encoding.ASCII.GetBytes("1"), 0, commandBuffer, comNdx, 1);
            comNdx += 1;

            // The formatted text is 5 + scriptData.Length characters long only while scriptCount
            // has two digits and the byte count has three. The copy length assumes both.
            Array.Copy(Encoding.ASCII.GetBytes(String.Format(CultureInfo.InvariantCulture, "{0:00}{1:000}{2}", scriptCount, (scriptData.Length / 2), scriptData)), 0, commandBuffer, comNdx, 5 + scriptData.Length);
            comNdx += 5 + scriptData.Length;            

            // Send C25 Command, Receive Response
            if (!XpiSendMessage(commandBuffer, comNdx, "C25 Command"))
                return false;
            Byte[] C25Response = XpiRecvMessage(CommandResponseTimeOutValue, "C25", "C25 Response");
            // A null reply means nothing usable came back, so the command fails without reading
            // _xpiResponseCode.
            if (C25Response == null)
                return false;

            TriggerEventLog(EventLogArgs.Level.DEBUG, "C25 Response = " + String.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
            // Every failure path in this file that records a result sets VfiVfiResult to 9.
            if (_xpiResponseCode != 0)
            {
                // Unsuccessful Response - Log details, Set error in tag object and return
                _tagsObj.SetIntValue(VfiVfiResult, 9);
                TriggerEventLog(EventLogArgs.Level.DEBUG, "Response Code: " + _xpiResponseCode + " - Unsuccessful", true);
                return false;
            }
            else
            {
                // Successful Response
                return true;
            }

        }

        /// <summary>
        /// Sends C30 with the mandatory terminal fields, plus the amount fields when contactless is
        /// enabled. It then blocks until the pad returns C31, serving any U00 or U01 requests that
        /// come first. The result is ParseC31Response's result, or false on a receive, parse or
        /// send failure.
        /// </summary>
        private bool XpiC30EnableCardInsert()
        {
            Byte[] commandBuffer = new Byte[400];                               // Oubound Command buffer
            Byte[] tempTagValue = new Byte[4];                                  // Temporary tag value buffer
            // index is both the write position and, at the end, the frame size used to fill in the
            // length.
            Int32 index = 0, tempInt = 0;                        

            TriggerEventLog(EventLogArgs.Level.INFO, "VeriFoneXPI: C30 Enable Card Insert");
            // Build C30 Command
            Array.Copy(Encoding.ASCII.GetBytes("C30##"), 0, commandBuffer, index, 5);
            index = index + 5;

            // Below Tags are MANDATORY and must be sent even if clear contents
            tempInt = _configObj.Terminal.CardEntryTimeout;
            // The timeout is sent as one byte, so only its low 8 bits reach the pad. For example,
            // 300 would arrive as 44.
            index = AddTagLengthValue(XpiParamTag, 1, (Byte)tempInt, commandBuffer, index);
            TriggerEventLog(EventLogArgs.Level.DEBUG, "PP Timeout: " + tempInt);


            index = AddTagLengthValue(XpiParamTag, 1, (Byte)1, commandBuffer, index);
            TriggerEventLog(EventLogArgs.Level.DEBUG, "Terminal Record: 1");            
            
            String tempDate = String.Format(CultureInfo.InvariantCulture, "{0:yyMMdd}", DateTime.Now);
            // The six-digit yyMMdd string is packed into three bytes, two digits per byte, e.g.
            // "123456" becomes 12 34 56. The time field below is packed the same way.
            index = AddTagLengthValue(XpiParamTag, 3, B2Utilities.StringToHexArray(tempDate), commandBuffer, index);
            TriggerEventLog(EventLogArgs.Level.DEBUG, "Terminal Date: " + tempDate);

            tempDate = String.Format(CultureInfo.InvariantCulture, "{0:HHmmss}", DateTime.Now);
            index = AddTagLengthValue(XpiParamTag, 3, B2Utilities.StringToHexArray(tempDate), commandBuffer, index);
            TriggerEventLog(EventLogArgs.Level.DEBUG, "Terminal Time: " + tempDate);
            
            index = AddTagLengthValue(XpiParamTag, 1, (Byte)Convert.ToInt32(_tagsObj.GetIntValue(TrxnCode)), commandBuffer, index);
            TriggerEventLog(EventLogArgs.Level.DEBUG, String.Format("EMV Transaction Type: {0:XX}", _tagsObj.GetStringValue(TrxnCode)));

            // The language is sent as an ASCII digit: '2' for French, '4' for Hebrew, and '1' for
            // English and any other configured language.
            switch (_configObj.Merchant.Language)
            {
                case Language.French:
                    index = AddTagLengthValue(XpiParamTag, 1, (Byte)0x32, commandBuffer, index);
                    TriggerEventLog(EventLogArgs.Level.DEBUG, "Language: 2 - French");
                    break;
                case Language.Hebrew:
                    index = AddTagLengthValue(XpiParamTag, 1, (Byte)0x34, commandBuffer, index);
                    TriggerEventLog(EventLogArgs.Level.DEBUG, "Language: 4 - Hebrew");
                    break;
                default:
                    index = AddTagLengthValue(XpiParamTag, 1, (Byte)0x31, commandBuffer, index);
                    TriggerEventLog(EventLogArgs.Level.DEBUG, "Language: 1 - English");
                    break;
            }
                                
            // The currency code is padded to four digits and packed two digits per byte. For
            // example, 36 becomes "0036" and is sent as 00 36.
            index = AddTagLengthValue(XpiParamTag, 2, B2Utilities.StringToHexArray(String.Format("{0:0000}", (int)_configObj.Merchant.CurrencyCode)), commandBuffer, index);
            TriggerEventLog(EventLogArgs.Level.DEBUG, "Currency Code: " + (int)_configObj.Merchant.CurrencyCode);

            // Below Tags only included for Contactless support
            if (_configObj.Contactless.EnableContactless)
            {
                // Each amount is written as four big-endian bytes. The byte casts keep only the
                // low 8 bits of each quotient. For example, 1234 (0x04D2) becomes 00 00 04 D2.
                tempInt = _tagsObj.GetIntValue(Amount);
                tempTagValue[0] = (Byte)(tempInt / 0x1000000); tempTagValue[1] = (Byte)(tempInt / 0x10000); tempTagValue[2] = (Byte)(tempInt / 0x100); tempTagValue[3] = (Byte)(tempInt % 0x100);
                index = AddTagLengthValue(XpiParamTag, 4, tempTagValue, commandBuffer, index);
                TriggerEventLog(EventLogArgs.Level.DEBUG, "tag9F02 Amount: " + tempInt);
                tempInt = _tagsObj.GetIntValue(AmountOthr);
                tempTagValue[0] = (Byte)(tempInt / 0x1000000); tempTagValue[1] = (Byte)(tempInt / 0x10000); tempTagValue[2] = (Byte)(tempInt / 0x100); tempTagValue[3] = (Byte)(tempInt % 0x100);
                index = AddTagLengthValue(XpiParamTag, 4, tempTagValue, commandBuffer, index);
                TriggerEventLog(EventLogArgs.Level.DEBUG, "tag9F03 Other Amount: " + tempInt);            

                // Goods, Service, Purchase, EMVLoad and Balance are all sent as 0x20. Every other
                // transaction type is sent as a single zero byte.
                switch ((TxnType)_tagsObj.GetIntValue(TrxnType))
                {
                    case TxnType.Goods:
                    case TxnType.Service:
                    case TxnType.Purchase:
                    case TxnType.EMVLoad:
                    case TxnType.Balance:
                        index = AddTagLengthValue(XpiParamTag, 1, new Byte[] { 0x20 }, commandBuffer, index);  // Purchase
                        TriggerEventLog(EventLogArgs.Level.DEBUG, "Transaction Type: 0x20");
                        break;
                    default:
                        index = AddTagLengthValue(XpiParamTag, 1, new Byte[1], commandBuffer, index);  // None
                        TriggerEventLog(EventLogArgs.Level.DEBUG, "Transaction Type: 0x00");
                        break;
                }
            }       

            // The length counts only the bytes after the five-byte header. For example, a final
            // index of 40 gives 35, sent as 0x00 0x23.
            commandBuffer[3] = (Byte)((index - 5) / 256);   // Command length high order byte
            commandBuffer[4] = (Byte)((index - 5) % 256);   // Command length low order byte

            if (!XpiSendMessage(commandBuffer, index, "C30 Command"))
                return false;

            while (true)
            {

                // A zero timeout is passed so the pad can take as long as the cardholder needs.
                // This loop therefore returns only on C31, a failure or an unexpected command.
                Byte[] commandResponse = XpiRecvMessage(0.0, "", "");   // Infinite timeout
                if (commandResponse == null)                            // NACK sent in XpiRecvMessage()
                    return false;
                // The command name and two-digit code take five bytes, so anything shorter cannot
                // be dispatched.
                if (commandResponse.Length < 5)
                {
                    _tagsObj.SetIntValue(VfiVfiResult, 9);
                    return false;
                }

                // Bytes 3 and 4 are ASCII digits. For example, '0' '5' gives (48-48)*10 + (53-48)
                // = 5.
                _xpiResponseCode = ((commandResponse[3] - 48) * 10) + (commandResponse[4] - 48);    // Stash response code character to integer value
                switch (Encoding.ASCII.GetString(commandResponse, 0, 3))                            // Action based on command
                {
                    case "C31":
                        // Card Data Response Parsing
                        TriggerEventLog(EventLogArgs.Level.INFO, "VeriFoneXPI: C31 Response");
                        // The message is removed from the receive buffer along with three further
                        // bytes before the ACK. This keeps the next receive from seeing it again.
                        _deviceComms.RemoveFromReceiveBuffer(commandResponse.Length + 3, "C31 Response");
                        // ACK last response before returning
                        XpiSendChar(AsciiChars.Ack);                                                          // ACK
                        // This is the only normal exit from the loop. Its result becomes the
                        // result of XpiC30EnableCardInsert.
                        return ParseC31Response(commandResponse);

                    case "U00":
                        // Cardholder Menu Processing                    
                        TriggerEventLog(EventLogArgs.Level.INFO, "VeriFoneXPI: U00 Request");
                        _deviceComms.RemoveFromReceiveBuffer(commandResponse.Length + 3, "U00 Request");
                        // ACK last response
                        XpiSendChar(AsciiChars.Ack);                                                          // ACK
                        // After a U00 or U01 request is answered, control falls out of the switch
                        // and the loop waits for the pad's next message.
                        if (!ParseU00Request(commandResponse))
                            return false;
                        break;

                    case "U01":
                        // Cardholder Menu Processing
                        TriggerEventLog(EventLogArgs.Level.INFO, "VeriFoneXPI: U01 Request");
                        _deviceComms.RemoveFromReceiveBuffer(commandResponse.Length + 3, "U01 Request");
                        // ACK last response
                        XpiSendChar(AsciiChars.Ack);                                                          // ACK
                        if (!ParseU01Request(commandResponse))
                            return false;
                        break;

                    // Any other command aborts card entry without replying to the pad.
                    default:
                        TriggerEventLog(EventLogArgs.Level.DEBUG, "RecvMessage - Unexpected Response", true);
                        _tagsObj.SetIntValue(VfiVfiResult, 9);
                        return false;
                }
            }
        }

        /// <summary>
        /// Handles the pad's U00 request. It stores every received TLV in _tagsObj and sets the
        /// cardholder language from the first XpiCardDataTag field. It runs the cashback prompt
        /// when allowed, then replies with the transaction code, amount and other amount. Returns
        /// false if the cashback prompt or the reply send fails.
        /// </summary>
        private bool ParseU00Request(byte[] commandBuffer)
        {
            TriggerEventLog(EventLogArgs.Level.DEBUG, "U00 Request");
            // The length is big-endian in bytes 3 and 4, and the TLV fields start at offset 5, the
            // same layout this driver uses when it sends.
            Int32 commandLength = ((Int32)commandBuffer[3] * 256) + commandBuffer[4];			// Command size
            List<TLV> tlvList = ParseTLVBuffer(commandBuffer, 5, commandLength);             // List of TLVs in command
            // Received values are stored before the reply is built, so later reads such as AppPAN
            // can see what the pad just sent.
            ParseTagList(tlvList);				                                                // Place each Tag Length Value into a tag object

            // Only the first matching field is used if the pad sends several.
            List<TLV> tlv = tlvList.FindAll(x => x.tag == XpiCardDataTag);                                // Pull out language code
            if (tlv.Count >= 1)
            {
                //first check English/French settings
                String languageCode = Encoding.ASCII.GetString(tlv[0].value);
                // The language digits mean different things depending on EnableFormAgent. Without
                // it, '1', '2' and '4' map to English, French and Hebrew (VfiLang 0, 1, 2). With
                // it, '0' and '1' map to English and French. An unknown code is logged and the
                // language is left unchanged.
                if (!_driverProperties.EnableFormAgent) 
                {
                    switch (languageCode)
                    {
                        case "1":
                            _tagsObj.SetIntValue(VfiLang, 0); _cardHolderLanguage = Language.English;
                            TriggerEventLog(EventLogArgs.Level.DEBUG, "Cardholder Language: '1' - English");
                            break;
                        case "2":
                            _tagsObj.SetIntValue(VfiLang, 1); _cardHolderLanguage = Language.French;
                            TriggerEventLog(EventLogArgs.Level.DEBUG, "Cardholder Language: '2' - French");
                            break;
                        case "4":
                            _tagsObj.SetIntValue(VfiLang, 2); _cardHolderLanguage = Language.Hebrew;
                            TriggerEventLog(EventLogArgs.Level.DEBUG, "Cardholder Language: '4' - Hebrew");
                            break;
                        default:
                            TriggerEventLog(EventLogArgs.Level.DEBUG, "Cardholder Language Error", true);
                            break;
                    }
                }
                else //form agent enabled.
                {
                    switch (languageCode)
                    {
                        case "0":
                            _tagsObj.SetIntValue(VfiLang, 0); _cardHolderLanguage = Language.English;
                            TriggerEventLog(EventLogArgs.Level.DEBUG, "Cardholder Language: '0' - English");
                            break;
                        case "1":
                            _tagsObj.SetIntValue(VfiLang, 1); _cardHolderLanguage = Language.French;
                            TriggerEventLog(EventLogArgs.Level.DEBUG, "Cardholder Language: '1' - French");
                            break;
                        default:
                            TriggerEventLog(EventLogArgs.Level.DEBUG, "Cardholder Language Error", true);
                            break;
                    }
                }
            }

            // The cashback prompt runs before the reply, so its result can be part of the other
            // amount sent back. Any outcome other than OK ends processing with no U00 reply.
            if (_tagsObj.IsCashbackAllowed(_configObj))
            {
                // The flag is set before the prompt runs, so it stays true even when the prompt
                // fails.
                _cashbackPromptPerformed = true;

                PINPadEvent pinpadEvent = XpiS21DataEntryRequest();
                if (pinpadEvent != PINPadEvent.OK)
                    return false;
            }

            // Send Tag00 Response Message
            Byte[] u00ReplyData = new Byte[200];
            Byte[] tempTagValue = new Byte[4];
            Int32 index = 0;

            TriggerEventLog(EventLogArgs.Level.INFO, "VeriFoneXPI: U00 Response");
            Array.Copy(Encoding.ASCII.GetBytes("U00##"), 0, u00ReplyData, index, 5);
            index = index + 5;

            // The reply carries the transaction code, then the amount, then the other amount, each
            // under XpiParamTag.
            index = AddTagLengthValue(XpiParamTag, 1, (Byte)Convert.ToInt32(_tagsObj.GetIntValue(TrxnCode)), u00ReplyData, index);
            TriggerEventLog(EventLogArgs.Level.DEBUG, "Transaction Type: " + _tagsObj.GetStringValue(TrxnCode));

            // --> AMOUNT
            Int32 tempInt = _tagsObj.GetIntValue(Amount);
            tempTagValue[0] = (Byte)(tempInt / 0x1000000); tempTagValue[1] = (Byte)(tempInt / 0x10000); tempTagValue[2] = (Byte)(tempInt / 0x100); tempTagValue[3] = (Byte)(tempInt % 0x100);
            index = AddTagLengthValue(XpiParamTag, 4, tempTagValue, u00ReplyData, index);
            TriggerEventLog(EventLogArgs.Level.DEBUG, "tag9F02 Amount: " + tempInt);
            // <-- AMOUNT

            // --> OTHER AMOUNT
            tempInt = _tagsObj.GetIntValue(AmountOthr);

            // When the first ten characters of AppPAN equal this prefix, the other amount is sent
            // as zero, whatever was entered.
            if (_tagsObj.GetStringValue(AppPAN).Substring(0, 10) == "A000000277")
            {
                tempInt = 0;
            }

            tempTagValue[0] = (Byte)(tempInt / 0x1000000); tempTagValue[1] = (Byte)(tempInt / 0x10000); tempTagValue[2] = (Byte)(tempInt / 0x100); tempTagValue[3] = (Byte)(tempInt % 0x100);
            index = AddTagLengthValue(XpiParamTag, 4, tempTagValue, u00ReplyData, index);
            TriggerEventLog(EventLogArgs.Level.DEBUG, "tag9F03 Other Amount: " + tempInt);
            // <-- OTHER AMOUNT

            u00ReplyData[3] = (Byte)((index - 5) / 256);     // Command length high order byte
            u00ReplyData[4] = (Byte)((index - 5) % 256);     // Command length low order byte

            if (!XpiSendMessage(u00ReplyData, index, "U00 Response"))
                return false;

            return true;
        }

        /// <summary>
        /// Handles the pad's U01 request. It turns each 0xC2 field into a U01AidTagDetail. When
        /// EnableUSCommonDebitPrefer is set, it may drop entries. It then replies with one nested
        /// 0x4F field for each remaining entry that has an identifier.
        /// </summary>
        private bool ParseU01Request(byte[] commandBuffer)
        {
            TriggerEventLog(EventLogArgs.Level.DEBUG, "U01 Command");

            var commandLength = ((Int32)commandBuffer[3] * 256) + commandBuffer[4];			

            var tlvList = this.ParseTLVBuffer(commandBuffer, 5, commandLength);
            var aidTagList = new List<U01AidTagDetail>();

            var tlv = tlvList.FindAll(x => x.tag == 0xC2);

            if (tlv.Count >= 1)
            {
                foreach (var tag in tlv)
                {
                    // Each 0xC2 value is itself a TLV buffer and is parsed from its own offset 0
                    // over its full length.
                    var aidTagDetail = new U01AidTagDetail(this.ParseTLVBuffer(tag.value, 0, tag.value.Length));
                    aidTagList.Add(aidTagDetail);
                    TriggerEventLog(EventLogArgs.Level.DEBUG, aidTagDetail.ToString());
                }
            }

            // Three pairs of identifier prefixes are checked in turn. When both entries of a pair
            // are present and share a non-empty, equal IssuerIdentificationNumber, the first entry
            // of the pair is removed, so the pad is offered only the second. FindIndex finds only
            // the first match for each prefix. The indices are looked up again for each pair, so a
            // removal does not shift a later pair's positions.
            if (_driverProperties.EnableUSCommonDebitPrefer)
            {
                var aidDebit = aidTagList.FindIndex(x => x.ApplicationIdentifier.Length >= 14 && x.ApplicationIdentifier.Substring(0, 14) == "A0000000031010");
                var aidCommonDebit = aidTagList.FindIndex(x => x.ApplicationIdentifier.Length >= 14 && x.ApplicationIdentifier.Substring(0, 14) == "A0000000980840");

                // If either entry is missing, or either issuer number is empty, both entries stay
                // in the list.
                if (aidDebit >= 0 && aidCommonDebit >= 0)
                {
                    if (aidTagList[aidDebit].IssuerIdentificationNumber.Length > 0 && aidTagList[aidCommonDebit].IssuerIdentificationNumber.Length > 0 &&
                        aidTagList[aidDebit].IssuerIdentificationNumber == aidTagList[aidCommonDebit].IssuerIdentificationNumber)
                    {
                        aidTagList.RemoveAt(aidDebit);
                    }
                }

                var aidMasterCard = aidTagList.FindIndex(x => x.ApplicationIdentifier.Length >= 14 && x.ApplicationIdentifier.Substring(0, 14) == "A0000000041010");
                var aidMasterCardCommonDebit = aidTagList.FindIndex(x => x.ApplicationIdentifier.Length >= 14 && x.ApplicationIdentifier.Substring(0, 14) == "A0000000042203");

                if (aidMasterCard >= 0 && aidMasterCardCommonDebit >= 0)
                {
                    if (aidTagList[aidMasterCard].IssuerIdentificationNumber.Length > 0 && aidTagList[aidMasterCardCommonDebit].IssuerIdentificationNumber.Length > 0 &&
                        aidTagList[aidMasterCard].IssuerIdentificationNumber == aidTagList[aidMasterCardCommonDebit].IssuerIdentificationNumber)
                    {
                        aidTagList.RemoveAt(aidMasterCard);
                    }
                }

                var aidDiscover = aidTagList.FindIndex(x => x.ApplicationIdentifier.Length >= 14 && x.ApplicationIdentifier.Substring(0, 14) == "A0000001523010");
                var aidDiscoverCommonDebit = aidTagList.FindIndex(x => x.ApplicationIdentifier.Length >= 14 && x.ApplicationIdentifier.Substring(0, 14) == "A0000001524010");

                if (aidDiscover >= 0 && aidDiscoverCommonDebit >= 0)
                {
                    if (aidTagList[aidDiscover].IssuerIdentificationNumber.Length > 0 && aidTagList[aidDiscoverCommonDebit].IssuerIdentificationNumber.Length > 0 &&
                        aidTagList[aidDiscover].IssuerIdentificationNumber == aidTagList[aidDiscoverCommonDebit].IssuerIdentificationNumber)
                    {
                        aidTagList.RemoveAt(aidDiscover);
                    }
                }
            }

            var u01ReplyData = new Byte[200];
            var index = 0;

            TriggerEventLog(EventLogArgs.Level.INFO, "VeriFoneXPI: U01 Response");
            // U01 has a single '#' because its length is one byte. The frame length must therefore
            // stay under 256.
            Array.Copy(Encoding.ASCII.GetBytes("U01#"), 0, u01ReplyData, index, 4);
            index = index + 4;

            foreach (var tag in aidTagList)
            {
                // Entries without an identifier are left out of the reply.
                if (String.IsNullOrEmpty(tag.ApplicationIdentifier))
                    continue;

                var aidTlvData = new Byte[20];
                var offset = 0;
                var aidHex = B2Utilities.StringToHexArray(tag.ApplicationIdentifier);
                // The identifier hex string is packed into bytes and wrapped as a 0x4F field in a
                // scratch buffer. That whole field becomes the value of one XpiParamTag field in
                // the reply.
                offset = AddTagLengthValue(0x4F, aidHex.Length, aidHex, aidTlvData, offset);
                TriggerEventLog(EventLogArgs.Level.DEBUG, TagsObject.Element.AppPAN.TagLabel() + tag.ApplicationIdentifier);

                index = AddTagLengthValue(XpiParamTag, offset, aidTlvData, u01ReplyData, index);
            }  

            // The length byte replaces the '#' and counts everything after the four-byte header.
            u01ReplyData[3] = (Byte)(index - 4);    // Command length

            if (!XpiSendMessage(u01ReplyData, index, "U01 Response"))
                return false;

            // Returning true lets the C30 loop wait for the pad's next message.
            return true;
        }
    }
}
