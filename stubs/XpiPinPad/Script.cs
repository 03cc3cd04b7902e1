// A plain stand-in for a VeriFone XPI PIN pad (the device), for running and testing the driver without one.
// The script: what the device is and what its cardholder does. Loaded from "key=value" lines (# starts a comment)
// or set by tests through the fields. Every loaded key is kept in Values; a key that names a public field (of any
// partial file of this class, case ignored) also sets that field, so a new key needs only a new field.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace XpiPinPad
{
    public partial class Script
    {
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string SerialNumber = "80012345";
        public string Model = "E355";
        public string XpiVersion = "0505";
        public string FormAgentVersion = "2.2.0";
        public string EncryptionMode = "NON";      // three letters, as E00 reports it: NON, VSP, VSD
        public string EmvInfo = "";                // D25 settings the device holds at start (same settings again: no reboot)
        public string Track1 = "B4761739001010010^TEST/CARD^2212201114380000000";
        public string Track2 = "4761739001010010=22122011143804400000";
        public int NakFirstFrames;                 // NAK this many good frames first (resend test)
        public bool Silent;                        // ACK commands but never answer them (cancel test)

        public static Script Load(string path)
        {
            var script = new Script();
            foreach (var line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                if (separator > 0 && !line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                {
                    script.Set(line.Substring(0, separator).Trim(), line.Substring(separator + 1).Trim());
                }
            }
            return script;
        }

        public void Set(string key, string value)
        {
            Values[key] = value;
            var field = GetType().GetField(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (field != null && !field.IsInitOnly)
            {
                var type = field.FieldType;
                field.SetValue(this, type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
            }
        }
    }
}
