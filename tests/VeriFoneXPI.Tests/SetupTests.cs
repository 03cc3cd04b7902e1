/*
 * Tests the driver's terminal set-up calls (Registart, Initialize, LoadSessionKeys, config
 * variables, XVCL admin and Download), each with a fresh PinPadHarness whose configuration comes
 * from PTxCore.xml. Each test adjusts the configuration, driver settings and scripted pad state
 * before opening the driver. It then compares the command names the pad logged with an expected
 * order and inspects what the pad holds: tables, templates, files, variables, clock and encryption
 * mode. Error cases check false returns, exceptions carrying operator text, logged errors, and
 * that nothing was sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI;
using Xunit;
using XpiPinPad;
using Element = TELNOVO.PaymentTransactionEngine.TagsObject.Element;

namespace VeriFoneXPI.Tests
{
    /// <summary>Terminal set-up: Registart, Initialize, LoadSessionKeys, config variables, XVCL admin, Download.</summary>
    public class SetupTests
    {
        /// <summary>
        /// Scripted as the pad's D25 answer; its contents are not interpreted here.
        /// </summary>
        const string EmvInfo = "1010021010000000";    // D25 for PTxCore.xml; the pad holds it already, so no reboot wait

        /// <summary>
        /// Cuts a fixed-width field and drops trailing NULs, so a 14-character AID in a
        /// 32-character field comes back as 14 characters. It throws if the record is shorter than
        /// start + length.
        /// </summary>
        static string Field(string record, int start, int length)
        {
            return record.Substring(start, length).TrimEnd('\0');
        }

        /// <summary>
        /// With VSP in force, Registart sends E2000 then E02. The scripted tracks land in
        /// Track1/Track2, the PAN and the name "TEST/CARD" are parsed from them, and the pad's
        /// EParms land in EncryptedData_50.
        /// </summary>
        [Fact]
        public void RegistartPutsTheE20TracksInTheTrackTagsAndTheE02EParmsInEncryptedData()
        {
            using (var h = new PinPadHarness())
            {
                h.PinPad.EncryptionMode = "VSP";
                Assert.True(h.Open().Registart());
                Assert.Equal(new[] { "E2000", "E02" }, h.Commands());
                Assert.Equal(h.Script.Track2, h.Tags.GetStringValue(Element.Track2));
                Assert.Equal(h.Script.Track1, h.Tags.GetStringValue(Element.Track1));
                Assert.Equal("4761739001010010", h.Tags.GetStringValue(Element.Pan));
                Assert.Equal("TEST/CARD", h.Tags.GetStringValue(Element.EMVCardholderName));
                Assert.Equal(h.PinPad.EParms, h.Tags.GetStringValue(Element.EncryptedData_50));
            }
        }

        [Theory]
        [InlineData("", "VSP", new[] { "E2000" })]            // no card read: E20 answers 01, E02 not asked
        [InlineData("4761739001010010=2212", "NON", new[] { "E2000", "E02" })]    // no VSP: E02 answers 99
        public void RegistartIsFalseWhenE20OrE02AnswersAnError(string track2, string mode, string[] commands)
        {
            using (var h = new PinPadHarness())
            {
                h.Script.Track2 = track2;
                h.PinPad.EncryptionMode = mode;
                // In both failure cases Registart returns false and EncryptedData_50 stays empty.
                Assert.False(h.Open().Registart());
                Assert.Equal(commands, h.Commands());
                Assert.Equal("", h.Tags.GetStringValue(Element.EncryptedData_50));
            }
        }

        [Fact]
        public void InitializeLoadsTheAidsTemplatesAndKeysInTheOrderTheCodeGives()
        {
            // Besides the AIDs, PIN bypass is turned on and must reach the pad.
            using (var h = new PinPadHarness())
            {
                // PTxCore.xml plus a trailing dual-interface AID (a second Visa one), a contact-only AID and a key of a RID not configured
                h.Config.Contactless.SupportedAIDs.Add(new PTxCoreConfigContactlessAid { AID = "A0000000032010", AppVersion = "0002" });
                h.Config.EMV.SupportedAIDs.Add(new PTxCoreConfigAid { AID = "A0000000043060", AppVersion = "0002" });
                h.Config.CAKeys.Add(new PTxCoreConfigCaKey { RID = "A000000025", Index = "C8", ExpiryDate = "20301231" });
                h.Config.Terminal.EnablePinBypass = true;
                h.Script.EmvInfo = EmvInfo;
                Assert.True(h.Open().Initialize());

                // The exact order of command names. It includes five D15/D13 pairs and five D14,
                // matching the five AID records, and two D11, matching the two CAPK entries.
                Assert.Equal("S14 S95 D01 D12 D16 D15 D13 D15 D13 D15 D13 D15 D13 D15 D13 D16 D14 D14 D14 D14 D14 "
                    + "D16 D17 D17 D21 D23 D17 D20 D17 D16 D19 D19 D19 D11 D11 D18 D25", string.Join(" ", h.Names()));
                Assert.True(h.PinPad.PinBypass);
                // AID records keep configuration order: the configured AIDs, then the added
                // contactless Visa, then the contact-only AID.
                Assert.Equal(new[] { "A0000000031010", "A0000000041010", "A0000002771010", "A0000000032010", "A0000000043060" },
                    h.PinPad.Tables["AID"].Select(r => Field(r, 4, 32)));
                Assert.Equal(new[] { "VISA", "MASTERCARD", "INTERAC", "VISA", "MAESTRO" }, h.PinPad.Tables["EST"].Select(r => Field(r, 6, 36)));
                // Template counts per table. EEST gets 4 and EMVT 3, fewer than the 5 AIDs.
                Assert.Equal(new Dictionary<string, int> { ["EST"] = 5, ["MVT"] = 5, ["EEST"] = 4, ["EMVT"] = 3 }, h.PinPad.Templates);
                Assert.Equal(5, h.PinPad.Tables["MVT"].Count);
                // EEST: dual-interface AIDs, each pointing at its scheme's EMVT record (the trailing Visa AID at the leading one)
                Assert.Equal(new[] { "A0000000031010:00", "A0000000041010:01", "A0000002771010:02", "A0000000032010:00" },
                    h.PinPad.Tables["EEST"].Select(r => Field(r, 3, 32) + ":" + r.Substring(35, 2)));
                Assert.Equal(new[] { "VISA", "MASTERCARD", "INTERAC" }, h.PinPad.Tables["EMVT"].Select(r => Field(r, 3, 20)));
                Assert.Single(h.PinPad.Tables["MCAT"]);
                Assert.Single(h.PinPad.Tables["MCRT"]);
                Assert.Single(h.PinPad.Tables["ICCT"]);
                // Only two keys are loaded: the A000000025 key is dropped because no configured
                // AID has that RID, and A000000004.F1 has expired.
                Assert.Equal(new[] { "A000000003.92", "A000000003.94" }, h.PinPad.Tables["CAPK"]);    // A000000004.F1 has expired
                Assert.Equal(new[] { "E008C8E068C8000000000000" }, h.PinPad.Tables["CTLS"]);
            }
        }

        [Fact]
        public void InitializeInFormAgentModeSetsTheClockLoadsTheFormsSetsTheSignatureAndSwitchesToVsp()
        {
            using (var h = new PinPadHarness(formAgent: true))
            {
                h.ChangeSettings(s => { s.SetDateTime = true; s.LoadFiles = true; s.FormsTgzFile = "forms/PTxE.tgz"; });
                // The cast wraps each value to a byte, so i = 37 gives 259 − 256 = 3; the test
                // then checks the file is stored unchanged.
                byte[] forms = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
                Directory.CreateDirectory(h.DriversFolder + "forms");
                File.WriteAllBytes(h.DriversFolder + "forms/PTxE.tgz", forms);
                h.Config.Terminal.E2EEMode = PTxCore.E2EEMode.VSP;
                h.Script.EmvInfo = EmvInfo;
                Assert.True(h.Open().Initialize());    // about 10 s: the driver waits for the reboot after a forms load
                // The driver is closed before the pad's state and the saved settings are checked.
                h.Driver.Close();

                // Only the first 19 names are fixed: batch and version queries, clock and variable
                // set, the SFL with three XDAT chunks for the forms file, and then the
                // encryption-mode and table commands.
                Assert.Equal(new[] { "XBATCH", "XVER", "S95", "E00", "XCLOCK", "XSETVAR", "SFL", "XDAT", "XDAT", "XDAT", "XVER",
                    "S04", "S03", "E00", "E10", "D01", "D16", "D12", "D15" }, h.Names().Take(19));    // D12 after the EST template
                // The pad clock must lie within the 30 s before the check, which shows XCLOCK sent
                // the local time.
                Assert.InRange(h.PinPad.Clock.Value, DateTime.Now.AddSeconds(-30), DateTime.Now);
                Assert.Equal("1", h.PinPad.Variables["SFLXDAT"]);
                Assert.Equal(forms, h.PinPad.Files["PTxE.tgz"]);
                Assert.Equal(new[] { 1, 148, 479, 271 }, h.PinPad.SignatureBox);
                Assert.Equal("000000000000", h.PinPad.SignatureParameters);
                Assert.Equal("VSP", h.PinPad.EncryptionMode);
                // The driver wrote SetDateTime and LoadFiles back as false in VeriFoneXPI.xml.
                VeriFoneXPIDriverConfig saved = VeriFoneXPIPINPad.GetDriverConfigObject();
                Assert.False(saved.SetDateTime);
                Assert.False(saved.LoadFiles);
            }
        }

        /// <summary>
        /// E10 is sent only when the pad's current mode differs from the one the terminal
        /// configuration asks for. EMV and contactless are switched off so that no table loading is
        /// involved.
        /// </summary>
        [Theory]
        [InlineData(PTxCore.E2EEMode.VSP, "NON", "VSP", true)]
        [InlineData(PTxCore.E2EEMode.EMV_DUKPT_VSD, "VSP", "VSD", true)]
        [InlineData(PTxCore.E2EEMode.EMV_DUKPT_VSD, "VSD", "VSD", false)]    // already in force: no E10
        public void InitializeSelectsTheEncryptionModeTheTerminalAsksFor(PTxCore.E2EEMode mode, string held, string expected, bool selected)
        {
            using (var h = new PinPadHarness())
            {
                h.Config.EMV.EnableEMV = false;
                h.Config.Contactless.EnableContactless = false;
                h.Config.Terminal.E2EEMode = mode;
                h.PinPad.EncryptionMode = held;
                h.Script.EmvInfo = "1210021010000000";
                Assert.True(h.Open().Initialize());
                Assert.Equal(selected, h.Names().Contains("E10"));
                Assert.Equal(expected, h.PinPad.EncryptionMode);
            }
        }

        /// <summary>
        /// With EMV on and the AID list empty, Initialize throws NoEMVAids before sending anything.
        /// </summary>
        [Fact]
        public void InitializeWithEmvOnAndNoAidsThrowsNoEmvAids()
        {
            using (var h = new PinPadHarness())
            {
                h.Config.EMV.SupportedAIDs.Clear();
                var ex = Assert.Throws<PTxCoreException>(() => h.Open().Initialize());
                Assert.Equal(Message.GetOperatorText(Message.OperatorMessageID.NoEMVAids), ex.Message);
                Assert.Empty(h.Commands());
            }
        }

        /// <summary>
        /// An AID present in both lists but unknown to the driver's contactless tables throws
        /// PTxCoreUnsupportedAID, with ": " and the AID appended.
        /// </summary>
        [Fact]
        public void InitializeThrowsWithAnAidTheContactlessTablesDoNotKnow()
        {
            using (var h = new PinPadHarness())
            {
                h.Config.EMV.SupportedAIDs.Add(new PTxCoreConfigAid { AID = "A0000009991010" });
                h.Config.Contactless.SupportedAIDs.Add(new PTxCoreConfigContactlessAid { AID = "A0000009991010" });
                var ex = Assert.Throws<PTxCoreException>(() => h.Open().Initialize());
                Assert.Equal(Message.GetOperatorText(Message.OperatorMessageID.PTxCoreUnsupportedAID) + ": A0000009991010", ex.Message);
            }
        }

        [Fact]
        public void InitializeIsFalseWhenADCommandAnswersAnError()
        {
            using (var h = new PinPadHarness())
            {
                // 498 hex characters are 249 bytes.
                h.Config.CAKeys[0].Modulus = new string('A', 2 * 249);    // longer than EMV allows: D11 answers 01
                Assert.False(h.Open().Initialize());
                // Initialize stops at the failing D11, so the D18 and D25 that normally follow are
                // never sent and no key is stored.
                Assert.Equal("D11", h.Names().Last());
                Assert.Empty(h.PinPad.Tables["CAPK"]);
            }
        }

        /// <summary>
        /// S84 carries the keys in reverse of the argument order: message key, PIN key, then MAC
        /// key.
        /// </summary>
        [Fact]
        public void LoadSessionKeysSendsTheWorkingKeysWithS84()
        {
            using (var h = new PinPadHarness())
            {
                Assert.True(h.Open().LoadSessionKeys("0123456789ABCDEF", "FEDCBA9876543210", "1122334455667788"));
                Assert.Equal(new[] { "S841122334455667788" + PinPadStandIn.Fs + "FEDCBA9876543210" + PinPadStandIn.Fs + "0123456789ABCDEF" }, h.Commands());
            }
        }

        [Fact]
        public void ConfigVariablesSetWithM41ReadBackWithM40AndAnUnknownOneReadsEmpty()
        {
            using (var h = new PinPadHarness())
            {
                // M40 returns values in the order of the requested names, with "" for a name the
                // pad does not hold.
                Assert.True(h.Open().XpiM41SetConfigVariable(new Dictionary<string, string> { ["#PINPAD"] = "E355", ["*GO"] = "FORM" }));
                Assert.Equal(new[] { "FORM", "E355", "" }, h.Driver.XpiM40GetConfigVariable(new List<string> { "*GO", "#PINPAD", "NOSUCH" }));
            }
        }

        /// <summary>
        /// XVCL names the admin function in plain text. The tags receive the scripted tracks with
        /// "?" appended.
        /// </summary>
        [Fact]
        public void XvclSendsTheAdminFunctionByNameAndPutsTheTracksInTheTrackTags()
        {
            using (var h = new PinPadHarness(formAgent: true))
            {
                h.PinPad.EncryptionMode = "VSP";
                Assert.True(h.Open().FormAgentXvclAdminFunction(VeriFoneXPIPINPad.VclAdminFunction.UPDATE_SETTINGS));
                Assert.Equal(new[] { "XVCL" + PinPadStandIn.Fs + "UPDATE_SETTINGS" }, h.Commands());
                Assert.Equal(h.Script.Track1 + "?", h.Tags.GetStringValue(Element.Track1));
                Assert.Equal(h.Script.Track2 + "?", h.Tags.GetStringValue(Element.Track2));
            }
        }

        /// <summary>
        /// Without VSP the pad answers with an error text. The driver returns false, logs
        /// "Response: " plus that text as an error, and leaves Track2 empty.
        /// </summary>
        [Fact]
        public void XvclIsFalseWhenTheAnswerCarriesAnErrorText()
        {
            using (var h = new PinPadHarness(formAgent: true))
            {
                Assert.False(h.Open().FormAgentXvclAdminFunction(VeriFoneXPIPINPad.VclAdminFunction.DEVICE_REG));    // VSP not in force
                Assert.Contains(h.Log, e => e.IsError && e.Text == "Response: VCL not active");
                Assert.Equal("", h.Tags.GetStringValue(Element.Track2));
            }
        }

        [Theory]
        [InlineData(DeviceConnectionType.TCPIP, true)]      // DDL needs the serial line
        [InlineData(DeviceConnectionType.Serial, false)]
        public void DownloadIsFalseWithoutSendingOverTcpOrForAMissingFile(DeviceConnectionType connection, bool fileExists)
        {
            using (var h = new PinPadHarness())
            {
                string file = h.DriversFolder + "app.zip";
                if (fileExists)
                {
                    File.WriteAllText(file, "application");
                }
                h.Open();
                // Set after Open, so the driver stays connected over TCP while Download sees the
                // chosen type. Over TCP it returns false without sending anything. Over serial
                // with a missing file it logs DriverFileMissing followed by the path in
                // parentheses.
                h.Config.PINPad.ConnectionType = connection;    // a serial port cannot be opened here: the driver runs over TCP
                Assert.False(h.Driver.Download(file, true));
                Assert.Empty(h.Commands());
                string missing = Message.GetOperatorText(Message.OperatorMessageID.DriverFileMissing) + " (" + file + ")";
                Assert.Equal(!fileExists, h.Log.Any(e => e.IsError && e.Text == missing));
            }
        }
    }
}
