/*
 * Builds, sends and interprets XPI commands for the PIN pad: reading EMV tags, the C52/C53 and C54
 * PIN-management transaction steps, card presence and removal, the contactless image filename, PIN
 * bypass, CAPK loading and clearing, and AID/EST table records. Each method fills a byte buffer
 * that starts with the ASCII command code. Variable-length commands reserve two "##" bytes that
 * are overwritten with the big-endian body length once the body is built. The buffer goes out
 * through XpiSendMessage, the reply comes back through XpiRecvMessage, and the method then
 * branches on the shared _xpiResponseCode field. Results are written to _tagsObj, _cardInserted
 * and _cardHolderLanguage, so callers read those fields rather than the returned bool alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Linq;
using System.Drawing;
using static TELNOVO.PaymentTransactionEngine.PTxCore;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
	public partial class VeriFoneXPIPINPad : PINPadBase, IPINPad
	{
		// XPI Commands ---------------------------------------------------------------------------------

		/// <summary>
		/// Get EMV Tags from the PINPad (Does not query the card)
		/// </summary>
		/// <param name="tagList">List of tags to get</param>
		/// <returns>true if successful</returns>
		private bool XpiC36GetEmvTags(int[] tagList)
		{
			byte[] xpiCmd;
			int xpiLen;

			// Build command
			xpiCmd = new byte[200];
			xpiLen = 0;

			TriggerEventLog(EventLogArgs.Level.Method, "VeriFoneXPI: C36 Get EMV Tags");

			// Bytes 3 and 4 ("##") are placeholders that are overwritten with the body length
			// after all TLV entries have been appended.
			Array.Copy(Encoding.ASCII.GetBytes("C36##"), 0, xpiCmd, xpiLen, 5);
			xpiLen += 5;

			// Each tag is written as uppercase hex with no padding, e.g. 0x9F02 gives "9F02" and
			// 0x8A gives "8A", so {0x9F02, 0x8A} becomes "9F028A", which is then turned into the
			// bytes 9F 02 8A.
			string tagStr = "";
			foreach (int tag in tagList)
				tagStr += tag.ToString("X");

			byte[] taglist = B2Utilities.StringToHexArray(tagStr);
			// AddTagLengthValue appends the entry at xpiLen and returns the new end of the buffer,
			// which is why every call reassigns xpiLen.
			xpiLen = AddTagLengthValue(XpiTlvListTag, taglist.Length, taglist, xpiCmd, xpiLen);

			// The length counts only the bytes after the 5-byte header, high byte first; e.g.
			// xpiLen 17 gives 12, sent as 0x00 0x0C.
			xpiCmd[3] = (byte)((xpiLen - 5) / 256);
			xpiCmd[4] = (byte)((xpiLen - 5) % 256);

			// Send command
			if (!XpiSendMessage(xpiCmd, xpiLen, "C36 Command"))
				return false;

			// Receive response
			byte[] xpiResp = XpiRecvMessage(CommandResponseTimeOutValue, "C36", "C36 Response");
			if (xpiResp == null)
				return false;

			TriggerEventLog(EventLogArgs.Level.Warning, "C36 Response = " + String.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));

			switch (_xpiResponseCode)
			{
				case 0:
					// The reply carries its data length as two big-endian bytes at offsets 5 and
					// 6, and its TLV data starts at offset 7.
					int dataLength = xpiResp[5] * 256 + xpiResp[6];
					List<TLV> tlvList = ParseTLVBuffer(xpiResp, 7, dataLength);
					ParseTagList(tlvList);

					// The container tag holds a nested TLV list, so its value is parsed a second
					// time to make the inner tags reach ParseTagList too.
					TLV tlvTags = tlvList.Find(x => x.tag == XpiTlvContainerTag);
					if (tlvTags != null)
					{
						tlvList = ParseTLVBuffer(tlvTags.value, 0, tlvTags.value.Length);
						ParseTagList(tlvList);
					}
					return true;

				default:
					break;
			}

			// Any non-zero response code ends up here as a failure, with no tags parsed.
			return false;
		}

		/// <summary>
		/// PIN Management
		/// </summary>
		/// <returns>true if successful</returns>
		private bool XpiC52PinManagementEmvTxnRequest()
		{
			byte[] xpiCmd = new byte[200];
			byte[] amount = new byte[4];
			int xpiLen = 0;

			TriggerEventLog(EventLogArgs.Level.Method, "VeriFoneXPI: C52 PIN Management Txn Request");

			// Build XPI command
			Array.Copy(Encoding.ASCII.GetBytes("C52##"), 0, xpiCmd, xpiLen, 5);
			xpiLen += 5;

			// The authorised amount is packed big-endian into four bytes; the byte casts keep only
			// the low 8 bits of each quotient, e.g. 123456 (0x0001E240) becomes 00 01 E2 40.
			int amt = _tagsObj.GetIntValue(TagsObject.Element.Amount);
			amount[0] = (byte)(amt / 0x1000000);
			amount[1] = (byte)(amt / 0x000010000);
			amount[2] = (byte)(amt / 0x000000100);
			amount[3] = (byte)(amt % 0x000000100);
			xpiLen = AddTagLengthValue(XpiParamTag, 4, amount, xpiCmd, xpiLen);		// Tag9F02 Amount, Authorised (Numeric)

			TriggerEventLog(EventLogArgs.Level.Warning, "tag9F02 Amount: " + amt);

			// The other amount is always sent as four zero bytes.
			amt = 0x00000000;
			amount[0] = (byte)(amt / 0x1000000);
			amount[1] = (byte)(amt / 0x000010000);
			amount[2] = (byte)(amt / 0x000000100);
			amount[3] = (byte)(amt % 0x000000100);
			xpiLen = AddTagLengthValue(XpiParamTag, 4, amount, xpiCmd, xpiLen);		// Tag9F03 Amount, Other (Numeric)

			TriggerEventLog(EventLogArgs.Level.Warning, "tag9F03 Other Amount: " + amt);

			// These three one-byte zero values share XpiParamTag with the amounts, so the pad can
			// tell the parameters apart only by their order; reordering these calls changes their
			// meaning.
			xpiLen = AddTagLengthValue(XpiParamTag, 1, (byte)0x00, xpiCmd, xpiLen);	// TagFFDE Merchant ID (ASCII)
			xpiLen = AddTagLengthValue(XpiParamTag, 1, (byte)0x00, xpiCmd, xpiLen);	// TagFFDF Terminal ID (ASCII)
			xpiLen = AddTagLengthValue(XpiParamTag, 1, (byte)0x00, xpiCmd, xpiLen);	// Tag8A Authorisation Response Code (ASCII)

			TriggerEventLog(EventLogArgs.Level.Warning, "Merchant Decision: 00");

			// Tag FFE1 list of tags to to send to the EMV Kernel
			string tagStr = "";
			// RequiredTags is serialised the same way as in the C36 tag list: unpadded hex per
			// tag, then converted to bytes.
			foreach (int tag in RequiredTags)
				tagStr += tag.ToString("X");

			byte[] taglist = B2Utilities.StringToHexArray(tagStr);
			xpiLen = AddTagLengthValue(XpiTlvListTag, taglist.Length, taglist, xpiCmd, xpiLen);

			xpiCmd[3] = (byte)((xpiLen - 5) / 256);
			xpiCmd[4] = (byte)((xpiLen - 5) % 256);

			// Send command
			if (!XpiSendMessage(xpiCmd, xpiLen, "C52 Command"))
				return false;

			// Receive response
			byte[] xpiResp = XpiRecvMessage(CommandResponseTimeOutValue, "C53", "C53 Response");
			if (xpiResp == null)
				return false;

			TriggerEventLog(EventLogArgs.Level.Warning, "C53 Response = " + String.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));

			// The C52 request is answered by a C53 message, so the reply code is checked against
			// the values below.
			switch (_xpiResponseCode)
			{
				case 0x06:
					_tagsObj.SetIntValue(TagsObject.Element.UserResponseCancelOrTimeout, UserResponse.Timeout);
					TriggerEventLog(EventLogArgs.Level.Warning, "Response Code: 06 - User Timeout", true);
					return false;

				case 0x08:
					_tagsObj.SetIntValue(TagsObject.Element.UserResponseCancelOrTimeout, UserResponse.Cancel);
					TriggerEventLog(EventLogArgs.Level.Warning, "Response Code: 08 - User Cancel", true);
					return false;

				// 0x17 is 23 decimal, which matches the "{0:00}" decimal log; a removed card also
				// clears _cardInserted.
				case 0x17:
					_tagsObj.SetIntValue(TagsObject.Element.UserResponseCancelOrTimeout, UserResponse.CardRemoved);
					TriggerEventLog(EventLogArgs.Level.Warning, "Response Code: 23 - Card Removed", true);
					_cardInserted = false;
					return false;

				case 0x00:
					int dataLength = xpiResp[5] * 256 + xpiResp[6];
					List<TLV> tlvList = ParseTLVBuffer(xpiResp, 7, dataLength);
					ParseTagList(tlvList);

					// Only the first card-data entry is read, and its ASCII value is taken as a
					// language digit. If the entry is absent, the language fields are left
					// unchanged.
					List<TLV> tlvTags = tlvList.FindAll(x => x.tag == XpiCardDataTag);
					if (tlvTags.Count >= 1)
					{
						switch (Encoding.ASCII.GetString(tlvTags[0].value))
						{
							case "1":	// English
								_tagsObj.SetIntValue(TagsObject.Element.LanguageSelection, Language.English);
								_cardHolderLanguage = Language.English;
								TriggerEventLog(EventLogArgs.Level.Warning, "tagC2 Cardholder Language: '1' - English");
								break;
							case "2":	// French
								_tagsObj.SetIntValue(TagsObject.Element.LanguageSelection, Language.French);
								_cardHolderLanguage = Language.French;
								TriggerEventLog(EventLogArgs.Level.Warning, "tagC2 Cardholder Language: '2' - French");
								break;
							// Code "3" is logged as Spanish but stored as English in both _tagsObj
							// and _cardHolderLanguage.
							case "3":	// Spanish
								_tagsObj.SetIntValue(TagsObject.Element.LanguageSelection, Language.English);
								_cardHolderLanguage = Language.English;
								TriggerEventLog(EventLogArgs.Level.Warning, "tagC2 Cardholder Language: '3' - Spanish");
								break;
							case "4":	// Hebrew
								_tagsObj.SetIntValue(TagsObject.Element.LanguageSelection, Language.Hebrew);
								_cardHolderLanguage = Language.Hebrew;
								TriggerEventLog(EventLogArgs.Level.Warning, "tagC2 Cardholder Language: '4' - Hebrew");
								break;
							// An unrecognised digit makes the whole call fail with Unsupported,
							// even though the pad answered with code 0.
							default:
								_tagsObj.SetIntValue(TagsObject.Element.UserResponseCancelOrTimeout, UserResponse.Unsupported);
								TriggerEventLog(EventLogArgs.Level.Warning, "tagC2 Cardholder Language: Unknown Language Code", true);
								return false;
						}
					}

					// The 0x9FA005 value is text split on the Fs separator; it is used only when
					// it yields exactly two parts, the first stored as TID and the second as MID.
					TLV tlvMerchTerm = tlvList.Find(x => x.tag == 0x9FA005);
					if (tlvMerchTerm != null)
					{
						string[] MerchIDTermID = Encoding.ASCII.GetString(tlvMerchTerm.value).Split(Fs);
						if (MerchIDTermID.Length == 2)
						{
							_tagsObj.SetStringValue(TagsObject.Element.TID, MerchIDTermID[0]);
							_tagsObj.SetStringValue(TagsObject.Element.MID, MerchIDTermID[1]);
						}
					}

					// When ExpressPayFFrameType reads "07" after ParseTagList has run, the read is
					// recorded as contactless and _cardInserted is left as it was; otherwise the
					// card is marked inserted and the ICC value is recorded.
					if (_tagsObj.GetStringValue(TagsObject.Element.ExpressPayFFrameType) == "07")
						_tagsObj.SetIntValue(TagsObject.Element.CardReadRetVal, CardReadRetVal.Contactless_CPSEandPPSE_Failed);
					else
					{
						_cardInserted = true;
						_tagsObj.SetIntValue(TagsObject.Element.CardReadRetVal, CardReadRetVal.ICC_CPSE_Failed);
					}
                    return true;

				default:
					break;
			}

			return false;
		}

		/// <summary>
		/// EMV Transaction Complete for Online
		/// </summary>
		/// <returns>true if successful</returns>
		private bool XpiC54PinManagementEmvTxnCompleteOnline()
		{
			byte[] xpiCmd = new byte[100];
			int xpiLen = 0;
			string nStr;

			TriggerEventLog(EventLogArgs.Level.Method, "VeriFoneXPI: C54 EMV Txn Complete");

			// Build XPI command
			Array.Copy(Encoding.ASCII.GetBytes("C54##"), 0, xpiCmd, xpiLen, 5);
			xpiLen += 5;

			byte HostResp;
			// The host result maps to one byte: Approved 0x00, Declined 0x01, and any other value,
			// including unset ones, 0x02.
			switch ((HostResult)_tagsObj.GetIntValue(TagsObject.Element.VFIHostCode_EMV))
			{
				case HostResult.Approved:
					HostResp = 0x00;
					break;
				case HostResult.Declined:
					HostResp = 0x01;
					break;
				default:
					HostResp = 0x02;
					break;
			}

			xpiLen = AddTagLengthValue(XpiParamTag, 1, HostResp, xpiCmd, xpiLen);		// Tag FFE2 Host Response
			TriggerEventLog(EventLogArgs.Level.Warning, "Host Response: " + String.Format(CultureInfo.InvariantCulture, "{0:X}", HostResp));

            // 0x30 is ASCII '0', which is why the log prints 0.
            xpiLen = AddTagLengthValue(XpiParamTag, 1, (byte)0x30, xpiCmd, xpiLen);		// Display Host Result 0x30 Yes              
            TriggerEventLog(EventLogArgs.Level.Warning, "Display Host Result: 0");


			// The EMV tag container is written by hand, as a tag byte followed by a one-byte
			// length slot that is filled in at the end. Its contents must therefore stay under 256
			// bytes.
			xpiCmd[xpiLen++] = XpiTlvListTag;		// EMV Tags Tag, FFE1
            int EMVDataLenIndex = xpiLen++;

			// The response code goes in as ASCII characters, with its length in characters; e.g.
			// "00" becomes two bytes 0x30 0x30.
			nStr = _tagsObj.GetStringValue(TagsObject.Element.AuthorisationResponseCode);
			xpiLen = AddTagLengthValue(EmvAuthResponseCodeTag, nStr.Length, Encoding.ASCII.GetBytes(nStr), xpiCmd, xpiLen);		// Tag8A Authorisation Response Code
			TriggerEventLog(EventLogArgs.Level.Warning, "tag8A Auth Response Code: " + nStr);

			// Issuer authentication data is kept as hex text, so its byte length is half the
			// string length; e.g. 16 hex characters become 8 bytes.
			nStr = _tagsObj.GetStringValue(TagsObject.Element.IssuerAuthenticationData);
			xpiLen = AddTagLengthValue(EmvIssuerAuthDataTag, nStr.Length/2, B2Utilities.StringToHexArray(nStr), xpiCmd, xpiLen);			// Tag91 Issuer Authentication Data
			TriggerEventLog(EventLogArgs.Level.Warning, "tag91 Issuer Authentication Data: " + nStr);


			// The header length is computed after the container, so it covers the container's tag,
			// length and contents.
			xpiCmd[3] = (byte)((xpiLen - 5) / 256);
			xpiCmd[4] = (byte)((xpiLen - 5) % 256);

            // The container length counts the bytes after its own length byte; e.g. with the slot
            // at index 12 and xpiLen ending at 30, it is 30 - 12 - 1 = 17.
            xpiCmd[EMVDataLenIndex] = (byte)(xpiLen-EMVDataLenIndex-1);

			// Send command
			if (!XpiSendMessage(xpiCmd, xpiLen, "C54 Command"))
				return false;

			// Receive response
			byte[] xpiResp = XpiRecvMessage(CommandResponseTimeOutValue, "C54", "C54 Response");
			if (xpiResp == null)
				return false;

			TriggerEventLog(EventLogArgs.Level.Warning, "C54 Response = " + String.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));

			switch (_xpiResponseCode)
			{
				case 0x06:
					_tagsObj.SetIntValue(TagsObject.Element.UserResponseCancelOrTimeout, UserResponse.Timeout);
					TriggerEventLog(EventLogArgs.Level.Warning, "Response Code: 06 - User Timeout", true);
					return false;

				case 0x08:
					_tagsObj.SetIntValue(TagsObject.Element.UserResponseCancelOrTimeout, UserResponse.Cancel);
					TriggerEventLog(EventLogArgs.Level.Warning, "Response Code: 08 - User Cancel", true);
					return false;

				case 0x17:
					_tagsObj.SetIntValue(TagsObject.Element.UserResponseCancelOrTimeout, UserResponse.CardRemoved);
					TriggerEventLog(EventLogArgs.Level.Warning, "Response Code: 23 - Card Removed", true);
					_cardInserted = false;
					return false;

				case 0x00:
					int dataLength = xpiResp[5] * 256 + xpiResp[6];
					List<TLV> tlvList = ParseTLVBuffer(xpiResp, 7, dataLength);
					ParseTagList(tlvList);
                    // Any tags returned after completion are stored through ParseTagList before
                    // success is reported.
                    return true;

				default:
					break;
			}
			return false;
		}


		/// <summary>
		/// Card Remove
		/// </summary>
		/// <returns>true if successful</returns>
		private bool XpiI02CardRemove(string text)
		{
			byte[] xpiCmd = new byte[50];
			int xpiLen = 0;

			TriggerEventLog(EventLogArgs.Level.Method, "VeriFoneXPI: I02 Card Remove");

			// Build command
			Array.Copy(Encoding.ASCII.GetBytes("I02"), 0, xpiCmd, xpiLen, 3);
			xpiLen += 3;

			// Do we want Text to be displayed?
			if (text != null && text.Length > 0)
			{
				xpiCmd[xpiLen++] = 0x1C;

                byte[] array = GetEncodedLanguageByteArray(text);

                Array.Copy(array, 0, xpiCmd, xpiLen, array.Length);
                xpiLen += array.Length;
			}

			// Send command
			if (!XpiSendMessage(xpiCmd, xpiLen, "I02 Command"))
				return false;

			// Receive response
			byte[] xpiResp = XpiRecvMessage(0, "I02", "I02 Response");
			// Once any reply arrives, the method returns true whatever its code; only code 0
			// clears _cardInserted.
			if (xpiResp == null)
				return false;

			TriggerEventLog(EventLogArgs.Level.Warning, "I02 Response = " + String.Format(CultureInfo.InvariantCulture, "{0}", _xpiResponseCode));

			if (_xpiResponseCode == 0)
				_cardInserted = false;

			return true;
		}

		/// <summary>
		/// Card Presence Request
		/// </summary>
		/// <returns>true if card present, false if error or card not present</returns>
		private bool XpiI05CardPresenceRequest()
		{
			byte[] xpiCmd = new byte[10];
			int xpiLen = 0;

			TriggerEventLog(EventLogArgs.Level.Method, "VeriFoneXPI: I05 Card Presence Request");

			// I05 carries no parameters, only the three-byte command code.
			Array.Copy(Encoding.ASCII.GetBytes("I05"), 0, xpiCmd, xpiLen, 3);
			xpiLen += 3;

			// Send command
			if (!XpiSendMessage(xpiCmd, xpiLen, "I05 Command"))
				return false;

			// Receive response
			byte[] xpiResp = XpiRecvMessage(0, "I05", "I05 Response");
			if (xpiResp == null)
				return false;

			TriggerEventLog(EventLogArgs.Level.Warning, "I05 Response = " + String.Format(CultureInfo.InvariantCulture, "{0:0}", _xpiResponseCode));

			// The method returns true both when no card is present (code 0) and when one is (code
			// 1), so callers must read _cardInserted to know which. Other codes return false
			// without changing it.
			if (_xpiResponseCode == 0)
			{
				_cardInserted = false;
				return true;
			}
			else if (_xpiResponseCode == 1)
			{
				_cardInserted = true;
				return true;
			}

			return false;
		}

		/// <summary>
		/// M02 Set Contactless Card Types Image Filename
		/// State: 00 Idle
		/// </summary>
		/// <param name="filename">Images filename</param>
		/// <returns>true if successful</returns>
		private bool XpiM02SetContactlessImageFilename(string filename)
		{
			byte[] xpiCmd = new byte[40];
			int xpiLen = 0;

			TriggerEventLog(EventLogArgs.Level.Method, "VeriFoneXPI: M02 Set Contactless Card Types Image Filename");

			Array.Copy(Encoding.ASCII.GetBytes("M02"), 0, xpiCmd, xpiLen, 3);
			xpiLen += 3;

			// The filename is copied as ASCII with its character count and must fit in the 37
			// bytes left after the command code.
			Array.Copy(Encoding.ASCII.GetBytes(filename), 0, xpiCmd, xpiLen, filename.Length);
			xpiLen += filename.Length;

			TriggerEventLog(EventLogArgs.Level.Warning, "Filename: " + filename);

			// Send command
			if (!XpiSendMessage(xpiCmd, xpiLen, "M02 Command"))
				return false;

			// Receive response
			byte[] xpiResp = XpiRecvMessage(CommandResponseTimeOutValue, "", "M02 Response");
			if (xpiResp == null)
				return false;

			TriggerEventLog(EventLogArgs.Level.Warning, "M02 Response = " + String.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));

			if (_xpiResponseCode != 0)
			{
				TriggerEventLog(EventLogArgs.Level.Warning, "Response Code: Error", true);
				return false;
			}

			return true;
		}

		/// <summary>
		/// D01 Set PIN Bypass Support
		/// State: 00 Idle
		/// </summary>
		/// <param name="enablePinBypass">if true allow PIN Bypass</param>
		/// <returns>true if successful</returns>
		private bool XpiD01SetPinBypassSupport(bool enablePinBypass)
		{
			byte[] xpiCmd = new byte[10];
			int xpiLen = 0;

			TriggerEventLog(EventLogArgs.Level.Method, "VeriFoneXPI: D01 Set PIN Bypass Support");

			// D01 takes a single ASCII flag byte after the command code.
			Array.Copy(Encoding.ASCII.GetBytes("D01"), 0, xpiCmd, xpiLen, 3);
			xpiLen += 3;

			// 0x30 = '0' disable; 0x31 = '1' enable
			if (enablePinBypass)
				xpiCmd[xpiLen++] = 0x31;
			else
				xpiCmd[xpiLen++] = 0x30;

			TriggerEventLog(EventLogArgs.Level.Warning, "PIN Bypass Flag: " + enablePinBypass.ToString());

			// Send command
			if (!XpiSendMessage(xpiCmd, xpiLen, "D01 Command"))
				return false;

			// Receive response
			byte[] xpiResp = XpiRecvMessage(CommandResponseTimeOutValue, "D01", "D01 Response");
			if (xpiResp == null)
				return false;

			TriggerEventLog(EventLogArgs.Level.Warning, "D01 Response = " + String.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));

			// A non-zero code also records Unsupported, so callers see why configuration stopped.
			if (_xpiResponseCode != 0)
			{
				TriggerEventLog(EventLogArgs.Level.Warning, "Response Code: Error", true);
				_tagsObj.SetIntValue(TagsObject.Element.UserResponseCancelOrTimeout, UserResponse.Unsupported);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Create CAPK File
		/// State: 47 Set CAPK
		/// </summary>
		/// <param name="emvKey">CA Public Key Object</param>
		/// <returns>true if successful</returns>
		private bool XpiD11CreateCapkFile(PTxCoreConfigCaKey emvKey)
		{
			// Calculate Size of array
			int xpiLen = 8 + emvKey.RID.Length + 3 + emvKey.Index.Length + 3 + (emvKey.Modulus.Length / 2) + 50;
			byte[] xpiCmd = new byte[xpiLen];
			xpiLen = 0;		

			TriggerEventLog(EventLogArgs.Level.Method, "VeriFoneXPI: D11 Create CAPK File");

			Array.Copy(Encoding.ASCII.GetBytes("D11##"), 0, xpiCmd, xpiLen, 5);
			xpiLen += 5;

			// RID
			Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:000}", emvKey.RID.Length)), 0, xpiCmd, xpiLen, 3);
			xpiLen += 3;
			Array.Copy(Encoding.ASCII.GetBytes(emvKey.RID), 0, xpiCmd, xpiLen, emvKey.RID.Length);
			xpiLen += emvKey.RID.Length;

			TriggerEventLog(EventLogArgs.Level.Warning, "RID: " + emvKey.RID);

			// Index
			Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:000}", emvKey.Index.Length)), 0, xpiCmd, xpiLen, 3);
			xpiLen += 3;
			Array.Copy(Encoding.ASCII.GetBytes(emvKey.Index), 0, xpiCmd, xpiLen, emvKey.Index.Length);
			xpiLen += emvKey.Index.Length;

			TriggerEventLog(EventLogArgs.Level.Warning, "index: " + emvKey.Index);

			// Modulus
			Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:000}", emvKey.Modulus.Length / 2)), 0, xpiCmd, xpiLen, 3);
			xpiLen += 3;
			Array.Copy(B2Utilities.StringToHexArray(emvKey.Modulus), 0, xpiCmd, xpiLen, emvKey.Modulus.Length / 2);
			xpiLen += emvKey.Modulus.Length / 2;

			// Substring(0, 10) requires the modulus string to have at least 10 characters, or this
			// log line throws.
			TriggerEventLog(EventLogArgs.Level.Warning, "Modulus (First 10 Chars): " + emvKey.Modulus.Substring(0, 10));

			// Exponent
			Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:000}", (emvKey.Exponent.Length / 2))), 0, xpiCmd, xpiLen, 3);
			xpiLen += 3;
			Array.Copy(B2Utilities.StringToHexArray(emvKey.Exponent), 0, xpiCmd, xpiLen, emvKey.Exponent.Length / 2);
			xpiLen += emvKey.Exponent.Length / 2;

			TriggerEventLog(EventLogArgs.Level.Warning, "Exponent: " + emvKey.Exponent);

			// Hash
			Array.Copy(B2Utilities.StringToHexArray(emvKey.Hash), 0, xpiCmd, xpiLen, emvKey.Hash.Length / 2);
			xpiLen += emvKey.Hash.Length / 2;

			TriggerEventLog(EventLogArgs.Level.Warning, "Hash: " + emvKey.Hash);

			// Expiry
			if (!PINPadBase.IsCapkExpired(emvKey.ExpiryDate))
			{
				xpiCmd[xpiLen++] = 0x1C;

				// ExpiryDate is read as YYYYMMDD and reordered to DDMMYY: characters 6-7 (day),
				// then 4-5 (month), then 2-3 (year); casting each char to byte keeps the ASCII
				// digit.
				xpiCmd[xpiLen++] = (byte)emvKey.ExpiryDate[6];
				xpiCmd[xpiLen++] = (byte)emvKey.ExpiryDate[7];
				xpiCmd[xpiLen++] = (byte)emvKey.ExpiryDate[4];
				xpiCmd[xpiLen++] = (byte)emvKey.ExpiryDate[5];
				xpiCmd[xpiLen++] = (byte)emvKey.ExpiryDate[2];
				xpiCmd[xpiLen++] = (byte)emvKey.ExpiryDate[3];

				TriggerEventLog(EventLogArgs.Level.Warning, "Expiry (YYYYMMDD): " + emvKey.ExpiryDate);
			}

			xpiCmd[3] = (byte)((xpiLen - 5) / 256);
			xpiCmd[4] = (byte)((xpiLen - 5) % 256);

			// Send command
			if (!XpiSendMessage(xpiCmd, xpiLen, "D11 Command"))
				return false;

			// Receive response
			byte[] xpiResp = XpiRecvMessage(CommandResponseTimeOutValue, "D11", "D11 Response");
			if (xpiResp == null)
				return false;

			TriggerEventLog(EventLogArgs.Level.Warning, "D11 Response = " + String.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));

			if (_xpiResponseCode != 0)
			{
				TriggerEventLog(EventLogArgs.Level.Warning, "Response Code: Error", true);
				_tagsObj.SetIntValue(TagsObject.Element.UserResponseCancelOrTimeout, UserResponse.Unsupported);
				return false;
			}

			// A successful reply must carry a filename after the 5-byte header. It is only logged,
			// and a reply without one is treated as Unsupported.
			if (xpiResp.Length > 5)
			{
				string filename = Encoding.ASCII.GetString(xpiResp, 5, xpiResp.Length - 5);
				TriggerEventLog(EventLogArgs.Level.Warning, "Filename: " + filename);
			}
			else
			{
				_tagsObj.SetIntValue(TagsObject.Element.UserResponseCancelOrTimeout, UserResponse.Unsupported);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Clears all CAPK Files
		/// </summary>
		/// <returns>true if no error</returns>
		private bool XpiD12ClearCapkFiles()
		{
			byte[] xpiCmd = new byte[8];
			int xpiLen = 0;

			TriggerEventLog(EventLogArgs.Level.Method, "VeriFoneXPI: D12 Clear CAPK Files");

			Array.Copy(Encoding.ASCII.GetBytes("D12"), 0, xpiCmd, xpiLen, 3);
			xpiLen += 3;

			// D12 sends the fixed parameter "00" after the command code.
			Array.Copy(Encoding.ASCII.GetBytes("00"), 0, xpiCmd, xpiLen, 2);
			xpiLen += 2;

			// Send command
			if (!XpiSendMessage(xpiCmd, xpiLen, "D12 Command"))
				return false;

			// Receive response
			byte[] xpiResp = XpiRecvMessage(CommandResponseTimeOutValue, "D12", "D12 Response");
			if (xpiResp == null)
				return false;

			TriggerEventLog(EventLogArgs.Level.Warning, "D12 Response = " + String.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));

			if (_xpiResponseCode != 0)
			{
				TriggerEventLog(EventLogArgs.Level.Warning, "Response Code: Error", true);
				_tagsObj.SetIntValue(TagsObject.Element.UserResponseCancelOrTimeout, UserResponse.Unsupported);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Update AID to EST Table. If aid is null clears the record
		/// </summary>
		/// <param name="estRecordIndex">The EST record to write</param>
		/// <param name="aidIndex">The AID record to write</param>
		/// <param name="aid">AID Object</param>
		/// <returns>true if no error</returns>
		private bool XpiD13UpdateAidestTable(int estRecordIndex, int aidIndex, PTxCoreConfigAid aid)
		{
			// The D13 layout is fixed at 71 bytes: 3 code, 2 EST index, 2 AID index, 32 AID, 4
			// selection flag, 6 and 6 version, and 16 trailing bytes. Fields are advanced by their
			// full width, and unwritten bytes stay zero from the new array.
			byte[] xpiCmd = new byte[71];
			int xpiLen = 0;

			TriggerEventLog(EventLogArgs.Level.Method, "VeriFoneXPI: D13 Update AID EST Table");

			Array.Copy(Encoding.ASCII.GetBytes("D13"), 0, xpiCmd, xpiLen, 3);
			xpiLen += 3;

			// The indexes are written as two ASCII decimal digits, e.g. record 3 becomes "03".
			Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:00}", estRecordIndex)), 0, xpiCmd, xpiLen, 2);
			xpiLen += 2;

			TriggerEventLog(EventLogArgs.Level.Warning, "RID Record: " + estRecordIndex);

			Array.Copy(Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:00}", aidIndex)), 0, xpiCmd, xpiLen, 2);
			xpiLen += 2;

			TriggerEventLog(EventLogArgs.Level.Warning, "AID Record: " + aidIndex);

			// If aid is null clear the entry
			if (aid != null)
			{
				// The AID text is copied as ASCII and the rest of its 32-byte slot stays
				// zero-padded.
				Array.Copy(Encoding.ASCII.GetBytes(aid.AID), 0, xpiCmd, xpiLen, aid.AID.Length);
				xpiLen += 32;

				TriggerEventLog(EventLogArgs.Level.Warning, "AID: " + aid.AID);

				// The meaning of the selection byte flips with EnableFormAgent: without it 0x02
				// means partial selection is enabled, and with it 0x01 does, as the log lines
				// show.
				if (!_driverProperties.EnableFormAgent)
				{
					if (aid.EnablePartialSelection)
					{
						xpiCmd[xpiLen] = (byte)0x02;	// Partial Selection
						TriggerEventLog(EventLogArgs.Level.Warning, "Partial Name: 0x02 (enabled)");
					}
					else
					{
						xpiCmd[xpiLen] = (byte)0x01;
						TriggerEventLog(EventLogArgs.Level.Warning, "Partial Name: 0x01 (disabled)");
					}
				}
				else
				{
					if (aid.EnablePartialSelection)
					{
						xpiCmd[xpiLen] = (byte)0x01;
						TriggerEventLog(EventLogArgs.Level.Warning, "Partial Name: 0x01 (enabled)");
					}
					else
					{
						xpiCmd[xpiLen] = (byte)0x02;
						TriggerEventLog(EventLogArgs.Level.Warning, "Partial Name: 0x02 (disabled)");
					}
				}
				xpiLen += 4;

				// The same AppVersion is written into both 6-byte version slots.
				Array.Copy(Encoding.ASCII.GetBytes(aid.AppVersion), 0, xpiCmd, xpiLen, aid.AppVersion.Length);
				xpiLen += 6;

				TriggerEventLog(EventLogArgs.Level.Warning, "App Version: " + aid.AppVersion);

				Array.Copy(Encoding.ASCII.GetBytes(aid.AppVersion), 0, xpiCmd, xpiLen, aid.AppVersion.Length);
				xpiLen += 6;

				TriggerEventLog(EventLogArgs.Level.Warning, "2nd Terminal App Version: " + aid.AppVersion);

				xpiLen += 16;		// Skip 16 bytes
			}
			else
			{
				// Clearing a record sends the same 71-byte layout with every field zero except the
				// selection byte, which is set to 0x01 at offset 39.
				xpiLen += 32;

				xpiCmd[xpiLen] = (byte)0x01;	// Disabled
				xpiLen += 4;

				xpiLen += 6;
				xpiLen += 6;

				xpiLen += 16;
			}

			// Send command
			if (!XpiSendMessage(xpiCmd, xpiLen, "D13 Command"))
				return false;

			// Receive response
			byte[] xpiResp = XpiRecvMessage(CommandResponseTimeOutValue, "D13", "D13 Response");
			if (xpiResp == null)
				return false;

			TriggerEventLog(EventLogArgs.Level.Warning, "D13 Response = " + String.Format(CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));

			if (_xpiResponseCode != 0)
			{
				TriggerEventLog(EventLogArgs.Level.Warning, "Response Code: Error", true);
				_tagsObj.SetIntValue(TagsObject.Element.UserResponseCancelOrTimeout, UserResponse.Unsupported);
				return false;
			}

			return true;
		}

	}
}
