/*
 * Tests the driver's PIN, debit, MAC and balance-decryption calls against a scripted PIN pad,
 * checking the commands the pad logs and the tags the driver fills. Each test gets its harness
 * from Harness, which sets the key-management mode, the PAN and language tags, and then opens the
 * driver. Script fields choose what the pad answers: PIN digits, entry outcome, key, menu choice,
 * cashback and account. PinPadStandIn.PinBlock and PinPadStandIn.Mac compute the expected values
 * from the same inputs. The key-management mode decides the command family: S67/S70 under
 * DukptVisa, Z62 then S14 under MAC, and S84/S66/S73/S72 under SADE; a call under the wrong mode
 * must throw before any command is sent.
 */
using System;
using System.Linq;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;
using Xunit;
using XpiPinPad;
using Element = TELNOVO.PaymentTransactionEngine.TagsObject.Element;

namespace VeriFoneXPI.Tests
{
    /// <summary>GetOnlinePin, DoMsrDebit, GenerateMac, VerifyMac and DecryptBalance, against the stand-in.</summary>
    public class PinMacTests
    {
        /// <summary>
        /// Set as PrimaryAcctNum and expected verbatim inside the S67, S70 and Z62 commands; its
        /// length also locates the bypass flag in the Z62 check.
        /// </summary>
        const string Pan = "4761739001010010";
        /// <summary>
        /// Three 16-hex-digit working keys, passed to LoadSessionKeys in the order MAC, PIN,
        /// message.
        /// </summary>
        const string MacKey = "0123456789ABCDEF", PinKey = "FEDCBA9876543210", MsgKey = "1122334455667788";

        /// <summary>
        /// Configuration and tags are set before Open. The caller must dispose the result, which
        /// stops the pad and deletes the temporary drivers folder.
        /// </summary>
        static PinPadHarness Harness(PTxCore.KeyManagement keyManagement)
        {
            var h = new PinPadHarness();
            h.Config.Terminal.KeyManagement = keyManagement;
            h.Tags.SetStringValue(Element.PrimaryAcctNum, Pan);
            h.Tags.SetIntValue(Element.LanguageCode, 0);
            h.Open();
            return h;
        }

        /// <summary>
        /// Tests compare this with "" wherever the driver is expected to leave a string tag unset.
        /// </summary>
        static string Tag(PinPadHarness h, TagsObject.Element element)
        {
            return h.Tags.GetStringValue(element);
        }

        /// <summary>
        /// IncorrectPin and ConfirmEntry both map to prompt digit '1'. The scripted PIN "4321"
        /// replaces the default so that the block check proves the pad's answer reached the tag.
        /// </summary>
        [Theory]
        [InlineData(PinEntryPrompt.EnterPin, '0')]
        [InlineData(PinEntryPrompt.IncorrectPin, '1')]
        [InlineData(PinEntryPrompt.EnterCurrentPin, '2')]
        [InlineData(PinEntryPrompt.EnterAssignedPin, '3')]
        [InlineData(PinEntryPrompt.ConfirmEntry, '1')]
        public void GetOnlinePinWithDukptVisaAsksS67WithThePromptAndSetsThePinBlock(PinEntryPrompt prompt, char s67Prompt)
        {
            using (var h = Harness(PTxCore.KeyManagement.DukptVisa))
            {
                h.Script.Pin = "4321";
                Assert.Equal(PINPadEvent.Entry, h.Driver.GetOnlinePin(prompt));
                // Exactly one command is expected: the S67 with the PAN and the prompt digit
                // between field separators, and nothing before or after it.
                Assert.Equal(new[] { "S670" + Pan + PinPadStandIn.Fs + s67Prompt + PinPadStandIn.Fs + "030" }, h.Commands());
                Assert.Equal(PinPadStandIn.PinBlock("4321", Pan, h.Script.DeviceKey), Tag(h, Element.PinBlock));
            }
        }

