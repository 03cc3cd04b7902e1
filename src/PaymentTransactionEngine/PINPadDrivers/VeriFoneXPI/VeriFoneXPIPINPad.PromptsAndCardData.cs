/*
 * Builds, sends and interprets the XPI S-commands that drive prompts and card capture on the PIN
 * pad: a menu (S13), a message (S14), card data entry (S16), card read for track data (S20),
 * cashback entry (S21), a combined prompt (S23) and new-PIN entry (S50). Each method writes a
 * three-letter command code and ASCII fields separated by 0x1C into a byte buffer, then passes the
 * filled length to XpiSendMessage. All but S14 then wait on XpiRecvMessage and branch on
 * _xpiResponseCode, read right after the receive. Results go into the shared _tagsObj, and most
 * failures set CustomCodeSuffix to 0x04 for timeout, 0x03 for cancel or back-up, and 0x09
 * otherwise.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TELNOVO.PaymentTransactionEngine;
using static TELNOVO.PaymentTransactionEngine.EventLogArgs;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
    public partial class VeriFoneXPIPINPad : PINPadBase, IPINPad
    {
        #region Private XPI Methods

        #region XPI S13 Method - Display Menu C Returns Integer

         /// <summary>
         /// Shows a two-line header with up to four items and maps the reply to a PINPadEvent. The
         /// buffer holds 3 bytes for "S13", every string's length, and 5 separators: one after
         /// line1, line2 and items 1 to 3, with item4 last and unterminated. Empty optional strings
         /// still keep their separators, so each field stays at a fixed position.
         /// </summary>
         private PINPadEvent XpiS13DisplayMenu(String line1, String line2, String item1, String item2, String item3, String item4)
        {
            Byte[] XpiS13Data = new Byte[3 + line1.Length + line2.Length + item1.Length + item2.Length +
                                         item3.Length + item4.Length + 5];
            Int32 Offset = 0;

            TriggerEventLog(Level.Info, "VeriFoneXPI: S13 Display Message");

            Array.Copy(Encoding.ASCII.GetBytes("S13"), 0, XpiS13Data, Offset, 3);
            Offset += 3;

            // line1 is copied without a length check, unlike the later strings, so an empty line1
            // gives an empty first field.
            Byte[] encArray = GetEncodedLanguageByteArray(line1);
            Array.Copy(encArray, 0, XpiS13Data, Offset, encArray.Length);
            Offset += encArray.Length;

            XpiS13Data[Offset++] = 0x1C;

            if (line2.Length > 0)
            {
                encArray = GetEncodedLanguageByteArray(line2);
                Array.Copy(encArray, 0, XpiS13Data, Offset, encArray.Length);
                Offset += encArray.Length;
            }

            // This separator is written even when line2 is empty, so the first item is always the
            // third field.
            XpiS13Data[Offset++] = 0x1C;

            TriggerEventLog(Level.Detail, ("Menu Message: " + line1 + " / " + line2));

            if (item1.Length > 0)
            {
                encArray = GetEncodedLanguageByteArray(item1);
                Array.Copy(encArray, 0, XpiS13Data, Offset, encArray.Length);
                Offset += encArray.Length;
            }

            XpiS13Data[Offset++] = 0x1C;

            if (item2.Length > 0)
            {
                encArray = GetEncodedLanguageByteArray(item2);
                Array.Copy(encArray, 0, XpiS13Data, Offset, encArray.Length);
                Offset += encArray.Length;
            }

            XpiS13Data[Offset++] = 0x1C;

            if (item3.Length > 0)
            {
                encArray = GetEncodedLanguageByteArray(item3);
                Array.Copy(encArray, 0, XpiS13Data, Offset, encArray.Length);
                Offset += encArray.Length;
            }

            XpiS13Data[Offset++] = 0x1C;

            if (item4.Length > 0)
            {
                encArray = GetEncodedLanguageByteArray(item4);
                Array.Copy(encArray, 0, XpiS13Data, Offset, encArray.Length);
                Offset += encArray.Length;
            }

            TriggerEventLog(Level.Detail,
                            ("Menu Items: " + item1 + " / " + item2 + " / " + item3 + " / " + item4));

            if (!XpiSendMessage(XpiS13Data, Offset, "S13 Command"))
                return PINPadEvent.ErrorTransaction;
            // Waits up to 20000 ms, that is 20 seconds, for the reply. A null reply returns
            // ErrorTransaction without setting a suffix.
            byte[] response = XpiRecvMessage(20000, "", "S13 Response");
            if (response == null)
                return PINPadEvent.ErrorTransaction;
            TriggerEventLog(Level.Detail,
                            ("S13 Response = " + _xpiResponseCode.ToString("00", CultureInfo.InvariantCulture)));
            // Code 0x02 sets suffix 0x04, and codes 0x03 and 0x04 both set 0x03. Codes 0x0A to
            // 0x0D map to their own events and leave the suffix unchanged.
            switch (_xpiResponseCode)
            {
                case 0x00:
                    // If the reply has a third byte, that ASCII digit minus 0x30 is cast to
                    // PINPadEvent. A byte of '2' (0x32) gives 2, so the event's value equals the
                    // chosen item number. A two-byte reply yields Successful.
                    return response.Length > 2 ? (PINPadEvent)(response[2] - 0x30) : PINPadEvent.Successful;  // the item chosen: Ok1, Ok2...
                case 0x02:
                    _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x04);
                    return PINPadEvent.UserTimeout;
                case 0x03:
                    _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x03);
                    return PINPadEvent.UserCancel;
                case 0x04:
                    _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x03);
                    return PINPadEvent.UserBackup;
                case 0x0A:
                    return PINPadEvent.UnsupportedCharacters;
                case 0x0B:
                    return PINPadEvent.UnsupportedLanguage;
                case 0x0C:
                    return PINPadEvent.ErrorInvalidField;
                case 0x0D:
                    return PINPadEvent.ErrorDuplicateOption;
            }
            // Reached by any response code not listed above.
            _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x09);
            return PINPadEvent.ErrorTransaction;
        }

        #endregion

        #region XPI S14 Method - Display Message C No Return Response

        /// <summary>
        /// Sends S14 without reading a reply, so true only means the send succeeded. The buffer is
        /// 3 bytes for "S14", both line lengths, and one separator.
        /// </summary>
        private Boolean XpiS14DisplayMessage(String line1, String line2)
        {
            Byte[] XpiS14Data = new Byte[line1.Length + line2.Length + 4];
            Int32 Offset = 0;

            TriggerEventLog(Level.Info, "VeriFoneXPI: S14 Display Message");

            Array.Copy(Encoding.ASCII.GetBytes("S14"), 0, XpiS14Data, Offset, 3);
            Offset += 3;

            Byte[] encArray = GetEncodedLanguageByteArray(line1);
            Array.Copy(encArray, 0, XpiS14Data, Offset, encArray.Length);
            Offset += encArray.Length;

            XpiS14Data[Offset++] = 0x1C;

            // An empty line2 leaves the message ending at the separator.
            if (line2.Length > 0)
            {
                encArray = GetEncodedLanguageByteArray(line2);
                Array.Copy(encArray, 0, XpiS14Data, Offset, encArray.Length);
                Offset += encArray.Length;
            }

            TriggerEventLog(Level.Detail, ("Message: " + line1 + " / " + line2));

            if (!XpiSendMessage(XpiS14Data, Offset, "S14 Command"))
                return false;

            return true;
        }

        #endregion

        #region XPI S16 Method - Obtain Card Data

        /// <summary>
        /// Asks the pad for card data and stores PAN, expiry and, when CVV checking is on, CVV2 and
        /// its presence indicator. It returns true only for response code 0.
        /// </summary>
        private Boolean XpiS16ObtainCardData()
        {
            var xpiS16Data = new Byte[150];
            Int32 xpiS16Length = 0;

            TriggerEventLog(Level.Info, "VeriFoneXPI: S16 Obtain Card Data");

            Array.Copy(Encoding.ASCII.GetBytes("S16"), 0, xpiS16Data, xpiS16Length, 3);
            xpiS16Length += 3;

            // Sends the language as one ASCII digit: 0 gives '0' (0x30) and 3 gives '3'. Only
            // values 0 to 9 produce a digit.
            xpiS16Data[xpiS16Length++] = (Byte) (0x30 + _tagsObj.GetIntValue(TagsObject.Element.LanguageCode));

            TriggerEventLog(Level.Detail, "Language Code: " + _tagsObj.GetIntValue(TagsObject.Element.LanguageCode));

            // This writes a separator, the fixed digits "0111" and another separator, all as
            // literal bytes.
            xpiS16Data[xpiS16Length++] = 0x1C;
            xpiS16Data[xpiS16Length++] = 0x30;
            xpiS16Data[xpiS16Length++] = 0x31;
            xpiS16Data[xpiS16Length++] = 0x31;
            xpiS16Data[xpiS16Length++] = 0x31;
            xpiS16Data[xpiS16Length++] = 0x1C;

            // A '1' is sent when CVV checking is enabled and '0' otherwise. The same setting later
            // decides whether a CVV is read from the reply.
            if (_configObj.Terminal.EnableCVVCheck)
                xpiS16Data[xpiS16Length++] = 0x31;
            else
                xpiS16Data[xpiS16Length++] = 0x30;

            // Next come a separator, a constant '1' and the separator that comes before the
            // timeout.
            xpiS16Data[xpiS16Length++] = 0x1C;
            xpiS16Data[xpiS16Length++] = 0x31;
            xpiS16Data[xpiS16Length++] = 0x1C;

            // The timeout is formatted as three digits, so 30 becomes "030"; the field suits
            // values from 0 to 999. The reply wait below is that many seconds plus five: 30 gives
            // 35000 ms.
            var CardEntryTimeout = _configObj.Terminal.CardEntryTimeout;

            Array.Copy(
                Encoding.ASCII.GetBytes(CardEntryTimeout.ToString("000", CultureInfo.InvariantCulture)),
                0,
                xpiS16Data,
                xpiS16Length,
                3);
            xpiS16Length += 3;

            TriggerEventLog(Level.Detail, "Swipe Timeout: " + CardEntryTimeout);

            if (!XpiSendMessage(xpiS16Data, xpiS16Length, "S16 Command"))
                return false;

            // Wait for response (Card Entry Timeout + 5 secs)
            byte[] Response = XpiRecvMessage(
                (_configObj.Terminal.CardEntryTimeout*1000) + 5000, "",
                "S16 Response");

            if (Response == null)
                return false;

            TriggerEventLog(
                Level.Detail, "S16 Response = " + _xpiResponseCode.ToString("00", CultureInfo.InvariantCulture));

            switch (_xpiResponseCode)
            {
                case 0:
                    // The payload starts at byte 2 and is split on Fs. Index 0 is the PAN, index 1
                    // the expiry and index 3 the CVV, while index 2 is not read. Encoding.Default
                    // is used here rather than ASCII.
                    var Elements = Encoding.Default.GetString(Response, 2, Response.Length - 2).Split(Fs);

                    // With fewer than two elements, PAN and expiry stay untouched, yet the method
                    // still returns true.
                    if (Elements.Length >= 2)
                    {
                        _tagsObj.SetStringValue(TagsObject.Element.Pan, Elements[0]);
                        TriggerEventLog(Level.Detail, "PAN: " + PciDss.MaskPan(Elements[0]));

                        _tagsObj.SetStringValue(TagsObject.Element.CardExpiry, Elements[1]);
                        TriggerEventLog(Level.Detail, "Expiry Date: " + Elements[1]);
                    }

                    // With checking on, a fourth element stores the CVV2 and sets presence
                    // indicator 2; otherwise the indicator is 1. With checking off, neither is
                    // set.
                    if (_configObj.Terminal.EnableCVVCheck)
                    {
                        if (Elements.Length >= 4)
                        {
                            _tagsObj.SetStringValue(TagsObject.Element.Cvv2, Elements[3]);
                            _tagsObj.SetIntValue(TagsObject.Element.Cvv2PresenceIndicator, 2);
                            TriggerEventLog(Level.Detail, "CVV: " + PciDss.MaskCvvDigits(Elements[3]));
                        }
                        else
                        {
                            _tagsObj.SetIntValue(TagsObject.Element.Cvv2PresenceIndicator, 1);
                        }
                    }

                    return true;

                case 1:
                    // Code 1 is logged as unsuccessful and gets the general failure suffix 0x09.
                    TriggerEventLog(Level.Detail, "Response Code: 01 - Unsuccessful", true);
                    _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x09);
                    return false;

                case 2:
                    _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x04);
                    TriggerEventLog(Level.Detail, "Response Code: 02 - User Timeout", true);
                    return false;
                case 3:
                    _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x03);
                    TriggerEventLog(Level.Detail, "Response Code: 03 - User Cancel", true);
                    return false;
            }

            _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x09);
            return false;
        }

        /// <summary>
        /// Sends only the command and the card entry timeout, then stores track 2, track 1 and a
        /// swipe indicator from the reply. It returns true only for codes 0 and 1 with a
        /// well-formed payload.
        /// </summary>
        private Boolean XpiS20ObtainTrack2()
        {
            var xpiS20Data = new Byte[150];
            Int32 Offset = 0;

            TriggerEventLog(Level.Info, "VeriFoneXPI: S20 Obtain Track2");

            Array.Copy(Encoding.ASCII.GetBytes("S20"), 0, xpiS20Data, Offset, 3);
            Offset += 3;

            {
                // This uses the same three-digit timeout format and the same plus-five-seconds
                // reply wait as S16.
                var CardEntryTimeout = _configObj.Terminal.CardEntryTimeout;
                Array.Copy(
                    Encoding.ASCII.GetBytes(CardEntryTimeout.ToString("000", CultureInfo.InvariantCulture)), 0, xpiS20Data,
                    Offset, 3);
                Offset += 3;

                TriggerEventLog(Level.Detail, "Swipe Timeout: " + CardEntryTimeout);
            }

            if (!XpiSendMessage(xpiS20Data, Offset, "S20 Command"))
                return false;

            // Wait for response (Card Entry Timeout + 5 secs)
            byte[] Response = XpiRecvMessage(
                (_configObj.Terminal.CardEntryTimeout*1000) + 5000, "",
                "S20 Response");

            if (Response == null)
                return false;

            // Sleep(200) runs after a reply arrives and before it is parsed. It is skipped when
            // the send or the receive fails.
            Sleep(200);

            TriggerEventLog(
                Level.Detail, "S20 Response = " + _xpiResponseCode.ToString("00", CultureInfo.InvariantCulture));

            // Codes 0 and 1 both succeed but lay out their payloads differently. Code 0 starts at
            // byte 2, needs more than three elements and reads the swipe indicator at index 3.
            // Code 1 starts at byte 3, needs more than two and reads it at index 2.
            switch (_xpiResponseCode)
            {
                case 0:
                    // A payload under 3 bytes leaves nothing after the two-byte header, so it
                    // fails with suffix 0x09.
                    if (Response.Length < 3)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x09);
                        return false;
                    }

                    var ElementsNew = Encoding.Default.GetString(Response, 2, Response.Length - 2).Split(Fs);

                    if (ElementsNew.Length > 3)
                    {
                        _tagsObj.SetStringValue(TagsObject.Element.Track2, ElementsNew[0]);
                        TriggerEventLog(Level.Detail, "Track2 Data: " + PciDss.MaskTrack2(ElementsNew[0]));

                        _tagsObj.SetStringValue(TagsObject.Element.Track1, ElementsNew[1]);
                        TriggerEventLog(Level.Detail, "Track1 Data: " + PciDss.MaskTrack1(ElementsNew[1]));

                        // Track 1 is stored in the tags first and then passed to ParseTrack1.
                        ParseTrack1(ElementsNew[1]);

                        // A swipe indicator of "1" sets CardSwiped to 0x03; any other text,
                        // including empty, sets 0x02.
                        if (ElementsNew[3] == "1")
                            _tagsObj.SetIntValue(TagsObject.Element.CardSwiped, 0x03);
                        else
                            _tagsObj.SetIntValue(TagsObject.Element.CardSwiped, 0x02);

                        TriggerEventLog(Level.Detail, "Swipe Indicator: " + ElementsNew[3]);
                    }
                    else
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x09);
                        return false;
                    }

                    break;
                case 1:
                    // Code 1 parses from byte 3, so it needs at least 4 bytes.
                    if (Response.Length < 4)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x09);
                        return false;
                    }

                    var Elements = Encoding.Default.GetString(Response, 3, Response.Length - 3).Split(Fs);

                    if (Elements.Length > 2)
                    {
                        _tagsObj.SetStringValue(TagsObject.Element.Track2, Elements[0]);
                        TriggerEventLog(Level.Detail, "Track2 Data: " + PciDss.MaskTrack2(Elements[0]));

                        _tagsObj.SetStringValue(TagsObject.Element.Track1, Elements[1]);
                        TriggerEventLog(Level.Detail, "Track1 Data: " + PciDss.MaskTrack1(Elements[1]));

                        ParseTrack1(Elements[1]);

                        if (Elements[2] == "1")
                            _tagsObj.SetIntValue(TagsObject.Element.CardSwiped, 0x03);
                        else
                            _tagsObj.SetIntValue(TagsObject.Element.CardSwiped, 0x02);

                        TriggerEventLog(Level.Detail, "Swipe Indicator: " + Elements[2]);
                    }
                    else
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x09);
                        return false;
                    }

                    break;
                case 2:
                    _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x04);
                    TriggerEventLog(Level.Detail, "Response Code: 02 - User Timeout", true);
                    return false;
                case 3:
                    _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x03);
                    TriggerEventLog(Level.Detail, "Response Code: 03 - User Cancel", true);
                    return false;
                default:
                    _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x09);
                    return false;
            }

            // Reached only through the break in cases 0 and 1, after the track data is stored.
            return true;
        }

        #endregion

        #region XPI S21 Method - Data Entry Request

        /// <summary>
        /// Shows the amount and asks for cashback, then passes the returned cashback to
        /// PTxCore.SetCashbackAmount. It returns Successful only for code 0x00.
        /// </summary>
        private PINPadEvent XpiS21DataEntryRequest()
        {
            var xpiS21Data = new Byte[20];
            Int32 xpiS21Length = 0;

            TriggerEventLog(Level.Info, "VeriFoneXPI: S21 Data Entry Request");

            Array.Copy(Encoding.ASCII.GetBytes("S21"), 0, xpiS21Data, xpiS21Length, 3);
            xpiS21Length += 3;

            xpiS21Data[xpiS21Length++] = (Byte) (0x30 + _tagsObj.GetIntValue(TagsObject.Element.LanguageCode));

            TriggerEventLog(Level.Detail, "Language Code: " + _tagsObj.GetIntValue(TagsObject.Element.LanguageCode));

            // Sums AmountTotal and AmountOther, held in minor units.
            Int32 Amount = _tagsObj.GetIntValue(TagsObject.Element.AmountTotal) +
                           _tagsObj.GetIntValue(TagsObject.Element.AmountOther);

            // Formats minor units as whole.cents: 1234 gives "12.34", 5 gives "0.05" and 100050
            // gives "1000.50". The amount follows the language digit with no separator. The
            // 20-byte buffer takes 9 fixed bytes, so it fits amount text of up to 11 characters.
            var StringAmount = (Amount / 100) + "." + (Amount % 100).ToString("00", CultureInfo.InvariantCulture);
            Array.Copy(Encoding.ASCII.GetBytes(StringAmount), 0, xpiS21Data, xpiS21Length, StringAmount.Length);
            xpiS21Length += StringAmount.Length;

            TriggerEventLog(Level.Detail, "Amount: " + StringAmount);

            // This writes a separator and then three flag digits: tip '0', cashback '1' and
            // surcharge '0', as the logs record. A closing separator follows.
            xpiS21Data[xpiS21Length++] = 0x1C;
            xpiS21Data[xpiS21Length++] = 0x30;

            TriggerEventLog(Level.Detail, "Tip Flag: 0");

            xpiS21Data[xpiS21Length++] = 0x31;

            TriggerEventLog(Level.Detail, "Cashback Flag: 1");

            xpiS21Data[xpiS21Length++] = 0x30;

            TriggerEventLog(Level.Detail, "Surcharge Flag: 0");

            xpiS21Data[xpiS21Length++] = 0x1C;

            if (!XpiSendMessage(xpiS21Data, xpiS21Length, "S21 Command"))
                return PINPadEvent.ErrorTransaction;

            // Unlike the card and PIN commands, this receive passes 0 as its first argument.
            byte[] response = XpiRecvMessage(0, "", "S21 Response");
            if (response == null)
                return PINPadEvent.ErrorTransaction;

            TriggerEventLog(
                Level.Detail, "S21 Response = " + _xpiResponseCode.ToString("00", CultureInfo.InvariantCulture));

            switch (_xpiResponseCode)
            {
                case 0x00:
                    Int32 index = 0;

                    // Skips to the first 0x1C; the cashback field starts at the next byte and runs
                    // to the second 0x1C. For a reply of "xx", FS, "500", FS, start is 3, index
                    // stops at 6 and the text "500" becomes 500.
                    while (index < response.Length && response[index] != 0x1C)
                        index++;

                    Int32 start = ++index;

                    while (index < response.Length && response[index] != 0x1C)
                        index++;

                    // With no second separator, index reaches the end of the reply and the code
                    // fails with suffix 0x09 before it reads anything.
                    if (response.Length <= index)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x09);
                        return PINPadEvent.ErrorTransaction;
                    }

                    String StringCashbackAmount = Encoding.ASCII.GetString(response, start, index - start);
                    // Convert.ToInt32 throws FormatException when the field is empty or not a
                    // number.
                    Amount = Convert.ToInt32(StringCashbackAmount, CultureInfo.InvariantCulture);

                    TriggerEventLog(Level.Detail, "Cashback Amount: " + Amount);
                    PTxCore.SetCashbackAmount(Amount, _tagsObj);
                    return PINPadEvent.Successful;
                case 0x02:
                    _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x04);
                    TriggerEventLog(Level.Detail, "Response Code: 02 - User Timeout", true);
                    return PINPadEvent.UserTimeout;
                case 0x03:
                    _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x03);
                    TriggerEventLog(Level.Detail, "Response Code: 03 - User Cancel", true);
                    return PINPadEvent.UserCancel;
            }
            _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x09);
            return PINPadEvent.ErrorTransaction;
        }

        #endregion

        #region XPI S23 Method - Combined Prompt Request

        /// <summary>
        /// Sends one combined prompt using the caller's prompt index string, the language and the
        /// total amount. Every other field is a fixed literal. On success it logs the returned
        /// fields and applies a positive cashback amount.
        /// </summary>
        private PINPadEvent XpiS23CombinedPromptRequest(String promptIndexArray)
        {
            var xpiS23Data = new Byte[70];
            Int32 xpiS23Length = 0;

            TriggerEventLog(Level.Info, "VeriFoneXPI: S23 Combined Prompt Request");

            Array.Copy(Encoding.ASCII.GetBytes("S23"), 0, xpiS23Data, xpiS23Length, 3);
            xpiS23Length += 3;

            xpiS23Data[xpiS23Length++] = (Byte) (0x30 + _tagsObj.GetIntValue(TagsObject.Element.LanguageCode));

            TriggerEventLog(Level.Detail, "Language Code: " + _tagsObj.GetIntValue(TagsObject.Element.LanguageCode));

            xpiS23Data[xpiS23Length++] = 0x1C;

            {
                // The transaction name, account, tip options, surcharge amount, surcharge options
                // and cashback options are all literals written in this fixed order between
                // separators.
                var szTransName = "0";
                Array.Copy(Encoding.ASCII.GetBytes(szTransName), 0, xpiS23Data, xpiS23Length, szTransName.Length);
                xpiS23Length += szTransName.Length;

                TriggerEventLog(Level.Detail, "Transaction Name: " + szTransName);
            }

            xpiS23Data[xpiS23Length++] = 0x1C;

            // The prompt index string is copied by character count. The other fields take 36 bytes
            // of the 70-byte buffer, so the prompt string and the amount text together must fit in
            // 34.
            Array.Copy(
                Encoding.ASCII.GetBytes(promptIndexArray), 0, xpiS23Data, xpiS23Length,
                promptIndexArray.Length);
            xpiS23Length += promptIndexArray.Length;

            TriggerEventLog(Level.Detail, "Prompt Index Array: " + promptIndexArray);

            xpiS23Data[xpiS23Length++] = 0x1C;

            {
                // Only AmountTotal is sent here, whereas S21 adds AmountOther. The format is the
                // same, so 2500 gives "25.00".
                var amount = _tagsObj.GetIntValue(TagsObject.Element.AmountTotal);
                var szAmount = (amount/100) + "." + (amount%100).ToString("00", CultureInfo.InvariantCulture);
                Array.Copy(Encoding.ASCII.GetBytes(szAmount), 0, xpiS23Data, xpiS23Length, szAmount.Length);
                xpiS23Length += szAmount.Length;

                TriggerEventLog(Level.Detail, "Amount: " + szAmount);
            }

            xpiS23Data[xpiS23Length++] = 0x1C;

            {
                var szAccount = "111111111111";
                Array.Copy(
                    Encoding.ASCII.GetBytes(szAccount), 0, xpiS23Data, xpiS23Length,
                    szAccount.Length);
                xpiS23Length += szAccount.Length;

                TriggerEventLog(Level.Detail, "Account Number: " + szAccount);
            }

            xpiS23Data[xpiS23Length++] = 0x1C;

            {
                var szTipOptions = "0**";
                Array.Copy(Encoding.ASCII.GetBytes(szTipOptions), 0, xpiS23Data, xpiS23Length, szTipOptions.Length);
                xpiS23Length += szTipOptions.Length;

                TriggerEventLog(Level.Detail, "Tip Options: " + szTipOptions);
            }

            xpiS23Data[xpiS23Length++] = 0x1C;

            {
                var szSurchargeAmount = "1.00";
                Array.Copy(
                    Encoding.ASCII.GetBytes(szSurchargeAmount), 0, xpiS23Data, xpiS23Length,
                    szSurchargeAmount.Length);
                xpiS23Length += szSurchargeAmount.Length;

                TriggerEventLog(Level.Detail, "Surcharge Amount: " + szSurchargeAmount);
            }

            xpiS23Data[xpiS23Length++] = 0x1C;

            {
                var szSurchargeOptions = "0";
                Array.Copy(
                    Encoding.ASCII.GetBytes(szSurchargeOptions), 0, xpiS23Data, xpiS23Length,
                    szSurchargeOptions.Length);
                xpiS23Length += szSurchargeOptions.Length;

                TriggerEventLog(Level.Detail, "Surcharge Options: " + szSurchargeOptions);
            }

            xpiS23Data[xpiS23Length++] = 0x1C;

            {
                var szCashbackOptions = "0**";
                Array.Copy(
                    Encoding.ASCII.GetBytes(szCashbackOptions), 0, xpiS23Data, xpiS23Length,
                    szCashbackOptions.Length);
                xpiS23Length += szCashbackOptions.Length;

                TriggerEventLog(Level.Detail, "Cashback Options: " + szCashbackOptions);
            }

            if (!XpiSendMessage(xpiS23Data, xpiS23Length, "S23 Command"))
                return PINPadEvent.ErrorTransaction;

            // This is the only receive in this group that passes "S23" rather than an empty string
            // as its second argument.
            byte[] response = XpiRecvMessage(0, "S23", "S23 Response");
            if (response == null)
                return PINPadEvent.ErrorTransaction;

            TriggerEventLog(
                Level.Detail, "S23 Response = " + _xpiResponseCode.ToString("00", CultureInfo.InvariantCulture));

            switch (_xpiResponseCode)
            {
                case 0x00:
                    // The payload is read from byte 6, so a reply needs at least 7 bytes to hold
                    // any field.
                    if (response.Length < 7)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x09);
                        return PINPadEvent.ErrorTransaction;
                    }

                    var Elements = Encoding.ASCII.GetString(response, 6, response.Length - 6).Split(Fs);

                    // Fields 0 to 8 are the serial number, confirmed amount, account, PIN block,
                    // cashback flag, cashback amount, tip flag, tip amount and surcharge flag.
                    // Only field 5 changes state. Fewer than nine fields still return Successful.
                    if (Elements.Length >= 9)
                    {
                        TriggerEventLog(Level.Detail, "Serial Number: " + Elements[0]);
                        TriggerEventLog(Level.Detail, "Amount Confirmed: " + Elements[1]);
                        TriggerEventLog(Level.Detail, "Account Selected: " + Elements[2]);
                        // The PIN block is logged as asterisks of the same length, never as its
                        // value.
                        TriggerEventLog(Level.Detail, "PIN Block: " + new String('*', Elements[3].Length));
                        TriggerEventLog(Level.Detail, "Cashback Selected: " + Elements[4]);

                        if (Elements[5].Length > 0)
                        {
                            // Converted with the current culture, unlike S21. Only a positive
                            // amount is applied, so "0" leaves cashback unchanged, and non-numeric
                            // text throws FormatException.
                            var intAmount = Convert.ToInt32(Elements[5]);
                            if (intAmount > 0)
                                PTxCore.SetCashbackAmount(intAmount, _tagsObj);
                        }

                        TriggerEventLog(Level.Detail, "Cashback Amount: " + Elements[5]);
                        TriggerEventLog(Level.Detail, "Tip Selected: " + Elements[6]);
                        TriggerEventLog(Level.Detail, "Tip Amount: " + Elements[7]);
                        TriggerEventLog(Level.Detail, "Surcharge Selected: " + Elements[8]);
                    }

                    return PINPadEvent.Successful;
                case 0x02:
                    _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x04);
                    TriggerEventLog(Level.Detail, "Response Code: 02 - User Timeout", true);
                    return PINPadEvent.UserTimeout;
                // Here codes 0x03 and 0x04 both return UserCancel, whereas S13 maps 0x04 to
                // UserBackup.
                case 0x03:
                case 0x04:
                    _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x03);
                    TriggerEventLog(Level.Detail, "Response Code: 03 - User Cancel", true);
                    return PINPadEvent.UserCancel;
            }
            _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x09);
            return PINPadEvent.ErrorTransaction;
        }

        #endregion

        #region XPI S50 Method - Enter & Confirm New PIN

        /// <summary>
        /// Sends the PAN held in the tags and the PIN entry timeout, then stores the returned
        /// 16-character PIN block as NewPin.
        /// </summary>
        private PINPadEvent XpiS50EnterConfirmNewPin()
        {
            var xpiS50Data = new Byte[100];
            Int32 xpiS50Length = 0;

            TriggerEventLog(Level.Info, "VeriFoneXPI: S50 Enter & Confirm New PIN");

            Array.Copy(Encoding.ASCII.GetBytes("S50"), 0, xpiS50Data, xpiS50Length, 3);
            xpiS50Length += 3;

            xpiS50Data[xpiS50Length++] = (Byte) (0x30 + _tagsObj.GetIntValue(TagsObject.Element.LanguageCode));

            TriggerEventLog(Level.Detail, "Language Code: " + _tagsObj.GetIntValue(TagsObject.Element.LanguageCode));

            {
                // The PAN must already be in the tags, for instance from S16. The buffer holds 8
                // fixed bytes around it, so a PAN of up to 92 characters fits in 100.
                var szPan = _tagsObj.GetStringValue(TagsObject.Element.Pan);
                Array.Copy(Encoding.ASCII.GetBytes(szPan), 0, xpiS50Data, xpiS50Length, szPan.Length);
                xpiS50Length += szPan.Length;

                TriggerEventLog(Level.Detail, "Account: " + PciDss.MaskPan(szPan));
            }

            xpiS50Data[xpiS50Length++] = 0x1C;

            {
                // The timeout is three digits; 60 gives "060" and a reply wait of 60*1000 + 5000 =
                // 65000 ms. No separator follows it.
                var szTimeout = _configObj.Terminal.PinEntryTimeout.ToString("000", CultureInfo.InvariantCulture);
                Array.Copy(Encoding.ASCII.GetBytes(szTimeout), 0, xpiS50Data, xpiS50Length, 3);
                xpiS50Length += 3;
            }

            if (!XpiSendMessage(xpiS50Data, xpiS50Length, "S50 Command"))
                return PINPadEvent.ErrorTransaction;

            byte[] response = XpiRecvMessage((_configObj.Terminal.PinEntryTimeout*1000) + 5000, "",
                                                         "S50 Response");
            if (response == null)
                return PINPadEvent.ErrorTransaction;

            TriggerEventLog(
                Level.Detail, "S50 Response = " + _xpiResponseCode.ToString("00", CultureInfo.InvariantCulture));

            switch (_xpiResponseCode)
            {
                case 0x00:
                    // Needs 18 bytes: two leading bytes plus the 16-byte block read from offset 2.
                    if (response.Length < 18)
                    {
                        _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x09);
                        return PINPadEvent.ErrorTransaction;
                    }

                    var PinBlock = Encoding.ASCII.GetString(response, 2, 16);
                    _tagsObj.SetStringValue(TagsObject.Element.NewPin, PinBlock);

                    // The block is logged as 16 asterisks, keeping its value out of the log.
                    TriggerEventLog(Level.Detail, "New PIN Block: " + new String('*', PinBlock.Length));
                    return PINPadEvent.Successful;
                case 0x02:
                    _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x04);
                    TriggerEventLog(Level.Detail, "Response Code: 02 - User Timeout", true);
                    return PINPadEvent.UserTimeout;
                case 0x03:
                // Codes 0x03 and 0x04 both set suffix 0x03 and return UserCancel; any other
                // unlisted code falls through to 0x09.
                case 0x04:
                    _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x03);
                    TriggerEventLog(Level.Detail, "Response Code: 03 - User Cancel", true);
                    return PINPadEvent.UserCancel;
            }
            _tagsObj.SetIntValue(TagsObject.Element.CustomCodeSuffix, 0x09);
            return PINPadEvent.ErrorTransaction;
        }

        #endregion
        #endregion
    }
}
