// A plain stand-in for a VeriFone XPI PIN pad (the device), for running and testing the driver without one.
// The EMV transaction with the chip card read by C30: C20 (one tag), C36 (tags), C32 (the card's first GENERATE AC,
// answered by C33), C25 (issuer scripts), C34 (the second GENERATE AC after the host). The card's data objects are
// Chip() (PinPadStandIn.Card.cs); the transaction's own (amounts, TVR, TSI, UN, ATC, cryptogram, CID, 8A, 91) are
// computed from the requests.
using System;
using System.Collections.Generic;
using System.Linq;

namespace XpiPinPad
{
    public partial class Script
    {
        public string CardDecision = "Online";     // the card's first GENERATE AC: Online (ARQC), Approve (TC), Decline (AAC)
        public string EmvError = "";               // C33 answers this code instead: 06 timeout, 08 cancel, 23 card removed, 99
        public string AuxCode = "";                // with 99 (C33, and C31 of an Error card): the aux code (hex)
    }

    public partial class PinPadStandIn
    {
        private static readonly int[] GenerateAcTags = { 0x9F27, 0x9F26, 0x9F36, 0x95, 0x9B };

        public SortedDictionary<int, byte[]> Emv;  // the transaction's data objects, from C32 on
        public int MerchantDecision = -1;          // C32: 02 force AAC, else bits 01 force online, 04 offline, ...
        public int HostResult = -1;                // C34: 0 approved, 1 declined, 2 host not reached, 3 force AAC
        public readonly List<string> Scripts = new List<string>();    // C25 of this transaction: type ":" script (hex)
        private int _atc;

        // "C20" "01" tag (4 hex digits; a one-byte tag padded with 00): "C20" 00, length (3 digits), value (hex); 01 unknown
        [Command("C20")]
        private void GetEmvTag(Request request, Session session)
        {
            int tag = request.Body.Length == 6 && request.Body.StartsWith("01") && IsHex(request.Body.Substring(2), 4) ? Convert.ToInt32(request.Body.Substring(2), 16) : -1;
            var value = Data((tag >> 8 & 0x1F) == 0x1F ? tag : tag >> 8);
            session.Send(value == null ? "C2001" : "C2000" + value.Length.ToString("000") + Hex(value));
        }

        // "C36" length (2), E1 tag list: "C36" 00, length (2), the TLVs of the tags known (the others left out)
        [Command("C36")]
        private void GetEmvTags(Request request, Session session)
        {
            var list = Framed(request) ? Tlvs(request.Data, 5).FirstOrDefault(tlv => tlv.Key == 0xE1).Value : null;
            session.Send(list == null ? Latin1.GetBytes("C3601") : Reply("C3600", TagList(list).Where(tag => Data(tag) != null).SelectMany(tag => Tlv(tag, Data(tag)))));
        }

        // "C32" length (2), C1 TLVs: amount (4), other amount (4), issuer and acquirer records, merchant decision, four
        // display flags; E1 the tags wanted. The card's first GENERATE AC: "C33" 00, length (2), the TLVs (the
        // GENERATE AC results, then the tags wanted that are known) and a PIN status ('0' offline PIN entered, '1' none).
        [Command("C32")]
        private void EmvTxnRequest(Request request, Session session)
        {
            var tlvs = Framed(request) ? Tlvs(request.Data, 5) : new List<KeyValuePair<int, byte[]>>();
            var c1 = tlvs.Where(tlv => tlv.Key == 0xC1).Select(tlv => tlv.Value).ToList();
            var wanted = tlvs.FirstOrDefault(tlv => tlv.Key == 0xE1).Value;
            if (c1.Count != 9 || c1[0].Length != 4 || c1[1].Length != 4 || c1[4].Length != 1 || wanted == null)
            {
                session.Send("C3301");
                return;
            }
            if (Script.EmvError.Length > 0)
            {
                CardInSlot &= Script.EmvError != "23";
                session.Send(Script.AuxCode.Length > 0 ? Reply("C33" + Script.EmvError, Latin1.GetBytes(Script.AuxCode)) : Latin1.GetBytes("C33" + Script.EmvError));
                return;
            }
            Emv = Chip();
            if (AidsKept?.Length > 0)
            {
                Emv[0x4F] = Bytes(AidsKept[0]);
            }
            Scripts.Clear();
            MerchantDecision = c1[4][0];
            var tvr = new byte[5];
            tvr[3] = (byte)((MerchantDecision & 1) * 0x08);                                     // merchant forced online
            int method = Emv[0x9F34][0] & 0x3F;
            bool offlinePin = method == 1 || method == 3 || method == 4 || method == 5;
            bool pinEntered = offlinePin && Script.Pin.Length > 0 && Script.PinEntry == "enter";
            tvr[2] = (byte)(offlinePin && !pinEntered ? 0x08 : 0);                                // PIN required, not entered
            Emv[0x9F02] = Bytes(Number(c1[0]).ToString("D12"));
            Emv[0x9F03] = Bytes(Number(c1[1]).ToString("D12"));
            Emv[0x95] = tvr;
            Emv[0x9B] = Bytes("E800");                        // data authentication, CVM, card and terminal risk management
            Emv[0x9F36] = new[] { (byte)(++_atc >> 8), (byte)_atc };
            // EMV requires the unpredictable number to be random. Here it is derived from the
            // serial number and the counter, so the same run gives the same number every time.
            Emv[0x9F37] = Md5(Script.SerialNumber + _atc).Take(4).ToArray();
            GenerateAc(MerchantDecision == 2 || Script.CardDecision == "Decline" ? 0x00
                : Script.CardDecision == "Approve" && (MerchantDecision & 1) == 0 ? 0x40 : 0x80);
            var tags = GenerateAcTags.Concat(TagList(wanted)).Distinct().Where(Emv.ContainsKey);
            session.Send(Reply("C3300", tags.SelectMany(tag => Tlv(tag, Emv[tag])).Concat(new[] { (byte)(pinEntered ? '0' : '1') })));
        }

