using TELNOVO.PaymentTransactionEngine.Message;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
    public partial class VeriFoneXPIPINPad : PINPadBase, IPINPad
    {
        public const string Name = "Verifone XPI PINPad";
        private VeriFoneXPIDriverConfig _driverProperties = null;
        private int _xpiResponseCode;
        private const int ManualEntryMinDigits = 12;
        private const int ManualEntryMaxDigits = 19;
    }
}
