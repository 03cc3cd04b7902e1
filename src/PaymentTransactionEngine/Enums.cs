/*
 * Plain value sets shared by the engine and its drivers: connection kinds, ISO currency and
 * country numbers, card entry modes, several result-code enums and small driver codes. Many
 * members are aliases of another member, so both names are one value and compare equal.
 */
namespace TELNOVO.PaymentTransactionEngine
{
    public enum DeviceConnectionType
    {
        SerialCOMPort, SerialPort = SerialCOMPort, Serial = SerialCOMPort,
        /// <summary>
        /// Every serial name equals SerialCOMPort and IPAddress equals TCPIP, so a switch needs
        /// only one case per connection kind.
        /// </summary>
        TCPIP, IPAddress = TCPIP
    }

    /// <summary>ISO 4217 currency numbers.</summary>
    public enum CurrencyCode
    {
        /// <summary>
        /// Most numbers match CountryCode's, but Turkey is 949 here and 792 there, and Euro has no
        /// country, so a cast between the two enums keeps the name only where both numbers agree.
        /// </summary>
        Canada = 124, Egypt = 818, Euro = 978, India = 356, Israel = 376, Jordan = 400, Turkey = 949,
        UnitedKingdom = 826, UnitedStates = 840
    }

    /// <summary>ISO 3166 country numbers.</summary>
    public enum CountryCode
    {
        Canada = 124, Egypt = 818, France = 250, India = 356, Israel = 376, Jordan = 400, Turkey = 792,
        UnitedKingdom = 826, UnitedStates = 840
    }

    /// <summary>How the card was read; numbers match TagsObject.TxnDataProcessingMethodCode and Message.Response.CardEntryMode.</summary>
    public enum CardEntryMode { Manual = 1, Swiped = 2, Inserted = 3, ContactlessSwipe = 4, ContactlessChip = 5 }

    // Result codes share one number space: success 0, cancel 3, timeout 4, error 9.
    public enum B2TransactionError { Complete = 0, Decline = 5, Incomplete = 6, UserCancel = 3, UserTimeout = 4, SystemError = 9 }
    public enum SystemError { NoError = 0, CustCancelledTxn = 3, UserPromptTimeout = 4, InvalidMessageContent = 9 }
    public enum TransactionError { Cancel = 3, PinPadError = 9 }
    public enum UserResponse { Cancel = 3, Timeout = 4, CardRemoved = 10, Unsupported = 11 }
    public enum PinPadResponseCode { AddCard = 1, Timeout = 4, SW1SW2Error = 9 }

    public enum FraudCode { None, TechnicalFallback }
    public enum CardReadRetVal { Success, ICC_CPSE_Failed, Contactless_CPSEandPPSE_Failed }
    public enum DebitAccountType { Chequings = 0, Saving = 1 }
    /// <summary>
    /// 0x06 and 0x15 are the ASCII ACK and NAK control bytes.
    /// </summary>
    public enum XpiResponseCode { RESPONSE_ACK = 0x06, RESPONSE_PROTOCOL_ERROR = 0x15 }
    public enum FormAgentReturnValue { Failure = 0, Success = 1 }
}