        /// <summary>
        /// A scripted timeout comes back as Cancel with ResultCode 4; a cancel comes back as Back
        /// with ResultCode 3.
        /// </summary>
        [Theory]
        [InlineData("timeout", PINPadEvent.Cancel, 4)]
        [InlineData("cancel", PINPadEvent.Back, 3)]
        public void GetOnlinePinWithDukptVisaReportsATimeoutOrCancelInTheResultCode(string entry, PINPadEvent result, int code)
        {
            using (var h = Harness(PTxCore.KeyManagement.DukptVisa))
            {
                h.Script.PinEntry = entry;
                Assert.Equal(result, h.Driver.GetOnlinePin(PinEntryPrompt.EnterPin));
                Assert.Equal(code, h.Tags.GetIntValue(Element.ResultCode));
                // A failed entry must not leave a PIN block behind.
                Assert.Equal("", Tag(h, Element.PinBlock));
            }
        }

        /// <summary>
        /// The PIN is not set here, so the scripted default "1234" is what the expected PIN block
        /// is built from.
        /// </summary>
        [Fact]
        public void GetOnlinePinWithMacKeyManagementAsksZ62AndSetsKsnAndPinBlock()
        {
            using (var h = Harness(PTxCore.KeyManagement.MAC))
            {
                Assert.Equal(PINPadEvent.Entry, h.Driver.GetOnlinePin(PinEntryPrompt.IncorrectPin));
                // In "Z62." + 16-digit PAN + separator, the characters "0412" sit at indexes 21–24
                // and the bypass flag 'N' sits at index 25, which is Pan.Length + 9.
                Assert.Equal("Z62." + Pan + PinPadStandIn.Fs + "0412NIncorrect PIN, try again" + PinPadStandIn.Fs + PinPadStandIn.Fs + "Re-enter PIN", h.Commands()[0]);
                // The key serial number must be exactly 20 uppercase hex digits.
                Assert.Matches("^[0-9A-F]{20}$", Tag(h, Element.KeySerialNumber_18));
                Assert.Equal(PinPadStandIn.PinBlock("1234", Pan, h.Script.DeviceKey), Tag(h, Element.PinBlock));
                // Commands(2) waits up to 2 s because the driver sends the trailing S14 without
                // waiting for an answer.
                Assert.Equal("S14" + PinPadStandIn.Fs, h.Commands(2)[1]);
            }
        }

        /// <summary>
        /// Without bypass, a cancel gives Cancel and ResultCode 3. With bypass and an empty PIN,
        /// Enter gives Entry, no PIN block, and ResultCode stays at -1.
        /// </summary>
        [Theory]
        [InlineData(false, "1234", "cancel", PINPadEvent.Cancel)]      // EOT
        [InlineData(true, "", "enter", PINPadEvent.Entry)]             // PIN bypass: no PIN block
        public void GetOnlinePinWithMacKeyManagementWithoutAPinBlock(bool bypass, string pin, string entry, PINPadEvent result)
        {
            using (var h = Harness(PTxCore.KeyManagement.MAC))
            {
                h.Config.Terminal.EnablePinBypass = bypass;
                h.Script.Pin = pin;
                h.Script.PinEntry = entry;
                Assert.Equal(result, h.Driver.GetOnlinePin(PinEntryPrompt.EnterPin));
                // Index 25 of the Z62 command (Pan.Length + 9) carries 'Y' or 'N' according to
                // EnablePinBypass.
                Assert.Equal(bypass ? 'Y' : 'N', h.Commands()[0][Pan.Length + 9]);
                Assert.Equal("", Tag(h, Element.PinBlock));
                Assert.Equal(bypass ? -1 : 3, h.Tags.GetIntValue(Element.ResultCode));
            }
        }

