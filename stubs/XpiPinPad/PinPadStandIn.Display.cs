// A plain stand-in for a VeriFone XPI PIN pad (the device), for running and testing the driver without one.
// Display: XPI text and menus (S14, S11, S13) and FormAgent forms (XBATCH of XIFM/XSPV/XATT/XSFM, XCLS, XEVT).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace XpiPinPad
{
    public partial class Script
    {
        public string Key = "Entry";            // S11: the key pressed: Entry, Cancel, Clear or Timeout
        public string MenuChoice = "1";         // S13: the item picked (1-4), or Timeout, Cancel, Back
        public string Forms = "FA_WELC,FA_GENERIC,FA_SIGN";    // forms the device holds, besides stored files
        public string FormEvent = "";           // on a form shown: Button:id, Enter:id[:text] (edit field closed),
                                                // Cancel:id, Timeout:id, FormCancel:id; "" does nothing
        public int FormEventDelay = 200;        // ms before the cardholder acts; a command before then replaces the form
    }

    public partial class PinPadStandIn
    {
        private static readonly string[] Keys = { "Entry", "Cancel", "Clear", null, "Timeout" };          // S11 codes 00-04
        private static readonly string[] MenuEnds = { null, null, "Timeout", "Cancel", "Back" };          // S13 codes 02-04
        private static readonly string[] EditEvents = { null, null, "Enter", "Cancel", "Timeout", "FormCancel" };    // XEVT key events

        public string[] Screen = new string[0];     // the XPI text lines shown
        public string Form;                         // the FormAgent form shown, null when none
        public readonly SortedDictionary<int, string> FormValues = new SortedDictionary<int, string>();    // by control id

        // "S14" line 1 FS line 2: shown; no answer
        [Command("S14")]
        private void DisplayMessage(Request request, Session session)
        {
            var lines = request.Body.Split(Fs);
            if (lines.Length == 2)
            {
                Show(lines);
            }
        }

        // "S11" line 1 FS line 2: shown until the cardholder presses a key; answers the key's code
        [Command("S11")]
        private void DisplayMessageWaitForKey(Request request, Session session)
        {
            var lines = request.Body.Split(Fs);
            int key = Array.IndexOf(Keys, Script.Key);
            if (lines.Length == 2)
            {
                Show(lines);
            }
            session.Send(lines.Length == 2 && key >= 0 ? key.ToString("00") : "09");
        }

        // "S13" title FS line 2 FS item 1 FS ... item 4: "00" and the item picked, 02 timeout, 03 cancel, 04 back;
        // 12 a malformed request, 13 an item offered twice
        [Command("S13")]
        private void DisplayMenu(Request request, Session session)
        {
            var fields = request.Body.Split(Fs);
            var items = fields.Skip(2).Where(line => line.Length > 0).ToList();
            int end = Array.IndexOf(MenuEnds, Script.MenuChoice);
            int.TryParse(Script.MenuChoice, out int item);
            Show(fields);
            session.Send(fields.Length != 6 ? "12" : items.Distinct().Count() != items.Count ? "13" : end > 0 ? end.ToString("00")
                : item >= 1 && item <= 4 && fields[1 + item].Length > 0 ? "00" + item : "02");
        }

        [Command("XCLS")]
        private void ClearScreen(Request request, Session session)
        {
            Show(new string[0]);
            session.Send("XCLS" + Fs + (request.Text == "XCLS" ? "1" : "0"));
        }

        // "XBATCH" FS sub-commands split by RS: "XBATCH" FS, then "NAME" FS 1 (done) or 0 each, split by RS. After XSFM
        // the form shows: the scripted cardholder acts on it after FormEventDelay, unless the driver sends a command first.
        [Command("XBATCH")]
        private void Batch(Request request, Session session)
        {
            var answers = new List<string>();
            bool shown = false;
            foreach (var subCommand in request.Body.TrimStart(Fs).Split('\x1E'))
            {
                var fields = subCommand.Split(Fs);
                bool ok = false;
                int id = 0;
                switch (fields[0])
                {
                    case "XIFM":    // FS form name (without .frm)
                        ok = fields.Length == 2 && (Script.Forms.Split(',').Contains(fields[1], StringComparer.OrdinalIgnoreCase)
                            || Files.Keys.Any(name => string.Equals(Path.GetFileNameWithoutExtension(name), fields[1], StringComparison.OrdinalIgnoreCase)));
                        if (ok)
                        {
                            Screen = new string[0];
                            FormValues.Clear();
                            Form = fields[1];
                        }
                        break;
                    case "XSPV":    // FS control id FS property FS type FS value
                        ok = Form != null && fields.Length == 5 && int.TryParse(fields[1], out id);
                        if (ok)
                        {
                            FormValues[id] = fields[4];
                        }
                        break;
                    case "XATT":    // FS control id FS text, appended
                        ok = Form != null && fields.Length == 3 && int.TryParse(fields[1], out id);
                        if (ok)
                        {
                            FormValues[id] = (FormValues.TryGetValue(id, out var text) ? text : "") + fields[2];
                        }
                        break;
                    case "XSFM":    // FS 1
                        ok = shown = Form != null && subCommand == "XSFM" + Fs + "1";
                        break;
                }
                answers.Add(fields[0] + Fs + (ok ? "1" : "0"));
            }
            session.Send("XBATCH" + Fs + string.Join("\x1E", answers));
            if (shown)
            {
                Logged?.Invoke("  form: " + Form + string.Concat(FormValues.Select(entry => " | " + entry.Key + "=" + Printable(entry.Value))));
                FormAction(session);
            }
        }

        // XEVT FS 2 FS button id FS caption, or FS 0 FS edit field id FS key event FS text
        private void FormAction(Session session)
        {
            var formEvent = Script.FormEvent.Split(new[] { ':' }, 3);
            int code = Array.IndexOf(EditEvents, formEvent[0]);
            if (formEvent.Length < 2 || !int.TryParse(formEvent[1], out int id) || code < 0 && formEvent[0] != "Button")
            {
                return;
            }
            Request next;
            try
            {
                next = session.Receive(Math.Max(1, Script.FormEventDelay));
            }
            catch (IOException)
            {
                return;
            }
            if (next != null)
            {
                Handle(next, session);
                return;
            }
            var value = FormValues.TryGetValue(id, out var text) ? text : "";
            session.Send("XEVT" + Fs + (code < 0 ? "2" + Fs + id + Fs + value : "0" + Fs + id + Fs + code + Fs + (formEvent.Length > 2 ? formEvent[2] : value)));
        }

        // Shown in the display's code page: Hebrew (1255) for a Hebrew cardholder, else Western (1252)
        private void Show(string[] lines)
        {
            var codePage = Encoding.GetEncoding(Script.CardholderLanguage == "4" ? 1255 : 1252);
            Screen = lines.Select(line => codePage.GetString(Latin1.GetBytes(line))).ToArray();
            Form = null;
            FormValues.Clear();
            Logged?.Invoke("  screen: " + string.Join(" | ", Screen.Select(Printable)));
        }
    }
}
