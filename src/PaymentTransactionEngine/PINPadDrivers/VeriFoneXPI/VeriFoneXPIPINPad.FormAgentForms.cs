/*
 * Drives a PIN pad over a request/response message protocol. Each command is built as an ASCII
 * command name followed by fields separated by 0x1C bytes, sent with XpiSendMessage, and answered
 * through FormAgentRecvMessage, whose payload from byte 5 onward is split on Fs. Results go into
 * the shared _tagsObj. The form methods queue reset, property and show commands in one
 * FormAgentXbatchCommand, then may start _formTimer and read event messages until one yields a
 * result; the timer's elapsed handler records a timeout and cancels the device communications.
 * Files reach the pad either through an external downloader run while the serial port is closed,
 * or in blocks, and TLV helpers encode and decode tag-length-value buffers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Timers;
using System.IO;
using System.Diagnostics;

using TELNOVO.PaymentTransactionEngine;
using static TELNOVO.PaymentTransactionEngine.PTxCore;
using static TELNOVO.PaymentTransactionEngine.EventLogArgs;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
    public partial class VeriFoneXPIPINPad : PINPadBase, IPINPad
    {
        #region Form Agent
        /// <summary>
        /// Sends XVCL with the admin function's enum name as its field and stores any returned card
        /// tracks. Reply fields after the 5-byte header are [0] function name, [1] track 1, [2]
        /// track 2, optional [3] track 3 and optional [4] response text; a non-empty [4] means
        /// failure.
        /// </summary>
        public bool FormAgentXvclAdminFunction(VclAdminFunction function)
        {
            // The command must fit in 100 bytes, so 4 + 1 + the function name's length may not
            // exceed it, or Array.Copy throws.
            byte[] xvclCommand = new byte[100];
            int index = 0;
            TriggerEventLog(Level.Test, "VeriFoneXPI: XVCL Admin Function (FormAgent)");

            Array.Copy(Encoding.ASCII.GetBytes("XVCL"), 0, xvclCommand, index, 4); index += 4;
            xvclCommand[index++] = 0x1C;
            string functionName = function.ToString();
            Array.Copy(Encoding.ASCII.GetBytes(functionName), 0, xvclCommand, index, functionName.Length); index += functionName.Length;
            TriggerEventLog(Level.Trace, "Admin Function: " + function);

            if (!XpiSendMessage(xvclCommand, index, "XVCL Command")) return false;

            byte[] response = FormAgentRecvMessage(0, "XVCL", "XVCL Response");
            if (response == null) return false;

            // A reply of 5 bytes or fewer has no payload after the skipped header, so it is
            // recorded as an SW1SW2Error response code.
            if (response.Length < 6)
            {
                _tagsObj.SetIntValue(TagsObject.Element.PinPadResponseCode, (int)PinPadResponseCode.SW1SW2Error);
                return false;
            }
            string[] function_response = Encoding.ASCII.GetString(response, 5, response.Length - 5).Split(new char[] { Fs });

            // Fewer than three fields means no track 2 slot exists, so the reply is rejected
            // without touching any tags.
            if (function_response.Length < 3) return false;
            TriggerEventLog(Level.Trace, "Admin Function: " + function_response[0]);
            if (function_response[1].Length > 0)
            {
                TriggerEventLog(Level.Trace, "Track1 Data: " + PciDss.MaskTrack1(function_response[1]));
                _tagsObj.SetStringValue(TagsObject.Element.Track1Data, function_response[1]);
            }
            if (function_response[2].Length > 0)
            {
                // Track 2 is cut just after its last '?' end sentinel, dropping trailing bytes;
                // with no '?', LastIndexOf gives -1 and the stored value is an empty string.
                var track2 = function_response[2].Substring(0, function_response[2].LastIndexOf('?') + 1);
                _tagsObj.SetStringValue(TagsObject.Element.Track2Data, track2);
                TriggerEventLog(Level.Trace, "Track2 Data: " + PciDss.MaskTrack2(track2));
            }
            // Track 3 is only logged, masked with the track-2 masker; it is never stored.
            if (function_response.Length > 3 && function_response[3].Length > 0)
                TriggerEventLog(Level.Trace, "Track3 Data: " + PciDss.MaskTrack2(function_response[3]));

            // A non-empty fifth field is treated as an error text: it is logged flagged as an
            // error and the method fails without setting CardEntryResult.
            if (function_response.Length >= 5 && function_response[4].Length > 0)
            {
                TriggerEventLog(Level.Trace, "Response: " + function_response[4], true);
                return false;
            }

            _tagsObj.SetIntValue(TagsObject.Element.CardEntryResult, (int)PinPadResponseCode.AddCard);
            return true;
        }

        /// <summary>
        /// Sends XVER and reads its reply as KEY=VALUE fields, storing unit id, application version
        /// and model. Returns the unit id, or "" on a send, receive or length failure, or when no
        /// UNITID field appears.
        /// </summary>
        private string FormAgentXverGetVersion()
        {
            string unitId = "";
            byte[] xverCommand = new byte[40];
            int index = 0;
            TriggerEventLog(Level.Test, "VeriFoneXPI: XVER Get Version (FormAgent)");

            Array.Copy(Encoding.ASCII.GetBytes("XVER"), 0, xverCommand, index, 4); index += 4;

            if (!XpiSendMessage(xverCommand, index, "XVER Command")) return "";

            byte[] response = FormAgentRecvMessage(CommandRebootTimeOutValue, "XVER", "XVER Response");
            if (response == null) return "";
            if (response.Length < 6)
            {
                _tagsObj.SetIntValue(TagsObject.Element.PinPadResponseCode, (int)PinPadResponseCode.SW1SW2Error);
                return "";
            }
            string[] device_status = Encoding.ASCII.GetString(response, 5, response.Length - 5).Split(new char[] { Fs });

            foreach (string status in device_status)
            {
                TriggerEventLog(Level.Trace, status);
                // Split puts the key at [0] and the value at [1]; keys other than the three
                // checked are only logged, and a repeated key overwrites the earlier value.
                string[] pair = status.Split(new char[] { '=' });
                if (pair[0] == "UNITID")
                {
                    _tagsObj.SetStringValue(TagsObject.Element.RxDeviceSerialNumber, pair[1]);
                    unitId = pair[1];
                }
                else if (pair[0] == "APP")
                    _tagsObj.SetStringValue(TagsObject.Element.ApplicationVersion, pair[1]);
                else if (pair[0] == "MODEL")
                    _driverProperties.Model = pair[1];
            }
            return unitId;
        }


        /// <summary>
        /// Strips a trailing ".FRM" in any case (for example "IDLE.frm" becomes "IDLE"), sends
        /// XZZZ, name and "01" separated by 0x1C, and succeeds only when _xpiResponseCode equals
        /// Success.
        /// </summary>
        private bool FormAgentXzzzGoToIdleForm(string idleFormName)
        {
            if (idleFormName.Length > 4 && idleFormName.ToUpper(CultureInfo.InvariantCulture).Substring(idleFormName.Length - 4) == ".FRM")
                idleFormName = idleFormName.Substring(0, idleFormName.Length - 4);

            byte[] xzzzCommand = new byte[40];
            int index = 0;
            TriggerEventLog(Level.Test, "VeriFoneXPI: XZZZ Go To Idle Form (FormAgent)");
            Array.Copy(Encoding.ASCII.GetBytes("XZZZ"), 0, xzzzCommand, index, 4); index += 4;
            xzzzCommand[index++] = 0x1C;

            Array.Copy(Encoding.ASCII.GetBytes(idleFormName), 0, xzzzCommand, index, idleFormName.Length); index += idleFormName.Length;
            xzzzCommand[index++] = 0x1C;

            // "{0:00}" formats 1 as "01", so exactly the two bytes copied are written.
            Array.Copy(Encoding.ASCII.GetBytes(String.Format(CultureInfo.InvariantCulture, "{0:00}", 1)), 0, xzzzCommand, index, 2); index += 2;

            if (!XpiSendMessage(xzzzCommand, index, "XZZZ Command")) return false;

            byte[] response = FormAgentRecvMessage(CommandResponseTimeOutValue, "XZZZ", "XZZZ Response");
            if (response == null) return false;

            // The outcome is taken from _xpiResponseCode rather than the response bytes; the log
            // line is flagged as an error whenever that code is not Success.
            TriggerEventLog(Level.Trace, "Return Value = " + String.Format(CultureInfo.InvariantCulture, "{0}", _xpiResponseCode), _xpiResponseCode != (int)FormAgentReturnValue.Success);

            return _xpiResponseCode == (int)FormAgentReturnValue.Success;
        }
        #endregion

        #region File Download

        /// <summary>
        /// Downloads a file by running ddl.exe from the executing assembly's folder. Non-serial
        /// connections return false at once. The driver's own port is closed first so the tool can
        /// open it, and reopened afterwards whatever the outcome.
        /// </summary>
        private bool VeriFoneDdlDownload(string fullFileName)
        {
            if (_configObj.PINPad.ConnectionType != DeviceConnectionType.SerialPort)
                return false;

            ClosePort();
            Sleep(1000);

            bool success = true;

            try
            {
                using (Process ddlDownload = new Process())
                {
                    TriggerEventLog(Level.Test, "VeriFoneXPI: DDL");
                    string fileExecute = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "ddl.exe");
                    // Keeps only digits and dots from the port name, so "COM3" becomes "3" for the
                    // -p option.
                    string port = Regex.Replace(_configObj.PINPad.SerialCommPort, "[^0-9.]", "");
                    // Only the bare file name is passed; the working directory set below is the
                    // file's folder, which is where the tool looks for it.
                    string arg = String.Format(CultureInfo.InvariantCulture, "-p{0} -b115200 -f\"{1}\"", port, Path.GetFileName(fullFileName));
                    TriggerEventLog(Level.Trace, fileExecute + " " + arg);

                    ddlDownload.StartInfo = new ProcessStartInfo(fileExecute, arg);
                    ddlDownload.StartInfo.WorkingDirectory = Path.GetDirectoryName(fullFileName);

                    // Workaround for DDL "Downloading..." bug, using Process Redirect
                    ddlDownload.StartInfo.UseShellExecute = false;
                    ddlDownload.StartInfo.CreateNoWindow = true;
                    // Standard output is read asynchronously through the event handler while
                    // standard error is read to its end synchronously, so neither pipe can fill up
                    // while the other is drained.
                    ddlDownload.StartInfo.RedirectStandardOutput = true;
                    ddlDownload.StartInfo.RedirectStandardError = true;

                    // Add the event handler for handling output data
                    ddlDownload.OutputDataReceived += (sender, args) => { TriggerEventLog(Level.Trace, "DDL Output: " + args.Data); };

                    ddlDownload.Start();
                    ddlDownload.BeginOutputReadLine();
                    string output = ddlDownload.StandardError.ReadToEnd();
                    ddlDownload.WaitForExit();

                    // Any text on standard error marks the download as failed; the exit code is
                    // not checked.
                    if (output.Length != 0)
                    {
                        TriggerEventLog(Level.Trace, "DDL Output Error: " + output);
                        success = false;
                    }
                }
            }
            catch (Exception ex)
            {
                TriggerEventLog(Level.Trace, "DDL Exception (" + fullFileName + "): " + ex.Message, true);
                success = false;
            }

            //Re-open the port
            if (_configObj.PINPad.ConnectionType == DeviceConnectionType.SerialPort)
                OpenPort(_configObj.PINPad.SerialCommPort, _driverProperties.BaudRate);
            else if (_configObj.PINPad.ConnectionType == DeviceConnectionType.IPAddress)
            {
                try
                {
                    // Builds a fresh TCP protocol object, subscribes tracing before opening,
                    // clears stale input and marks the driver open; any failure is rethrown as
                    // PTxCoreException carrying the original exception type name.
                    _deviceComms = new VeriFoneXPITcpipProtocol();
                    _deviceComms.TraceEvent += TriggerPINPadTraceEvent;
                    _deviceComms.Open(_configObj.PINPad.IPAddress, _configObj.PINPad.IPPort);
                    _deviceComms.ClearBuffer();
                    _open = true;
                }
                catch (Exception ex) { throw new PTxCoreException(ex.Message, ex.GetType().Name); }
            }

            return success;
        }


        #endregion


        #region Form Agent Timer Funcitions

        /// <summary>
        /// Start the form timer
        /// </summary>
        /// <param name="interval">Interval in seconds</param>
        private void FormAgentStartTimer(double interval)
        {
            // The interval is given in seconds and the timer uses milliseconds, so 30 becomes
            // 30000.
            _formTimer.Interval = interval * 1000;
            _formTimer.Start();
        }

        /// <summary>
        /// Stop the form timer
        /// </summary>
        private void FormAgentStopTimer()
        {
            _formTimer.Stop();
            _formTimer.Enabled = false;
        }

        /// <summary>
        /// Timeout Event
        /// </summary>
        private void FormAgentTimeoutEvent(object obj, ElapsedEventArgs e)
        {
            // Runs on a timer thread. Disabling first stops further elapses, and the Timeout code
            // is set before cancelling so that a caller whose receive is aborted can see why.
            _formTimer.Enabled = false;
            _tagsObj.SetIntValue(TagsObject.Element.PinPadResponseCode, (int)PinPadResponseCode.Timeout);
            TriggerEventLog(Level.Trace, "Form Timeout", true);

            _deviceComms.Cancel();
        }

        #endregion

        #region Display Form

        /// <summary>
        /// Queues XIFM with the form name to reset the form, one XSPV per text line setting the
        /// CAPTION of control 1+i, then XSFM to show it, all in one batch. For lines ["A","B"],
        /// controls 1 and 2 get "A" and "B".
        /// </summary>
        private PINPadEvent FormAgentDisplayForm(string formName, string[] textLines, bool waitForKey)
        {
            List<byte[]> formData = new List<byte[]>();

            if (formName.Length > 4 && formName.ToUpper(CultureInfo.InvariantCulture).Substring(formName.Length - 4) == ".FRM")
                formName = formName.Substring(0, formName.Length - 4);

            // Reset Form
            formData.Add(Encoding.ASCII.GetBytes(String.Format("XIFM{0}{1}", Fs, formName)));

            if (textLines != null)
            {
                for (int i = 0; i < textLines.Length; i++)
                    formData.Add(Encoding.ASCII.GetBytes(String.Format("XSPV{0}{1}{0}CAPTION{0}STRING{0}{2}", Fs, 1 + i, textLines[i])));
            }

            // Set Form
            formData.Add(Encoding.ASCII.GetBytes(String.Format("XSFM{0}1", Fs)));

            if (FormAgentXbatchCommand(formData) == false)
                return PINPadEvent.Cancelled;

            // Without waiting, the form stays on screen, no timer is started and None is returned.
            if (waitForKey == false)
                return PINPadEvent.None;

            // The entry timer is started before the read loop; the loop ends only when an event
            // parses to something other than None or a receive returns null, which is reported as
            // Cancelled.
            FormAgentStartTimer(_configObj.Terminal.StandardEntryTimeout);

            PINPadEvent formEvent;
            do
            {
                byte[] response = FormAgentRecvMessage(0, "XEVT", "XEVT Response");
                if (response != null)
                    formEvent = ParseXevtFormEvent(response);
                else
                    return PINPadEvent.Cancelled;
            }
            while (formEvent == PINPadEvent.None);

            // The screen is cleared only after a real event, not on the cancelled path.
            FormAgentXclsClearScreen();
            return formEvent;
        }

        /// <summary>
        /// Same flow as the text-line overload, but each control carries its own id: labels set
        /// CAPTION through XSPV and textboxes send their text through XATT. Other control types add
        /// nothing.
        /// </summary>
        private PINPadEvent FormAgentDisplayForm(string formName, FormAgentControl[] controlFields, bool waitForKey)
        {
            List<byte[]> formData = new List<byte[]>();

            if (formName.Length > 4 && formName.ToUpper(CultureInfo.InvariantCulture).Substring(formName.Length - 4) == ".FRM")
                formName = formName.Substring(0, formName.Length - 4);

            // Reset Form
            formData.Add(Encoding.ASCII.GetBytes(String.Format("XIFM{0}{1}", Fs, formName)));

            if (controlFields != null)
            {
                foreach (var s in controlFields)
                {
                    switch (s.Control)
                    {
                        case FormAgentControl.ControlType.Label:
                            formData.Add(Encoding.ASCII.GetBytes(String.Format("XSPV{0}{1}{0}CAPTION{0}STRING{0}{2}", Fs, s.ControlId, s.Text)));
                            break;
                        case FormAgentControl.ControlType.Textbox:
                            {
                                // Split into small chunks - Set Attribte has a size limit. 
                                int offset = 0;
                                while (offset < s.Text.Length)
                                {
                                    int size = 0;
                                    // Text goes out in chunks of at most 1024 characters; 2500
                                    // characters give chunks of 1024, 1024 and 452, while empty
                                    // text adds no XATT at all.
                                    if (s.Text.Length - offset > 1024) size = 1024; else size = s.Text.Length - offset;
                                    formData.Add(Encoding.ASCII.GetBytes(String.Format("XATT{0}{1}{0}{2}", Fs, s.ControlId, s.Text.Substring(offset, size))));
                                    offset += size;
                                }                                
                            }
                            break;
                    }
                }
            }

            // Set Form
            formData.Add(Encoding.ASCII.GetBytes(String.Format("XSFM{0}1", Fs)));

            if (FormAgentXbatchCommand(formData) == false)
                return PINPadEvent.Cancelled;

            if (waitForKey == false)
                return PINPadEvent.None;

            FormAgentStartTimer(_configObj.Terminal.StandardEntryTimeout);

            PINPadEvent formEvent;
            do
            {
                byte[] response = FormAgentRecvMessage(0, "XEVT", "XEVT Response");
                if (response != null)
                    formEvent = ParseXevtFormEvent(response);
                else
                    return PINPadEvent.Cancelled;
            }
            while (formEvent == PINPadEvent.None);

            FormAgentXclsClearScreen();
            return formEvent;
        }

        /// <summary>
        /// Shows the form like the text-line overload but always waits: it starts the entry timer
        /// and takes its result from FormAgentS00RequestSignature, then clears the screen.
        /// </summary>
        private PINPadEvent FormAgentDisplaySignatureForm(string formName, string[] textLines)
        {
            List<byte[]> formData = new List<byte[]>();

            if (formName.Length > 4 && formName.ToUpper(CultureInfo.InvariantCulture).Substring(formName.Length - 4) == ".FRM")
                formName = formName.Substring(0, formName.Length - 4);

            // Reset Form
            formData.Add(Encoding.ASCII.GetBytes(String.Format("XIFM{0}{1}", Fs, formName)));

            if (textLines != null)
            {
                for (int i = 0; i < textLines.Length; i++)
                    formData.Add(Encoding.ASCII.GetBytes(String.Format("XSPV{0}{1}{0}CAPTION{0}STRING{0}{2}", Fs, 1 + i, textLines[i])));
            }

            // Set Form
            formData.Add(Encoding.ASCII.GetBytes(String.Format("XSFM{0}1", Fs)));

            if (FormAgentXbatchCommand(formData) == false)
                return PINPadEvent.Cancelled;

            FormAgentStartTimer(_configObj.Terminal.StandardEntryTimeout);
            PINPadEvent formEvent = FormAgentS00RequestSignature();
            FormAgentXclsClearScreen();
            return formEvent;
        }
        #endregion

        #region Load File

        /*  This function loads the selected file and stores it on the PIN-pad. It allows us to push customer specific overlay files onto a
         *  PIN-pad and deploy custom screens. NOTE: The DriversFolder references the folder where the driver directory is i.e. Release folder.
         *  In this case the XPI Overlay files are sub-folder.
        */
        private bool FormAgentLoadFileFromLocalFile(string localFileName)
        {
            // Plain concatenation rather than Path.Combine, so the separator must come from
            // DriversFolder or from the argument.
            localFileName = PTxCoreProperties.DriversFolder + localFileName;
            string filename = Path.GetFileName(localFileName);

            // A missing file is logged but returns true, so callers continue as if nothing needed
            // loading.
            if (!File.Exists(localFileName))
            {
                TriggerEventLog(Level.Test, "XPI_LoadFile_FromLocalFile - File Missing: " + localFileName, true);
                return true;
            }

            byte[] filecontents = null;
            try
            {
                using (FileStream fs = new FileStream(localFileName, FileMode.Open, FileAccess.Read))
                {
                    BinaryReader reader = new BinaryReader(fs);
                    // The whole file is read into memory at once, its length cast to int.
                    filecontents = reader.ReadBytes((int)new FileInfo(localFileName).Length);
                }
            }
            catch (Exception ex)
            {
                TriggerEventLog(Level.Trace, Message.GetOperatorText(Message.OperatorMessageID.FileIOError) + "(" + localFileName + "): " + ex.Message, true);
                return false;
            }

            // Transfer is three steps that must run in order: open a store with the name, size and
            // 480-byte block size, transmit the data, then finish with an empty name, zero sizes
            // and false. Any failing step aborts the rest.
            int blockSize = 480;
            if (!FormAgentSflStoreFile(filename, filecontents.Length, blockSize, true)) return false;
            if (!FormAgentXdatTransmitData(blockSize, filecontents.Length, filecontents)) return false;
            return FormAgentSflStoreFile("", 0, 0, false);
        }

        #endregion

        #region TLV
        /// <summary>
        /// Writes tag, length byte and, only when length is above 0, one value byte; returns the
        /// next free index. Tag 0x01, length 1, value 0x05 at index 10 fills bytes 10 to 12 with 01
        /// 01 05 and returns 13.
        /// </summary>
        private static int AddTagLengthValue(byte tag, int length, byte value, byte[] buffer, int index)
        {
            buffer[index++] = tag;
            buffer[index++] = (byte)length;
            if (length > 0)
                buffer[index++] = value;
            return index;
        }

        /// <summary>
        /// Copies length bytes from value after the tag and length byte. The length is stored as a
        /// single byte, so values above 255 wrap, and no 0x81/0x82 long form is produced.
        /// </summary>
        private static int AddTagLengthValue(byte tag, int length, byte[] value, byte[] buffer, int index)
        {
            buffer[index++] = tag;
            buffer[index++] = (byte)length;
            if (length > 0)
            {
                Array.Copy(value, 0, buffer, index, length);
                index += length;
            }
            return index;
        }

        /// <summary>
        /// Decodes consecutive TLVs in the given range, clamped to the buffer's end. On the first
        /// truncated tag, length or value it stops and returns the elements parsed so far, without
        /// raising an error.
        /// </summary>
        private List<PINPadBase.TLV> ParseTLVBuffer(byte[] tlvBuffer, int startIndex, int bufferLength)
        {
            List<TLV> TLVs = new List<TLV>();

            int index = startIndex;
            int end = Math.Min(startIndex + bufferLength, tlvBuffer.Length);

            while (index < end)
            {
                TLV tlv = new TLV();
                // 9F A0 starts a three-byte tag (9F A0 01 gives 0x9FA001); otherwise a first byte
                // with all low five bits set starts a two-byte tag (9F 02 gives 0x9F02), and any
                // other byte is a one-byte tag such as 0x5A.
                if (tlvBuffer[index] == 0x9F && index + 1 < end && tlvBuffer[index + 1] == 0xA0)
                {
                    if (end - index < 3) break;
                    tlv.tag = tlvBuffer[index++] * 0x10000 + tlvBuffer[index++] * 0x100 + tlvBuffer[index++];
                }
                else if ((tlvBuffer[index] & 0x1F) == 0x1F)
                {
                    if (end - index < 2) break;
                    tlv.tag = tlvBuffer[index++] * 0x100 + tlvBuffer[index++];
                }
                else
                    tlv.tag = tlvBuffer[index++];

                if (index >= end) break;

                // 0x81 means the next byte is the length; 0x82 means the next two bytes,
                // big-endian, so 82 01 2C gives 300. Any other byte, including 0x80 and values
                // above 0x82, is taken literally as the length.
                if (tlvBuffer[index] == 0x81)
                {
                    if (end - index < 2) break;
                    index++;
                    tlv.length = tlvBuffer[index++];
                }
                else if (tlvBuffer[index] == 0x82)
                {
                    if (end - index < 3) break;
                    index++;
                    tlv.length = tlvBuffer[index++] * 0x100 + tlvBuffer[index++];
                }
                else
                    tlv.length = tlvBuffer[index++];

                // A length running past the end of the range ends parsing, so a truncated value is
                // never copied.
                if (tlv.length > end - index) break;

                tlv.value = new byte[tlv.length];
                Array.Copy(tlvBuffer, index, tlv.value, 0, tlv.length);
                index += tlv.length;

                TLVs.Add(tlv);
            }
            return TLVs;
        }

        #endregion
    }
}