        // "C25" script type (2 hex: 71, 72), entry index (1), command count (2), length (3 digits), script (hex): "C25" 00;
        // 01 when malformed
        [Command("C25")]
        private void WriteScriptFile(Request request, Session session)
        {
            var body = request.Body;
            bool ok = body.Length > 8 && (body.StartsWith("71") || body.StartsWith("72")) && (body[2] == '0' || body[2] == '1') && request.Number(6, 2) > 0
                && request.Number(8, 3) * 2 == body.Length - 8 && IsHex(body.Substring(8), body.Length - 8);
            if (ok)
            {
                Scripts.Add(body.Substring(0, 2) + ":" + body.Substring(8));
            }
            session.Send("C25" + (ok ? "00" : "01"));
        }

        // "C34" length (2), C1 host result, C1 display flag, E1 with 8A and 91 from the host. The card's second GENERATE AC
        // (TC when approved, else AAC; 8A Z3 when the host was not reached): "C34" 00, length (2), TLVs.
        [Command("C34")]
        private void EmvTxnCompleteOnline(Request request, Session session)
        {
            var tlvs = Framed(request) ? Tlvs(request.Data, 5) : new List<KeyValuePair<int, byte[]>>();
            var c1 = tlvs.Where(tlv => tlv.Key == 0xC1).Select(tlv => tlv.Value).ToList();
            var host = tlvs.FirstOrDefault(tlv => tlv.Key == 0xE1).Value;
            if (Emv == null || c1.Count != 2 || c1[0].Length != 1 || c1[0][0] > 3 || host == null)
            {
                session.Send("C3401");
                return;
            }
            HostResult = c1[0][0];
            var issuer = Tlvs(host, 0).ToDictionary(tlv => tlv.Key, tlv => tlv.Value);
            Emv[0x8A] = HostResult < 2 && issuer.TryGetValue(0x8A, out var code) && code.Length == 2 ? code : Latin1.GetBytes("Z3");
            var tsi = Emv[0x9B];
            if (issuer.TryGetValue(0x91, out var authenticationData) && authenticationData.Length > 0)
            {
                Emv[0x91] = authenticationData;
                tsi[0] |= 0x10;                               // issuer authentication performed
            }
            tsi[0] |= (byte)(Scripts.Count > 0 ? 0x04 : 0);   // script processing performed
            GenerateAc(HostResult == 0 ? 0x40 : 0x00);
            session.Send(Reply("C3400", GenerateAcTags.Concat(new[] { 0x8A, 0x91 }).Where(Emv.ContainsKey).SelectMany(tag => Tlv(tag, Emv[tag]))));
        }

        // The CID and the cryptogram: a digest of the transaction's data objects
        private void GenerateAc(int cid)
        {
            Emv[0x9F27] = new[] { (byte)cid };
            // A real card computes the cryptogram with its own secret keys. Here it is an MD5
            // digest of the data objects, which anyone can recompute.
            Emv[0x9F26] = Md5(string.Concat(Emv.Where(tlv => tlv.Key != 0x9F26).Select(tlv => tlv.Key.ToString("X") + Hex(tlv.Value)))).Take(8).ToArray();
        }

        // A data object of this transaction, else of the card; null when neither holds it
        private byte[] Data(int tag)
        {
            return Emv != null && Emv.TryGetValue(tag, out var value) || Chip().TryGetValue(tag, out value) ? value : null;
        }

        private static bool Framed(Request request)
        {
            return request.Data.Length >= 5 && request.Data[3] * 256 + request.Data[4] == request.Data.Length - 5;
        }

        // Tag numbers one after another (EMV encoding: low bits 1F, then bytes while bit 8 is set)
        private static IEnumerable<int> TagList(byte[] list)
        {
            for (int i = 0; i < list.Length;)
            {
                int tag = list[i++];
                if ((tag & 0x1F) == 0x1F && i < list.Length)
                {
                    do
                    {
                        tag = tag << 8 | list[i];
                    }
                    while ((list[i++] & 0x80) != 0 && i < list.Length);
                }
                yield return tag;
            }
        }

        // name and code, the length (2) of the data, the data
        private static byte[] Reply(string head, IEnumerable<byte> data)
        {
            var bytes = data.ToArray();
            return Latin1.GetBytes(head).Concat(new[] { (byte)(bytes.Length >> 8), (byte)bytes.Length }).Concat(bytes).ToArray();
        }
    }
}
