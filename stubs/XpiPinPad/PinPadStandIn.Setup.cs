// A plain stand-in for a VeriFone XPI PIN pad (the device), for running and testing the driver without one.
// Setup commands: identity, encryption mode, EMV tables, files, variables, working keys, signature settings, cancel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace XpiPinPad
{
    public partial class PinPadStandIn
    {
        static readonly string[] TemplateTables = { "EST", "MVT", "EEST", "EMVT" };    // D16 table numbers 01-04
        static readonly string[] AdminFunctions = { "DEVICE_REG", "ADVANCE_DDK", "SWITCH_UKPD", "UPDATE_SETTINGS" };

        public readonly Dictionary<string, int> Templates = new Dictionary<string, int>();    // D16 record counts
        public bool PinBypass;                   // D01
        public string EmvInfo;                   // D25 settings
        public DateTime? Clock;                  // XCLOCK
        public int[] SignatureBox;               // S04: upper left x, y, lower right x, y
        public string SignatureParameters;       // S03
        public int KeyIndex;                     // E10
        public int Cancels;                      // S00 and FormAgent 72
        public string EParms;                    // E02: the last EParms given
        int counter;
        string loadName;
        int loadSize, loadPacket;
        MemoryStream loadData;

        // "00" + model FS XPI version FS core lib (9) + EMV kernel (9) + serial number
        [Command("S95")]
        void RequestSerialNumber(Request r, Session s)
        {
            s.Send("00" + Script.Model + Fs + Script.XpiVersion + Fs + new string(' ', 9) + new string('0', 9) + Script.SerialNumber);
        }

        [Command("XVER")]
        void GetVersion(Request r, Session s)
        {
            s.Send("XVER" + Fs + "1" + Fs + "UNITID=" + Script.SerialNumber + Fs + "APP=" + Script.FormAgentVersion + Fs + "MODEL=" + Script.Model);
        }

        [Command("E00")]
        void GetEncryptionMode(Request r, Session s)
        {
            s.Send("E01" + EncryptionMode);
        }

        // "E10" mode FS key index; answers the mode now in force
        [Command("E10")]
        void SelectEncryptionMode(Request r, Session s)
        {
            var f = r.Body.Split(Fs);
            if (f.Length == 2 && f[0].Length == 3 && f[0].All(char.IsLetter) && f[1].Length == 1 && char.IsDigit(f[1][0]))
            {
                EncryptionMode = f[0];
                KeyIndex = f[1][0] - '0';
            }
            s.Send("E11" + EncryptionMode);
        }

        // "E21" code, then from byte 6: track 2 FS track 1 FS track 3 of the card read; 01 without a card
        [Command("E20")]
        void DerivedKeySupport(Request r, Session s)
        {
            s.Send(r.Body == "00" && Script.Track2.Length > 0 ? "E2100" + Fs + Script.Track2 + Fs + Script.Track1 + Fs + Script.Track3 : "E2101");
        }

        // code, status, 3-digit length, EParms; only in VSP mode
        [Command("E02")]
        void RetrieveEParms(Request r, Session s)
        {
            if (EncryptionMode != "VSP")
            {
                s.Send("99");
                return;
            }
            EParms = Hex(Md5(Script.SerialNumber + ":" + ++counter));
            s.Send("0000" + EParms.Length.ToString("000") + EParms);
        }

        // "E07" code, type FS key id FS base64 of tags DF9020 (card data under a per-transaction key) and DF9021 (KSN)
        [Command("E06")]
        void GetEncryptedData(Request r, Session s)
        {
            if (EncryptionMode != "VSD" || string.IsNullOrEmpty(CardData))
            {
                s.Send(EncryptionMode != "VSD" ? "E0799" : "E0701");
                return;
            }
            var ksn = NextKsn();
            byte[] encrypted;
            using (var des = TripleDES.Create())
            {
                des.Key = Md5(Hex(ksn));
                des.IV = new byte[8];
                des.Padding = PaddingMode.Zeros;
                var data = Latin1.GetBytes(CardData);
                encrypted = des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
            }
            var tags = new byte[] { 0xDF, 0x90, 0x20, (byte)encrypted.Length }.Concat(encrypted)
                .Concat(new byte[] { 0xDF, 0x90, 0x21, (byte)ksn.Length }).Concat(ksn).ToArray();
            s.Send("E0700" + EncryptionMode + Fs + KeyIndex + Fs + Convert.ToBase64String(tags));
        }

        [Command("D01")]
        void SetPinBypass(Request r, Session s)
        {
            bool ok = r.Body == "0" || r.Body == "1";
            if (ok)
            {
                PinBypass = r.Body == "1";
            }
            Answer(s, "D01", ok);
        }

        // "D11" + 2-byte length, then 3-digit lengths before RID, index, modulus, exponent; hash [FS DDMMYY]
        [Command("D11")]
        void CreateCapkFile(Request r, Session s)
        {
            var d = r.Data;
            int p = 5;
            string Part()
            {
                int n = r.Number(p, 3);
                p += 3;
                if (n < 0 || p + n > d.Length)
                {
                    return null;
                }
                p += n;
                return r.Text.Substring(p - n, n);
            }
            bool ok = d.Length > 5 && d[3] * 256 + d[4] == d.Length - 5;
            var rid = ok ? Part() : null;
            var index = rid != null ? Part() : null;
            var modulus = index != null ? Part() : null;
            ok = modulus != null && modulus.Length <= 248 && Part() != null && p < d.Length;    // EMV: moduli up to 248 bytes
            if (!ok)
            {
                Answer(s, "D11", false);
                return;
            }
            Record("CAPK", rid + "." + index);
            s.Send("D1100" + rid + "." + index);
        }

        [Command("D12")]
        void ClearCapkFiles(Request r, Session s)
        {
            if (r.Body == "00")
            {
                Tables["CAPK"] = new List<string>();
            }
            Answer(s, "D12", r.Body == "00");
        }

        // "D13" EST index (2) AID index (2) AID (32) ...: 71 bytes
        [Command("D13")]
        void UpdateAidEst(Request r, Session s)
        {
            bool ok = r.Data.Length == 71 && r.Number(3, 4) >= 0;
            if (ok)
            {
                Record("AID", r.Body);
            }
            Answer(s, "D13", ok);
        }

        // "D16" table number (2) record count (3): a new, empty table of that size
        [Command("D16")]
        void CreateTemplate(Request r, Session s)
        {
            int table = r.Number(3, 2), count = r.Number(5, 3);
            bool ok = r.Text.Length == 8 && table >= 1 && table <= TemplateTables.Length && count >= 0;
            if (ok)
            {
                Templates[TemplateTables[table - 1]] = count;
                Tables[TemplateTables[table - 1]] = new List<string>();
            }
            Answer(s, "D16", ok);
        }

        // "Dnn" + 2-byte length of the rest, record index first; template tables take indexes below their D16 count
        [Command("D14"), Command("D15"), Command("D17"), Command("D19"), Command("D20"), Command("D21"), Command("D23")]
        void UpdateTable(Request r, Session s)
        {
            var table = new Dictionary<string, string>
            {
                ["D14"] = "MVT", ["D15"] = "EST", ["D17"] = "EEST", ["D19"] = "EMVT", ["D20"] = "ICCT", ["D21"] = "MCAT", ["D23"] = "MCRT"
            }[r.Command];
            int index = r.Number(5, r.Command == "D14" || r.Command == "D15" || r.Command == "D23" ? 2 : 3);
            var d = r.Data;
            bool ok = d.Length > 5 && d[3] * 256 + d[4] == d.Length - 5 && index >= 0
                && (!TemplateTables.Contains(table) || Templates.TryGetValue(table, out int count) && index < count);
            if (ok)
            {
                Record(table, r.Text.Substring(5));
            }
            Answer(s, r.Command, ok);
        }

        // "D18" + 6 + 6 + 12 characters
        [Command("D18")]
        void InitializeContactlessReader(Request r, Session s)
        {
            bool ok = r.Body.Length == 24;
            if (ok)
            {
                Record("CTLS", r.Body);
            }
            Answer(s, "D18", ok);
        }

        // 16 digits. "00": new settings taken, the device reboots (the driver waits for it); "01": the same settings
        // as held, nothing to do; "99": malformed.
        [Command("D25")]
        void AdditionalEmvInfo(Request r, Session s)
        {
            EmvInfo = EmvInfo ?? Script.EmvInfo;
            if (r.Body.Length != 16 || !r.Body.All(char.IsDigit))
            {
                s.Send("D2599");
                return;
            }
            bool changed = r.Body != EmvInfo;
            EmvInfo = r.Body;
            s.Send(changed ? "D2500" : "D2501");
        }

        [Command("XCLOCK")]
        void SetClock(Request r, Session s)
        {
            bool ok = DateTime.TryParseExact(r.Field(1), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var clock);
            if (ok)
            {
                Clock = clock;
            }
            s.Send("XCLOCK" + Fs + (ok ? "1" : "0"));
        }

        [Command("XSETVAR")]
        void SetVariable(Request r, Session s)
        {
            var f = r.Fields;
            bool ok = f.Length == 3 && f[1].Length > 0;
            if (ok)
            {
                Variables[f[1]] = f[2];
            }
            s.Send("XSETVAR" + Fs + (ok ? "1" : "0"));
        }

        // "SFL" FS name FS size FS block size FS 1; the XDAT packets follow, then a second SFL answer with the size stored
        [Command("SFL")]
        void StoreFile(Request r, Session s)
        {
            var f = r.Fields;
            bool ok = f.Length == 5 && f[1].Length > 0 && int.TryParse(f[2], out loadSize) && loadSize >= 0 && int.TryParse(f[3], out int block) && block > 0;
            loadName = ok ? f[1] : null;
            loadData = new MemoryStream();
            loadPacket = 1;
            s.Send("SFL" + Fs + (ok ? "1" : "0"));
            if (ok && loadSize == 0)
            {
                EndStoreFile(s);
            }
        }

        // "XDAT" FS more-to-come (Y/N) size (4) packet number (4) data
        [Command("XDAT")]
        void TransmitData(Request r, Session s)
        {
            var more = r.Text.Length > 5 ? r.Text[5] : ' ';
            bool ok = loadName != null && (more == 'Y' || more == 'N') && r.Number(6, 4) == r.Data.Length - 14 && r.Number(10, 4) == loadPacket;
            if (ok)
            {
                loadData.Write(r.Data, 14, r.Data.Length - 14);
                loadPacket++;
            }
            else
            {
                loadName = null;
            }
            s.Send("XDAT" + Fs + (ok ? "1" : "0"));
            if (ok && more == 'N')
            {
                EndStoreFile(s);
            }
        }

        void EndStoreFile(Session s)
        {
            bool ok = loadData.Length == loadSize;
            if (ok)
            {
                Files[loadName] = loadData.ToArray();
            }
            s.Send("SFL" + Fs + (ok ? "1" : "0") + Fs + loadData.Length);
            loadName = null;
        }

        // "XDLD" FS name FS type FS restart; the file itself goes over DDL, which the stand-in does not see
        [Command("XDLD")]
        void Download(Request r, Session s)
        {
            var f = r.Fields;
            bool ok = f.Length == 4 && f[1].Length > 0 && f[2].Length == 1 && (f[3] == "0" || f[3] == "1");
            if (ok)
            {
                Files[f[1]] = new byte[0];
            }
            s.Send("XDLD" + Fs + (ok ? "1" + Fs + f[1] + " downloaded" : "0" + Fs + "bad request"));
        }

        // The driver reads no answer to S03 or S04.
        [Command("S03")]
        void ConfigureSignatureParameters(Request r, Session s)
        {
            if (r.Body.Length == 12 && r.Body.All(char.IsDigit))
            {
                SignatureParameters = r.Body;
            }
        }

        [Command("S04")]
        void ConfigureSignatureBox(Request r, Session s)
        {
            if (r.Body.Length == 13 && r.Body.All(char.IsDigit))
            {
                SignatureBox = Enumerable.Range(0, 4).Select(i => r.Number(3 + 3 * i, 3)).ToArray();
            }
        }

        // "S84" message key FS PIN key FS MAC key, each empty or 16 hex digits
        [Command("S84")]
        void LoadWorkingKeys(Request r, Session s)
        {
            var f = r.Body.Split(Fs);
            if (f.Length != 3)
            {
                s.Send("01");
                return;
            }
            if (!f.All(k => k.Length == 0 || k.Length == 16 && k.All(Uri.IsHexDigit)))
            {
                s.Send("11");
                return;
            }
            MsgKey = f[0].Length > 0 ? f[0] : MsgKey;
            PinKey = f[1].Length > 0 ? f[1] : PinKey;
            MacKey = f[2].Length > 0 ? f[2] : MacKey;
            s.Send("00");
        }

        // "M40" FS name ...: "M40" then name=value FS name=value (the parser reads from byte 3); unknown ones read empty
        [Command("M40")]
        void GetConfigVariables(Request r, Session s)
        {
            var names = r.Fields.Skip(1);
            s.Send("M40" + string.Join(Fs.ToString(), names.Select(n => n + "=" + (Variables.TryGetValue(n, out var v) ? v : ""))));
        }

        // "M41" FS name=value ...: "M41" FS then 1 (set) or 0 per variable
        [Command("M41")]
        void SetConfigVariables(Request r, Session s)
        {
            var results = new List<string>();
            foreach (var pair in r.Fields.Skip(1))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                {
                    Variables[pair.Substring(0, eq)] = pair.Substring(eq + 1);
                }
                results.Add(eq > 0 ? "1" : "0");
            }
            s.Send("M41" + Fs + string.Join(Fs.ToString(), results));
        }

        // "XVCL" FS function: FS 1 FS track 1 FS track 2 FS track 3, or FS 0 and a message in the fifth field.
        // VCL admin functions need VSP (the VeriShield crypto library) in force.
        [Command("XVCL")]
        void AdminFunction(Request r, Session s)
        {
            bool known = r.Fields.Length == 2 && AdminFunctions.Contains(r.Field(1));
            s.Send("XVCL" + Fs + (known && EncryptionMode == "VSP"
                ? "1" + Fs + Track(Script.Track1) + Fs + Track(Script.Track2) + Fs + Track(Script.Track3)
                : "0" + Fs + Fs + Fs + Fs + (known ? "VCL not active" : "unknown admin function")));
        }

        // Cancel: the driver reads no answer. S00 with a signature form shown asks for the signature (Signature.cs).
        [Command("S00"), Command("72")]
        void Cancel(Request r, Session s)
        {
            if (r.Text == "S00" && Form != null && Form.IndexOf("SIGN", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                RequestSignature(r, s);
                return;
            }
            Cancels++;
        }

        // Query and initialize (back to idle): the driver reads no answer.
        [Command("S01")]
        void QueryAndInitialize(Request r, Session s)
        {
        }

        void Answer(Session s, string command, bool ok)
        {
            s.Send(command + (ok ? "00" : "01"));
        }

        void Record(string table, string record)
        {
            if (!Tables.TryGetValue(table, out var records))
            {
                Tables[table] = records = new List<string>();
            }
            records.Add(record);
        }

        static string Track(string track)
        {
            return track.Length > 0 ? track + "?" : "";
        }

        // A key serial number: this device's id and a transaction counter (10 bytes)
        byte[] NextKsn()
        {
            return Md5(Script.SerialNumber).Take(7).Concat(new[] { (byte)(++counter >> 16), (byte)(counter >> 8), (byte)counter }).ToArray();
        }

        static byte[] Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(Latin1.GetBytes(text));
            }
        }
    }
}
