// A plain stand-in for a VeriFone XPI PIN pad (the device), for running and testing the driver without one.
// Reading the card: D30 (prompts), S20 (swipe), S16 (keyed entry), C30 (swipe, insert or tap, with U00/U01 asked of the
// driver on the way, C31 at the end), S21 (cashback), I05 (card in the slot?), I02 (remove the card).
// The chip card: its data objects are built from the script's tracks; a key Chip<tag> (Chip9F34=420300) adds or
// replaces one, hex, or text for the tags in TextTags. Chip() gives them, for the EMV commands that follow the read.
using System;
using System.Collections.Generic;
using System.Linq;

namespace XpiPinPad
{
    public partial class Script
    {
        public string Card = "Swipe";              // Swipe, Insert, Tap; or Timeout, Cancel; ChipError (C31 22), Blocked (C31 24), Error (C31 99 with AuxCode)
        public string CardholderLanguage = "";     // C2 of U00/C31: 1 English, 2 French, 3 Spanish, 4 Hebrew; "": C30's language
        public bool AmountRequest;                 // the chip card asks the driver for the amounts (U00) before C31
        public string Applications = "";           // "AID:IIN,...": candidates the driver picks from (U01); the first kept is selected
        public int Cashback;                       // S21: the cashback keyed in, in cents; below 0 the cardholder cancels
        public string KeyedPan = "4761739001010010";    // S16
        public string KeyedExpiry = "2212";
        public string Cvv = "123";                 // S16, when asked for; "" keys none
        public bool CardInSlot;                    // a chip card in the slot at start (I05)
        public int RemoveAfter;                    // I02 prompts the cardholder lets pass before taking the card out
    }

    public partial class PinPadStandIn
    {
        private static readonly string[] TextTags = { "50", "5F20", "9F12" };

        public string[] CardPrompt;                // D30: lines 1, 3, 4
        public int CardAmount = -1, CardOtherAmount = -1;    // amounts the driver gave in its U00 answer
        public string[] AidsKept;                  // the driver's U01 answer
        public readonly List<string> RemovePrompts = new List<string>();    // I02 texts
        private bool? _slot;
        private int _removeWaits;

        public bool CardInSlot
        {
            get { return _slot ?? Script.CardInSlot; }
            set { _slot = value; }
        }

        // "D30" FS 1 FS 0 line 1 FS 0|1 FS 0 line 3 FS 0 line 4
        [Command("D30")]
        private void PromptMessageChanges(Request request, Session session)
        {
            var fields = request.Body.Split(Fs);
            bool ok = fields.Length == 6 && fields[1] == "1" && fields[2].StartsWith("0") && fields[4].StartsWith("0") && fields[5].StartsWith("0");
            if (ok)
            {
                CardPrompt = new[] { fields[2].Substring(1), fields[4].Substring(1), fields[5].Substring(1) };
            }
            Answer(session, "D30", ok);
        }

        // "S20" timeout (3): "00" track 2 FS track 1 FS track 3 FS 1 (chip card: service code 2xx/6xx) or 0; 02, 03
        [Command("S20")]
        private void ObtainTrack2(Request request, Session session)
        {
            if (request.Body.Length != 3 || request.Number(3, 3) < 0)
            {
                session.Send("01");
                return;
            }
            if (EndedByCardholder(session))
            {
                return;
            }
            int separator = Script.Track2.IndexOf('=');
            bool chip = separator > 0 && Script.Track2.Length > separator + 5 && "26".Contains(Script.Track2[separator + 5]);
            CardData = Script.Track2;
            session.Send("00" + Track(Script.Track2) + Fs + Track(Script.Track1) + Fs + Fs + (chip ? "1" : "0"));
        }

        // "S16" language FS 0111 FS CVV wanted (0/1) FS 1 FS timeout (3): "00" PAN FS expiry FS issue [FS CVV]; 02, 03
        [Command("S16")]
        private void ObtainCardData(Request request, Session session)
        {
            var fields = request.Body.Split(Fs);
            if (fields.Length != 5 || fields[1] != "0111" || fields[2] != "0" && fields[2] != "1" || fields[4].Length != 3)
            {
                session.Send("01");
                return;
            }
            if (EndedByCardholder(session))
            {
                return;
            }
            CardData = Script.KeyedPan + "=" + Script.KeyedExpiry;
            session.Send("00" + Script.KeyedPan + Fs + Script.KeyedExpiry + Fs + (fields[2] == "1" && Script.Cvv.Length > 0 ? Fs + Script.Cvv : ""));
        }