        /// <summary>
        /// Under SADE, both PIN entry and MSR debit throw the ConfigurationError operator text, and
        /// the empty log shows the check comes before any pad traffic.
        /// </summary>
        [Fact]
        public void PinMethodsWithOtherKeyManagementThrowConfigurationError()
        {
            using (var h = Harness(PTxCore.KeyManagement.SADE))
            {
                string error = Message.GetOperatorText(Message.OperatorMessageID.ConfigurationError);
                Assert.Equal(error, Assert.Throws<PTxCoreException>(() => h.Driver.GetOnlinePin(PinEntryPrompt.EnterPin)).Message);
                Assert.Equal(error, Assert.Throws<PTxCoreException>(() => h.Driver.DoMsrDebit(true)).Message);
                Assert.Empty(h.Commands());
            }
        }

        /// <summary>
        /// The pad's scripted cashback of 1000 is added to AmountAuth 1250, so the first S70
        /// carries "22.50". A retry skips the S21 and keeps "12.50".
        /// </summary>
        [Theory]
        [InlineData(false, "chequing", DebitAccountType.Chequings, "S21", "22.50")]    // cashback first, added to the amount
        [InlineData(true, "savings", DebitAccountType.Saving, null, "12.50")]          // a retry: no cashback prompt
        public void DoMsrDebitWithDukptVisaAsksS70AndSetsAccountTypeAndPinBlock(bool retry, string account, DebitAccountType type,
            string cashbackCommand, string amount)
        {
            using (var h = Harness(PTxCore.KeyManagement.DukptVisa))
            {
                h.Tags.SetIntValue(Element.TrxType, PTxCore.TxnType.Purchase);
                h.Tags.SetIntValue(Element.TrxCardCategory, TagsObject.TxnCardCategoryCode.Debit);
                h.Tags.SetIntValue(Element.AmountAuth, 1250);
                h.Tags.SetIntValue(Element.AmountOther, 0);
                h.Script.Cashback = 1000;
                h.Script.DebitAccount = account;
                Assert.Equal(PINPadEvent.Entry, h.Driver.DoMsrDebit(retry));
                // S21 is reduced to its name because only its presence and position are checked.
                // In the retry case the null placeholder is filtered out, leaving the S70 alone.
                Assert.Equal(new[] { cashbackCommand, "S7000" + amount + PinPadStandIn.Fs + Pan + PinPadStandIn.Fs }.Where(c => c != null),
                    h.Commands().Select(c => c.StartsWith("S21") ? "S21" : c));
                // The account name the pad returns ("chequing" or "savings") must become the
                // matching DebitAccountType value.
                Assert.Equal((int)type, h.Tags.GetIntValue(Element.DebitAcctType));
                Assert.Equal(PinPadStandIn.PinBlock("1234", Pan, h.Script.DeviceKey), Tag(h, Element.PinBlock));
            }
        }

        /// <summary>
        /// The expected command names depend on the case: an EBT purchase sends S11 S13 Z62 S14, a
        /// non-EBT balance inquiry sends only Z62 S14, and a Cancel key at S11 ends the call after
        /// that one command.
        /// </summary>
        [Theory]
        [InlineData(PTxCore.TxnType.Purchase, true, "Entry", PINPadEvent.Entry, "S11 S13 Z62 S14")]
        [InlineData(PTxCore.TxnType.BalanceInquiry, false, "Entry", PINPadEvent.Entry, "Z62 S14")]
        [InlineData(PTxCore.TxnType.Purchase, false, "Cancel", PINPadEvent.Cancel, "S11")]
        public void DoMsrDebitWithMacKeyManagementConfirmsSelectsTheAccountThenAsksZ62(PTxCore.TxnType type, bool ebt, string key,
            PINPadEvent result, string commands)
        {
            using (var h = Harness(PTxCore.KeyManagement.MAC))
            {
                h.Tags.SetIntValue(Element.TrxType, type);
                h.Tags.SetIntValue(Element.AmountAuth, 1250);
                if (ebt)
                {
                    h.Tags.SetIntValue(Element.TrxAccountSelection, TagsObject.TxnCardCategoryCode.EbtSelect);
                }
                h.Script.Key = key;
                h.Script.MenuChoice = "2";
                Assert.Equal(result, h.Driver.DoMsrDebit(true));
                // Waits until the expected number of commands is logged, since the driver does not
                // wait for the unanswered S14 and the log may lag the return.
                h.Commands(commands.Split(' ').Length);    // S14 has no answer
                Assert.Equal(commands, string.Join(" ", h.Names()));
                // With menu choice "2", only the EBT case sets FundSource, to DefaultAccount;
                // otherwise it stays at -1.
                Assert.Equal(ebt ? (int)TagsObject.TxnFundSourceCode.DefaultAccount : -1, h.Tags.GetIntValue(Element.FundSource));
                Assert.Equal(result == PINPadEvent.Entry ? PinPadStandIn.PinBlock("1234", Pan, h.Script.DeviceKey) : "", Tag(h, Element.PinBlock));
            }
        }

