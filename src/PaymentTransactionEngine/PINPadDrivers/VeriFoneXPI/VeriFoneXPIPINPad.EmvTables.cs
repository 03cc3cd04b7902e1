/*
 * Builds and sends the pin pad's table-setup commands, each as one byte buffer: an MVT record of
 * per-application EMV parameters, an EST record pointing at an MVT index, a table template, a
 * contactless EEST record and a contactless reader initialization. Each method zero-fills a new
 * buffer, writes fields at fixed offsets, and skips reserved fields by only advancing the offset,
 * so those bytes go out as zeros. The D14, D15 and D17 commands then patch a two-byte big-endian
 * body length into positions 3 and 4. Each method sends with XpiSendMessage, waits in
 * XpiRecvMessage and checks the shared _xpiResponseCode; a nonzero code sets the StatusCode tag to
 * 9 and returns false.
 */
using System;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Globalization;

using PTxCore = TELNOVO.PaymentTransactionEngine.PTxCore;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
    public partial class VeriFoneXPIPINPad : PINPadBase, IPINPad
    {
        #region Xpi EMV Miscellaneous

        /// <summary>
        /// Writes one MVT record from a contact AID plus merchant, host and terminal configuration,
        /// returning false if the send fails, no reply arrives or the reply code is nonzero. The
        /// fields end at offset 400, so only the first 400 bytes of the 500-byte buffer are sent.
        /// </summary>
        private bool XpiD14UpdateMvtTable(int mvtRecordIndex, PTxCoreConfigAid aid)
        {
            // Fresh arrays are zero-filled, so every skipped field, and every string shorter than
            // its field, is sent as zero bytes.
            byte[] d14Command = new byte[500];
            int offset = 0;

            TriggerEventLog(EventLogArgs.Level.Debug, "Using AID: " + aid.AID);

            TriggerEventLog(EventLogArgs.Level.Info, "VeriFoneXPI: D14 Update MVT Table");

            // The two # characters hold the place of the body length, which is overwritten near
            // the end once the final offset is known.
            Array.Copy(Encoding.ASCII.GetBytes("D14##"), 0, d14Command, offset, 5);
            offset += 5;

            // Record index as two ASCII digits, e.g. 3 becomes "03"; the same index is written
            // again below as a single raw byte.
            Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:00}", mvtRecordIndex)), 0, d14Command, offset, 2);
            offset += 2;
            TriggerEventLog(EventLogArgs.Level.Debug, "MVT Record: " + mvtRecordIndex);

            d14Command[offset++] = 0xFF;
            d14Command[offset++] = 0xFF;

            // Raw binary copy of the index, so 3 is sent here as 0x03 rather than the ASCII 0x33
            // used above.
            d14Command[offset++] = (byte)mvtRecordIndex;

            d14Command[offset++] = 0x00;
            d14Command[offset++] = 0x01;

            offset += 2;

            // Numeric values are written least significant byte first; for this two-byte field a
            // value of 300 becomes 0x2C, 0x01.
            d14Command[offset++] = (byte)(aid.TargetPercentage % 256);
            d14Command[offset++] = (byte)(aid.TargetPercentage / 256);
            TriggerEventLog(EventLogArgs.Level.Debug, "Target %: " + aid.TargetPercentage);

            // Four-byte little-endian value built from successive divisions; each cast keeps the
            // low eight bits, so 70000 (0x11170) becomes 0x70, 0x11, 0x01, 0x00.
            d14Command[offset++] = (byte)(aid.FloorLimit % 256);
            d14Command[offset++] = (byte)(aid.FloorLimit / 256);
            d14Command[offset++] = (byte)(aid.FloorLimit / 65536);
            d14Command[offset++] = (byte)(aid.FloorLimit / 16777216);
            TriggerEventLog(EventLogArgs.Level.Debug, "Floor Limit: " + aid.FloorLimit);

            d14Command[offset++] = (byte)(aid.Threshold % 256);
            d14Command[offset++] = (byte)(aid.Threshold / 256);
            d14Command[offset++] = (byte)(aid.Threshold / 65536);
            d14Command[offset++] = (byte)(aid.Threshold / 16777216);
            TriggerEventLog(EventLogArgs.Level.Debug, "Threshold: " + aid.Threshold);

            d14Command[offset++] = (byte)(aid.MaxTargetPercentage % 256);
            d14Command[offset++] = (byte)(aid.MaxTargetPercentage / 256);
            TriggerEventLog(EventLogArgs.Level.Debug, "Max Target %: " + aid.MaxTargetPercentage);

            // The flag is inverted relative to the setting: DefaultUseTDOL true writes 0 and false
            // writes 1, in a two-byte field followed by two reserved zero bytes.
            d14Command[offset] = (byte)(aid.DefaultUseTDOL ? 0 : 1);
            offset += 2;

            offset += 2;

            // The fallback byte becomes 1 only when enabled; otherwise the zero from the fresh
            // buffer stays, and the offset moves by two either way.
            if (aid.EnableFallback)
                d14Command[offset] = 0x01;
            offset += 2;
            TriggerEventLog(EventLogArgs.Level.Debug, "Fallback Allowed: " + aid.EnableFallback.ToString());

            // Each TAC is copied as ASCII text at its own length into a ten-byte field, so a
            // ten-character string fills it exactly and a shorter one is zero-padded.
            Array.Copy(Encoding.ASCII.GetBytes(aid.TACDefault), 0, d14Command, offset, aid.TACDefault.Length);
            offset += 10;
            TriggerEventLog(EventLogArgs.Level.Debug, "TAC Default: " + aid.TACDefault);

            Array.Copy(Encoding.ASCII.GetBytes(aid.TACDenial), 0, d14Command, offset, aid.TACDenial.Length);
            offset += 10;
            TriggerEventLog(EventLogArgs.Level.Debug, "TAC Denial: " + aid.TACDenial);

            Array.Copy(Encoding.ASCII.GetBytes(aid.TACOnline), 0, d14Command, offset, aid.TACOnline.Length);
            offset += 10;
            TriggerEventLog(EventLogArgs.Level.Debug, "TAC Online: " + aid.TACOnline);

            // TDOL and DDOL text each get a 66-byte field, copied at their own length with zero
            // padding.
            Array.Copy(Encoding.ASCII.GetBytes(aid.DefaultTDOL), 0, d14Command, offset, aid.DefaultTDOL.Length);
            offset += 66;
            TriggerEventLog(EventLogArgs.Level.Debug, "Default TDOL: " + aid.DefaultTDOL);

            Array.Copy(Encoding.ASCII.GetBytes(aid.DefaultDDOL), 0, d14Command, offset, aid.DefaultDDOL.Length);
            offset += 66;
            TriggerEventLog(EventLogArgs.Level.Debug, "Default TDOL: " + aid.DefaultDDOL);

            // Two fixed 0xFF bytes, then an auto-select field left at zero, which the log reports
            // as false.
            d14Command[offset++] = 0xFF;
            d14Command[offset++] = 0xFF;

            d14Command[offset] = 0x00;
            offset += 2;
            TriggerEventLog(EventLogArgs.Level.Debug, "Auto Select Appl: " + false.ToString());

            // Uses the same little-endian layout as the floor limit; with a value of zero all four
            // bytes are zero.
            UInt32 EMV_Count = 0; //Not currently used
            d14Command[offset++] = (byte)(EMV_Count % 256);
            d14Command[offset++] = (byte)(EMV_Count / 256);
            d14Command[offset++] = (byte)(EMV_Count / 65536);
            d14Command[offset++] = (byte)(EMV_Count / 16777216);
            TriggerEventLog(EventLogArgs.Level.Debug, "EMV Counter: " + EMV_Count);

            // Country and currency codes are written as four ASCII digits, e.g. 124 becomes
            // "0124", in six-byte fields whose last two bytes stay zero.
            Array.Copy(Encoding.ASCII.GetBytes(String.Format(CultureInfo.InvariantCulture, "{0:0000}", (int)_configObj.Merchant.CountryCode)), 0, d14Command, offset, 4);
            offset += 6;
            TriggerEventLog(EventLogArgs.Level.Debug, "Country Code: " + (int)_configObj.Merchant.CountryCode);

            Array.Copy(Encoding.ASCII.GetBytes(String.Format(CultureInfo.InvariantCulture, "{0:0000}", (int)_configObj.Merchant.CurrencyCode)), 0, d14Command, offset, 4);
            offset += 6;
            TriggerEventLog(EventLogArgs.Level.Debug, "Country Code: " + (int)_configObj.Merchant.CurrencyCode);

            // Terminal capability, additional capability and terminal type strings come from the
            // EMV config and go into fields of 8, 10 and 4 bytes at their own length.
            Array.Copy(Encoding.ASCII.GetBytes(_configObj.EMV.TerminalCapabilities), 0, d14Command, offset, _configObj.EMV.TerminalCapabilities.Length);
            offset += 8;
            TriggerEventLog(EventLogArgs.Level.Debug, "Terminal Capacity: " + _configObj.EMV.TerminalCapabilities);

            Array.Copy(Encoding.ASCII.GetBytes(_configObj.EMV.AddTerminalCapabilities), 0, d14Command, offset, _configObj.EMV.AddTerminalCapabilities.Length);
            offset += 10;
            TriggerEventLog(EventLogArgs.Level.Debug, "Add Terminal Capacity: " + _configObj.EMV.AddTerminalCapabilities);

            Array.Copy(Encoding.ASCII.GetBytes(_configObj.EMV.TerminalType), 0, d14Command, offset, _configObj.EMV.TerminalType.Length);
            offset += 4;
            TriggerEventLog(EventLogArgs.Level.Debug, "Terminal Type: " + _configObj.EMV.TerminalType);

            // The merchant category code takes a six-byte field; the next four bytes are only
            // advanced over, so that field is sent as zeros.
            Array.Copy(Encoding.ASCII.GetBytes(_configObj.Merchant.MerchantCatCode), 0, d14Command, offset, _configObj.Merchant.MerchantCatCode.Length);
            offset += 6;
            TriggerEventLog(EventLogArgs.Level.Debug, "Merchant Catagory Code: " + _configObj.Merchant.MerchantCatCode);

            offset += 4;
            TriggerEventLog(EventLogArgs.Level.Debug, "Terminal Catagory Code: 1234");

            // Terminal and merchant IDs from the host config fill 9- and 16-byte fields.
            Array.Copy(Encoding.ASCII.GetBytes(_configObj.Host.TerminalID), 0, d14Command, offset, _configObj.Host.TerminalID.Length);
            offset += 9;
            TriggerEventLog(EventLogArgs.Level.Debug, "Terminal ID: " + _configObj.Host.TerminalID);

            Array.Copy(Encoding.ASCII.GetBytes(_configObj.Host.MerchantID), 0, d14Command, offset, _configObj.Host.MerchantID.Length);
            offset += 16;
            TriggerEventLog(EventLogArgs.Level.Debug, "Merchant ID: " + _configObj.Host.MerchantID);

            // A fixed six-character acquirer ID sits at the start of a 14-byte field, leaving
            // eight zero bytes after it.
            Array.Copy(Encoding.ASCII.GetBytes("112233"), 0, d14Command, offset, 6);
            offset += 14;
            TriggerEventLog(EventLogArgs.Level.Debug, "Acquirer ID: 112233");

            // Fixed index text "FF" in a three-byte field.
            Array.Copy(Encoding.ASCII.GetBytes("FF"), 0, d14Command, offset, 2);
            offset += 3;
            TriggerEventLog(EventLogArgs.Level.Debug, "CAPK index: FF");

            // The PIN-related flags are ASCII digit characters (0x30 is '0', 0x38 is '8'), each at
            // the start of a field whose remaining bytes stay zero.
            d14Command[offset] = 0x30;
            offset += 2;
            TriggerEventLog(EventLogArgs.Level.Debug, "PIN Bypass Flag: 0");

            // PIN entry timeout as three ASCII digits, e.g. 30 becomes "030", in a four-byte
            // field.
            Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:000}", _configObj.Terminal.PinEntryTimeout)), 0, d14Command, offset, 3);
            offset += 4;
            TriggerEventLog(EventLogArgs.Level.Debug, "PIN Timeout: " + _configObj.Terminal.PinEntryTimeout);

            d14Command[offset] = 0x30;
            offset += 2;
            TriggerEventLog(EventLogArgs.Level.Debug, "PIN Format: 0");

            d14Command[offset] = 0x38;
            offset += 2;
            TriggerEventLog(EventLogArgs.Level.Debug, "PIN Script Number: 8");

            // The two micro-number fields take three bytes each; the other PIN flags take two.
            d14Command[offset] = 0x30;
            offset += 3;
            TriggerEventLog(EventLogArgs.Level.Debug, "PIN Micro Number: 0");

            d14Command[offset] = 0x30;
            offset += 2;
            TriggerEventLog(EventLogArgs.Level.Debug, "PIN Devri Key Flag: 0");

            d14Command[offset] = 0x30;
            offset += 3;
            TriggerEventLog(EventLogArgs.Level.Debug, "PIN Devri Micro Num: 0");

            d14Command[offset] = 0x31;
            offset += 2;
            TriggerEventLog(EventLogArgs.Level.Debug, "Card Stat Display Flag: 1");

            // Unlike the flags above, the currency exponent is the raw byte 0x02, not the
            // character '2'.
            d14Command[offset] = 0x02;
            offset += 2;
            TriggerEventLog(EventLogArgs.Level.Debug, "Terminal Currency Exp: 2");

            // The issuer-acquirer and display fields are only skipped, so both are sent as zero,
            // matching the 0 written to the log.
            offset += 2;
            TriggerEventLog(EventLogArgs.Level.Debug, "Issuer Acquirer Flag: 0");

            offset += 2;
            TriggerEventLog(EventLogArgs.Level.Debug, "No Display Support: 0");

            // The modify-candidate byte becomes 1 only for the exact AID string A0000000031010
            // with the EMV opt-out setting on; the log reads the byte back, so it shows 0 or 1.
            if (aid.AID == "A0000000031010" && _configObj.EMV.EnableVisaDebitOptOut)
                d14Command[offset] = 0x01;
            TriggerEventLog(EventLogArgs.Level.Debug, "Modify Candidate List: " + (int)d14Command[offset]);
            offset += 2;

            // Three 26-byte fields and three 2-byte fields are sent as zeros; together they bring
            // the final offset to 400.
            offset += 26;
            offset += 26;
            offset += 26;
            offset += 2;
            offset += 2;
            offset += 2;

            // The body length excludes the five-byte header and is stored big-endian over the ##
            // placeholder: 400 - 5 = 395, giving 395 / 256 = 1 and 395 % 256 = 139 (0x8B).
            d14Command[3] = (byte)((offset - 5) / 256);
            d14Command[4] = (byte)((offset - 5) % 256);

            // Only the first offset bytes of the buffer are sent.
            if (!XpiSendMessage(d14Command, offset, "D14 Command"))
                return false;
            // A null reply makes the method return false without touching the status tag.
            var resp1 = XpiRecvMessage(CommandResponseTimeOutValue, "D14", "D14 Response");
            if (resp1 == null)
                return false;
            // _xpiResponseCode is not set in this method; it is read right after the receive, and
            // zero is the only value treated as success.
            TriggerEventLog(EventLogArgs.Level.Debug, "D14 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
            if (_xpiResponseCode != 0)
            {
                TriggerEventLog(EventLogArgs.Level.Debug, "Response Code: Error", true);
                // Status 9 is recorded in the shared tags object before returning false, so the
                // failure is visible beyond the boolean result.
                _tagsObj.SetIntValue(TagsObject.Element.StatusCode, 9);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes one EST record linking a scheme label and RID to an MVT record index. The fields
        /// fill the 125-byte buffer exactly: the final offset is 125, so the patched body length is
        /// 120 (0x00, 0x78).
        /// </summary>
        private bool XpiD15UpdateEstTable(int estRecordIndex, int mvtRecordIndex, string rid, string schemeLabel)
        {
            byte[] d15Command = new byte[125];
            int offset = 0;

            TriggerEventLog(EventLogArgs.Level.Info, "VeriFoneXPI: D15 Update EST Table");

            Array.Copy(Encoding.ASCII.GetBytes("D15##"), 0, d15Command, offset, 5);
            offset += 5;
            // Two ASCII digits for the EST index, followed by four zero bytes.
            Array.Copy(Encoding.ASCII.GetBytes(String.Format(CultureInfo.InvariantCulture, "{0:00}", estRecordIndex)), 0, d15Command, offset, 2);
            offset += 2;
            TriggerEventLog(EventLogArgs.Level.Debug, "EST Record: " + estRecordIndex);

            offset += 4;

            // Scheme label and RID are copied at their own length into 36- and 11-byte fields.
            Array.Copy(Encoding.ASCII.GetBytes(schemeLabel), 0, d15Command, offset, schemeLabel.Length);
            offset += 36;
            TriggerEventLog(EventLogArgs.Level.Debug, "Scheme: " + schemeLabel);

            Array.Copy(Encoding.ASCII.GetBytes(rid), 0, d15Command, offset, rid.Length);
            offset += 11;
            TriggerEventLog(EventLogArgs.Level.Debug, "RID: " + rid);

            // The CSN list field holds the RID text with ".CSN" appended, e.g. RID "ABC" gives
            // "ABC.CSN", in a 32-byte field.
            var csn = rid + ".CSN";
            Array.Copy(Encoding.ASCII.GetBytes(csn), 0, d15Command, offset, csn.Length);
            offset += 32;
            TriggerEventLog(EventLogArgs.Level.Debug, "CSN List: " + csn);

            // The MVT index goes in as a raw byte, not ASCII digits, at the start of a four-byte
            // field; the cast keeps only its low eight bits.
            d15Command[offset] = (byte)mvtRecordIndex;
            offset += 4;
            TriggerEventLog(EventLogArgs.Level.Debug, "EMV (MVT) Table Record: " + mvtRecordIndex);

            // The 31 trailing bytes stay zero and are still sent, because they count toward
            // offset.
            offset += 31;

            d15Command[3] = (byte)((offset - 5) / 256);
            d15Command[4] = (byte)((offset - 5) % 256);

            if (!XpiSendMessage(d15Command, offset, "D15 Command"))
                return false;

            var resp1 = XpiRecvMessage(CommandResponseTimeOutValue, "D15", "D15 Response");
            if (resp1 == null)
                return false;

            TriggerEventLog(EventLogArgs.Level.Debug, "D15 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
            if (_xpiResponseCode != 0)
            {
                TriggerEventLog(EventLogArgs.Level.Debug, "Response Code: Error", true);
                _tagsObj.SetIntValue(TagsObject.Element.StatusCode, 9);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates a table template by name and record count. Unlike D14, D15 and D17 it has no
        /// length placeholder: the eight-byte buffer holds "D16", a two-digit table code and a
        /// three-digit count, and all eight bytes are sent.
        /// </summary>
        private bool XpiD16CreateEstmvtTemplate(string sTable, int iRecords)
        {
            byte[] d16Command = new byte[8];
            int offset = 0;

            TriggerEventLog(EventLogArgs.Level.Info, "VeriFoneXPI: D16 Create EST/MVT Table Template");

            Array.Copy(Encoding.ASCII.GetBytes("D16"), 0, d16Command, offset, 3);
            offset += 3;

            // Table names are matched case-sensitively to codes 01 to 04; any other name returns
            // false before anything is sent, without setting the status tag.
            if (sTable == "EST")
            {
                Array.Copy(Encoding.ASCII.GetBytes("01"), 0, d16Command, offset, 2);
                TriggerEventLog(EventLogArgs.Level.Debug, "Table: EST");
            }
            else if (sTable == "MVT")
            {
                Array.Copy(Encoding.ASCII.GetBytes("02"), 0, d16Command, offset, 2);
                TriggerEventLog(EventLogArgs.Level.Debug, "Table: MVT");
            }
            else if (sTable == "EEST")
            {
                Array.Copy(Encoding.ASCII.GetBytes("03"), 0, d16Command, offset, 2);
                TriggerEventLog(EventLogArgs.Level.Debug, "Table: EEST");
            }
            else if (sTable == "EMVT")
            {
                Array.Copy(Encoding.ASCII.GetBytes("04"), 0, d16Command, offset, 2);
                TriggerEventLog(EventLogArgs.Level.Debug, "Table: EMVT");
            }
            else
                return false;
            offset += 2;
            // Record count as three ASCII digits, e.g. 12 becomes "012".
            Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:000}", iRecords)), 0, d16Command, offset, 3);
            offset += 3;
            TriggerEventLog(EventLogArgs.Level.Debug, "Records: " + iRecords);

            if (!XpiSendMessage(d16Command, offset, "D16 Command"))
                return false;

            // Waits with a fixed 10000.0 timeout instead of CommandResponseTimeOutValue.
            var resp1 = XpiRecvMessage(10000.0, "D16", "D16 Response");
            if (resp1 == null)
                return false;

            TriggerEventLog(EventLogArgs.Level.Debug, "D16 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
            if (_xpiResponseCode != 0)
            {
                TriggerEventLog(EventLogArgs.Level.Debug, "Response Code: Error", true);
                _tagsObj.SetIntValue(TagsObject.Element.StatusCode, 9);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes one contactless EEST record for a contactless AID and links it to an EMVT record
        /// index. An AID outside the listed set throws PTxCoreException from the first switch,
        /// before anything is sent.
        /// </summary>
        private bool XpiD17UpdateEestTable(int eestRecordIndex, int emvtRecordIndex, PTxCoreConfigContactlessAid contactlessAid)
        {
            byte[] d17Command = new byte[125];
            int offset = 0;

            TriggerEventLog(EventLogArgs.Level.Info, "VeriFoneXPI: D17 Update EEST Table");

            Array.Copy(Encoding.ASCII.GetBytes("D17##"), 0, d17Command, offset, 5);
            offset += 5;
            // The EEST index uses three ASCII digits, e.g. 7 becomes "007", while the EMVT index
            // below uses two.
            Array.Copy(Encoding.ASCII.GetBytes(String.Format(CultureInfo.InvariantCulture, "{0:000}", eestRecordIndex)), 0, d17Command, offset, 3);
            offset += 3;
            TriggerEventLog(EventLogArgs.Level.Debug, "EEST Record: " + eestRecordIndex);

            // AID text goes into a 32-byte zero-padded field.
            Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.AID), 0, d17Command, offset, contactlessAid.AID.Length);
            offset += 32;
            TriggerEventLog(EventLogArgs.Level.Debug, "AID: " + contactlessAid.AID);

            Array.Copy(Encoding.ASCII.GetBytes(String.Format(CultureInfo.InvariantCulture, "{0:00}", emvtRecordIndex)), 0, d17Command, offset, 2);
            offset += 2;
            TriggerEventLog(EventLogArgs.Level.Debug, "EMVT Record: " + emvtRecordIndex);

            Array.Copy(Encoding.ASCII.GetBytes("16"), 0, d17Command, offset, 2);
            offset += 2;
            TriggerEventLog(EventLogArgs.Level.Debug, "Max AID Length: 16");

            // The AID must match one of these exact strings; each maps to a two-character
            // application flow code, and several AIDs share a code.
            switch (contactlessAid.AID)
            {
                case "A0000000031010":
                case "A0000000032010":
                case "A0000000033010":
                case "A0000000032020":
                case "A0000000980840":
                    Array.Copy(Encoding.ASCII.GetBytes("06"), 0, d17Command, offset, 2);
                    TriggerEventLog(EventLogArgs.Level.Debug, "Application Flow: 06 - Visa");
                    break;
                case "A0000000041010":
                case "A0000000043060":
                case "A0000000042203":
                    Array.Copy(Encoding.ASCII.GetBytes("01"), 0, d17Command, offset, 2);
                    TriggerEventLog(EventLogArgs.Level.Debug, "Application Flow: 01 - MasterCard");
                    break;
                case "A00000002501":
                    Array.Copy(Encoding.ASCII.GetBytes("02"), 0, d17Command, offset, 2);
                    TriggerEventLog(EventLogArgs.Level.Debug, "Application Flow: 02 - Amex");
                    break;
                case "A0000000651010":
                    Array.Copy(Encoding.ASCII.GetBytes("14"), 0, d17Command, offset, 2);
                    TriggerEventLog(EventLogArgs.Level.Debug, "Application Flow: 14 - JCB");
                    break;
                case "A0000001523010":
                case "A0000001524010":
                case "A0000003241010":
                    Array.Copy(Encoding.ASCII.GetBytes("13"), 0, d17Command, offset, 2);
                    TriggerEventLog(EventLogArgs.Level.Debug, "Application Flow: 13 - Discover");
                    break;
                case "A0000002771010":
                    Array.Copy(Encoding.ASCII.GetBytes("21"), 0, d17Command, offset, 2);
                    TriggerEventLog(EventLogArgs.Level.Debug, "Application Flow: 21 - Interac");
                    break;
                case "A000000333010101":
                case "A000000333010102":
                case "A000000333010103":
                case "A000000333010108":
                    Array.Copy(Encoding.ASCII.GetBytes("00"), 0, d17Command, offset, 2);
                    TriggerEventLog(EventLogArgs.Level.Debug, "Application Flow: 00 - UnionPay");
                    break;
                default:
                    throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTxCoreUnsupportedAID) + ": " + contactlessAid.AID);
            }
            offset += 2;

            // The partial name flag is always the character '1', in a single byte.
            d17Command[offset++] = 0x31;
            TriggerEventLog(EventLogArgs.Level.Debug, "Partial Name Flag: 1");

            // The account selection flag is '1' only when the AID's CardType is the refund
            // transaction class, otherwise '0'.
            if (contactlessAid.CardType == PTxCore.TxnClass.Refund)
                d17Command[offset] = 0x31;
            else
                d17Command[offset] = 0x30;
            TriggerEventLog(EventLogArgs.Level.Debug, "Account Selection Flag: " + ((char)d17Command[offset]).ToString());
            offset++;

            // Second lookup on the same AIDs: every listed AID sets the contactless-enabled byte
            // to '1' and picks a three-digit transaction scheme code, some codes shared across
            // AIDs.
            var transactionScheme = "000";
            switch (contactlessAid.AID)
            {
                case "A0000000031010":
                case "A0000000032010":
                case "A0000000033010":
                case "A0000000032020":
                case "A0000000980840":
                    d17Command[offset] = 0x31;
                    transactionScheme = "192";
                    break;
                case "A0000000041010":
                    d17Command[offset] = 0x31;
                    transactionScheme = "193";
                    break;
                case "A0000000043060":
                case "A0000000042203":
                    d17Command[offset] = 0x31;
                    transactionScheme = "080";
                    break;
                case "A00000002501":
                    d17Command[offset] = 0x31;
                    transactionScheme = "194";
                    break;
                case "A0000000651010":
                    d17Command[offset] = 0x31;
                    transactionScheme = "224";
                    break;
                case "A0000001523010":
                case "A0000001524010":
                    d17Command[offset] = 0x31;
                    transactionScheme = "192";
                    break;
                case "A0000003241010":
                    d17Command[offset] = 0x31;
                    transactionScheme = "192";
                    break;
                case "A0000002771010":
                    d17Command[offset] = 0x31;
                    transactionScheme = "128";
                    break;
                case "A000000333010101":
                case "A000000333010102":
                case "A000000333010103":
                case "A000000333010108":
                    d17Command[offset] = 0x31;
                    transactionScheme = "164";
                    break;
                default:
                    throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PTxCoreUnsupportedAID) + ": " + contactlessAid.AID);
            }
            TriggerEventLog(EventLogArgs.Level.Debug, "Contactless Enabled: " + ((char)d17Command[offset]).ToString());
            offset++;

            Array.Copy(Encoding.ASCII.GetBytes(transactionScheme), 0, d17Command, offset, 3);
            offset += 3;
            TriggerEventLog(EventLogArgs.Level.Debug, "Transaction Scheme: " + transactionScheme);

            // App version text in a four-byte field ends the record.
            Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.AppVersion), 0, d17Command, offset, contactlessAid.AppVersion.Length);
            offset += 4;
            TriggerEventLog(EventLogArgs.Level.Debug, "App Version: " + contactlessAid.AppVersion);

            // For a listed AID the offset here is 5 + 3 + 32 + 2 + 2 + 2 + 1 + 1 + 1 + 3 + 4 = 56,
            // so the length bytes become 0x00 and 0x33 (51).
            d17Command[3] = (byte)((offset - 5) / 256);
            d17Command[4] = (byte)((offset - 5) % 256);

            if (!XpiSendMessage(d17Command, offset, "D17 Command"))
                return false;

            var resp1 = XpiRecvMessage(CommandResponseTimeOutValue, "D17", "D17 Response");
            if (resp1 == null)
                return false;

            TriggerEventLog(EventLogArgs.Level.Debug, "D17 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
            if (_xpiResponseCode != 0)
            {
                TriggerEventLog(EventLogArgs.Level.Debug, "Response Code: Error", true);
                _tagsObj.SetIntValue(TagsObject.Element.StatusCode, 9);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Initializes the contactless reader from the contactless terminal capabilities. It sends
        /// 27 of the 32 buffer bytes with no length field: "D18", two six-character capability
        /// strings and twelve zero digits for the floor limit.
        /// </summary>
        private bool XpiD18InitializeCtlsReader()
        {
            byte[] d18Command = new byte[32];

            int offset = 0;

            // The capability text is parsed into bytes and the second byte is forced to 0x08, e.g.
            // bytes E0 F8 C8 become E0 08 C8; the first three bytes are turned back into text for
            // the below-floor-limit field.
            var hexArrayFloorLimit = B2Utilities.StringToHexArray(_configObj.Contactless.TerminalCapabilities);
            hexArrayFloorLimit[1] = 0x08;
            var floorLimitTerminalCap = B2Utilities.HexArrayToString(hexArrayFloorLimit, 0, 3);

            TriggerEventLog(EventLogArgs.Level.Info, "VeriFoneXPI: D18 Initialize CTLS Reader");

            Array.Copy(Encoding.ASCII.GetBytes("D18"), 0, d18Command, offset, 3);
            offset += 3;

            // Both capability fields copy exactly six ASCII bytes, so a source string shorter than
            // six characters makes Array.Copy throw.
            Array.Copy(Encoding.ASCII.GetBytes(floorLimitTerminalCap), 0, d18Command, offset, 6);
            offset += 6;
            TriggerEventLog(EventLogArgs.Level.Debug, "Below Floor Limit Terminal Capabilities: " + floorLimitTerminalCap);

            Array.Copy(Encoding.ASCII.GetBytes(_configObj.Contactless.TerminalCapabilities), 0, d18Command, offset, 6);
            offset += 6;
            TriggerEventLog(EventLogArgs.Level.Debug, "Above Floor Limit Terminal Capabilities: " + _configObj.Contactless.TerminalCapabilities);

            Array.Copy(Encoding.ASCII.GetBytes("000000000000"), 0, d18Command, offset, 12);
            offset += 12;
            TriggerEventLog(EventLogArgs.Level.Debug, "Floor Limit: 000000000000");

            if (!XpiSendMessage(d18Command, offset, "D18 Command"))
                return false;

            // Waits with a fixed 20000.0 timeout, twice the D16 wait.
            var resp1 = XpiRecvMessage(20000.0, "D18", "D18 Response");
            if (resp1 == null)
                return false;

            TriggerEventLog(EventLogArgs.Level.Debug, "D18 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
            if (_xpiResponseCode != 0)
            {
                TriggerEventLog(EventLogArgs.Level.Debug, "Response Code: Error", true);
                _tagsObj.SetIntValue(TagsObject.Element.StatusCode, 9);
                return false;
            }
            return true;
        }
        #endregion
    }
}
