namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers
{
    /// <summary>
    /// Outcome of a PIN pad interaction. The driver's versions name one outcome several ways; those names share a value.
    /// Form button numbers are cast to it (button 0 is not used).
    /// </summary>
    public enum PINPadEvent
    {
        None = 0, OK = None, Ok = None, Entry = None, Success = None, Successful = None, Finish = None,
        Ok1 = 1,
        Ok2 = 2,
        Cancel = 3, UserCancel = Cancel, Cancelled = Cancel,
        Timeout = 4, UserTimeout = Timeout,
        Clear = 5,
        Back = 6, UserBackup = Back,
        ButtonCancel = 7,
        GetEFData = 8,
        Error = 9, ERROR = Error, ErrorTransaction = Error, TransactionError = Error, Fail = Error,
        ListResponse = 10,
        ErrorDuplicateOption = 11,
        ErrorInvalidField = 12,
        UnsupportedCharacters = 13,
        UnsupportedLanguage = 14,
    }

    /// <summary>Which PIN the cardholder is asked for.</summary>
    public enum PinEntryPrompt { EnterPin, IncorrectPin, EnterCurrentPin, EnterAssignedPin, ConfirmEntry }
}
