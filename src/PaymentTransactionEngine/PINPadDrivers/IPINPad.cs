/*
 * Defines the calls the engine makes on any PIN pad driver: connection, display and menus, card
 * reading by hand, swipe, insert or EMV, PIN, signature and MAC work, and device settings. Calls
 * that wait on the cardholder return a PINPadEvent, so callers can tell a choice from a cancel,
 * timeout or error; the rest report success as a bool. Log lines and device traffic reach callers
 * through the two events.
 */
using System;
using System.Collections.Generic;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers
{
    /// <summary>What the PTE calls on a PIN pad driver.</summary>
    public interface IPINPad
    {
        event EventHandler<EventLogArgs> PINPadEventLog;
        event EventHandler<TraceEventArgs> PINPadTraceEvent;

        void Open();
        void Close();
        bool Cancel();
        string GetSerialNumber();
        bool Registart();
        bool Initialize();
        bool Download(string fileName, bool restartDevice);
        bool ClearDisplay();
        PINPadEvent DisplayText(string text, bool waitForKey);
        PINPadEvent DisplayText(Message.PINPadMessageID id, bool waitForKey);
        PINPadEvent DisplayRawText(string[] textLines, bool waitForKey);
        PINPadEvent DisplaySecurePrompt(int promptIndex, string formName);
        /// <summary>
        /// The chosen item comes back by its position as Ok1, Ok2 and so on.
        /// </summary>
        PINPadEvent DisplayMenu(string title, string[] items);
        PINPadEvent DisplayCustomForm(string localFileName, string formName, string[] textLines, bool waitForKey);
        PINPadEvent DisplayCustomForm(string localFileName, string formName, VeriFoneXPIPINPad.FormAgentControl[] controls, bool waitForKey);
        bool DisplayWelcomeScreen();
        bool LoadSessionKeys(string macSessionKey, string pinSessionKey, string msgSessionKey);
        string GenerateMac(string macText);
        bool VerifyMac(string macText, string macValue);
        bool DecryptBalance(string encryptedBalance, string msgSessionKey);
        bool GetManualEntry();
        bool GetSwipe();
        bool GetSwipeOrInsert();
        PINPadEvent SelectCreditOrDebit();
        PINPadEvent DoMsrDebit(bool retryAttempt);
        bool EmvStart();
        bool EmvExecute();
        bool EmvFinish();
        bool EmvCancel();
        bool EmvRemoveCard(string text);
        bool CheckCardInserted();
        PINPadEvent GetSignatureCapture(string[] textLines);
        PINPadEvent GetDualSignatureCapture(string[] textLines);
        PINPadEvent GetOnlinePin(PinEntryPrompt promptType);
        bool EmvVerifyOfflinePin();
        List<string> XpiM40GetConfigVariable(List<string> variables);
        bool XpiM41SetConfigVariable(Dictionary<string, string> variables);
        bool FormAgentXvclAdminFunction(VeriFoneXPIPINPad.VclAdminFunction function);
    }
}