        // "C30" length (2) C1 TLVs: timeout, record, date, time, transaction type, language, currency[, amount, other
        // amount, type]. A chip card may ask U01 (which applications) and U00 (amounts) first; the read ends with "C31" code,
        // length (2) and TLVs: 00 chip (inserted or tapped), 21 swiped, 06 timeout, 08 cancel, 22 chip error, 24 blocked,
        // 42 no application kept, 99 a malformed request or a card error (length (2) and the aux code).
        [Command("C30")]
        private void EnableCardInsert(Request request, Session session)
        {
            var c1 = Tlvs(request.Data, 5).Where(tlv => tlv.Key == 0xC1).Select(tlv => tlv.Value).ToList();
            if (request.Data.Length < 5 || request.Data[3] * 256 + request.Data[4] != request.Data.Length - 5 || c1.Count < 7 || c1[5].Length != 1)
            {
                session.Send("C3199");
                return;
            }
            string language = Script.CardholderLanguage.Length > 0 ? Script.CardholderLanguage : ((char)c1[5][0]).ToString();
            var card = Chip();
            var code = Script.Card == "Timeout" ? "06" : Script.Card == "Cancel" ? "08" : Script.Card == "Swipe" ? "21" : "00";
            var tags = new List<byte>();
            if (code == "21")
            {
                CardData = Script.Track2;
                tags.AddRange(Tlv(0xC2, Latin1.GetBytes(Script.Track2)).Concat(Tlv(0xC2, Latin1.GetBytes(Script.Track1))).Concat(Tlv(0x9F39, new byte[] { 0x90 })));
            }
            else if (code == "00")
            {
                CardInSlot = Script.Card != "Tap";
                if (CardInSlot && Script.Applications.Length > 0)
                {
                    var candidates = Script.Applications.Split(',').Select(application => application.Split(':'))
                        .Select(parts => Tlv(0xC2, Tlv(0x4F, Bytes(parts[0])).Concat(Tlv(0x42, Bytes(parts.Length > 1 ? parts[1] : ""))).ToArray()));
                    var reply = Ask(session, "U01", candidates.SelectMany(candidate => candidate).ToArray());
                    if (reply == null || reply.Length < 4)
                    {
                        return;
                    }
                    AidsKept = Tlvs(reply, 4).Where(tlv => tlv.Key == 0xC1).Select(tlv => Hex(Tlvs(tlv.Value, 0).First().Value)).ToArray();
                    if (AidsKept.Length == 0)
                    {
                        session.Send("C3142\0\0");
                        return;
                    }
                    card[0x4F] = Bytes(AidsKept[0]);
                }
                if (CardInSlot && Script.AmountRequest)
                {
                    var reply = Ask(session, "U00", Tlv(0x4F, card[0x4F]).Concat(Tlv(0xC2, Latin1.GetBytes(language))).ToArray());
                    var amounts = reply == null ? null : Tlvs(reply, 5).Where(tlv => tlv.Key == 0xC1).Select(tlv => tlv.Value).ToList();
                    if (amounts == null || amounts.Count != 3)
                    {
                        return;
                    }
                    CardAmount = Number(amounts[1]);
                    CardOtherAmount = Number(amounts[2]);
                }
                code = Script.Card == "ChipError" ? "22" : Script.Card == "Blocked" ? "24" : Script.Card == "Error" ? "99" : "00";
                card[0x9F39] = new byte[] { (byte)(CardInSlot ? 0x05 : 0x07) };
                card[0xC2] = Latin1.GetBytes(language);
                var track2 = Hex(card[0x57]).TrimEnd('F').Replace('D', '=');
                card[0x9FA005] = Latin1.GetBytes(track2 + Fs + Script.Track1);
                CardData = track2;
                tags.AddRange(code == "99" ? Latin1.GetBytes(Script.AuxCode) : card.SelectMany(tlv => Tlv(tlv.Key, tlv.Value)));
            }
            session.Send(Latin1.GetBytes("C31" + code).Concat(new[] { (byte)(tags.Count >> 8), (byte)tags.Count }).Concat(tags).ToArray());
        }

        // "S21" language (1) amount "d.cc" FS tip, cashback, surcharge flags FS: "00" tip FS cashback FS; "03" cancel
        [Command("S21")]
        private void DataEntryRequest(Request request, Session session)
        {
            var fields = request.Body.Split(Fs);
            bool ok = fields.Length == 3 && fields[0].Length >= 5 && fields[1].Length == 3 && fields[1].All(flag => flag == '0' || flag == '1');
            session.Send(!ok ? "01" : Script.Cashback < 0 ? "03" : "00" + Fs + (fields[1][1] == '1' ? Script.Cashback : 0) + Fs);
        }

