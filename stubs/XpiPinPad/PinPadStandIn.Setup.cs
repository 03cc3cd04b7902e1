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
        private static readonly string[] TemplateTables = { "EST", "MVT", "EEST", "EMVT" };    // D16 table numbers 01-04

        public readonly Dictionary<string, int> Templates = new Dictionary<string, int>();    // D16 record counts
        public bool PinBypass;                   // D01
        public string EmvInfo;                   // D25 settings
        public DateTime? Clock;                  // XCLOCK
        public int[] SignatureBox;               // S04: upper left x, y, lower right x, y
        public string SignatureParameters;       // S03
        public int KeyIndex;                     // E10
        public string EParms;                    // E02: the last EParms given
        private int _counter;
        private string _loadName;
        private int _loadSize, _loadPacket;
        private MemoryStream _loadData;

        // "00" + model FS XPI version FS core lib (9) + EMV kernel (9) + serial number
        [Command("S95")]
        private void RequestSerialNumber(Request request, Session session)
        {
            session.Send("00" + Script.Model + Fs + Script.XpiVersion + Fs + new string(' ', 9) + new string('0', 9) + Script.SerialNumber);
        }

        [Command("XVER")]
        private void GetVersion(Request request, Session session)
        {
            session.Send("XVER" + Fs + "1" + Fs + "UNITID=" + Script.SerialNumber + Fs + "APP=" + Script.FormAgentVersion + Fs + "MODEL=" + Script.Model);
        }

        [Command("E00")]
        private void GetEncryptionMode(Request request, Session session)
        {
            session.Send("E01" + EncryptionMode);
        }

        // "E10" mode FS key index; answers the mode now in force
        [Command("E10")]
        private void SelectEncryptionMode(Request request, Session session)
        {
            var fields = request.Body.Split(Fs);
            if (fields.Length == 2 && fields[0].Length == 3 && fields[0].All(char.IsLetter) && fields[1].Length == 1 && char.IsDigit(fields[1][0]))
            {
                EncryptionMode = fields[0];
                KeyIndex = fields[1][0] - '0';
            }
            session.Send("E11" + EncryptionMode);
        }

        // "E21" code, then from byte 6: track 2 FS track 1 FS track 3 of the card read; 01 without a card
        [Command("E20")]
        private void DerivedKeySupport(Request request, Session session)
        {
            session.Send(request.Body == "00" && Script.Track2.Length > 0 ? "E2100" + Fs + Script.Track2 + Fs + Script.Track1 + Fs : "E2101");
        }

        // code, status, 3-digit length, EParms; only in VSP mode
        [Command("E02")]
        private void RetrieveEParms(Request request, Session session)
        {
            if (EncryptionMode != "VSP")
            {
                session.Send("99");
                return;
            }
            EParms = Hex(Md5(Script.SerialNumber + ":" + ++_counter));
            session.Send("0000" + EParms.Length.ToString("000") + EParms);
        }

        // "E07" code, type FS key id FS base64 of tags DF9020 (card data under a per-transaction key) and DF9021 (KSN)
        [Command("E06")]
        private void GetEncryptedData(Request request, Session session)
        {
            if (EncryptionMode != "VSD" || string.IsNullOrEmpty(CardData))
            {
                session.Send(EncryptionMode != "VSD" ? "E0799" : "E0701");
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
            session.Send("E0700" + EncryptionMode + Fs + KeyIndex + Fs + Convert.ToBase64String(tags));
        }

        [Command("D01")]
        private void SetPinBypass(Request request, Session session)
        {
            bool ok = request.Body == "0" || request.Body == "1";
            if (ok)
            {
                PinBypass = request.Body == "1";
            }
            Answer(session, "D01", ok);
        }

        // "D11" + 2-byte length, then 3-digit lengths before RID, index, modulus, exponent; hash [FS DDMMYY]
        [Command("D11")]
        private void CreateCapkFile(Request request, Session session)
        {
            var data = request.Data;
            int position = 5;
            string Part()
            {
                int length = request.Number(position, 3);
                position += 3;
                if (length < 0 || position + length > data.Length)
                {
                    return null;
                }
                position += length;
                return request.Text.Substring(position - length, length);
            }
            bool ok = data.Length > 5 && data[3] * 256 + data[4] == data.Length - 5;
            var rid = ok ? Part() : null;
            var index = rid != null ? Part() : null;
            var modulus = index != null ? Part() : null;
            ok = modulus != null && modulus.Length <= 248 && Part() != null && position < data.Length;    // EMV: moduli up to 248 bytes
            if (!ok)
            {
                Answer(session, "D11", false);
                return;
            }
            Record("CAPK", rid + "." + index);
            session.Send("D1100" + rid + "." + index);
        }

        [Command("D12")]
        private void ClearCapkFiles(Request request, Session session)
        {
            if (request.Body == "00")
            {
                Tables["CAPK"] = new List<string>();
            }
            Answer(session, "D12", request.Body == "00");
        }

        // "D13" EST index (2) AID index (2) AID (32) ...: 71 bytes
        [Command("D13")]
        private void UpdateAidEst(Request request, Session session)
        {
            bool ok = request.Data.Length == 71 && request.Number(3, 4) >= 0;
            if (ok)
            {
                Record("AID", request.Body);
            }
            Answer(session, "D13", ok);
        }

        // "D16" table number (2) record count (3): a new, empty table of that size
        [Command("D16")]
        private void CreateTemplate(Request request, Session session)
        {
            int table = request.Number(3, 2), count = request.Number(5, 3);
            bool ok = request.Text.Length == 8 && table >= 1 && table <= TemplateTables.Length && count >= 0;
            if (ok)
            {
                Templates[TemplateTables[table - 1]] = count;
                Tables[TemplateTables[table - 1]] = new List<string>();
            }
            Answer(session, "D16", ok);
        }

        // "Dnn" + 2-byte length of the rest, record index first; template tables take indexes below their D16 count
        [Command("D14"), Command("D15"), Command("D17"), Command("D19"), Command("D20"), Command("D21"), Command("D23")]
        private void UpdateTable(Request request, Session session)
        {
            var table = new Dictionary<string, string>
            {
                ["D14"] = "MVT", ["D15"] = "EST", ["D17"] = "EEST", ["D19"] = "EMVT", ["D20"] = "ICCT", ["D21"] = "MCAT", ["D23"] = "MCRT"
            }[request.Command];
            int index = request.Number(5, request.Command == "D14" || request.Command == "D15" || request.Command == "D23" ? 2 : 3);
            var data = request.Data;
            bool ok = data.Length > 5 && data[3] * 256 + data[4] == data.Length - 5 && index >= 0
                && (!TemplateTables.Contains(table) || Templates.TryGetValue(table, out int count) && index < count);
            if (ok)
            {
                Record(table, request.Text.Substring(5));
            }
            Answer(session, request.Command, ok);
        }

        // "D18" + 6 + 6 + 12 characters
        [Command("D18")]
        private void InitializeContactlessReader(Request request, Session session)
        {
            bool ok = request.Body.Length == 24;
            if (ok)
            {
                Record("CTLS", request.Body);
            }
            Answer(session, "D18", ok);
        }

        // 16 digits. "00": new settings taken, the device reboots (the driver waits for it); "01": the same settings
        // as held, nothing to do; "99": malformed.
        [Command("D25")]
        private void AdditionalEmvInfo(Request request, Session session)
        {
            EmvInfo = EmvInfo ?? Script.EmvInfo;
            if (request.Body.Length != 16 || !request.Body.All(char.IsDigit))
            {
                session.Send("D2599");
                return;
            }
            bool changed = request.Body != EmvInfo;
            EmvInfo = request.Body;
            session.Send(changed ? "D2500" : "D2501");
        }

        [Command("XCLOCK")]
        private void SetClock(Request request, Session session)
        {
            bool ok = DateTime.TryParseExact(request.Field(1), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var clock);
            if (ok)
            {
                Clock = clock;
            }
            session.Send("XCLOCK" + Fs + (ok ? "1" : "0"));
        }

        [Command("XSETVAR")]
        private void SetVariable(Request request, Session session)
        {
            var fields = request.Fields;
            bool ok = fields.Length == 3 && fields[1].Length > 0;
            if (ok)
            {
                Variables[fields[1]] = fields[2];
            }
            session.Send("XSETVAR" + Fs + (ok ? "1" : "0"));
        }

        // "SFL" FS name FS size FS block size FS 1; the XDAT packets follow, then a second SFL answer with the size stored
        [Command("SFL")]
        private void StoreFile(Request request, Session session)
        {
            var fields = request.Fields;
            bool ok = fields.Length == 5 && fields[1].Length > 0 && int.TryParse(fields[2], out _loadSize) && _loadSize >= 0 && int.TryParse(fields[3], out int block) && block > 0;
            _loadName = ok ? fields[1] : null;
            _loadData = new MemoryStream();
            _loadPacket = 1;
            session.Send("SFL" + Fs + (ok ? "1" : "0"));
            if (ok && _loadSize == 0)
            {
                EndStoreFile(session);
            }
        }

        // "XDAT" FS more-to-come (Y/N) size (4) packet number (4) data
        [Command("XDAT")]
        private void TransmitData(Request request, Session session)
        {
            var more = request.Text.Length > 5 ? request.Text[5] : ' ';
            bool ok = _loadName != null && (more == 'Y' || more == 'N') && request.Number(6, 4) == request.Data.Length - 14 && request.Number(10, 4) == _loadPacket;
            if (ok)
            {
                _loadData.Write(request.Data, 14, request.Data.Length - 14);
                _loadPacket++;
            }
            else
            {
                _loadName = null;
            }
            session.Send("XDAT" + Fs + (ok ? "1" : "0"));
            if (ok && more == 'N')
            {
                EndStoreFile(session);
            }
        }

        private void EndStoreFile(Session session)
        {
            bool ok = _loadData.Length == _loadSize;
            if (ok)
            {
                Files[_loadName] = _loadData.ToArray();
            }
            session.Send("SFL" + Fs + (ok ? "1" : "0") + Fs + _loadData.Length);
            _loadName = null;
        }

        // "XDLD" FS name FS type FS restart; the file itself goes over DDL, which the stand-in does not see
        [Command("XDLD")]
        private void Download(Request request, Session session)
        {
            var fields = request.Fields;
            bool ok = fields.Length == 4 && fields[1].Length > 0 && fields[2].Length == 1 && (fields[3] == "0" || fields[3] == "1");
            if (ok)
            {
                Files[fields[1]] = new byte[0];
            }
            session.Send("XDLD" + Fs + (ok ? "1" + Fs + fields[1] + " downloaded" : "0" + Fs + "bad request"));
        }

        // The driver reads no answer to S03 or S04.
        [Command("S03")]
        private void ConfigureSignatureParameters(Request request, Session session)
        {
            if (request.Body.Length == 12 && request.Body.All(char.IsDigit))
            {
                SignatureParameters = request.Body;
            }
        }

        [Command("S04")]
        private void ConfigureSignatureBox(Request request, Session session)
        {
            if (request.Body.Length == 13 && request.Body.All(char.IsDigit))
            {
                SignatureBox = Enumerable.Range(0, 4).Select(corner => request.Number(3 + 3 * corner, 3)).ToArray();
            }
        }

        // "S84" message key FS PIN key FS MAC key, each empty or 16 hex digits
        [Command("S84")]
        private void LoadWorkingKeys(Request request, Session session)
        {
            var fields = request.Body.Split(Fs);
            if (fields.Length != 3)
            {
                session.Send("01");
                return;
            }
            if (!fields.All(key => key.Length == 0 || key.Length == 16 && key.All(Uri.IsHexDigit)))
            {
                session.Send("11");
                return;
            }
            MsgKey = fields[0].Length > 0 ? fields[0] : MsgKey;
            PinKey = fields[1].Length > 0 ? fields[1] : PinKey;
            MacKey = fields[2].Length > 0 ? fields[2] : MacKey;
            session.Send("00");
        }

        // "M40" FS name ...: "M40" then name=value FS name=value (the parser reads from byte 3); unknown ones read empty
        [Command("M40")]
        private void GetConfigVariables(Request request, Session session)
        {
            var names = request.Fields.Skip(1);
            session.Send("M40" + string.Join(Fs.ToString(), names.Select(name => name + "=" + (Variables.TryGetValue(name, out var value) ? value : ""))));
        }

        // "M41" FS name=value ...: "M41" FS then 1 (set) or 0 per variable
        [Command("M41")]
        private void SetConfigVariables(Request request, Session session)
        {
            var results = new List<string>();
            foreach (var pair in request.Fields.Skip(1))
            {
                int separator = pair.IndexOf('=');
                if (separator > 0)
                {
                    Variables[pair.Substring(0, separator)] = pair.Substring(separator + 1);
                }
                results.Add(separator > 0 ? "1" : "0");
            }
            session.Send("M41" + Fs + string.Join(Fs.ToString(), results));
        }

        // "XVCL" FS function: FS 1 FS track 1 FS track 2 FS track 3, or FS 0 and a message in the fifth field.
        // VCL admin functions need VSP (the VeriShield crypto library) in force.
        [Command("XVCL")]
        private void AdminFunction(Request request, Session session)
        {
            session.Send("XVCL" + Fs + (EncryptionMode == "VSP"
                ? "1" + Fs + Track(Script.Track1) + Fs + Track(Script.Track2) + Fs
                : "0" + Fs + Fs + Fs + Fs + "VCL not active"));
        }

        // Cancel: the driver reads no answer. S00 with a signature form shown asks for the signature (Signature.cs).
        [Command("S00"), Command("72")]
        private void Cancel(Request request, Session session)
        {
            if (request.Text == "S00" && Form != null && Form.IndexOf("SIGN", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                RequestSignature(request, session);
            }
        }

        // Query and initialize (back to idle): the driver reads no answer.
        [Command("S01")]
        private void QueryAndInitialize(Request request, Session session)
        {
        }

        private void Answer(Session session, string command, bool ok)
        {
            session.Send(command + (ok ? "00" : "01"));
        }

        private void Record(string table, string record)
        {
            if (!Tables.TryGetValue(table, out var records))
            {
                Tables[table] = records = new List<string>();
            }
            records.Add(record);
        }

        private static string Track(string track)
        {
            return track.Length > 0 ? track + "?" : "";
        }

        // A key serial number: this device's id and a transaction counter (10 bytes)
        private byte[] NextKsn()
        {
            return Md5(Script.SerialNumber).Take(7).Concat(new[] { (byte)(++_counter >> 16), (byte)(_counter >> 8), (byte)_counter }).ToArray();
        }

        private static byte[] Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(Latin1.GetBytes(text));
            }
        }
    }
}
