/*
 * Turns tag-length-value records read from the PIN pad into strings, stores most of them in the
 * shared _tagsObj, and writes a Debug log entry for each record, masking card data where the code
 * calls PciDss or writes asterisks. ParseTagList reads a list of already split TLV records and
 * chooses by tag number how each value is rendered: as hex text through ParseTlvHex, as ASCII
 * through ParseTlvAscii, or through GetEncodedLanguageString. The two-argument overloads of
 * ParseTlvHex and ParseTlvAscii also write the result into _tagsObj under the given element.
 * ParseE07Tags works on a raw byte buffer instead, splitting it into 3-byte tags with 1-byte
 * lengths, and returns them as a dictionary without touching _tagsObj. XpiSendChar writes a single
 * byte to the device through _deviceComms.
 */
using TELNOVO.PaymentTransactionEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Globalization;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
    public partial class VeriFoneXPIPINPad : PINPadBase, IPINPad
    {
        #region TLV Parsing

        /// <summary>
        /// Records are handled in list order, and each one goes to exactly one case. A tag with no
        /// case of its own falls to default, which only logs it. A null tagList makes the foreach
        /// throw a NullReferenceException before any record is handled.
        /// </summary>
        private void ParseTagList(List<TLV> tagList)
        {
            foreach (TLV tlv in tagList) {
                // Scratch value reused by every case. It holds the rendered value and is then
                // passed to the log.
                string t;
                switch (tlv.tag) {
                    // This tag is dropped silently: nothing is stored and nothing is logged,
                    // unlike unknown tags, which reach default and are at least logged.
                    case 0xE2:   // Tracks 1 & 3
                        break;
                    case 0xC2:   // Amount
                        // The amount is rendered as hex and logged with the raw tag number. It is
                        // not written to _tagsObj.
                        t = B2Utilities.HexArrayToString(tlv.value);
                        TriggerEventLog(EventLogArgs.Level.Debug, String.Format(CultureInfo.InvariantCulture, "tag{0:X}: {1}", tlv.tag, t));
                        break;
                    case 0x9FA005: // Referral phone
                        // Decoded as ASCII and logged only. No element of _tagsObj is set for this
                        // tag.
                        t = System.Text.Encoding.ASCII.GetString(tlv.value);
                        TriggerEventLog(EventLogArgs.Level.Debug, String.Format(CultureInfo.InvariantCulture, "tag{0:X}: {1}", tlv.tag, t));
                        break;
                    case 0x4F:   // AID
                        // The hex overload stores the value only when it is non-empty. The log
                        // prefix is found by casting the raw tag number to TagsObject.Element, so
                        // the label depends on that enum's numeric values and not on the element
                        // just stored.
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVAID);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x50:   // Application Label
                        // The ASCII overload stores the value even when it is empty, which differs
                        // from the hex overload.
                        t = ParseTlvAscii(tlv.value, TagsObject.Element.EMVApplication);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x57:   // Track 2 Equivalent Data
                        // Track 2 data is not stored by the overload. It is rendered as plain hex
                        // first, because it has to be trimmed by TrimT57Track2Data before anything
                        // is saved.
                        t = ParseTlvHex(tlv.value);
                        t = TrimT57Track2Data(t);
                        // A null or empty trimmed value is neither stored nor logged, so any
                        // earlier value in _tagsObj for this element stays in place.
                        if (t != null && t.Length > 0) {
                            _tagsObj.SetStringValue(TagsObject.Element.EMVTrack2Equivalent, t);
                            // Only the masked form from PciDss.MaskTrack2 reaches the log. The
                            // full value is kept in _tagsObj alone.
                            TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + PciDss.MaskTrack2(t));
                        }
                        break;
                    case 0x5A:   // Application PAN
                        // The PAN follows the same pattern as track 2: render as hex, then trim
                        // with TrimT5AAppPan. Unlike track 2, it has no empty check, so an empty
                        // result still gets stored.
                        t = ParseTlvHex(tlv.value);
                        t = TrimT5AAppPan(t);
                        _tagsObj.SetStringValue(TagsObject.Element.EMVPAN, t);
                        // The log gets the PAN through PciDss.MaskPan, never the full number.
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + PciDss.MaskPan(t));
                        break;
                    case 0x82:   // AIP
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVApplicationInterchange);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        // A second, Trace-level entry is built from a TagItem that wraps the same
                        // hex value. ToExtendedString is a richer rendering of it, seen only when
                        // Trace logging is on.
                        TriggerEventLog(EventLogArgs.Level.Trace, new TagsObject.TagItem(TagsObject.Element.EMVApplicationInterchange, t).ToExtendedString());
                        break;
                    case 0x84:   // DF Name
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVDFName);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x8A:   // Authorization Response Code
                        t = ParseTlvAscii(tlv.value, TagsObject.Element.EMVAuthorizationResponseCode);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x8F:	// CA Public Key Index
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVCertificateIndex);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x95:   // TVR
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTerminalVerificationResults);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        // Same Debug-plus-Trace pattern as the AIP case. The TVR bytes get an
                        // extended rendering at Trace level.
                        TriggerEventLog(EventLogArgs.Level.Trace, new TagsObject.TagItem(TagsObject.Element.EMVTerminalVerificationResults, t).ToExtendedString());
                        break;
                    case 0x9A:   // Transaction Date
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTerminalDate);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9B:   // TSI
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTransactionStatus);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        // Trace rendering of the TSI. It uses the same TagItem route as the other
                        // bit-field style tags in this switch.
                        TriggerEventLog(EventLogArgs.Level.Trace, new TagsObject.TagItem(TagsObject.Element.EMVTransactionStatus, t).ToExtendedString());
                        break;
                    case 0x9C:   // Transaction Type
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTransactionType);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x5F20: // Cardholder Name
                        // The whole value, from offset 0 to the full length, goes through
                        // GetEncodedLanguageString rather than plain ASCII. The result is stored
                        // unconditionally and logged without masking.
                        t = GetEncodedLanguageString(tlv.value, 0, tlv.value.Length);
                        _tagsObj.SetStringValue(TagsObject.Element.EMVCardholderName, t);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x5F30: // Service Code
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVServiceCode);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x5F24: // Application Expiration Date
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVExpirationDate);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x5F25: // Application Effective Date
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVEffectiveDate);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x5F28: // Issuer Country Code
                        // Rendered without the storing overload, because the hex text is cut down
                        // before it is saved.
                        t = ParseTlvHex(tlv.value);
                        // Keeps at most three characters, dropping one leading '0' first. If the
                        // hex text is "0124", the first character is '0', so the result is
                        // Substring(1, Min(3, 3)) = "124". If it is "1240", the result is
                        // Substring(0, 3) = "124". The text "0" alone becomes "", and empty text
                        // is left empty.
                        if (t.Length > 0) {
                            if (t[0] == '0')
                                t = t.Substring(1, Math.Min(3, t.Length - 1));
                            else
                                t = t.Substring(0, Math.Min(3, t.Length));
                        }
                        // Stored even when empty, since this path does not go through the hex
                        // overload and its non-empty check.
                        _tagsObj.SetStringValue(TagsObject.Element.EMVIssuerCountryCode, t);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x5F2A: // Transaction Currency Code
                        // Same cut to three characters as the issuer country code. For example,
                        // "0124" becomes "124", and text that does not start with '0' keeps its
                        // first three characters.
                        t = ParseTlvHex(tlv.value);
                        if (t.Length > 0) {
                            if (t[0] == '0')
                                t = t.Substring(1, Math.Min(3, t.Length - 1));
                            else
                                t = t.Substring(0, Math.Min(3, t.Length));
                        }
                        // As with the country code, the trimmed value is stored even if it ended
                        // up empty.
                        _tagsObj.SetStringValue(TagsObject.Element.EMVTransactionCurrency, t);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x5F34: // Application PAN sequence number
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVApplicationSequence);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x5F36: // Transaction Currency Exponent
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTransactionCurrencyExponent);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F02: // Authorized Amount
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVAuthorizedAmount);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F03: // Other Amount
                        // Other Amount is rendered without the storing overload so that an empty
                        // value can be replaced before it is saved.
                        t = ParseTlvHex(tlv.value);
                        // An empty value becomes "0", so this element is always written and is
                        // never left blank, unlike the other hex tags.
                        if (t == "") {
                            t = "0";
                        }
                        _tagsObj.SetStringValue(TagsObject.Element.EMVOtherAmount, t);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F06: // Application Identifier (terminal)
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVAIDTerminal);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F07: // Application Usage Control
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVApplicationControl);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        TriggerEventLog(EventLogArgs.Level.Trace, new TagsObject.TagItem(TagsObject.Element.EMVApplicationControl, t).ToExtendedString());
                        break;
                    case 0x9F08: // Application Version Number (card)
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVAppVersionNumber);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F09: // Application Version Number (terminal)
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTermAppVersionNumber);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F0D: // Issuer Action Code Default
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVIACDefault);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F0E: // Issuer Action Code Denial
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVIACDenial);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F0F: // Issuer Online Action Code
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVIACOnline);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F10: // Issuer Application Data
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVIssuerApplicationData);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F11: // Issuer Code Table Index
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVIssuerCodeTableIndex);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F12: // Application Preferred Name
                        // Same decoding as the cardholder name. The preferred name is stored
                        // unconditionally and logged unmasked.
                        t = GetEncodedLanguageString(tlv.value, 0, tlv.value.Length);
                        _tagsObj.SetStringValue(TagsObject.Element.EMVName, t);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F1A: // Terminal Country Code
                        // Terminal country code uses the same rule: drop one leading '0', then
                        // keep at most three characters.
                        t = ParseTlvHex(tlv.value);
                        if (t.Length > 0) {
                            if (t[0] == '0')
                                t = t.Substring(1, Math.Min(3, t.Length - 1));
                            else
                                t = t.Substring(0, Math.Min(3, t.Length));
                        }
                        _tagsObj.SetStringValue(TagsObject.Element.EMVTerminalCountryCode, t);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F1E: // IFD Serial Number
                        // Decoded as ASCII, so the overload stores it even when the tag is present
                        // but empty.
                        t = ParseTlvAscii(tlv.value, TagsObject.Element.EMVIFDSerialNumber);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F26: // Application Cryptogram
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVApplicationCryptogram);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F27: // Cryptogram Information Data
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVCryptogramInformationData);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        TriggerEventLog(EventLogArgs.Level.Trace, new TagsObject.TagItem(TagsObject.Element.EMVCryptogramInformationData, t).ToExtendedString());
                        break;
                    case 0x9F33: // Terminal Capabilities
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTerminalCapabilities);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F34: // Cardholder Verification Method
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVCVMResult);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        // Only this case skips the Trace rendering when the value is empty. The
                        // other Trace cases build a TagItem whatever the length is.
                        if (t.Length != 0)
                            TriggerEventLog(EventLogArgs.Level.Trace, new TagsObject.TagItem(TagsObject.Element.EMVCVMResult, t).ToExtendedString());
                        break;
                    case 0x9F35: // Terminal Type
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTerminalType);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F36: // Application Transaction Counter
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVAppTransactionCounter);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F37: // Unpredictable Number
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVUnpredictableNumber);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F39: // POS Entry Mode
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVPOSEntryMode);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F41: // Transaction Sequence Counter
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTransactionSequenceCounter);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F42: // Application Currency Code
                        // Application currency code gets the same cut to three characters as the
                        // other currency and country tags before it is stored.
                        t = ParseTlvHex(tlv.value);
                        if (t.Length > 0) {
                            if (t[0] == '0')
                                t = t.Substring(1, Math.Min(3, t.Length - 1));
                            else
                                t = t.Substring(0, Math.Min(3, t.Length));
                        }
                        _tagsObj.SetStringValue(TagsObject.Element.EMVApplicationCurrency, t);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F66: // Terminal Transaction Qualifiers
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTerminalTransactionQualifiers);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F6C: // Card Transaction Qualifiers
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVCardTransactionQualifiers);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F6E: // Form Factor Indicator
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVFormFactorIndicator);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0x9F7C: // Customer Exclusive Data
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVCustomerExclusiveData);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0xDF53: // Proprietary
                        // The proprietary DF53 to DF59 tags are stored through the hex overload
                        // like standard tags, each in its own dedicated element.
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTagDF53);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0xDF54: // Proprietary
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTagDF54);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0xDF55: // Proprietary
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTagDF55);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0xDF56: // Proprietary
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTagDF56);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0xDF57: // Proprietary
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTagDF57);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0xDF58: // Proprietary
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTagDF58);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    case 0xDF59: // Proprietary
                        t = ParseTlvHex(tlv.value, TagsObject.Element.EMVTagDF59);
                        TriggerEventLog(EventLogArgs.Level.Debug, TagsObjectExtensions.TagLabel((TagsObject.Element)tlv.tag) + t);
                        break;
                    // These four tags share one branch. Their values are decoded as ASCII only so
                    // that their length can be measured.
                    case 0x56:
                    case 0x9F1F:
                    case 0x9F4E:
                    case 0xBF0C:
                        t = ParseTlvAscii(tlv.value);
                        // The log shows one asterisk per decoded character instead of the data
                        // itself, and nothing is stored. For a 5-byte value the log reads "*****".
                        TriggerEventLog(EventLogArgs.Level.Debug, String.Format(CultureInfo.InvariantCulture, "Ignored Tag {0:X} Data: {1}", tlv.tag, new string('*', t.Length)));
                        break;
                    default:
                        // Any tag not listed above ends up here. Its full hex value is written to
                        // the Debug log unmasked, and nothing is stored.
                        t = ParseTlvHex(tlv.value);
                        TriggerEventLog(EventLogArgs.Level.Debug, String.Format(CultureInfo.InvariantCulture, "Ignored Tag {0:X} Data: {1}", tlv.tag, t));
                        break;
                }
            }
        }


        /// <summary>
        /// Parses ascii TLV data in to a tags object
        /// </summary>
        /// <param name="tlvData"></param>
        private string ParseTlvAscii(byte[] tlvData, TagsObject.Element tagElement)
        {
            // Stores whatever the single-argument overload returns, including an empty string. A
            // zero-length value therefore replaces any earlier one for the element.
            string val = ParseTlvAscii(tlvData);
            _tagsObj.SetStringValue(tagElement, val);
            return val;
        }

        private string ParseTlvAscii(byte[] tlvData)
        {
            // The standard ASCII decoder turns any byte above 0x7F into '?', so the output has the
            // same length as the input.
            return Encoding.ASCII.GetString(tlvData);
        }

        /// <summary>
        /// Parses hex TLV data in to a tags object
        /// </summary>
        /// <param name="tlvData"></param>
        private string ParseTlvHex(byte[] tlvData, TagsObject.Element tagElement)
        {
            // The value is stored only when it is non-empty. A zero-length tag makes no
            // SetStringValue call and leaves _tagsObj as it was for that element.
            string val = ParseTlvHex(tlvData);
            if (val.Length > 0)
                _tagsObj.SetStringValue(tagElement, val);
            return val;
        }

        private string ParseTlvHex(byte[] tlvData)
        {
            // The hex text form used by every hex case. The country and currency trimming above
            // works on this string.
            return B2Utilities.HexArrayToString(tlvData);
        }

        /// <summary>
        /// Parses E07 tags
        /// </summary>
        /// <param name="buffer">Buffer just after the length field in the TLV</param>
        /// <returns></returns>
        private Dictionary<int, string> ParseE07Tags(byte[] buffer) {
            // The buffer holds back-to-back records, each made of a 3-byte tag, a 1-byte length
            // and that many value bytes. The bytes DF 90 21 02 12 34 give tag 0xDF9021 (0xDF*65536
            // + 0x90*256 + 0x21), length 2, and the value bytes 12 34 rendered as hex. A null
            // buffer throws on buffer.Length, and an empty buffer returns an empty dictionary.
            Dictionary<int, string> e2eeTags = new Dictionary<int, string>();

            // Read position in the buffer. Every header byte and every value byte advances it.
            int i = 0;

            // A record header needs 4 bytes. When fewer remain, the loop ends and those trailing
            // bytes are ignored without any error.
            while (buffer.Length - i >= 4) {
                // C# evaluates the operands left to right, so the three i++ reads take bytes i,
                // i+1 and i+2 in order, building a big-endian tag.
                int tag = buffer[i++] * 65536 + buffer[i++] * 256 + buffer[i++];
                // The length field is a single byte, so no value can be longer than 255 bytes.
                int len = buffer[i++];
                string value;

                // A length that runs past the end of the buffer stops parsing. Tags read before
                // that point are still returned, and the cut-off record is dropped.
                if (len > buffer.Length - i)
                    break;

                // These four tags carry binary data and are kept as hex text. Every other tag is
                // read as ASCII.
                if (    tag == 0xDF9001
                    ||  tag == 0xDF9020
                    ||  tag == 0xDF9021
                    ||  tag == 0xDF9022) {
                    // p/Ms PIN BLOCK etc
                    value = B2Utilities.HexArrayToString(buffer, i, len);
                } else {
                    // Non-ASCII bytes in these values come out as '?'.
                    value = Encoding.ASCII.GetString(buffer, i, len);
                }
                // The position moves past the value so that the next loop pass starts at the
                // following tag header.
                i += len;
                // Dictionary.Add throws ArgumentException when the same tag appears twice. That
                // exception leaves the method, and the tags parsed so far are lost to the caller.
                e2eeTags.Add(tag, value);
                // Tag 0xDF9015 is masked with the track 2 rule. All other tags go through
                // MaskLogValue before they are logged.
                if (tag == 0xDF9015)
                    TriggerEventLog(EventLogArgs.Level.Debug, String.Format(CultureInfo.InvariantCulture, "E2EE Tag {0:X}: {1}", tag, PciDss.MaskTrack2(value)));
                else
                    TriggerEventLog(EventLogArgs.Level.Debug, String.Format(CultureInfo.InvariantCulture, "E2EE Tag {0:X}: {1}", tag, MaskLogValue(value)));
            }
            // Each tag is returned exactly once, keyed by its 3-byte number, in whatever order the
            // dictionary yields them.
            return e2eeTags;
        }

        #endregion

        #region Serial Port Handling

        /// <summary>
        /// Wraps the byte in a new one-element array and sends a count of 1 with a null third
        /// argument. A caller sending a whole message this way calls it once per byte.
        /// </summary>
        private void XpiSendChar(byte value)
        {
            // For iA920 on USB, we need to send the bytes one at a time
            _deviceComms.Send(new byte[] { value }, 1, null);
        }

        #endregion
    }
}
