/*
 * Builds and sends VeriFone XPI commands that load contactless scheme table records (D20, D21,
 * D23), send EMV option flags (D25) and prompt text (D30), and run a Z52 prompt that collects card
 * number and PIN data. Each method fills a local byte buffer from left to right, using iMsgSize as
 * the write offset. It then calls XpiSendMessage and XpiRecvMessage and judges the reply by the
 * shared field _xpiResponseCode. Fixed-width fields move the offset by their full width even when
 * the formatted text is shorter, so the buffer's zero bytes fill out the rest. A nonzero response
 * code sets the Status tag in _tagsObj to PinPadError. D21 and D23 take the same EEST index
 * parameter and share most of their capability, limit and kernel logic.
 */
using System;
using System.Text;
using System.Globalization;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
  public partial class VeriFoneXPIPINPad : PINPadBase, IPINPad
  {
    /// <summary>
    /// Writes the single ICCT record "000" from interacAid's merchant type, transaction
    /// information, receipt limit, option status and floor limit. Returns true only when the send
    /// succeeds, a reply arrives and the response code is zero.
    /// </summary>
    private bool XpiD20UpdateIcct(PTxCoreConfigContactlessAid interacAid)
    {
      // At 200 bytes the buffer is larger than the 46 bytes this command writes, and its unwritten
      // bytes stay zero.
      var btXpi = new byte[200];
      // iMsgSize is the next write offset, and at the end it is the total length passed to
      // XpiSendMessage.
      var iMsgSize = 0;

      TriggerEventLog(EventLogArgs.Level.Info, "VeriFoneXPI: D20 Update ICCT Table");

      // Command ID
      Array.Copy(Encoding.ASCII.GetBytes("D20##"), 0, btXpi, iMsgSize, 5);
      // The two '#' bytes just copied are placeholders, overwritten with the payload length once
      // every field is in place.
      iMsgSize += 5;

      // Record Index
      Array.Copy(Encoding.ASCII.GetBytes("000"), 0, btXpi, iMsgSize, 3);
      iMsgSize += 3;
      // The record index is the constant "000", so this method only ever writes that one record.
      TriggerEventLog(EventLogArgs.Level.Debug, "ICCT Record: 000");

      // Merchant Type Indicator
      Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:00}", interacAid.MerchantTypeIndicator)), 0, btXpi, iMsgSize, 2);
      // "{0:00}" pads to two digits, so 2 becomes "02"; a value above 99 gives three characters,
      // of which only the first two are copied.
      iMsgSize += 2;
      TriggerEventLog(EventLogArgs.Level.Debug, "Merchant Type: " + interacAid.MerchantTypeIndicator);

      // Terminal Transaction Information
      Array.Copy(Encoding.ASCII.GetBytes(interacAid.TerminalTransactionInformation), 0, btXpi, iMsgSize, 6);
      iMsgSize += 6;
      // Exactly six bytes are copied, so TerminalTransactionInformation must hold at least six
      // ASCII characters or Array.Copy throws.
      TriggerEventLog(EventLogArgs.Level.Debug, "Terminal Transaction Information: " + interacAid.TerminalTransactionInformation);

      // Terminal Transaction Type
      Array.Copy(Encoding.ASCII.GetBytes("00"), 0, btXpi, iMsgSize, 2);
      iMsgSize += 2;
      TriggerEventLog(EventLogArgs.Level.Debug, "Terminal Transaction Type: 00");

      // Receipt Required Amount
      var szAmount = string.Format(CultureInfo.InvariantCulture, "{0:0000}", interacAid.ReceiptRequiredLimit);
      Array.Copy(Encoding.ASCII.GetBytes(szAmount), 0, btXpi, iMsgSize, szAmount.Length);
      // "{0:0000}" gives at least four digits, so 25 becomes "0025" and 150000 stays "150000". The
      // offset still moves twelve bytes, so the field is the digits followed by zero bytes.
      iMsgSize += 12;
      TriggerEventLog(EventLogArgs.Level.Debug, "Receipt Required Amount: " + interacAid.ReceiptRequiredLimit);

      // Terminal Option Status
      Array.Copy(Encoding.ASCII.GetBytes(interacAid.TerminalOptionStatus), 0, btXpi, iMsgSize, 4);
      iMsgSize += 4;
      // TerminalOptionStatus must supply at least four characters, since exactly four are copied.
      TriggerEventLog(EventLogArgs.Level.Debug, "Terminal Option Status: " + interacAid.TerminalOptionStatus);

      // Offline Floor Limit
      szAmount = string.Format(CultureInfo.InvariantCulture, "{0:0000}", interacAid.OfflineFloorLimit);
      Array.Copy(Encoding.ASCII.GetBytes(szAmount), 0, btXpi, iMsgSize, szAmount.Length);
      // The floor limit follows the same twelve-byte, zero-filled layout as the receipt amount
      // above.
      iMsgSize += 12;
      TriggerEventLog(EventLogArgs.Level.Debug, "Offline Floor Limit: " + interacAid.OfflineFloorLimit);

      // message size
      btXpi[3] = (byte)((iMsgSize - 5) / 256);
      btXpi[4] = (byte)((iMsgSize - 5) % 256);

      // A failed send or a null reply returns false without setting the Status tag here; only a
      // nonzero response code sets PinPadError below.
      if (!XpiSendMessage(btXpi, iMsgSize, "D20 Command")) return false;
      var arrayResult = XpiRecvMessage(CommandResponseTimeOutValue, "D20", "D20 Response");
      if (arrayResult == null) return false;

      // print result
      TriggerEventLog(EventLogArgs.Level.Debug,"D20 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
      // Zero is the only response code treated as success; the code is read from instance state
      // after the receive returns.
      if (_xpiResponseCode != 0)
      {
        TriggerEventLog(EventLogArgs.Level.Debug,"Response Code: Error",true);
        _tagsObj.SetIntValue(TagsObject.Element.Status, (int)TransactionError.PinPadError);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Writes MCAT record mcatTableIndex, linked to EEST entry eestTableIndex. Capability fields
    /// come from the configured contactless terminal capabilities hex string and the EMV terminal
    /// type, and kernel settings are chosen by masterCardAid.AID.
    /// </summary>
    private bool XpiD21UpdateMcat(int mcatTableIndex, int eestTableIndex, PTxCoreConfigContactlessAid masterCardAid)
    {
      var btXpi = new byte[200];
      var iMsgSize = 0;

      TriggerEventLog(EventLogArgs.Level.Info,"VeriFoneXPI: D21 Update MCAT Table");

      // Command
      Array.Copy(Encoding.ASCII.GetBytes("D21##"), 0, btXpi, iMsgSize, 5);
      iMsgSize += 5;

      // Table Record to Access
      Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:000}", mcatTableIndex)), 0, btXpi, iMsgSize, 3);
      // The MCAT index is zero-padded to three digits (7 becomes "007"), and the EEST index below
      // to two.
      iMsgSize += 3;
      TriggerEventLog(EventLogArgs.Level.Debug,"MCAT Record: " + mcatTableIndex);

      // Linked EEST Index
      Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:00}", eestTableIndex)), 0, btXpi, iMsgSize, 2);
      iMsgSize += 2;
      TriggerEventLog(EventLogArgs.Level.Debug,"EEST Record: " + eestTableIndex);

      // Get Card reader capabilities
      var arrayTermCaps = B2Utilities.StringToHexArray(_configObj.Contactless.TerminalCapabilities);

      // Card Input Capability
      var szTermCap = string.Format(CultureInfo.InvariantCulture, "{0:X2}", arrayTermCaps[0]);
      // arrayTermCaps must hold at least two bytes, since both [0] and [1] are read. The first
      // byte is sent unchanged as two hex characters, so 0xE0 becomes "E0".
      Array.Copy(Encoding.ASCII.GetBytes(szTermCap), 0, btXpi, iMsgSize, szTermCap.Length);
      iMsgSize += szTermCap.Length;
      TriggerEventLog(EventLogArgs.Level.Debug, "Card Input Capability: " + szTermCap);

      // Security Capability
      if (_configObj.EMV.TerminalType == "13" ||
          _configObj.EMV.TerminalType == "23" ||
          _configObj.EMV.TerminalType == "16" ||
          _configObj.EMV.TerminalType == "26")
        szTermCap = "00";
      else
        szTermCap = "08";
      // Security capability is "00" for the four listed terminal type codes and "08" for any other
      // value.
      Array.Copy(Encoding.ASCII.GetBytes(szTermCap), 0, btXpi, iMsgSize, szTermCap.Length);
      iMsgSize += szTermCap.Length;
      TriggerEventLog(EventLogArgs.Level.Debug, "Security Capability: " + szTermCap);

      // CVM Required Capability
      if (masterCardAid.AID == "A0000000043060" ||
          masterCardAid.AID == "A0000000042203")
      {
        // For the two AIDs tested here, mask 0xD0 keeps the high nibble but clears bit 0x20; other
        // AIDs keep the whole high nibble with 0xF0. A second capability byte of 0x68 gives "40"
        // for these AIDs and "60" otherwise.
        szTermCap = string.Format(CultureInfo.InvariantCulture, "{0:X2}", arrayTermCaps[1] & 0xD0);
      }
      else
      {
        szTermCap = string.Format(CultureInfo.InvariantCulture, "{0:X2}", arrayTermCaps[1] & 0xF0);
      }
      Array.Copy(Encoding.ASCII.GetBytes(szTermCap), 0, btXpi, iMsgSize, szTermCap.Length);
      iMsgSize += szTermCap.Length;
      TriggerEventLog(EventLogArgs.Level.Debug, "EMV CVM Required Capability: " + szTermCap);

      // No CVM Required Capability 
      szTermCap = string.Format(CultureInfo.InvariantCulture, "{0:X2}", arrayTermCaps[1] & 0x08);
      // Only bit 0x08 survives the mask, so this field is always "08" or "00"; 0x68 gives "08".
      Array.Copy(Encoding.ASCII.GetBytes(szTermCap), 0, btXpi, iMsgSize, szTermCap.Length);
      iMsgSize += szTermCap.Length;
      TriggerEventLog(EventLogArgs.Level.Debug, "EMV No CVM Required Capability: " + szTermCap);

      // CVM Required Capability, Mag Stripe
      Array.Copy(Encoding.ASCII.GetBytes("10"), 0, btXpi, iMsgSize, 2);
      // Both mag-stripe CVM fields are fixed values that no configuration changes.
      iMsgSize += 2;
      TriggerEventLog(EventLogArgs.Level.Debug, "Mag CVM Required Capability: 10");

      // No CVM Required Capability, Mag Stripe
      Array.Copy(Encoding.ASCII.GetBytes("00"), 0, btXpi, iMsgSize, 2);
      iMsgSize += 2;
      TriggerEventLog(EventLogArgs.Level.Debug, "Mag No CVM Required Capability: 00");

      // UDOL
      var szUdol = "9F6A04";
      Array.Copy(Encoding.ASCII.GetBytes(szUdol), 0, btXpi, iMsgSize, szUdol.Length);
      // The six-character UDOL sits at the start of a twenty-byte field, and the offset skips all
      // twenty, leaving fourteen zero bytes.
      iMsgSize += 20;
      TriggerEventLog(EventLogArgs.Level.Debug, "Default UDOL: " + szUdol);

      // Reader Contactless Transaction Limit - No On-Device CVM
      var szAmount = string.Format(CultureInfo.InvariantCulture, "{0:0000}", masterCardAid.ContactlessTransactionLimit);
      Array.Copy(Encoding.ASCII.GetBytes(szAmount), 0, btXpi, iMsgSize, szAmount.Length);
      // The no on-device CVM limit uses the same twelve-byte, zero-filled amount layout as the D20
      // amounts.
      iMsgSize += 12;
      TriggerEventLog(EventLogArgs.Level.Debug, "Reader Contactless Transaction Limit - No On-Device CVM: " + szAmount);

      // Reader Contactless Transaction Limit - On-Device CVM
      szAmount = string.Format(CultureInfo.InvariantCulture, "{0:0000}", masterCardAid.MobileDeviceContactlessTransactionLimit);
      Array.Copy(Encoding.ASCII.GetBytes(szAmount), 0, btXpi, iMsgSize, szAmount.Length);
      // The on-device CVM limit is taken from MobileDeviceContactlessTransactionLimit, not from
      // the plain contactless limit.
      iMsgSize += 12;
      TriggerEventLog(EventLogArgs.Level.Debug, "Reader Contactless Transaction Limit - On-Device CVM: " + szAmount);

      // Kernel Config
      var szKernelConfig = "B0";
      // Kernel config defaults to "B0", and exactly two AIDs override it, with "30" or "90". The
      // checks are exact, case-sensitive string matches.
      if (masterCardAid.AID == "A0000000041010")
        szKernelConfig = "30";
      else if (masterCardAid.AID == "A0000000042203")
        szKernelConfig = "90";

      Array.Copy(Encoding.ASCII.GetBytes(szKernelConfig), 0, btXpi, iMsgSize, 2);
      iMsgSize += 2;
      TriggerEventLog(EventLogArgs.Level.Debug, "Kernel Config: " + szKernelConfig);

      // Contact CVM Config
      var szContactCvmConfig = "F0";
      // Contact CVM config is the fixed value "F0"; D23 does not send this field.
      Array.Copy(Encoding.ASCII.GetBytes(szContactCvmConfig), 0, btXpi, iMsgSize, 2);
      iMsgSize += 2;
      TriggerEventLog(EventLogArgs.Level.Debug, "Contact CVM Config: " + szContactCvmConfig);

      // message size
      btXpi[3] = (byte)((iMsgSize - 5) / 256);
      btXpi[4] = (byte)((iMsgSize - 5) % 256);

      // Send, receive and response-code handling match D20.
      if (!XpiSendMessage(btXpi, iMsgSize, "D21 Command")) return false;
      var arrayResult = XpiRecvMessage(CommandResponseTimeOutValue, "D21", "D21 Response");
      if (arrayResult == null) return false;

      // print result
      TriggerEventLog(EventLogArgs.Level.Debug, "D21 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
      if (_xpiResponseCode != 0)
      {
        TriggerEventLog(EventLogArgs.Level.Debug, "Response Code: Error", true);
        _tagsObj.SetIntValue(TagsObject.Element.Status, (int)TransactionError.PinPadError);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Writes the MCRT record keyed only by the EEST index. It repeats D21's security, CVM, limit
    /// and kernel logic and adds the CVM-required amount, allowed amount, full terminal
    /// capabilities and three fixed action-code fields.
    /// </summary>
    private bool XpiD23UpdateMcrt(int eestTableIndex, PTxCoreConfigContactlessAid masterCardAid)
    {
      var btXpi = new byte[200];
      var iMsgSize = 0;

      TriggerEventLog(EventLogArgs.Level.Info,"VeriFoneXPI: D23 Update MCRT Table");

      // Command
      Array.Copy(Encoding.ASCII.GetBytes("D23##"), 0, btXpi, iMsgSize, 5);
      iMsgSize += 5;

      // Linked EEST Index
      Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:00}", eestTableIndex)), 0, btXpi, iMsgSize, 2);
      iMsgSize += 2;
      TriggerEventLog(EventLogArgs.Level.Debug,"EEST Record: " + eestTableIndex);

      // Contactless CVM Required Amount
      var szAmount = string.Format(CultureInfo.InvariantCulture, "{0:0000}", masterCardAid.CvmRequiredLimit);
      Array.Copy(Encoding.ASCII.GetBytes(szAmount), 0, btXpi, iMsgSize, szAmount.Length);
      iMsgSize += 12;
      TriggerEventLog(EventLogArgs.Level.Debug,"Contactless CVM Required Amount: " + masterCardAid.CvmRequiredLimit);

      // Contactless Transaction Allowed Amount
      var iAmount = masterCardAid.ContactlessTransactionLimit;
      // A limit of zero or below is sent as 99999999 in the allowed-amount field. The later no
      // on-device CVM field still formats the raw value, so a 0 there becomes "0000".
      if (masterCardAid.ContactlessTransactionLimit <= 0)
        iAmount = 99999999;
      szAmount = string.Format(CultureInfo.InvariantCulture, "{0:0000}", iAmount);
      Array.Copy(Encoding.ASCII.GetBytes(szAmount), 0, btXpi, iMsgSize, szAmount.Length);
      iMsgSize += 12;
      TriggerEventLog(EventLogArgs.Level.Debug,"Contactless Transaction Allowed Amount: " + iAmount);

      // Terminal Capabilities
      Array.Copy(Encoding.ASCII.GetBytes(_configObj.Contactless.TerminalCapabilities), 0, btXpi, iMsgSize, _configObj.Contactless.TerminalCapabilities.Length);
      // The capabilities string is copied at its full length, but the offset moves only six bytes,
      // so a six-character hex string fills the field exactly.
      iMsgSize += 6;
      TriggerEventLog(EventLogArgs.Level.Debug,"Terminal Capabilities: " + _configObj.Contactless.TerminalCapabilities);

      //TAC Default
      Array.Copy(Encoding.ASCII.GetBytes("0000000000"), 0, btXpi, iMsgSize, 10);
      iMsgSize += 10;
      TriggerEventLog(EventLogArgs.Level.Debug,"Contactless TAC Default: 0000000000");

      //TAC Denial
      Array.Copy(Encoding.ASCII.GetBytes("FFFFFFFFFF"), 0, btXpi, iMsgSize, 10);
      iMsgSize += 10;
      TriggerEventLog(EventLogArgs.Level.Debug,"Contactless TAC Denial: FFFFFFFFFF");

      //TAC Online
      Array.Copy(Encoding.ASCII.GetBytes("0000000000"), 0, btXpi, iMsgSize, 10);
      iMsgSize += 10;
      TriggerEventLog(EventLogArgs.Level.Debug,"Contactless TAC Default: 0000000000");

      // Security Capability
      var arrayTermCaps = B2Utilities.StringToHexArray(_configObj.Contactless.TerminalCapabilities);
      if (_configObj.EMV.TerminalType == "13" ||
          _configObj.EMV.TerminalType == "23" ||
          _configObj.EMV.TerminalType == "16" ||
          _configObj.EMV.TerminalType == "26")
        szAmount = "00";
      else
        szAmount = "08";

      // szAmount is reused as scratch text for these hex fields, and each one is two characters.
      Array.Copy(Encoding.ASCII.GetBytes(szAmount), 0, btXpi, iMsgSize, szAmount.Length);
      iMsgSize += szAmount.Length;
      TriggerEventLog(EventLogArgs.Level.Debug, "Security Capability: " + szAmount);

      // CVM Required Capability
      if (masterCardAid.AID == "A0000000043060" ||
          masterCardAid.AID == "A0000000042203")
      {
        szAmount = string.Format(CultureInfo.InvariantCulture, "{0:X2}", arrayTermCaps[1] & 0xD0);
      }
      else
      {
        szAmount = string.Format(CultureInfo.InvariantCulture, "{0:X2}", arrayTermCaps[1] & 0xF0);
      }
      Array.Copy(Encoding.ASCII.GetBytes(szAmount), 0, btXpi, iMsgSize, szAmount.Length);
      iMsgSize += szAmount.Length;
      TriggerEventLog(EventLogArgs.Level.Debug, "EMV CVM Required Capability: " + szAmount);

      // No CVM Required Capability 
      szAmount = string.Format(CultureInfo.InvariantCulture, "{0:X2}", arrayTermCaps[1] & 0x08);
      Array.Copy(Encoding.ASCII.GetBytes(szAmount), 0, btXpi, iMsgSize, szAmount.Length);
      iMsgSize += szAmount.Length;
      TriggerEventLog(EventLogArgs.Level.Debug, "EMV No CVM Required Capability: " + szAmount);

      // Reader Contactless Transaction Limit - No On-Device CVM
      szAmount = string.Format(CultureInfo.InvariantCulture, "{0:0000}", masterCardAid.ContactlessTransactionLimit);
      Array.Copy(Encoding.ASCII.GetBytes(szAmount), 0, btXpi, iMsgSize, szAmount.Length);
      iMsgSize += 12;
      TriggerEventLog(EventLogArgs.Level.Debug, "Reader Contactless Transaction Limit - No On-Device CVM: " + szAmount);

      // Reader Contactless Transaction Limit - On-Device CVM
      szAmount = string.Format(CultureInfo.InvariantCulture, "{0:0000}", masterCardAid.MobileDeviceContactlessTransactionLimit);
      Array.Copy(Encoding.ASCII.GetBytes(szAmount), 0, btXpi, iMsgSize, szAmount.Length);
      iMsgSize += 12;
      TriggerEventLog(EventLogArgs.Level.Debug, "Reader Contactless Transaction Limit - On-Device CVM: " + szAmount);

      // Kernel Config
      var szKernelConfig = "B0";
      if (masterCardAid.AID == "A0000000041010")
        szKernelConfig = "30";
      else if (masterCardAid.AID == "A0000000042203")
        szKernelConfig = "90";

      Array.Copy(Encoding.ASCII.GetBytes(szKernelConfig), 0, btXpi, iMsgSize, 2);
      iMsgSize += 2;
      TriggerEventLog(EventLogArgs.Level.Debug, "Kernel Config: " + szKernelConfig);

      // message size
      btXpi[3] = (byte)((iMsgSize - 5) / 256);
      btXpi[4] = (byte)((iMsgSize - 5) % 256);

      // Send, receive and response-code handling match D20.
      if (!XpiSendMessage(btXpi, iMsgSize, "D23 Command")) return false;
      var arrayResult = XpiRecvMessage(CommandResponseTimeOutValue, "D23", "D23 Response");
      if (arrayResult == null) return false;

      // print result
      TriggerEventLog(EventLogArgs.Level.Debug, "D23 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
      if (_xpiResponseCode != 0)
      {
        TriggerEventLog(EventLogArgs.Level.Debug, "Response Code: Error", true);
        _tagsObj.SetIntValue(TagsObject.Element.Status, (int)TransactionError.PinPadError);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Sends sixteen one-character flag bytes after "D25" with no length bytes, 19 bytes in all,
    /// within the 20-byte buffer. Each flag is an ASCII digit stored as a byte, so 0x30 is '0',
    /// 0x31 is '1' and so on.
    /// </summary>
    private bool XpiD25AdditionalEmvInfo()
    {
      var btXpi = new byte[20];
      var iMsgSize = 0;

      TriggerEventLog(EventLogArgs.Level.Info, "VeriFoneXPI: D25 Additional EMV Info");

      // Command
      Array.Copy(Encoding.ASCII.GetBytes("D25"), 0, btXpi, iMsgSize, 3);
      iMsgSize += 3;

      // The flag is the inverse of the setting: when opt-out is enabled the byte is '0'
      // (disabled).
      if (_configObj.EMV.EnableVisaDebitOptOut)
      {
        btXpi[iMsgSize++] = 0x30;
        TriggerEventLog(EventLogArgs.Level.Debug, "Byte1 - Visa Debit Enable (Canada): '0' (Disabled)");
      }
      else
      {
        btXpi[iMsgSize++] = 0x31;
        TriggerEventLog(EventLogArgs.Level.Debug, "Byte1 - Visa Debit Enable (Canada): '1' (Enabled)");
      }

      // Contactless on gives '0' and off gives '2'; no path writes '1'.
      if (_configObj.Contactless.EnableContactless)
      {
        btXpi[iMsgSize++] = 0x30;
        TriggerEventLog(EventLogArgs.Level.Debug, "Byte2 - Contactless Mode: '0' (EMV Mode)");
      }
      else
      {
        btXpi[iMsgSize++] = 0x32;
        TriggerEventLog(EventLogArgs.Level.Debug, "Byte2 - Contactless Mode: '2' (Disable Contactless)");
      }
      // Bytes 3 to 6 are fixed values that no configuration changes.
      btXpi[iMsgSize++] = 0x31;
      TriggerEventLog(EventLogArgs.Level.Debug, "Byte3 - PDOL Support: '1' (Enable)");

      btXpi[iMsgSize++] = 0x30;
      TriggerEventLog(EventLogArgs.Level.Debug, "Byte4 - ValueLink Contactless Support: '0' (Disable)");

      btXpi[iMsgSize++] = 0x30;
      TriggerEventLog(EventLogArgs.Level.Debug, "Byte5 - ISIS NFC Support: '0'");

      btXpi[iMsgSize++] = 0x32;
      TriggerEventLog(EventLogArgs.Level.Debug, "Byte6 - Amex Contactless Mode: '2' (EMV Mode)");

      // Check if Mobile is enabled in config for one of the AIDs that is enabled.
      var bMobile = false;
      // bMobile becomes true if any supported AID has EnableMobileDeviceCvm set, and an empty list
      // leaves it false. It drives both byte 7 and byte 9, so the two always match.
      foreach (var aid in _configObj.Contactless.SupportedAIDs)
      {
        if (aid.EnableMobileDeviceCvm)
          bMobile = true;
      }

      if (bMobile)  // If SupportedAIDs includes one with Mobile support enabled, then enable mobile on terminal
      {
        btXpi[iMsgSize++] = 0x31;
        TriggerEventLog(EventLogArgs.Level.Debug, "Byte7 - Mobile Support: '1' (Enable)");
      }
      else
      {
        btXpi[iMsgSize++] = 0x30;
        TriggerEventLog(EventLogArgs.Level.Debug, "Byte7 - Mobile Support: '0' (Disable)");
      }


      // Byte 8 is '3' only when both driver properties are true; either one false gives '0'.
      if (_driverProperties.EnableUSCommonDebitPrefer && _driverProperties.EnableFormAgent)
      {
        btXpi[iMsgSize++] = 0x33;
        TriggerEventLog(EventLogArgs.Level.Debug, "Byte8 - US Debit EMV / AID Behavior: '3' (Send U01 Command with AID List, use PreferredAIDs.ini for contactless)");
      }
      else
      {
        btXpi[iMsgSize++] = 0x30;
        TriggerEventLog(EventLogArgs.Level.Debug, "Byte8 - US Debit EMV / AID Behavior: '0' (Default Behavior)");
      }

      if (bMobile)
      {
        btXpi[iMsgSize++] = 0x31;
        TriggerEventLog(EventLogArgs.Level.Debug, "Byte9 - PayPass Mobile Support: '1'");
      }
      else
      {
        btXpi[iMsgSize++] = 0x30;
        TriggerEventLog(EventLogArgs.Level.Debug, "Byte9 - PayPass Mobile Support: '0'");
      }

      // Add 7 bytes RFU
      Array.Copy(Encoding.ASCII.GetBytes("0000000"), 0, btXpi, iMsgSize, 7);
      TriggerEventLog(EventLogArgs.Level.Debug, "Byt10-16 - : RFU");
      // Seven '0' characters fill bytes 10 to 16, which brings iMsgSize to 19.
      iMsgSize += 7;

      if (!XpiSendMessage(btXpi, iMsgSize, "D25 Command")) return false;
      // This receive waits with the literal 20000 rather than CommandResponseTimeOutValue, unlike
      // the other table commands.
      var arrayResult = XpiRecvMessage(20000, "D25", "D25 Response");
      if (arrayResult == null) return false;

      // print result
      TriggerEventLog(EventLogArgs.Level.Debug, "D25 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
      if (_xpiResponseCode != 0)
      {
        TriggerEventLog(EventLogArgs.Level.Debug, "Response Code: Error", true);
        _tagsObj.SetIntValue(TagsObject.Element.Status, (int)TransactionError.PinPadError);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Builds a D30 message of fields separated by 0x1C. line1, line3 and line4 must be non-null
    /// because their Length is read, and each is cut to 16 characters before encoding.
    /// </summary>
    private bool XpiD30PromptMessageChanges(string line1, string line3, string line4)
    {
      var btXpi = new byte[200];
      var iMsgSize = 0;

      TriggerEventLog(EventLogArgs.Level.Info, "VeriFoneXPI: D30 Prompt Message Changes");

      // Command
      Array.Copy(Encoding.ASCII.GetBytes("D30"), 0, btXpi, iMsgSize, 3);
      iMsgSize += 3;

      // Empty Packet
      btXpi[iMsgSize++] = 0x1C;
      // Enable Server Prompts
      btXpi[iMsgSize++] = 0x31;
      // Empty Packet
      btXpi[iMsgSize++] = 0x1C;
      // Each text line is preceded by a 0x1C separator and a '0' byte.
      btXpi[iMsgSize++] = 0x30;
      // Line 1
      if (line1.Length > 16)
        line1 = line1.Substring(0, 16);
      // Truncation counts characters, so the number of bytes added is whatever
      // GetEncodedLanguageByteArray returns for those sixteen characters or fewer.
      var arrayMsg = GetEncodedLanguageByteArray(line1);
      Array.Copy(arrayMsg, 0, btXpi, iMsgSize, arrayMsg.Length);
      iMsgSize += arrayMsg.Length;
      TriggerEventLog(EventLogArgs.Level.Debug, "Line 1: " + line1);

      // Line 2
      btXpi[iMsgSize++] = 0x1C;
      if(_configObj.EMV.EnableQuickChip)
        btXpi[iMsgSize++] = 0x30;
      else
        btXpi[iMsgSize++] = 0x31;

      btXpi[iMsgSize++] = 0x1C;
      btXpi[iMsgSize++] = 0x30;
      // Line 3
      if (line3.Length > 16)
        line3 = line3.Substring(0, 16);
      arrayMsg = GetEncodedLanguageByteArray(line3);
      Array.Copy(arrayMsg, 0, btXpi, iMsgSize, arrayMsg.Length);
      iMsgSize += arrayMsg.Length;
      TriggerEventLog(EventLogArgs.Level.Debug, "Line 3: " + line3);
      // Line 4
      btXpi[iMsgSize++] = 0x1C;
      btXpi[iMsgSize++] = 0x30;
      if (line4.Length > 16)
        line4 = line4.Substring(0, 16);
      arrayMsg = GetEncodedLanguageByteArray(line4);
      Array.Copy(arrayMsg, 0, btXpi, iMsgSize, arrayMsg.Length);
      iMsgSize += arrayMsg.Length;
      TriggerEventLog(EventLogArgs.Level.Debug, "Line 4: " + line4);

      if (!XpiSendMessage(btXpi, iMsgSize, "D30 Command")) return false;
      var arrayResult = XpiRecvMessage(CommandResponseTimeOutValue, "D30", "D30 Response");
      if (arrayResult == null) return false;

      // print result
      TriggerEventLog(EventLogArgs.Level.Debug, "D30 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
      if (_xpiResponseCode != 0)
      {
        TriggerEventLog(EventLogArgs.Level.Debug, "Response Code: Error", true);
        _tagsObj.SetIntValue(TagsObject.Element.Status, (int)TransactionError.PinPadError);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Shows the prompt and waits for keypad input. Returns UserCancel, Success or
    /// TransactionError, and on success stores the PAN and PIN block in _tagsObj.
    /// </summary>
    private PINPadEvent XpiZ52DisplayMessagePrompt(string prompt)
    {
      var btXpi = new byte[100];
      var iMsgSize = 0;

      TriggerEventLog(EventLogArgs.Level.Info, "VeriFoneXPI: Z52 Display Message and Prompt for Input");

      // Command
      Array.Copy(Encoding.ASCII.GetBytes("Z52"), 0, btXpi, iMsgSize, 3);
      iMsgSize += 3;

      var arrayMsg = GetEncodedLanguageByteArray(prompt);
      Array.Copy(arrayMsg, 0, btXpi, iMsgSize, arrayMsg.Length);
      iMsgSize += arrayMsg.Length;
      TriggerEventLog(EventLogArgs.Level.Debug, "Prompt: " + prompt);

      // A 0x1C separator and a '1' byte come between the prompt text and the timeout.
      btXpi[iMsgSize++] = 0x1C;
      btXpi[iMsgSize++] = 0x31;

      // Timeout
      var iTimeout = _configObj.Terminal.StandardEntryTimeout;
      // The timeout is written as three digits, so 30 becomes "030"; a value over 999 gives four
      // characters, of which only the first three are copied.
      Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:000}", iTimeout)), 0, btXpi, iMsgSize, 3);
      iMsgSize += 3;
      TriggerEventLog(EventLogArgs.Level.Debug, "Timeout: " + iTimeout);

      if (!XpiSendMessage(btXpi, iMsgSize, "Z52 Command")) return PINPadEvent.TransactionError;
      // The receive wait is the entry timeout times 1000 plus 5000, so 30 gives 35000 and the wait
      // outlasts the keypad's own timeout. The empty string is passed as the expected response ID.
      var arrayResult = XpiRecvMessage((_configObj.Terminal.StandardEntryTimeout * 1000) + 5000, "", "Z52 Response");
      if (arrayResult == null) return PINPadEvent.TransactionError;
      // EOT (user cancel)
      if ((arrayResult.Length == 1) && (arrayResult[0] == AsciiChars.Eot))
      {
        _tagsObj.SetIntValue(TagsObject.Element.Status, (int)TransactionError.Cancel);
        TriggerEventLog(EventLogArgs.Level.Debug, "EOT - User Cancel", true);
        return PINPadEvent.UserCancel;
      }
      // print result
      TriggerEventLog(EventLogArgs.Level.Debug, "Z52 Response = " + string.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));
      switch (_xpiResponseCode)
      {
        // Code 71 is the only success case. The reply must be at least 35 bytes long and longer
        // than ManualEntryMaxDigits, or PinPadError is returned.
        case 71:
          if (arrayResult.Length < 35)
          {
            TriggerEventLog(EventLogArgs.Level.Debug, "Missing PIN Block Data in Z52 response", true);
            _tagsObj.SetIntValue(TagsObject.Element.Status, (int)TransactionError.PinPadError);
            return PINPadEvent.TransactionError;
          }
          if (arrayResult.Length < (ManualEntryMaxDigits + 1))
          {
            _tagsObj.SetIntValue(TagsObject.Element.Status, (int)TransactionError.PinPadError);
            return PINPadEvent.TransactionError;
          }
          // PAN
          var szTemp = Encoding.ASCII.GetString(arrayResult, 3, arrayResult.Length - ManualEntryMaxDigits);
          _tagsObj.SetStringValue(TagsObject.Element.PrimaryAccountNumber, szTemp);
          // The log keeps only the last four characters, so "123456789012" logs as "********9012";
          // four or fewer characters are fully masked.
          var szMaskedPan = szTemp.Length > 4
            ? new string('*', szTemp.Length - 4) + szTemp.Substring(szTemp.Length - 4)
            : new string('*', szTemp.Length);
          TriggerEventLog(EventLogArgs.Level.Debug, TagsObject.Element.PrimaryAccountNumber.TagLabel() + szMaskedPan);
          // PIN block
          if (arrayResult.Length < 16)
          {
            _tagsObj.SetIntValue(TagsObject.Element.Status, (int)TransactionError.PinPadError);
            return PINPadEvent.TransactionError;
          }
          // The PIN block is the reply's last 16 bytes taken as ASCII text, and the log shows only
          // "****" in its place.
          var szPinBlock = Encoding.ASCII.GetString(arrayResult, arrayResult.Length - 16, 16);
          _tagsObj.SetStringValue(TagsObject.Element.PinBlock, szPinBlock);
          TriggerEventLog(EventLogArgs.Level.Debug, TagsObject.Element.PinBlock.TagLabel() + "****");
          return PINPadEvent.Success;
        // Any response code other than 71 sets PinPadError and returns TransactionError.
        default:
          _tagsObj.SetIntValue(TagsObject.Element.Status, (int)TransactionError.PinPadError);
          return PINPadEvent.TransactionError;
      }
    }
  }
}
