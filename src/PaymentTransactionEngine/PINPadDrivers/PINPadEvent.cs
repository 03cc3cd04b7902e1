namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers
{
    /// <summary>
    /// Outcome of a PIN pad interaction. The driver's versions name one outcome several ways; those names share a value.
    /// Form button numbers are cast to it (button 0 is not used).
    /// </summary>
    public enum PINPadEvent
    {
        None = 0, OK = None, Ok = None, Entry = None, Success = None, Successful = None, Finish = None,
        Ok1 = 1,    // menu item or form button 1, 2...
        Ok2 = 2,
        Ok3 = 3,
        Ok4 = 4,
        Cancel = 5, UserCancel = Cancel, Cancelled = Cancel,
        Timeout = 6, UserTimeout = Timeout,
        Clear = 7,
        Back = 8, UserBackup = Back,
        ButtonCancel = 9,
        GetEFData = 10,
        Error = 11, ERROR = Error, ErrorTransaction = Error, TransactionError = Error, Fail = Error,
        ListResponse = 12,
        ErrorDuplicateOption = 13,
        ErrorInvalidField = 14,
        UnsupportedCharacters = 15,
        UnsupportedLanguage = 16,
    }

    /// <summary>Which PIN the cardholder is asked for.</summary>
    public enum PinEntryPrompt { EnterPin, IncorrectPin, EnterCurrentPin, EnterAssignedPin, ConfirmEntry }
}
