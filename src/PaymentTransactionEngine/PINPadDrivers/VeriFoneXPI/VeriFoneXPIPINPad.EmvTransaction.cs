/*
 * Runs the EMV chip-transaction exchanges with a VeriFone XPI PIN pad and turns each reply into
 * values on the shared _tagsObj. ParseC31Response interprets the card-read reply.
 * XpiC32EmvTxnRequest builds and sends the C32 request and handles its C33 reply.
 * XpiC34EmvTxnCompleteOnline sends the host decision and issuer data and handles that reply.
 * Commands start with five ASCII header bytes, the last two patched with the big-endian payload
 * length, followed by tag-length-value items; replies carry a big-endian length in bytes 5-6 with
 * data from byte 7. Outcomes are written as status, fallback flag, error condition and entry mode,
 * plus the _cardInserted field, while the bool result tells the caller whether to go on.
 */
namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Globalization;
    using System.Threading;

    using static TELNOVO.PaymentTransactionEngine.EventLogArgs;
    using static TELNOVO.PaymentTransactionEngine.TagsObject;

    public partial class VeriFoneXPIPINPad : PINPadBase, IPINPad
    {
        /// <summary>
        /// C1 items carry no identifier of their own: the terminal tells them apart by position, so
        /// the order of the C1 items in each command must stay as it is.
        /// </summary>
        private const byte XpiParamTag = 0xC1;              // XPI command parameter
        private const int XpiCardDataTag = 0xC2;            // Track data / cardholder language
        private const byte XpiTlvListTag = 0xE1;            // TLV list sent to terminal
        private const int XpiTlvContainerTag = 0xE2;        // TLV list returned by terminal
        /// <summary>
        /// The value of this tag is Track 2 and Track 1 text joined by the Fs separator.
        /// </summary>
        private const int XpiTrackDataTag = 0x9FA005;       // Track2 and Track1 equivalent data
        private const int EmvPosEntryModeTag = 0x9F39;      // POS entry mode
        private const byte EmvAuthResponseCodeTag = 0x8A;   // Authorisation response code
        private const byte EmvIssuerAuthDataTag = 0x91;     // Issuer authentication data

        /// <summary>
        /// Reads the big-endian data length in bytes 5 and 6 of a reply and checks that the buffer
        /// really holds that many bytes from offset 7. Returns -1 when the header is shorter than
        /// seven bytes or the data is truncated, and every caller treats a negative result as a
        /// system error. Example: bytes 0x01 0x2C give 300, which is accepted only when the buffer
        /// is at least 307 bytes long.
        /// </summary>
        private static int ReadTlvLength(byte[] buffer)
        {
            if (buffer.Length < 7)
                return -1;
            int length = (int)buffer[5] * 256 + (int)buffer[6];
            return buffer.Length < 7 + length ? -1 : length;
        }

        /// <summary>
        /// Interprets a card-read reply using the code already held in _xpiResponseCode, not a code
        /// read from responseBuffer, and writes the outcome to the tags object. Returns false when
        /// the transaction must stop. Returns true for a chip read, a swipe, and also contactless
        /// rejection code 31, which sets a Decline status first, so true alone does not mean the
        /// card was accepted. Only the card-removed code clears _cardInserted.
        /// </summary>
        private bool ParseC31Response(byte[] responseBuffer)
        {
            TriggerEventLog(Level.Information, "C31 Response = " + _xpiResponseCode.ToString("00", CultureInfo.InvariantCulture));
            switch (_xpiResponseCode)
            {
                case 6:
                    // Timeout and cancel leave the card marked as still present in the reader.
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.UserTimeout);
                    TriggerEventLog(Level.Information, "Response Code: 06 - User Timeout", true);
                    _cardInserted = true;
                    return false;
                case 8:
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.UserCancel);
                    TriggerEventLog(Level.Information, "Response Code: 08 - User Cancel", true);
                    _cardInserted = true;
                    return false;
                case 22:
                    // For a chip error, exactly one of two values is written: the
                    // TechnicalFallback flag when PTxCore.IsTechnicalFallbackAllowed agrees,
                    // otherwise the Block error condition. Code 25 and code 99 with an aux code
                    // use the same choice.
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.Decline);
                    TriggerEventLog(Level.Information, "Response Code: 22 - Chip Error", true);
                    if (PTxCore.IsTechnicalFallbackAllowed(_tagsObj, _configObj))
                        _tagsObj.SetIntValue(TagsObject.Element.FALLBACK_FRAUD_FLG, (int)FraudCode.TechnicalFallback);
                    else
                        _tagsObj.SetIntValue(TagsObject.Element.ERROR_CONDITION, (int)ErrorCondition.Block);
                    _cardInserted = true;
                    return false;
                case 23:
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.Incomplete);
                    TriggerEventLog(Level.Information, "Response Code: 23 - Card Removed", true);
                    // Card removed is the only outcome here that clears _cardInserted.
                    _cardInserted = false;
                    return false;
                case 24:
                    // A blocked card sets Block together with a Complete status, not Decline, and
                    // gets no fallback check.
                    _tagsObj.SetIntValue(TagsObject.Element.ERROR_CONDITION, (int)ErrorCondition.Block);
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.Complete);
                    TriggerEventLog(Level.Information, "Response Code: 24 - Card Blocked", true);
                    _cardInserted = true;
                    return false;
                case 25:
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.Decline);
                    TriggerEventLog(Level.Information, "Response Code: 25 - Card Not Supported", true);
                    if (PTxCore.IsTechnicalFallbackAllowed(_tagsObj, _configObj))
                        _tagsObj.SetIntValue(TagsObject.Element.FALLBACK_FRAUD_FLG, (int)FraudCode.TechnicalFallback);
                    else
                        _tagsObj.SetIntValue(TagsObject.Element.ERROR_CONDITION, (int)ErrorCondition.Block);
                    _cardInserted = true;
                    return false;
                case 31:    // Contactless EMV rejection
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.Decline);
                    TriggerEventLog(Level.Information, "Response Code: 31 - EMV Contactless Error", true);
                    // The contactless error text is eight ASCII characters at offsets 9-16. The
                    // length check needs at least 17 bytes before reading them, and the text is
                    // logged only when EnableFormAgent is on.
                    if (_driverProperties.EnableFormAgent && responseBuffer.Length >= 7 + 2 + 8)
                    {
                        TriggerEventLog(Level.Information, "Error Code: " + Encoding.ASCII.GetString(responseBuffer, 9, 8));
                    }
                    // Returns true even though the status now says Decline, and _cardInserted is
                    // left as it was.
                    return true;
                case 42:    // Candidate List Empty
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.Decline);
                    TriggerEventLog(Level.Information, "Response Code: 42 - Candidate List Empty", true);
                    // With brand-not-present fallback enabled, the fallback flag is set to None
                    // instead of TechnicalFallback; otherwise the error condition is Block.
                    if (_configObj.EMV.EnableBrandNotPresentFallback)
                        _tagsObj.SetIntValue(TagsObject.Element.FALLBACK_FRAUD_FLG, (int)FraudCode.None);
                    else
                        _tagsObj.SetIntValue(TagsObject.Element.ERROR_CONDITION, (int)ErrorCondition.Block);
                    _cardInserted = true;
                    return false;
                case 21:    // Card Swiped
                    {
                        // Without a valid length header nothing in the reply is parsed, and the
                        // result is a system error.
                        int tlvlen = ReadTlvLength(responseBuffer);
                        if (tlvlen < 0)
                        {
                            _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                            return false;
                        }
                        List<TLV> taglst = ParseTLVBuffer(responseBuffer, 7, tlvlen);
                        // C2 items in a swipe reply are read by position: the first is Track 2,
                        // and the second, if present, is Track 1.
                        List<TLV> taglst1 = taglst.FindAll(x => x.tag == XpiCardDataTag);
                        if (taglst1.Count >= 1)
                        {
                            // Trailing '.' characters are trimmed from Track 2 only. Track 1 is
                            // stored as received, and both are masked through PciDss before
                            // logging.
                            string track2 = Encoding.ASCII.GetString(taglst1[0].value).TrimEnd('.');
                            _tagsObj.SetStringValue(TagsObject.Element.EMV_EQUIV_TRACK2, track2);

                            TriggerEventLog(Level.Information, "tagC1 Track2 Data: " + PciDss.MaskTrack2(track2));
                        }
                        if (taglst1.Count >= 2)
                        {
                            string track1 = Encoding.ASCII.GetString(taglst1[1].value);
                            _tagsObj.SetStringValue(TagsObject.Element.EMV_EQUIV_TRACK1, track1);

                            TriggerEventLog(Level.Information, "tagC1 Track1 Data: " + PciDss.MaskTrack1(track1));
                        }

                        // The C2 items are removed before ParseTagList runs, so the generic parser
                        // never sees the raw track items.
                        taglst.RemoveAll(x => x.tag == XpiCardDataTag);
                        ParseTagList(taglst);

                        // The 9F39 value is compared as hex text. "91" means contactless stripe
                        // and "07" means contactless chip. Any other value, or a missing tag, is
                        // recorded as a magnetic swipe.
                        TLV mtlv = taglst.Find(x => x.tag == EmvPosEntryModeTag);
                        if (mtlv != null)
                        {
                            string tvalue = TELNOVO.PaymentTransactionEngine.B2Utilities.HexArrayToString(mtlv.value, 0, mtlv.value.Length);

                            switch (tvalue)
                            {
                                case "91":  // Contactless magnetic stripe
                                    _tagsObj.SetIntValue(TagsObject.Element.CARD_ENTRY_MODE, (int)CardEntryMode.ContactlessSwipe);
                                    break;

                                case "07":  // Contactless chip
                                    _tagsObj.SetIntValue(TagsObject.Element.CARD_ENTRY_MODE, (int)CardEntryMode.ContactlessChip);
                                    break;
            
                                default:    // Magnetic stripe
                                    _tagsObj.SetIntValue(TagsObject.Element.CARD_ENTRY_MODE, (int)CardEntryMode.Swiped);
                                    break;
                            }

                            TriggerEventLog(Level.Information, TagsObject.Element.POS_ENTRY_MODE.TagLabel() + tvalue);
                        }
                        else
                            _tagsObj.SetIntValue(TagsObject.Element.CARD_ENTRY_MODE, (int)CardEntryMode.Swiped);
                    }
                    // The swipe path does not touch _cardInserted and ends at the final return
                    // true.
                    break;

                case 0: // Card Read Successfully
                    {
                        int tlvlen = ReadTlvLength(responseBuffer);
                        if (tlvlen < 0)
                        {
                            _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                            return false;
                        }
                        List<TLV> taglst = ParseTLVBuffer(responseBuffer, 7, tlvlen);

                        // In a chip-read reply, ParseTagList runs over every item first, C2
                        // included. Here the first C2 item holds a one-character cardholder
                        // language code, not track data.
                        ParseTagList(taglst);
                        List<TLV> taglst1;

                        taglst1 = taglst.FindAll(x => x.tag == XpiCardDataTag);

                        if (taglst1.Count >= 1)
                        {
                            // A known code is stored both in CARDHOLDER_LANGUAGE and in
                            // _cardHolderLanguage. An unknown code stops the transaction as a
                            // system error. With no C2 item, both stay as they were.
                            switch (Encoding.ASCII.GetString(taglst1[0].value))
                            {
                                case "1":
                                    _tagsObj.SetIntValue(TagsObject.Element.CARDHOLDER_LANGUAGE, (int)PTxCore.Language.English);
                                    _cardHolderLanguage = PTxCore.Language.English;
                                    TriggerEventLog(Level.Information, "tagC2 Cardholder Language: '1' - English");
                                    break;

                                case "2":
                                    _tagsObj.SetIntValue(TagsObject.Element.CARDHOLDER_LANGUAGE, (int)PTxCore.Language.French);
                                    _cardHolderLanguage = PTxCore.Language.French;
                                    TriggerEventLog(Level.Information, "tagC2 Cardholder Language: '2' - French");
                                    break;

                                case "3":
                                    _tagsObj.SetIntValue(TagsObject.Element.CARDHOLDER_LANGUAGE, (int)PTxCore.Language.English);
                                    _cardHolderLanguage = PTxCore.Language.English;
                                    TriggerEventLog(Level.Information, "tagC2 Cardholder Language: '3' - Spanish");
                                    break;

                                case "4":
                                    _tagsObj.SetIntValue(TagsObject.Element.CARDHOLDER_LANGUAGE, (int)PTxCore.Language.Hebrew);
                                    _cardHolderLanguage = PTxCore.Language.Hebrew;
                                    TriggerEventLog(Level.Information, "tagC2 Cardholder Language: '4' - Hebrew");
                                    break;

                                default:
                                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                                    TriggerEventLog(Level.Information, "tagC2 Cardholder Language: Unknown Language Code", true);
                                    return false;
                            }
                        }

                        // Parse Track2 and Track1 Equivalent
                        TLV ttlv = taglst.Find(x => x.tag == XpiTrackDataTag);
                        // Both track tags are written only when the value splits into exactly two
                        // parts on Fs. With no separator, or more than one, both are left
                        // untouched.
                        if (ttlv != null)
                        {
                            string[] tvalue = Encoding.ASCII.GetString(ttlv.value).Split(Fs);
                            if (tvalue.Length == 2)
                            {
                                _tagsObj.SetStringValue(TagsObject.Element.ISO_TRACK2_DATA, tvalue[0]);
                                _tagsObj.SetStringValue(TagsObject.Element.ISO_TRACK1_DATA, tvalue[1]);
                            }
                        }

                        // The POS entry mode is read back from the tags object after ParseTagList
                        // has run over the reply. "07" marks a contactless chip read and leaves
                        // _cardInserted unchanged; any other value, empty included, counts as an
                        // inserted card.
                        if (_tagsObj.GetStringValue(TagsObject.Element.POS_ENTRY_MODE) == "07")
                        {
                            _tagsObj.SetIntValue(TagsObject.Element.CARD_ENTRY_MODE, (int)CardEntryMode.ContactlessChip);
                        }
                        else
                        {
                            _cardInserted = true;
                            _tagsObj.SetIntValue(TagsObject.Element.CARD_ENTRY_MODE, (int)CardEntryMode.Inserted);
                        }
                    }
                    break;

                case 99: // Error
                    // Code 99 may carry an aux code as ASCII hex text, with its length in bytes
                    // 5-6. A reply of seven bytes or fewer has none and becomes a plain system
                    // error with no fallback decision.
                    TriggerEventLog(Level.Information, "Response Code: 99 - Error", true);

                    // Aux Code Parameter OPTIONAL
                    if (responseBuffer.Length > 7)
                    {
                        if (responseBuffer.Length < 7)
                            return false;

                        int auxlen = (int)responseBuffer[5] * 256 + (int)responseBuffer[6];

                        // Check Length of Aux Code as stated
                        if (responseBuffer.Length < 7 + auxlen)
                        {
                            _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                            return false;
                        }
                        // The aux text is parsed as hex: "1A2B" gives 6699, logged as "6699
                        // (1A2B)". Unlike the other failures, this path writes no blackboard
                        // status.
                        long auxcode = long.Parse(Encoding.ASCII.GetString(responseBuffer, 7, auxlen), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                        TriggerEventLog(Level.Information, string.Format(CultureInfo.InvariantCulture, "Aux Code: {0} ({0:X})", auxcode), true);

                        // When no AID is stored yet, it is fetched with C20 first, so the tags
                        // object holds one when the fallback decision is made from it.
                        if (_tagsObj.GetStringValue(TagsObject.Element.EMV_AID).Length == 0)
                            XpiC20GetEmvTag(TagsObject.Element.EMV_AID);

                        if (PTxCore.IsTechnicalFallbackAllowed(_tagsObj, _configObj))
                            _tagsObj.SetIntValue(TagsObject.Element.FALLBACK_FRAUD_FLG, (int)FraudCode.TechnicalFallback);
                        else
                            _tagsObj.SetIntValue(TagsObject.Element.ERROR_CONDITION, (int)ErrorCondition.Block);
                        _cardInserted = true;
                        return false;
                    }
                    else
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                        return false;
                    }

                // Any code not listed above becomes a system error without a log line.
                default: // Invalid XPI Response Code
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                    return false;
            }
            // Reached only through the break of the swipe and chip-read cases.
            return true;
        }

        /// <summary>
        /// Builds the C32 request in a fixed 300-byte buffer, sends it, then waits for a C33 reply
        /// and maps its code. Returns true only for code 0, after storing the returned tags and
        /// logging the PIN outcome. Every other code, and any send or receive failure, returns
        /// false. Every code except timeout and cancel also records a status or fallback decision
        /// on the tags object.
        /// </summary>
        private bool XpiC32EmvTxnRequest()
        {
            byte[] emvcmd = new byte[300];
            byte[] buf = new byte[4];
            int dataoffset = 0;

            TriggerEventLog(Level.Debug, "VeriFoneXPI: C32 EMV Txn Request");

            // The two '#' characters at offsets 3 and 4 are placeholders. They are overwritten
            // with the payload length once all items are added.
            Array.Copy(Encoding.ASCII.GetBytes("C32##"), 0, emvcmd, dataoffset, 5);
            dataoffset += 5;

            // Set Authorized Amount
            int amountauth, amountother;
            amountauth = _tagsObj.GetIntValue(TagsObject.Element.AMOUNT_AUTH);
            // The amount is sent as a four-byte big-endian value. Each byte cast keeps only the
            // low eight bits of its quotient, so 1234 (0x04D2) becomes 00 00 04 D2.
            buf[0] = (byte)(amountauth / 16777216);
            buf[1] = (byte)(amountauth / 65536);
            buf[2] = (byte)(amountauth / 256);
            buf[3] = (byte)(amountauth % 256);
            dataoffset = AddTagLengthValue(XpiParamTag, 4, buf, emvcmd, dataoffset);
            TriggerEventLog(Level.Information, "tag9F02 Amount: " + amountauth);

            // Set Other Amount
            amountother = _tagsObj.GetIntValue(TagsObject.Element.AMOUNT_OTHER);
            // When the first ten characters of the AID equal this value, Other Amount is sent as
            // zero whatever is stored. The AID text must be at least ten characters long at this
            // point.
            if (_tagsObj.GetStringValue(TagsObject.Element.EMV_AID).Substring(0, 10) == "A000000277")
            {
                amountother = 0;
            }
            buf[0] = (byte)(amountother / 16777216);
            buf[1] = (byte)(amountother / 65536);
            buf[2] = (byte)(amountother / 256);
            buf[3] = (byte)(amountother % 256);
            dataoffset = AddTagLengthValue(XpiParamTag, 4, buf, emvcmd, dataoffset);
            TriggerEventLog(Level.Information, "tag9F03 Other Amount: " + amountother);

            // Set Issuer Record
            dataoffset = AddTagLengthValue(XpiParamTag, 1, (byte)0, emvcmd, dataoffset);
            TriggerEventLog(Level.Information, "Issuer Record: 00");

            // Set Acquirer Record
            dataoffset = AddTagLengthValue(XpiParamTag, 1, (byte)0, emvcmd, dataoffset);
            TriggerEventLog(Level.Information, "Acquirer Record: 00");

            // Set Merchant Decision

            if ((_tagsObj.GetIntValue(TagsObject.Element.MINIMUM_AUTHORIZATION_AMOUNT) == 0) || _tagsObj.GetBoolValue(TagsObject.Element.AUTH_REQ_AAC))
            {
                // Decision 2 forces an AAC whenever the minimum authorization amount is zero or an
                // AAC was requested. In that case the force flags below are ignored.
                dataoffset = AddTagLengthValue(XpiParamTag, 1, (byte)2, emvcmd, dataoffset);
                TriggerEventLog(Level.Information, "Merchant Decision: 02 - Complete EMV Transaction immediately by forcing AAC");
            }
            else
            {
                // Otherwise the force flags are added as separate bits: online 0x01, offline 0x04,
                // suspend for amount 0x08, suspend for PIN 0x10. Online plus PIN suspend gives
                // 0x11, and no flags gives 00.
                byte dec = 0;
                if (_tagsObj.GetBoolValue(TagsObject.Element.AUTH_FORCE_ONLINE)) dec += 0x01;
                if (_tagsObj.GetBoolValue(TagsObject.Element.AUTH_FORCE_OFFLINE)) dec += 0x04;
                if (_tagsObj.GetBoolValue(TagsObject.Element.AUTH_FORCE_SUSPEND_AMT)) dec += 0x08;
                if (_tagsObj.GetBoolValue(TagsObject.Element.AUTH_FORCE_SUSPEND_PIN)) dec += 0x10;

                dataoffset = AddTagLengthValue(XpiParamTag, 1, dec, emvcmd, dataoffset);
                TriggerEventLog(Level.Information, "Merchant Decision: " + dec.ToString("X2", CultureInfo.InvariantCulture));
            }

            // Set Display Card Decision Flag
            dataoffset = AddTagLengthValue(XpiParamTag, 1, (byte)1, emvcmd, dataoffset);
            TriggerEventLog(Level.Information, "Display Card Decision: 01");

            // Set Display PIN Try limit exceeded Flag
            dataoffset = AddTagLengthValue(XpiParamTag, 1, (byte)1, emvcmd, dataoffset);
            TriggerEventLog(Level.Information, "Display PIN Try Exceeded: 01");

            // Set Display Authorized Amount Flag
            dataoffset = AddTagLengthValue(XpiParamTag, 1, (byte)0, emvcmd, dataoffset);
            TriggerEventLog(Level.Information, "Display Amount Flag: 00");

            // Set Display Application Expired Flag
            dataoffset = AddTagLengthValue(XpiParamTag, 1, (byte)1, emvcmd, dataoffset);
            TriggerEventLog(Level.Information, "Display App Expired Flag: 01");

            // Set Additional Tags
            string taglst = "";
            // Each required tag is written as unpadded uppercase hex and the pieces are joined
            // before conversion to bytes. Tags 0x9F02 and 0x95 give "9F0295", which becomes bytes
            // 9F 02 95 in the E1 list of tags requested back.
            foreach (int tag in RequiredTags)
                taglst += tag.ToString("X");

            byte[] taghex = TELNOVO.PaymentTransactionEngine.B2Utilities.StringToHexArray(taglst);

            dataoffset = AddTagLengthValue(XpiTlvListTag, taghex.Length, taghex, emvcmd, dataoffset);

            // Patch Data Length
            emvcmd[3] = (byte)((dataoffset - 5) / 256);
            emvcmd[4] = (byte)((dataoffset - 5) % 256);

            // Execute Command 
            if (!XpiSendMessage(emvcmd, dataoffset, "C32 Command"))
                return false;

            // A null reply returns false without setting any status here.
            byte[] buffer = XpiRecvMessage(0, "C33", "C33 Response");
            if (buffer == null)
                return false;

            TriggerEventLog(Level.Information, "C33 Response = " + _xpiResponseCode.ToString("00", CultureInfo.InvariantCulture));

            switch (_xpiResponseCode)
            {
                case 6:
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.UserTimeout);
                    TriggerEventLog(Level.Information, "Response Code: 06 - User Timeout", true);
                    return false;

                case 8:
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.UserCancel);
                    TriggerEventLog(Level.Information, "Response Code: 08 - User Cancel", true);
                    return false;

                // A swipe at this stage always sets TechnicalFallback, with no
                // IsTechnicalFallbackAllowed check.
                case 21:
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.Decline);
                    TriggerEventLog(Level.Information, "Response Code: 21 - Card Swiped???", true);
                    _tagsObj.SetIntValue(TagsObject.Element.FALLBACK_FRAUD_FLG, (int)FraudCode.TechnicalFallback);
                    return false;

                case 22:
                    // Unlike the C31 chip error, this records SystemError rather than Decline,
                    // then makes the same fallback-or-Block choice.
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                    TriggerEventLog(Level.Information, "Response Code: 22 - Chip Error", true);
                    if (PTxCore.IsTechnicalFallbackAllowed(_tagsObj, _configObj))
                        _tagsObj.SetIntValue(TagsObject.Element.FALLBACK_FRAUD_FLG, (int)FraudCode.TechnicalFallback);
                    else
                        _tagsObj.SetIntValue(TagsObject.Element.ERROR_CONDITION, (int)ErrorCondition.Block);
                    return false;

                case 23:
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.Incomplete);
                    TriggerEventLog(Level.Information, "Response Code: 23 - Card Removed", true);
                    // Card removed clears _cardInserted. Timeout, cancel, swipe and chip error
                    // leave it as it was.
                    _cardInserted = false;
                    return false;

                case 0: // Success. Proceed to C34
                    int taglen = ReadTlvLength(buffer);
                    if (taglen < 0)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                        return false;
                    }
                    // The last byte of the declared data is a PIN-entry status character, so TLV
                    // parsing stops one byte short. With a length of 50, items are read from
                    // offsets 7 to 55 and the status is at 56.
                    List<TLV> tlvlst = ParseTLVBuffer(buffer, 7, taglen - 1);

                    ParseTagList(tlvlst);

                    // Parse Track2 and Track1 Equivalent
                    TLV ttlv = tlvlst.Find(x => x.tag == XpiTrackDataTag);
                    if (ttlv != null)
                    {
                        string[] tvalue = Encoding.ASCII.GetString(ttlv.value).Split(Fs);
                        if (tvalue.Length == 2)
                        {
                            _tagsObj.SetStringValue(TagsObject.Element.ISO_TRACK2_DATA, tvalue[0]);
                            _tagsObj.SetStringValue(TagsObject.Element.ISO_TRACK1_DATA, tvalue[1]);
                        }
                    }

                    // Parse TLV in Proprietary Tag List
                    TLV ctlv = tlvlst.Find(x => x.tag == XpiTlvContainerTag);
                    // The E2 container holds further TLV items, parsed in a second pass. Values
                    // from it are written after those of the outer list for the same element.
                    if (ctlv != null)
                    {
                        tlvlst = ParseTLVBuffer(ctlv.value, 0, ctlv.value.Length);
                        ParseTagList(tlvlst);
                    }

                    // This points at the PIN status byte. Characters other than '0', '1' and '2'
                    // log nothing, and the status never changes the result.
                    dataoffset = 7 + taglen - 1;
                    if (dataoffset < buffer.Length)
                    {
                        switch ((char)buffer[dataoffset++])
                        {
                            case '0': 
                                TriggerEventLog(Level.Information, "PIN Entered Successfully");
                                break;
                            
                            case '1': 
                                TriggerEventLog(Level.Information, "No PIN Entered");
                                break;
                            
                            case '2': 
                                TriggerEventLog(Level.Information, "PIN Failed");
                                break;
                        }
                    }

                    return true;
                    
                case 99: // Error
                    // The aux code layout matches the C31 error, but here SystemError is also
                    // recorded.
                    TriggerEventLog(Level.Information, "Response Code: 99 - Error", true);

                    // Aux Code Parameter OPTIONAL
                    if (buffer.Length > 7)
                    {
                        if (buffer.Length < 7)
                            return false;
                        
                        int auxlen = (int)buffer[5] * 256 + (int)buffer[6];
                        if (buffer.Length < 7 + auxlen)
                        {
                            _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                            return false;
                        }

                        long auxcode = long.Parse(Encoding.ASCII.GetString(buffer, 7, auxlen), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                        TriggerEventLog(Level.Information, string.Format(CultureInfo.InvariantCulture, "Aux Code: {0:X}", auxcode), true);
                        // After the fallback-or-Block choice, C36 fetches the required tags even
                        // though the transaction has failed. Its result is ignored, and this code
                        // always returns false.
                        _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                        if (PTxCore.IsTechnicalFallbackAllowed(_tagsObj, _configObj))
                            _tagsObj.SetIntValue(TagsObject.Element.FALLBACK_FRAUD_FLG, (int)FraudCode.TechnicalFallback);
                        else
                            _tagsObj.SetIntValue(TagsObject.Element.ERROR_CONDITION, (int)ErrorCondition.Block);
                        _cardInserted = true;
                        XpiC36GetEmvTags(RequiredTags);
                    }
                    else
                        _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                    return false;

                default: // Unknown response code
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                    TriggerEventLog(Level.Information, "Response Code: " + _xpiResponseCode, true);
                    return false;
            }
        }

        /// <summary>
        /// Sends the online result in C34, reading INTERNAL_HOST_RESULT, AUTH_RESPONSE_CODE and
        /// AUTH_IAD_DATA from the tags object, so the host reply must be stored there first. The
        /// command is built in a 100-byte buffer. Returns true only for reply code 0, after storing
        /// the returned tags.
        /// </summary>
        private bool XpiC34EmvTxnCompleteOnline()
        {
            byte[] emvcmd = new byte[100];
            string tagvalue;

            int dataoffset = 0;
            int totallengthoffset = 0;

            TriggerEventLog(Level.Debug, "VeriFoneXPI: C34 EMV Txn Complete");

            Array.Copy(Encoding.ASCII.GetBytes("C34##"), 0, emvcmd, dataoffset, 5);
            dataoffset += 5;

            // Set Host Result 
            if (_configObj.EMV.EnableQuickChip)
            {
                // Under QuickChip the host result is always 3, whatever the real host result. On
                // success the reply then only updates the auth response code.
                dataoffset = AddTagLengthValue(XpiParamTag, 1, (byte)3, emvcmd, dataoffset);
                TriggerEventLog(Level.Information, "Host Response: 3 - Failed to Connect, Force AAC Decline");
            }
            else
            {
                // Approved and Approved_CP2 send 0, Declined sends 1, and any other value,
                // including no host result, sends 2.
                switch ((PTxCore.HostResult)_tagsObj.GetIntValue(TagsObject.Element.INTERNAL_HOST_RESULT))
                {
                    case PTxCore.HostResult.Approved: // Approved
                    case PTxCore.HostResult.Approved_CP2: // Approved
                        dataoffset = AddTagLengthValue(XpiParamTag, 1, (byte)0, emvcmd, dataoffset);
                        TriggerEventLog(Level.Information, "Host Response: 0 - Host Authorized");
                        break;
                    
                    case PTxCore.HostResult.Declined: // Declined
                        dataoffset = AddTagLengthValue(XpiParamTag, 1, (byte)1, emvcmd, dataoffset);
                        TriggerEventLog(Level.Information, "Host Response: 1 - Host Declined");
                        break;
                       
                    default:
                        dataoffset = AddTagLengthValue(XpiParamTag, 1, (byte)2, emvcmd, dataoffset);
                        TriggerEventLog(Level.Information, "Host Response: 2 - Failed to Connect");
                        break;
                }
            }

            // Set Display Host Message Flag
            dataoffset = AddTagLengthValue(XpiParamTag, 1, (byte)0, emvcmd, dataoffset);
            TriggerEventLog(Level.Information, "Display Host Result: 0");

            string authcode = _tagsObj.GetStringValue(TagsObject.Element.AUTH_RESPONSE_CODE);
            string iaddata = _tagsObj.GetStringValue(TagsObject.Element.AUTH_IAD_DATA);
            // Checks that the E1 tag and length byte, the 8A item and the 91 item fit the buffer;
            // the IAD hex text adds half its length. Example: offset 11, code "00" and 16 hex
            // characters give 11+2+4+10=27, which fits. The 100-byte limit also keeps the E1
            // length below 256.
            if (dataoffset + 2 + (2 + authcode.Length) + (2 + iaddata.Length / 2) > emvcmd.Length)
            {
                _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                TriggerEventLog(Level.Information, "C34 Command Error: Host data length exceeds command size", true);
                return false;
            }

            // The E1 list length takes one byte, which is reserved now and patched after both
            // items are written.
            emvcmd[dataoffset++] = XpiTlvListTag;
            totallengthoffset = dataoffset++;

            tagvalue = authcode;
            // The auth response code is sent as raw ASCII bytes, with its character count as the
            // length.
            dataoffset = AddTagLengthValue(EmvAuthResponseCodeTag, tagvalue.Length, Encoding.ASCII.GetBytes(tagvalue), emvcmd, dataoffset);
            TriggerEventLog(Level.Information, TagsObject.Element.AUTH_RESPONSE_CODE.TagLabel() + tagvalue);

            tagvalue = iaddata;
            // The IAD is held as hex text and sent as bytes, with a length of half the character
            // count. "0A1B" gives bytes 0A 1B with length 2.
            dataoffset = AddTagLengthValue(EmvIssuerAuthDataTag, tagvalue.Length / 2, TELNOVO.PaymentTransactionEngine.B2Utilities.StringToHexArray(tagvalue), emvcmd, dataoffset);
            TriggerEventLog(Level.Information, TagsObject.Element.AUTH_IAD_DATA.TagLabel() + tagvalue);

            // Patch Data Sizes
            emvcmd[3] = (byte)((dataoffset - 5) / 256);
            emvcmd[4] = (byte)((dataoffset - 5) % 256);

            // The E1 length counts the bytes after its own length byte. With the example above,
            // (2+2)+(2+8) gives 14.
            emvcmd[totallengthoffset] = (byte)(dataoffset - totallengthoffset - 1);

            // Execute Command
            if (!XpiSendMessage(emvcmd, dataoffset, "C34 Command"))
                return false;

            // If no reply arrives, the receive is retried once with the same timeout before giving
            // up.
            byte[] buffer = XpiRecvMessage(CommandResponseTimeOutValue, "C34", "C34 Response");
            if (buffer == null)
            {
                buffer = XpiRecvMessage(CommandResponseTimeOutValue, "C34", "C34 Response");
                if (buffer == null)
                    return false;
            }

            TriggerEventLog(Level.Information, "C34 Response = " + _xpiResponseCode.ToString("00", CultureInfo.InvariantCulture));

            switch (_xpiResponseCode)
            {
                case 6:
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.UserTimeout);
                    TriggerEventLog(Level.Information, "Response Code: 06 - User Timeout", true);
                    return false;

                case 8:
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.UserCancel);
                    TriggerEventLog(Level.Information, "Response Code: 08 - User Cancel", true);
                    return false;

                case 23:
                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.Incomplete);
                    TriggerEventLog(Level.Information, "Response Code: 23 - Card Removed", true);
                    _cardInserted = false;
                    return false;

                case 0: // Success
                    // Without a valid length header the success reply is treated as a system
                    // error.
                    int taglen = ReadTlvLength(buffer);
                    if (taglen < 0)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                        return false;
                    }
                    List<TLV> taglst = ParseTLVBuffer(buffer, 7, taglen);

                    if (_configObj.EMV.EnableQuickChip)
                    {
                        // Under QuickChip only the 8A item is handed to ParseTlvAscii for
                        // AUTH_RESPONSE_CODE, and the returned text is logged. All other returned
                        // tags are skipped.
                        TLV mtlv = taglst.Find(x => x.tag == EmvAuthResponseCodeTag);
                        if (mtlv != null)
                        {
                            string tvalue = ParseTlvAscii(mtlv.value, TagsObject.Element.AUTH_RESPONSE_CODE);
                            TriggerEventLog(Level.Information, TagsObject.Element.AUTH_RESPONSE_CODE.TagLabel() + tvalue);
                        }
                        break;
                    }

                    ParseTagList(taglst);
                    break;

                case 22:
                case 99: // Error
                    // Code 22 uses the same path and the same "99" log text as code 99.
                    TriggerEventLog(Level.Information, "Response Code: 99 - Error", true);

                    // Aux Code Parameter OPTIONAL
                    if (dataoffset > 6)
                    {
                        // Here the aux code is always four ASCII hex characters at offsets 7-10,
                        // and no length header is read. A shorter reply becomes a system error.
                        if (buffer.Length < 7 + 4)
                        {
                            _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                            return false;
                        }
                        long auxcode = long.Parse(Encoding.ASCII.GetString(buffer, 7, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                        TriggerEventLog(Level.Information, string.Format(CultureInfo.InvariantCulture, "Aux Code: {0}", auxcode), true);
                        // C36 fetches the required tags before the status and fallback decision
                        // are written, and its result is ignored.
                        XpiC36GetEmvTags(RequiredTags);

                        _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                        if (PTxCore.IsTechnicalFallbackAllowed(_tagsObj, _configObj))
                            _tagsObj.SetIntValue(TagsObject.Element.FALLBACK_FRAUD_FLG, (int)FraudCode.TechnicalFallback);
                        else
                            _tagsObj.SetIntValue(TagsObject.Element.ERROR_CONDITION, (int)ErrorCondition.Block);
                        return false;
                    }

                    _tagsObj.SetIntValue(TagsObject.Element.INTERNAL_BLACKBOARD_STATUS, (int)B2TransactionError.SystemError);
                    return false;

                default: // Unknown response code
                    // An unknown code is only logged. No status is written, so the caller gets
                    // false with whatever status was there before.
                    TriggerEventLog(Level.Information, "C34 Command Error: " + _xpiResponseCode, true);
                    return false;

            }
            // Reached only through the break of the code 0 case, for QuickChip or not.
            return true;
        }
    }
}
