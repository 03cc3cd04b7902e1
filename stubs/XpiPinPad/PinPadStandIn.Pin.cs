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
        StringBuilder macData;                   // S73 blocks so far

        // "S67" language (1) PAN FS prompt (1) FS timeout (3): "00" PIN block, "02" timeout, "03" cancel
        [Command("S67")]
        void PinReentry(Request r, Session s)
        {
            var f = r.Body.Split(Fs);
            if (f.Length != 3 || f[0].Length < 2 || f[1].Length != 1 || !"0123".Contains(f[1]) || f[2].Length != 3 || !f[2].All(char.IsDigit))
            {
                s.Send("01");
                return;
            }
            s.Send(PinAnswer() ?? "00" + PinBlock(Script.Pin, f[0].Substring(1), PinKey ?? Script.DeviceKey));
        }

        // "S70" language (1) transaction (1) amount "d.cc" FS PAN FS: "00" account (A/B) MAC (8) PIN block (16)
        [Command("S70")]
        void InteracRequest(Request r, Session s)
        {
            var f = r.Body.Split(Fs);
            if (f.Length != 3 || f[0].Length < 5 || !"0134".Contains(f[0][1]) || !f[0].Substring(2).All(c => char.IsDigit(c) || c == '.') || f[1].Length == 0)
            {
                s.Send("01");
                return;
            }
            var key = PinKey ?? Script.DeviceKey;
            s.Send(PinAnswer() ?? "00" + (Script.DebitAccount == "savings" ? "B" : "A") + Mac(MacKey ?? key, f[0].Substring(2) + f[1])
                + PinBlock(Script.Pin, f[1], key));
        }

        // "Z62." PAN FS language (4) null PIN allowed (Y/N) message FS FS message: "73." KSN (20) PIN block (16),
        // "73." alone for an allowed empty PIN, EOT when the cardholder cancels or lets it time out
        [Command("Z62.")]
        void AcceptAndEncryptPin(Request r, Session s)
        {
            var f = r.Body.Split(Fs);
            if (f.Length != 4 || f[0].Length == 0 || f[1].Length < 5 || f[1][4] != 'Y' && f[1][4] != 'N')
            {
                s.Send("01");
                return;
            }
            if (PinAnswer() != null || Script.Pin.Length == 0 && f[1][4] == 'N')
            {
                s.SendRaw(0x04);
                return;
            }
            var ksn = Hex(NextKsn());
            s.Send("73." + (Script.Pin.Length == 0 ? "" : ksn + PinBlock(Script.Pin, f[0], PinKey ?? Script.DeviceKey)));
        }

        // "S66" text: "00" MAC, "79" without a MAC key
        [Command("S66")]
        void CreateMac(Request r, Session s)
        {
            s.Send(MacKey == null ? "79" : r.Body.Length == 0 ? "01" : "00" + Mac(MacKey, r.Body));
        }

        // "S73" block ('0' first, '1' middle, '2' last) MAC (8) FS FS FS FS data: "00", on the last block "07" when the
        // MAC of all the data differs
        [Command("S73")]
        void ValidateMac(Request r, Session s)
        {
            var body = r.Body;
            if (body.Length < 13 || !"012".Contains(body[0]) || body.Substring(9, 4) != new string(Fs, 4) || body[0] != '0' && macData == null)
            {
                s.Send("01");
                return;
            }
            macData = body[0] == '0' ? new StringBuilder() : macData;
            macData.Append(body.Substring(13));
            if (body[0] != '2')
            {
                s.Send("00");
                return;
            }
            var text = macData.ToString();
            macData = null;
            s.Send(MacKey == null ? "79" : Mac(MacKey, text) == body.Substring(1, 8) ? "00" : "07");
        }

        // "S72" language (1) MAC FS message FS FS MAC data FS message key FS encrypted balance: "00" when the MAC
        // verifies under the MAC key and the balance deciphers to digits under the new message key, else "07" (MAC) or "01"
        [Command("S72")]
        void DecryptBalance(Request r, Session s)
        {
            var f = r.Body.Split(Fs);
            if (f.Length != 6 || f[0].Length != 9 || !IsHex(f[4], 16) || !IsHex(f[5], f[5].Length) || f[5].Length % 16 != 0 || f[5].Length == 0)
            {
                s.Send("01");
                return;
            }
            if (MacKey == null || Mac(MacKey, f[3]) != f[0].Substring(1))
            {
                s.Send("07");
                return;
            }
            var balance = Latin1.GetString(Des(f[4], Bytes(f[5]), true, CipherMode.ECB)).TrimEnd('\0');
            bool ok = balance.Length > 0 && balance.All(char.IsDigit);
            if (ok)
            {
                MsgKey = f[4];
                Balance = balance;
                Logged?.Invoke("  balance shown: " + balance);
            }
            s.Send(ok ? "00" : "01");
        }

        // null when the cardholder enters the PIN, else the answer: "02" timeout, "03" cancel
        string PinAnswer()
        {
            return Script.PinEntry == "timeout" ? "02" : Script.PinEntry == "cancel" ? "03" : null;
        }

        // ISO 9564 format 0: 0, PIN length, PIN, F padding XOR 0000 and the 12 PAN digits before the check digit
        public static string PinBlock(string pin, string pan, string key)
        {
            var pinField = Bytes(("0" + pin.Length.ToString("X") + pin).PadRight(16, 'F'));
            var digits = pan.Substring(0, pan.Length - 1).PadLeft(12, '0');
            var panField = Bytes("0000" + digits.Substring(digits.Length - 12));
            return Hex(Des(key, pinField.Select((b, i) => (byte)(b ^ panField[i])).ToArray(), false, CipherMode.ECB));
        }

        // ANSI X9.9: DES CBC from a zero IV over the text padded with zeros; the first 4 bytes of the last block
        public static string Mac(string key, string text)
        {
            var data = Latin1.GetBytes(text);
            Array.Resize(ref data, (data.Length + 7) / 8 * 8);
            return Hex(Des(key, data, false, CipherMode.CBC)).Substring(data.Length * 2 - 16, 8);
        }

        static byte[] Des(string key, byte[] data, bool decrypt, CipherMode mode)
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

        static byte[] Bytes(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        static bool IsHex(string text, int length)
        {
            return text.Length == length && text.All(Uri.IsHexDigit);
        }
    }
}
