/*
 * Builds one record update for the PIN pad's contactless EMVT table, sends it as a D19 command and
 * checks the device's reply. The command is laid out in a byte buffer by a write cursor that moves
 * over fixed-width ASCII fields in this order: a header, the EMVT record index, a block for the
 * card scheme chosen by AID, the MVT index, terminal capabilities, additional capabilities, and
 * the country and currency codes. At the end, two placeholder bytes in the header are overwritten
 * with the body length. GetSchemeLabel supplies the group name at the start of the scheme block.
 * Amount limits and TACs come from the AID entry passed in, while capabilities and merchant codes
 * come from the shared _configObj.
 */
using System;
using System.Globalization;
using System.Text;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
    public partial class VeriFoneXPIPINPad : PINPadBase, IPINPad
    {
        /// <summary>
        /// Returns true only when the command is sent, a D19 reply arrives and its response code is
        /// zero. A failed send, a missing reply or a non-zero code returns false. An AID that no
        /// case matches throws instead of returning false, so callers must handle both outcomes.
        /// </summary>
        private bool XpiD19UpdateEmvtTable(int emvtRecordIndex, int mvtRecordIndex, PTxCoreConfigContactlessAid contactlessAid)
        {
            // The buffer has a fixed size of 200 bytes and starts zeroed, so any unused part of a
            // padded field, such as the group name, is sent as 0x00 bytes. The fields written
            // below add up to 90 bytes plus three times ManualEntryMinDigits.
            byte[] cmdBuf = new byte[200];
            // pos is the write cursor. Each field is copied at pos, and pos then moves by that
            // field's fixed width, so at the end pos equals the full command length that is sent.
            int pos = 0;

            TriggerEventLog(EventLogArgs.Level.Debug, "VeriFoneXPI: D19 Update EMVT Table");

            // Command ID = D19
            Array.Copy(Encoding.ASCII.GetBytes("D19##"), 0, cmdBuf, pos, 5);
            // The two "##" bytes at offsets 3 and 4 are placeholders that are later overwritten
            // with the binary body length, so this header must stay exactly five bytes long.
            pos += 5;

            // EMVT Table Index
            Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:000}", emvtRecordIndex)), 0, cmdBuf, pos, 3);
            // Only the first three characters of the formatted index are copied, so indexes from 0
            // to 999 fit: 7 is sent as "007", while 1234 would be cut to "123".
            pos += 3;
            TriggerEventLog(EventLogArgs.Level.Detail, "EMVT Record: " + emvtRecordIndex);

            // The label is looked up before the switch. For an unmatched AID, GetSchemeLabel
            // returns the AID itself, but the default case below throws before that label is ever
            // written.
            string GroupName = GetSchemeLabel(contactlessAid.AID);
            // Every case group writes the same layout: a 20-byte group name, three amount fields
            // (floor limit, CVM required limit, transaction limit), three 10-character TAC fields
            // and an 8-character TTQ. The groups differ only in where the values come from: the
            // AID entry, fixed zero strings, or a TTQ helper. AIDs are matched as exact strings,
            // so any difference in case or length falls through to the default and throws.
            switch (contactlessAid.AID)
            {
                case "A0000000031010": // Visa
                case "A0000000032010": // VisaElectron
                case "A0000000033010": // Visa Interlink
                case "A0000000032020": // Visa Debit
                case "A0000000980840": // VisaHidden
                    Array.Copy(Encoding.ASCII.GetBytes(GroupName), 0, cmdBuf, pos, GroupName.Length);
                    // The name field is always 20 bytes wide whatever the label's length. Labels
                    // from GetSchemeLabel are at most ten characters, and the rest of the field
                    // keeps its zero bytes.
                    pos += 20;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Group Name: " + GroupName);

                    // Contactless Floor Limit
                    string VisaFloorLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", contactlessAid.OfflineFloorLimit);
                    // The "0000" format pads to at least four digits, so a floor limit of 25
                    // becomes "0025", while 150000 stays "150000" and is copied in full.
                    Array.Copy(Encoding.ASCII.GetBytes(VisaFloorLimit), 0, cmdBuf, pos, VisaFloorLimit.Length);
                    // The cursor moves by ManualEntryMinDigits, not by the string's length, so
                    // that member sets the width of each of the three amount fields in every case
                    // group.
                    pos += ManualEntryMinDigits;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless Floor Limit: " + contactlessAid.OfflineFloorLimit);

                    // Required Amount
                    string VisaCvmRequiredLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", contactlessAid.CvmRequiredLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(VisaCvmRequiredLimit), 0, cmdBuf, pos, VisaCvmRequiredLimit.Length);
                    pos += ManualEntryMinDigits;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless CVM Required Amount: " + contactlessAid.CvmRequiredLimit);

                    // Contactless Transaction Limit (total amount)
                    int VisaContactlessTransactionLimit = contactlessAid.ContactlessTransactionLimit;
                    // A limit of zero or less is replaced by eight nines, the largest eight-digit
                    // value. So 0 or -1 is sent as "99999999", while 5000 is sent as "5000".
                    if (contactlessAid.ContactlessTransactionLimit <= 0)
                        VisaContactlessTransactionLimit = 99999999; // change to high ##

                    string VisaSchemeLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", VisaContactlessTransactionLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(VisaSchemeLimit), 0, cmdBuf, pos, VisaSchemeLimit.Length);
                    pos += ManualEntryMinDigits;
                    // This log line prints the configured limit, not the substituted one, so a
                    // logged 0 means "99999999" was actually sent.
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless Transaction Limit: " + contactlessAid.ContactlessTransactionLimit);

                    // Contactless TAC Default, terminal behavior
                    string VisaTACDefault = "0000000000";
                    // This case group ignores the AID's TAC settings and sends ten "0" characters
                    // for each of the default, denial and online TAC fields, reusing the same
                    // string for all three.
                    Array.Copy(Encoding.ASCII.GetBytes(VisaTACDefault), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Default: " + VisaTACDefault);

                    // Contactless TAC Denial, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(VisaTACDefault), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Denial: " + VisaTACDefault);

                    // Contactless TAC Online, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(VisaTACDefault), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Default: " + VisaTACDefault);

                    // Become the TTQ
                    string VisaTTQ = PTxCore.SetVisaTTQ( _configObj.EMV.TerminalCapabilities, _configObj.Contactless.TerminalCapabilities, contactlessAid.OfflineFloorLimit, contactlessAid.EnableMobileDeviceCvm);
                    // The helper derives the TTQ from the contact and contactless terminal
                    // capabilities, the floor limit and the mobile-device CVM flag. Exactly eight
                    // characters are copied, so the returned string must be at least eight long.
                    Array.Copy(Encoding.ASCII.GetBytes(VisaTTQ), 0, cmdBuf, pos, 8);
                    pos += 8;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Visa TTQ: " + VisaTTQ);
                    break;
                case "A0000000041010": // MasterCard
                case "A0000000043060": // Maestro
                case "A0000000042203": // US Maestro
                    Array.Copy(Encoding.ASCII.GetBytes(GroupName), 0, cmdBuf, pos, GroupName.Length);
                    pos += 20;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Group Name: " + GroupName);

                    // Contactless Floor Limit
                    string MastercardFloorLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", contactlessAid.OfflineFloorLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(MastercardFloorLimit), 0, cmdBuf, pos, MastercardFloorLimit.Length);
                    pos += ManualEntryMinDigits;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless Floor Limit: " + contactlessAid.OfflineFloorLimit);

                    // Required Amount
                    string MastercardCvmRequiredLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", contactlessAid.CvmRequiredLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(MastercardCvmRequiredLimit), 0, cmdBuf, pos, MastercardCvmRequiredLimit.Length);
                    pos += ManualEntryMinDigits;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless CVM Required Amount: " + contactlessAid.CvmRequiredLimit);

                    // Contactless Transaction Allowed Amount (total amount)
                    int MastercardContactlessTransactionLimit = contactlessAid.ContactlessTransactionLimit;
                    if (contactlessAid.ContactlessTransactionLimit <= 0) // Round Up RCTL to All 9's for 8 digit support
                        MastercardContactlessTransactionLimit = 99999999;

                    string MastercardSchemeLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", MastercardContactlessTransactionLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(MastercardSchemeLimit), 0, cmdBuf, pos, MastercardSchemeLimit.Length);
                    pos += ManualEntryMinDigits;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless Transaction Allowed Amount: " + MastercardContactlessTransactionLimit);

                    // Contactless TAC Default, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.TACDefault), 0, cmdBuf, pos, 10);
                    // In this case group the TACs come from the AID entry. Exactly ten characters
                    // of each are copied, so a TAC string shorter than ten makes Array.Copy throw
                    // an ArgumentException, and a longer one is cut to ten.
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Default: " + contactlessAid.TACDefault);

                    // Contactless TAC Denial, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.TACDenial), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Denial: " + contactlessAid.TACDenial);

                    // Contactless TAC Online, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.TACOnline), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Default: " + contactlessAid.TACOnline);

                    // Become the TTQ
                    string MastercardTTQ = "00000000";
                    // This group sends a fixed TTQ of eight "0" characters instead of calling a
                    // helper. Only three case groups compute a TTQ; the other four use this fixed
                    // value.
                    Array.Copy(Encoding.ASCII.GetBytes(MastercardTTQ), 0, cmdBuf, pos, 8);
                    pos += 8;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Visa TTQ: " + MastercardTTQ);
                    break;
                // This AID has twelve characters, shorter than the others. It is the AID that
                // matches the "A000000025" prefix test applied after the switch.
                case "A00000002501": // American Express
                    Array.Copy(Encoding.ASCII.GetBytes(GroupName), 0, cmdBuf, pos, GroupName.Length);
                    pos += 20;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Group Name: " + GroupName);

                    // Contactless Floor Limit
                    string AmexFloorLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", contactlessAid.OfflineFloorLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(AmexFloorLimit), 0, cmdBuf, pos, AmexFloorLimit.Length);
                    pos += ManualEntryMinDigits;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless Floor Limit: " + contactlessAid.OfflineFloorLimit);

                    // Required Amount
                    string AmexCvmRequiredLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", contactlessAid.CvmRequiredLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(AmexCvmRequiredLimit), 0, cmdBuf, pos, AmexCvmRequiredLimit.Length);
                    pos += ManualEntryMinDigits;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless CVM Required Amount: " + contactlessAid.CvmRequiredLimit);

                    // Contactless Transaction Allowed Amount (total amount)
                    int AmexContactlessTransactionLimit = contactlessAid.ContactlessTransactionLimit;
                    // The increment is applied to the local copy, but the zero check below reads
                    // the original config value. With EnableFormAgent set, a limit of 5000 is sent
                    // as "5001". A limit of 0 first becomes 1 and is then still replaced by
                    // 99999999.
                    if (_driverProperties.EnableFormAgent == true) // Pure amount * for formAgent in a theoretical formAgent transaction
                        AmexContactlessTransactionLimit += 1;

                    if (contactlessAid.ContactlessTransactionLimit <= 0) // Round Up RCTL to All 9's for 8 digit support
                        AmexContactlessTransactionLimit = 99999999;  // change to high ##

                    string AmexSchemeLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", AmexContactlessTransactionLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(AmexSchemeLimit), 0, cmdBuf, pos, AmexSchemeLimit.Length);
                    pos += ManualEntryMinDigits;
                    // Unlike the first case group, this log line prints the value actually sent,
                    // so the adjusted 5001 appears here.
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless Transaction Allowed Amount: " + AmexContactlessTransactionLimit);

                    // Contactless TAC Default, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.TACDefault), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Default: " + contactlessAid.TACDefault);

                    // Contactless TAC Denial, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.TACDenial), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Denial: " + contactlessAid.TACDenial);

                    // Contactless TAC Online, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.TACOnline), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Default: " + contactlessAid.TACOnline);

                    // Become the TTQ
                    string AmexTTQ = "00000000";
                    Array.Copy(Encoding.ASCII.GetBytes(AmexTTQ), 0, cmdBuf, pos, 8);
                    pos += 8;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Visa TTQ: " + AmexTTQ);
                    break;
                case "A0000000651010": // JCB
                    Array.Copy(Encoding.ASCII.GetBytes(GroupName), 0, cmdBuf, pos, GroupName.Length);
                    pos += 20;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Group Name: " + GroupName);

                    // Contactless Floor Limit
                    string JCBFloorLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", contactlessAid.OfflineFloorLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(JCBFloorLimit), 0, cmdBuf, pos, JCBFloorLimit.Length);
                    pos += ManualEntryMinDigits;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless Floor Limit: " + contactlessAid.OfflineFloorLimit);

                    // Required Amount
                    string JCBCvmRequiredLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", contactlessAid.CvmRequiredLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(JCBCvmRequiredLimit), 0, cmdBuf, pos, JCBCvmRequiredLimit.Length);
                    pos += ManualEntryMinDigits;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless CVM Required Amount: " + contactlessAid.CvmRequiredLimit);

                    // Contactless Transaction Allowed Amount (total amount)
                    int JCBContactlessTransactionLimit = contactlessAid.ContactlessTransactionLimit;
                    if (contactlessAid.ContactlessTransactionLimit <= 0) // Round Up RCTL to All 9's for 8 digit support
                        JCBContactlessTransactionLimit = 99999999;  // change to high ##

                    string JCBSchemeLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", JCBContactlessTransactionLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(JCBSchemeLimit), 0, cmdBuf, pos, JCBSchemeLimit.Length);
                    pos += ManualEntryMinDigits;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless Transaction Allowed Amount: " + JCBContactlessTransactionLimit);

                    // Contactless TAC Default, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.TACDefault), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Default: " + contactlessAid.TACDefault);

                    // Contactless TAC Denial, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.TACDenial), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Denial: " + contactlessAid.TACDenial);

                    // Contactless TAC Online, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.TACOnline), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Default: " + contactlessAid.TACOnline);

                    // Become the TTQ
                    string JCBTTQ = "00000000";
                    Array.Copy(Encoding.ASCII.GetBytes(JCBTTQ), 0, cmdBuf, pos, 8);
                    pos += 8;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Visa TTQ: " + JCBTTQ);
                    break;
                case "A0000001523010": // Discover
                case "A0000001524010": // Discover Zip
                case "A0000003241010": // Secondary Discover AID
                    Array.Copy(Encoding.ASCII.GetBytes(GroupName), 0, cmdBuf, pos, GroupName.Length);
                    pos += 20;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Group Name: " + GroupName);

                    // Contactless Floor Limit
                    string DiscoverFloorLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", contactlessAid.OfflineFloorLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(DiscoverFloorLimit), 0, cmdBuf, pos, DiscoverFloorLimit.Length);
                    // In this case group each log call comes before the cursor move and prints the
                    // padded string, so a floor limit of 25 is logged as "0025" rather than 25.
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless Floor Limit: " + DiscoverFloorLimit);
                    pos += ManualEntryMinDigits;

                    // Required Amount
                    string DiscoverCvmRequiredLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", contactlessAid.CvmRequiredLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(DiscoverCvmRequiredLimit), 0, cmdBuf, pos, DiscoverCvmRequiredLimit.Length);
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless CVM Required Amount: " + DiscoverCvmRequiredLimit);
                    pos += ManualEntryMinDigits;

                    // Contactless Transaction Allowed Amount (total amount)
                    int DiscoverContactlessTransactionLimit = contactlessAid.ContactlessTransactionLimit;
                    if (contactlessAid.ContactlessTransactionLimit <= 0) // Round Up RCTL to All 9's for 8 digit support
                        DiscoverContactlessTransactionLimit = 99999999; // change to high ##

                    string DiscoverSchemeLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", DiscoverContactlessTransactionLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(DiscoverSchemeLimit), 0, cmdBuf, pos, DiscoverSchemeLimit.Length);
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless Transaction Allowed Amount: " + DiscoverContactlessTransactionLimit);
                    pos += ManualEntryMinDigits;

                    // Contactless TAC Default, terminal behavior
                    string DiscoverTACDefault = "0000000000";
                    // As in the first case group, the configured TACs are ignored here and ten "0"
                    // characters are sent for all three TAC fields.
                    Array.Copy(Encoding.ASCII.GetBytes(DiscoverTACDefault), 0, cmdBuf, pos, 10);
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Default: " + DiscoverTACDefault);
                    pos += 10;

                    // Contactless TAC Denial, terminal behavior 
                    Array.Copy(Encoding.ASCII.GetBytes(DiscoverTACDefault), 0, cmdBuf, pos, 10);
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Denial: " + DiscoverTACDefault);
                    pos += 10;

                    // Contactless TAC Online, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(DiscoverTACDefault), 0, cmdBuf, pos, 10);
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Online: " + DiscoverTACDefault);
                    pos += 10;

                    // Become the TTQ
                    string DiscoverDpasTTQ = PTxCore.SetDiscoverDpasTTQ(_configObj.EMV.TerminalCapabilities, _configObj.Contactless.TerminalCapabilities, contactlessAid.OfflineFloorLimit, contactlessAid.EnableMobileDeviceCvm);
                    // This helper takes the same four inputs as the first case group's TTQ helper:
                    // both capability strings, the floor limit and the mobile-device CVM flag.
                    Array.Copy(Encoding.ASCII.GetBytes(DiscoverDpasTTQ), 0, cmdBuf, pos, 8);
                    pos += 8;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Discover TTQ: " + DiscoverDpasTTQ);
                    break;
                case "A0000002771010": // INTERAC
                    Array.Copy(Encoding.ASCII.GetBytes(GroupName), 0, cmdBuf, pos, GroupName.Length);
                    pos += 20;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Group Name: " + GroupName);

                    // Contactless Floor Limit
                    string InteracFloorLimit = "0000";
                    // This case group sends "0000" in all three amount fields whatever limits the
                    // AID entry holds. Each string is four characters long, but the cursor still
                    // moves by ManualEntryMinDigits.
                    Array.Copy(Encoding.ASCII.GetBytes(InteracFloorLimit), 0, cmdBuf, pos, InteracFloorLimit.Length);
                    pos += ManualEntryMinDigits;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless Floor Limit: " + InteracFloorLimit);

                    // Required Amount
                    string InteracCvmRequiredLimit = "0000";
                    Array.Copy(Encoding.ASCII.GetBytes(InteracCvmRequiredLimit), 0, cmdBuf, pos, InteracCvmRequiredLimit.Length);
                    pos += ManualEntryMinDigits;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless CVM Required Amount: " + InteracCvmRequiredLimit);

                    // Contactless Transaction Allowed Amount (total amount)
                    string InteracSchemeLimit = "0000";
                    Array.Copy(Encoding.ASCII.GetBytes(InteracSchemeLimit), 0, cmdBuf, pos, InteracSchemeLimit.Length);
                    pos += ManualEntryMinDigits;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless Transaction Allowed Amount: " + InteracSchemeLimit);

                    // Contactless TAC Default, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.TACDefault), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Default: " + contactlessAid.TACDefault);

                    // Contactless TAC Denial, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.TACDenial), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Denial: " + contactlessAid.TACDenial);

                    // Contactless TAC Online, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.TACOnline), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Default: " + contactlessAid.TACOnline);

                    // Become the TTQ
                    string InteracTTQ = "00000000";
                    Array.Copy(Encoding.ASCII.GetBytes(InteracTTQ), 0, cmdBuf, pos, 8);
                    pos += 8;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Visa TTQ: " + InteracTTQ);
                    break;
                case "A000000333010101":  // UnionPay Debit
                case "A000000333010102":  // UnionPay Credit
                case "A000000333010103":  // UnionPay Quasi-Credit
                case "A000000333010108":  // UnionPay Secondary Debit AID
                    Array.Copy(Encoding.ASCII.GetBytes(GroupName), 0, cmdBuf, pos, GroupName.Length);
                    pos += 20;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Group Name: " + GroupName);

                    // Contactless Floor Limit
                    string UnionPayFloorLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", contactlessAid.OfflineFloorLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(UnionPayFloorLimit), 0, cmdBuf, pos, UnionPayFloorLimit.Length);
                    pos += ManualEntryMinDigits;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless Floor Limit: " + contactlessAid.OfflineFloorLimit);

                    // Required Amount
                    string UnionPayCvmRequiredLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", contactlessAid.CvmRequiredLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(UnionPayCvmRequiredLimit), 0, cmdBuf, pos, UnionPayCvmRequiredLimit.Length);
                    pos += ManualEntryMinDigits;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless CVM Required Amount: " + contactlessAid.CvmRequiredLimit);

                    // Contactless Transaction Allowed Amount (total amount)
                    int UnionPayContactlessTransactionLimit = contactlessAid.ContactlessTransactionLimit;
                    if (contactlessAid.ContactlessTransactionLimit <= 0) // Round Up RCTL to All 9's for 8 digit support
                        UnionPayContactlessTransactionLimit = 99999999; // change to high ##

                    string UnionPaySchemeLimit = string.Format(CultureInfo.InvariantCulture, "{0:0000}", UnionPayContactlessTransactionLimit);
                    Array.Copy(Encoding.ASCII.GetBytes(UnionPaySchemeLimit), 0, cmdBuf, pos, UnionPaySchemeLimit.Length);
                    pos += ManualEntryMinDigits;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless Transaction Allowed Amount: " + UnionPayContactlessTransactionLimit);

                    // Contactless TAC Default, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.TACDefault), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Default: " + contactlessAid.TACDefault);

                    // Contactless TAC Denial, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.TACDenial), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Denial: " + contactlessAid.TACDenial);

                    // Contactless TAC Online, terminal behavior
                    Array.Copy(Encoding.ASCII.GetBytes(contactlessAid.TACOnline), 0, cmdBuf, pos, 10);
                    pos += 10;
                    TriggerEventLog(EventLogArgs.Level.Detail, "Contactless TAC Default: " + contactlessAid.TACOnline);

                    // Become the TTQ
                    string UnionPayTTQ = PTxCore.SetUnionPayTTQ(_configObj.EMV.TerminalCapabilities, contactlessAid.EnableMobileDeviceCvm);
                    // This helper uses only the contact terminal capabilities and the
                    // mobile-device CVM flag; it does not use the contactless capabilities or the
                    // floor limit.
                    Array.Copy(Encoding.ASCII.GetBytes(UnionPayTTQ), 0, cmdBuf, pos, 8);
                    pos += 8;
                    TriggerEventLog(EventLogArgs.Level.Detail, "UnionPay TTQ: " + UnionPayTTQ);
                    break;
                default: // AID not recognized
                    // An unrecognised AID aborts the update with an exception that carries the
                    // operator entry-error text and the AID. Nothing has been sent to the pad at
                    // this point, and the PINPadResponse tag is left untouched.
                    throw (new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.EntryError) + ": " + contactlessAid.AID));
            } // switch (contactlessAid.AID)

            // MVT Table Index
            Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:00}", mvtRecordIndex)), 0, cmdBuf, pos, 2);
            // Only two characters are copied, so MVT indexes from 0 to 99 fit: 5 is sent as "05",
            // while 123 would be cut to "12".
            pos += 2;
            TriggerEventLog(EventLogArgs.Level.Detail, "MVT Table index: " + mvtRecordIndex);

            // Terminal Capabilities - VISA CL 2.5 DataElement: 9F33, Len:3 = E0 B0 A8 || Visa 2.6 Capabilities 08,20,08
            // --contains Online PIN capability, offline PIN capability
            if(contactlessAid.AID.Substring(0,10) == "A000000025" && contactlessAid.EnableMobileDeviceCvm == true)
            {
                // This branch is taken only for an AID whose first ten characters are "A000000025"
                // and whose mobile-device CVM flag is set. Every AID that gets past the switch has
                // at least twelve characters, so Substring(0, 10) cannot fail here. The configured
                // hex string is parsed to bytes, one bit is set, and the bytes are turned back
                // into hex.
                byte[] TermCapBytes = B2Utilities.StringToHexArray(_configObj.Contactless.TerminalCapabilities);
                // Example: a configured value of "E06808" gives the bytes E0 68 08. Since 0x68 |
                // 0x80 = 0xE8, "E0E808" is sent. If that bit is already set, the value goes out
                // unchanged. The config string must hold at least two bytes, or this index is out
                // of range.
                TermCapBytes[1] |= 0x80;

                string TermCap = B2Utilities.HexArrayToString(TermCapBytes, 0, TermCapBytes.Length);
                Array.Copy(Encoding.ASCII.GetBytes(TermCap), 0, cmdBuf, pos, TermCap.Length);
                // The cursor moves a fixed six characters, the hex form of three bytes, whatever
                // length the converted string has.
                pos += 6;
                TriggerEventLog(EventLogArgs.Level.Detail, "Terminal Capability " + TermCap);
            }
            else
            {
                Array.Copy(Encoding.ASCII.GetBytes(_configObj.Contactless.TerminalCapabilities), 0, cmdBuf, pos, _configObj.Contactless.TerminalCapabilities.Length);
                // Outside that special case the configured capability text is sent as it is, in
                // the same six-character field.
                pos += 6;
                TriggerEventLog(EventLogArgs.Level.Detail, "Terminal Capability " + _configObj.Contactless.TerminalCapabilities);
            }

            // Additional Terminal Capabilities - VISA CL 6 DataElement: 9F40, Len:5 = E000F0A001 || Visa 2.6 values = 6000F0F001
            Array.Copy(Encoding.ASCII.GetBytes(_configObj.Contactless.AddTerminalCapabilities), 0, cmdBuf, pos, _configObj.Contactless.AddTerminalCapabilities.Length);
            // Ten characters are reserved here, the hex form of five bytes, matching the example
            // values in the comment above.
            pos += 10;
            TriggerEventLog(EventLogArgs.Level.Detail, "Add Terminal Capabilties: " + _configObj.Contactless.AddTerminalCapabilities);

            // Country Code
            string countryCode = string.Format(CultureInfo.InvariantCulture, "{0:000}", (int)_configObj.Merchant.CountryCode);
            // The merchant's CountryCode is cast to its integer value and written as three digits,
            // so 36 becomes "036". Only three bytes are copied, so values above 999 would be cut.
            Array.Copy(Encoding.ASCII.GetBytes(countryCode), 0, cmdBuf, pos, 3);
            pos += 3;
            TriggerEventLog(EventLogArgs.Level.Detail, "Country Code: " + countryCode);

            // Currency Code
            string currencyCode = string.Format(CultureInfo.InvariantCulture, "{0:000}", (int)_configObj.Merchant.CurrencyCode);
            // The currency code follows the same three-digit rule, so 8 becomes "008" and 840
            // stays "840".
            Array.Copy(Encoding.ASCII.GetBytes(currencyCode), 0, cmdBuf, pos, 3);
            pos += 3;
            TriggerEventLog(EventLogArgs.Level.Detail, "Currency Code: " + currencyCode);

            // Update Length
            cmdBuf[3] = (byte)((pos - 5) / 256);
            // Bytes 3 and 4 replace the "##" placeholders with the body length, which is pos minus
            // the five header bytes, as a big-endian 16-bit binary value. For example, if pos ends
            // at 120, the body is 115 bytes, so byte 3 is 0x00 and byte 4 is 0x73. These bytes
            // must be filled only after every field is written.
            cmdBuf[4] = (byte)((pos - 5) % 256);

            // Send Command
            if (!XpiSendMessage(cmdBuf, pos, "D19 Command"))
                return false;

            // Receive Response
            byte[] respMsg = XpiRecvMessage(CommandResponseTimeOutValue, "D19", "D19 Response");
            // The send passes pos as the length, so only the filled part of the 200-byte buffer
            // goes out, and a failed send returns before any reply is awaited. A null reply also
            // returns false without touching the PINPadResponse tag.
            if (respMsg == null)
                return false;

            // _xpiResponseCode is class state and is not read from respMsg here. The check depends
            // on it holding the code for this D19 reply, so nothing may change it between the
            // receive and this point.
            TriggerEventLog(EventLogArgs.Level.Detail, "D19 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
            if (_xpiResponseCode != 0)
            {
                TriggerEventLog(EventLogArgs.Level.Detail, "Response Code: Error", true);
                // Only a non-zero device response code sets PINPadResponse to Error. A send
                // failure or a missing reply returns false and leaves the tag unchanged, so
                // callers can tell a device rejection from a transport failure.
                _tagsObj.SetIntValue(TagsObject.Element.PINPadResponse, PINPadBase.Response.Error);
                return false;
            }
            // Success depends only on a non-null reply and a zero response code; the rest of the
            // reply's content is not examined.
            return true;
        }

        /// <summary>
        /// Maps an AID to the group name written at the start of the scheme block. Several AIDs can
        /// share a label, yet AIDs handled by one case group can get different labels: the second
        /// case group's three AIDs map to three different names. The method is static and reads no
        /// instance state.
        /// </summary>
        private static string GetSchemeLabel(string aid)
        {
            switch (aid)
            {
                case "A0000000031010":
                case "A0000000032010":
                case "A0000000033010":
                case "A0000000032020":
                case "A0000000980840":
                    return "VISA";
                case "A0000000041010":
                    return "MASTERCARD";
                case "A0000000043060":
                    return "MAESTRO";
                case "A0000000042203":
                    return "USMAESTRO";
                case "A00000002501":
                    return "AMEX";
                case "A0000000651010":
                    return "JCB";
                case "A0000001523010":
                case "A0000001524010":
                case "A0000003241010":
                    return "DISCOVER";
                case "A0000002771010":
                    return "INTERAC";
                case "A000000333010101":
                case "A000000333010102":
                case "A000000333010103":
                case "A000000333010108":
                    return "UNIONPAY";
                default:
                    // An AID with no label is returned unchanged. XpiD19UpdateEmvtTable throws for
                    // such AIDs before it writes the label, so this fallback value is never sent
                    // by that method.
                    return aid;
            }
        }
    } // class VeriFoneXPIPINPad
}