        /// <summary>
        /// Under SADE, LoadSessionKeys sends S84 and GenerateMac sends S66 followed by the raw
        /// text. Generating for an empty string returns "" and adds no command, so only two
        /// commands are logged.
        /// </summary>
        [Fact]
        public void GenerateMacAsksS66ForTheMacUnderTheLoadedMacKey()
        {
            using (var h = Harness(PTxCore.KeyManagement.SADE))
            {
                Assert.True(h.Driver.LoadSessionKeys(MacKey, PinKey, MsgKey));
                Assert.Equal(PinPadStandIn.Mac(MacKey, "0200 4761 12.50"), h.Driver.GenerateMac("0200 4761 12.50"));
                Assert.Equal("", h.Driver.GenerateMac(""));
                Assert.Equal(new[] { "S84", "S660200 4761 12.50" }, h.Commands().Select(c => c.StartsWith("S84") ? "S84" : c));
            }
        }

        /// <summary>
        /// Under DukptVisa, all four SADE-only calls throw the KeyManagementNotSADE text and
        /// nothing reaches the pad.
        /// </summary>
        [Fact]
        public void SessionKeyAndMacMethodsNeedSadeKeyManagement()
        {
            using (var h = Harness(PTxCore.KeyManagement.DukptVisa))
            {
                string notSade = Message.GetOperatorText(Message.OperatorMessageID.KeyManagementNotSADE);
                Assert.Equal(notSade, Assert.Throws<PTxCoreException>(() => h.Driver.LoadSessionKeys(MacKey, "", "")).Message);
                Assert.Equal(notSade, Assert.Throws<PTxCoreException>(() => h.Driver.GenerateMac("text")).Message);
                Assert.Equal(notSade, Assert.Throws<PTxCoreException>(() => h.Driver.VerifyMac("text", "12345678")).Message);
                Assert.Equal(notSade, Assert.Throws<PTxCoreException>(() => h.Driver.DecryptBalance("00", MsgKey)).Message);
                Assert.Empty(h.Commands());
            }
        }

        /// <summary>
        /// A 500-character text is MACed with one S66; the last command logged is that S66, so no
        /// S73 blocks are sent for this length.
        /// </summary>
        [Fact]
        public void VerifyMacIsTrueForTheMacOfATextOver197Characters()
        {
            using (var h = Harness(PTxCore.KeyManagement.SADE))
            {
                h.Driver.LoadSessionKeys(MacKey, PinKey, MsgKey);
                string text = new string('7', 500);    // up to 960 characters go in one S66
                string mac = h.Driver.GenerateMac(text);
                Assert.Equal(PinPadStandIn.Mac(MacKey, text), mac);
                Assert.True(h.Driver.VerifyMac(text, mac));
                Assert.Equal("S66" + text, h.Commands().Last());
            }
        }

