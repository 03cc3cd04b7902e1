// A plain stand-in for a VeriFone XPI PIN pad (the device), for running and testing the driver without one.
// PIN entry and MACs: S67 and Z62 (online PIN), S70 (Interac debit), S66 (create MAC), S73 (validate MAC), S72 (balance).
// PIN blocks: ISO 9564 format 0 of the scripted PIN and the PAN sent, DES under the S84 PIN key (else the device's own
// key). MACs: ANSI X9.9 (DES CBC, first 4 bytes as 8 hex digits) under the S84 MAC key.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace XpiPinPad
{
    public partial class Script
    {
        public string Pin = "1234";                        // what the cardholder keys in ("" for none)
        public string PinEntry = "enter";                  // enter, cancel or timeout (S67, S70, Z62)
        public string DebitAccount = "chequing";           // chequing or savings (S70)
        public string DeviceKey = "0123456789ABCDEF";      // the PIN key injected in the device, until S84 loads one
    }

    public partial class PinPadStandIn
    {
        public string Balance;                   // S72: the balance decrypted
        private StringBuilder _macData;          // S73 blocks so far

        // "S67" language (1) PAN FS prompt (1) FS timeout (3): "00" PIN block, "02" timeout, "03" cancel
        [Command("S67")]
        private void PinReentry(Request request, Session session)
        {
            var fields = request.Body.Split(Fs);
            if (fields.Length != 3 || fields[0].Length < 2 || fields[1].Length != 1 || !"0123".Contains(fields[1]) || fields[2].Length != 3 || !fields[2].All(char.IsDigit))
            {
                session.Send("01");
                return;
            }
            session.Send(PinAnswer() ?? "00" + PinBlock(Script.Pin, fields[0].Substring(1), PinKey ?? Script.DeviceKey));
        }

        // "S70" language (1) transaction (1) amount "d.cc" FS PAN FS: "00" account (A/B) MAC (8) PIN block (16)
        [Command("S70")]
        private void InteracRequest(Request request, Session session)
        {
            var fields = request.Body.Split(Fs);
            if (fields.Length != 3 || fields[0].Length < 5 || !"0134".Contains(fields[0][1]) || !fields[0].Substring(2).All(character => char.IsDigit(character) || character == '.') || fields[1].Length == 0)
            {
                session.Send("01");
                return;
            }
            var key = PinKey ?? Script.DeviceKey;
            session.Send(PinAnswer() ?? "00" + (Script.DebitAccount == "savings" ? "B" : "A") + Mac(MacKey ?? key, fields[0].Substring(2) + fields[1])
                + PinBlock(Script.Pin, fields[1], key));
        }

        // "Z62." PAN FS language (4) null PIN allowed (Y/N) message FS FS message: "73." KSN (20) PIN block (16),
        // "73." alone for an allowed empty PIN, EOT when the cardholder cancels or lets it time out
        [Command("Z62.")]
        private void AcceptAndEncryptPin(Request request, Session session)
        {
            var fields = request.Body.Split(Fs);
            if (fields.Length != 4 || fields[0].Length == 0 || fields[1].Length < 5 || fields[1][4] != 'Y' && fields[1][4] != 'N')
            {
                session.Send("01");
                return;
            }
            if (PinAnswer() != null || Script.Pin.Length == 0 && fields[1][4] == 'N')
            {
                session.SendRaw(0x04);
                return;
            }
            var ksn = Hex(NextKsn());
            session.Send("73." + (Script.Pin.Length == 0 ? "" : ksn + PinBlock(Script.Pin, fields[0], PinKey ?? Script.DeviceKey)));
        }

        // "S66" text: "00" MAC, "79" without a MAC key
        [Command("S66")]
        private void CreateMac(Request request, Session session)
        {
            session.Send(MacKey == null ? "79" : request.Body.Length == 0 ? "01" : "00" + Mac(MacKey, request.Body));
        }

        // "S73" block ('0' first, '1' middle, '2' last) MAC (8) FS FS FS FS data: "00", on the last block "07" when the
        // MAC of all the data differs
        [Command("S73")]
        private void ValidateMac(Request request, Session session)
        {
            var body = request.Body;
            if (body.Length < 13 || !"012".Contains(body[0]) || body.Substring(9, 4) != new string(Fs, 4) || body[0] != '0' && _macData == null)
            {
                session.Send("01");
                return;
            }
            _macData = body[0] == '0' ? new StringBuilder() : _macData;
            _macData.Append(body.Substring(13));
            if (body[0] != '2')
            {
                session.Send("00");
                return;
            }
            var text = _macData.ToString();
            _macData = null;
            session.Send(MacKey == null ? "79" : Mac(MacKey, text) == body.Substring(1, 8) ? "00" : "07");
        }

        // "S72" language (1) MAC FS message FS FS MAC data FS message key FS encrypted balance: "00" when the MAC
        // verifies under the MAC key and the balance deciphers to digits under the new message key, else "07" (MAC) or "01"
        [Command("S72")]
        private void DecryptBalance(Request request, Session session)
        {
            var fields = request.Body.Split(Fs);
            if (fields.Length != 6 || fields[0].Length != 9 || !IsHex(fields[4], 16) || !IsHex(fields[5], fields[5].Length) || fields[5].Length % 16 != 0 || fields[5].Length == 0)
            {
                session.Send("01");
                return;
            }
            if (MacKey == null || Mac(MacKey, fields[3]) != fields[0].Substring(1))
            {
                session.Send("07");
                return;
            }
            var balance = Latin1.GetString(Des(fields[4], Bytes(fields[5]), true, CipherMode.ECB)).TrimEnd('\0');
            bool ok = balance.Length > 0 && balance.All(char.IsDigit);
            if (ok)
            {
                MsgKey = fields[4];
                Balance = balance;
                Logged?.Invoke("  balance shown: " + balance);
            }
            session.Send(ok ? "00" : "01");
        }

        // null when the cardholder enters the PIN, else the answer: "02" timeout, "03" cancel
        private string PinAnswer()
        {
            return Script.PinEntry == "timeout" ? "02" : Script.PinEntry == "cancel" ? "03" : null;
        }

        // ISO 9564 format 0: 0, PIN length, PIN, F padding XOR 0000 and the 12 PAN digits before the check digit
        public static string PinBlock(string pin, string pan, string key)
        {
            var pinField = Bytes(("0" + pin.Length.ToString("X") + pin).PadRight(16, 'F'));
            var digits = pan.Substring(0, pan.Length - 1).PadLeft(12, '0');
            var panField = Bytes("0000" + digits.Substring(digits.Length - 12));
            return Hex(Des(key, pinField.Select((pinByte, index) => (byte)(pinByte ^ panField[index])).ToArray(), false, CipherMode.ECB));
        }

        // ANSI X9.9: DES CBC from a zero IV over the text padded with zeros; the first 4 bytes of the last block
        public static string Mac(string key, string text)
        {
            var data = Latin1.GetBytes(text);
            Array.Resize(ref data, (data.Length + 7) / 8 * 8);
            return Hex(Des(key, data, false, CipherMode.CBC)).Substring(data.Length * 2 - 16, 8);
        }

        private static byte[] Des(string key, byte[] data, bool decrypt, CipherMode mode)
        {
            using (var des = DES.Create())
            {
                des.Mode = mode;
                des.Padding = PaddingMode.None;
                des.Key = Bytes(key);
                des.IV = new byte[8];
                return (decrypt ? des.CreateDecryptor() : des.CreateEncryptor()).TransformFinalBlock(data, 0, data.Length);
            }
        }

        private static byte[] Bytes(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(index => Convert.ToByte(hex.Substring(index * 2, 2), 16)).ToArray();
        }

        private static bool IsHex(string text, int length)
        {
            return text.Length == length && text.All(Uri.IsHexDigit);
        }
    }
}