        // "I05": "I05" 1 (a card in the slot) or 0
        [Command("I05")]
        private void CardPresenceRequest(Request request, Session session)
        {
            session.Send("I05" + (request.Text == "I05" ? CardInSlot ? "1" : "0" : "9"));
        }

        // "I02" [FS text]: the text shows until the card is out: "I02" 0 (out) or 1 (still in, prompt again)
        [Command("I02")]
        private void CardRemove(Request request, Session session)
        {
            RemovePrompts.Add(request.Field(1));
            if (CardInSlot && _removeWaits++ < Script.RemoveAfter)
            {
                session.Send("I021");
                return;
            }
            CardInSlot = false;
            _removeWaits = 0;
            session.Send("I020");
        }

        // The scripted card's data objects, by tag
        private SortedDictionary<int, byte[]> Chip()
        {
            var track2 = Script.Track2 + (Script.Track2.Length % 2 == 1 ? "F" : "");
            var pan = track2.Split('=')[0];
            var fields = Script.Track1.Split('^');
            var card = new SortedDictionary<int, byte[]>
            {
                [0x4F] = Bytes("A0000000031010"),
                [0x50] = Latin1.GetBytes("VISA CREDIT"),
                [0x57] = Bytes(track2.Replace('=', 'D')),
                [0x5A] = Bytes(pan + (pan.Length % 2 == 1 ? "F" : "")),
                [0x5F20] = Latin1.GetBytes(fields.Length > 1 ? fields[1] : ""),
                [0x5F24] = Bytes(track2.Split('=').Last().Substring(0, 4) + "31"),
                [0x5F34] = Bytes("01"),
                [0x9F34] = Bytes("1E0300"),
            };
            foreach (var pair in Script.Values.Where(entry => entry.Key.StartsWith("Chip", StringComparison.OrdinalIgnoreCase) && entry.Key.Length > 4))
            {
                var tag = pair.Key.Substring(4).ToUpperInvariant();
                card[Convert.ToInt32(tag, 16)] = TextTags.Contains(tag) ? Latin1.GetBytes(pair.Value) : Bytes(pair.Value);
            }
            return card;
        }

        // Sends a device request (name, 2-byte length, TLVs) and returns the driver's answer to it, or null
        private byte[] Ask(Session session, string name, byte[] tlvs)
        {
            var reply = session.Send(Latin1.GetBytes(name).Concat(new[] { (byte)(tlvs.Length >> 8), (byte)tlvs.Length }).Concat(tlvs).ToArray())
                ? session.Receive(Session.AckTimeout, name) : null;
            Logged?.Invoke("  " + name + " answer: " + (reply == null ? "none" : Printable(reply.Text)));
            return reply?.Data;
        }

        // True when the cardholder lets the prompt time out (02) or cancels it (03): that answer is sent
        private bool EndedByCardholder(Session session)
        {
            var end = Script.Card == "Timeout" ? "02" : Script.Card == "Cancel" ? "03" : null;
            if (end != null)
            {
                session.Send(end);
            }
            return end != null;
        }

        private static IEnumerable<byte> Tlv(int tag, byte[] value)
        {
            var tagBytes = tag > 0xFFFF ? new[] { (byte)(tag >> 16), (byte)(tag >> 8), (byte)tag } : tag > 0xFF ? new[] { (byte)(tag >> 8), (byte)tag } : new[] { (byte)tag };
            return tagBytes.Concat(value.Length > 127 ? new byte[] { 0x81, (byte)value.Length } : new[] { (byte)value.Length }).Concat(value);
        }

        // TLVs from start: tags 9FA0xx take three bytes, those with low bits 1F two; lengths may be 81 nn
        private static List<KeyValuePair<int, byte[]>> Tlvs(byte[] data, int start)
        {
            var list = new List<KeyValuePair<int, byte[]>>();
            for (int i = start; i + 1 < data.Length;)
            {
                int size = data[i] == 0x9F && data[i + 1] == 0xA0 ? 3 : (data[i] & 0x1F) == 0x1F ? 2 : 1;
                int tag = 0;
                for (int j = 0; j < size && i < data.Length; j++)
                {
                    tag = tag * 256 + data[i++];
                }
                int length = i < data.Length && data[i] == 0x81 && i + 1 < data.Length ? data[++i] : i < data.Length ? data[i] : -1;
                if (length < 0 || ++i + length > data.Length)
                {
                    break;
                }
                list.Add(new KeyValuePair<int, byte[]>(tag, data.Skip(i).Take(length).ToArray()));
                i += length;
            }
            return list;
        }

        private static int Number(byte[] value)
        {
            return value.Length == 4 ? value[0] << 24 | value[1] << 16 | value[2] << 8 | value[3] : -1;
        }
    }
}