        /// <summary>
        /// Builds 200 five-character chunks ("0000 " to "0199 "), 1000 characters in all. These are
        /// split into a 960-character block and a 40-character block.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void VerifyMacOfALongTextSendsS73In960CharacterBlocks(bool sameText)
        {
            using (var h = Harness(PTxCore.KeyManagement.SADE))
            {
                h.Driver.LoadSessionKeys(MacKey, PinKey, MsgKey);
                string text = string.Concat(Enumerable.Range(0, 200).Select(i => i.ToString("0000") + " "));    // 1000 characters
                Assert.Equal(sameText, h.Driver.VerifyMac(sameText ? text : text + "X", PinPadStandIn.Mac(MacKey, text)));
                var s73 = h.Commands().Where(c => c.StartsWith("S73")).ToArray();
                Assert.Equal(2, s73.Length);
                // In the first S73, the digit '0', eight zeros and four separators precede the
                // first 960 characters.
                Assert.Equal("S730" + "00000000" + new string(PinPadStandIn.Fs, 4) + text.Substring(0, 960), s73[0]);
                // The second S73 carries '2', the expected MAC and the remaining 40 characters.
                // StartsWith lets the mismatched case pass with its extra "X" after those 40
                // characters.
                Assert.StartsWith("S732" + PinPadStandIn.Mac(MacKey, text) + new string(PinPadStandIn.Fs, 4) + text.Substring(960), s73[1]);
            }
        }

        /// <summary>
        /// The S72 carries whichever MAC was last given to VerifyMac. On success the pad stores the
        /// decrypted balance and switches to the new message key; on failure it keeps MsgKey and
        /// has no balance.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DecryptBalanceSendsTheVerifiedMacWithTheMessageKey(bool macVerified)
        {
            using (var h = Harness(PTxCore.KeyManagement.SADE))
            {
                h.Driver.LoadSessionKeys(MacKey, PinKey, MsgKey);
                string mac = PinPadStandIn.Mac(MacKey, "0210 00 12.50");
                Assert.Equal(macVerified, h.Driver.VerifyMac("0210 00 12.50", macVerified ? mac : "00000000"));
                const string newKey = "0011223344556677";
                // The 7 digits plus NUL make exactly 8 bytes, the one DES block Encrypt accepts
                // without padding.
                var balance = Encrypt(newKey, "0001250\0");
                Assert.Equal(macVerified, h.Driver.DecryptBalance(balance, newKey));
                Assert.Equal("S720" + (macVerified ? mac : "00000000") + PinPadStandIn.Fs + "Expiry date" + PinPadStandIn.Fs + PinPadStandIn.Fs + "0210 00 12.50" + PinPadStandIn.Fs + newKey + PinPadStandIn.Fs + balance,
                    h.Commands().Last());
                Assert.Equal(macVerified ? "0001250" : null, h.PinPad.Balance);
                Assert.Equal(macVerified ? newKey : MsgKey, h.PinPad.MsgKey);
            }
        }

        /// <summary>
        /// DES in ECB mode without padding. The key is read from 16 hex characters as 8 bytes, and
        /// the ciphertext is returned as uppercase hex without dashes, so "0001250\0" becomes 16
        /// hex characters. A text whose length is not a multiple of 8 bytes makes
        /// TransformFinalBlock throw.
        /// </summary>
        static string Encrypt(string key, string text)
        {
            using (var des = System.Security.Cryptography.DES.Create())
            {
                des.Mode = System.Security.Cryptography.CipherMode.ECB;
                des.Padding = System.Security.Cryptography.PaddingMode.None;
                des.Key = Enumerable.Range(0, 8).Select(i => Convert.ToByte(key.Substring(i * 2, 2), 16)).ToArray();
                var data = System.Text.Encoding.ASCII.GetBytes(text);
                return BitConverter.ToString(des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length)).Replace("-", "");
            }
        }
    }
}
