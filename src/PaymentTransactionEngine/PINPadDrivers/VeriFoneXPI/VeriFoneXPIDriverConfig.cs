/*
 * Holds the settings of a VeriFone XPI PIN pad driver as one object that can be written and read
 * both by XmlSerializer and by DataContractSerializer. The constructor fills in defaults, and
 * deserialization then overwrites whatever the input supplies. The nested SignatureCoordinates
 * type carries the four corner values of the signature box. XmlSerializer calls the parameterless
 * constructor, so absent XML elements keep their defaults. DataContractSerializer does not run
 * constructors, so absent data members stay at their type defaults instead.
 */
using System;
using System.Globalization;

using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

using System.Runtime.Serialization;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
    /// <summary>
    /// The XML root element is named VeriFoneXPI rather than after the class, so XML documents must
    /// use that element name to deserialize.
    /// </summary>
    [XmlRoot("VeriFoneXPI")]
    [DataContract]
    public class VeriFoneXPIDriverConfig
    {
        #region "Private Members"
        /// <summary>
        /// Each private field below backs exactly one public property with a plain get/set, with no
        /// validation or range checks.
        /// </summary>
        private int _baudRate;
        private string _model;
        private bool _setDateTime;
        private bool _enableFormAgent;
        private string _welcomeScreenForm;
        private string _genericDisplayForm;
        private string _rawTextForm;
        private string _signatureForm;
        private string _dualSignatureForm;
        private bool _loadFiles;
        private string _formsTgzFile;
        private SignatureCoordinates _signatureBoxCoordinates;
        private bool _enableUSCommonDebitPrefer;
        #endregion

        /// <summary>
        /// Excluded from the data contract by IgnoreDataMember, so only the XML form carries it, as
        /// an attribute on the root element.
        /// </summary>
        [XmlAttribute("PTxCoreVersion"), IgnoreDataMember]
        public string PTxCoreVersion
        {
            // Reports the shared core version on each serialization, not a value stored per
            // instance.
            get { return PTxCoreProperties.Version; }
            // The empty setter makes the property read/write, which XmlSerializer needs before it
            // will write it; on reading, the incoming value is discarded.
            set { }
        }

        /// <summary>
        /// The DataMember Order values, from 0 to 12, fix the element order in data contract
        /// output, matching the order of the properties here.
        /// </summary>
        [XmlElement("BaudRate")]
        [DataMember(Order=0)]
        public int BaudRate
        {
            get { return _baudRate; }
            set { _baudRate = value; }
        }

        [XmlElement("Model")]
        [DataMember(Order=1)]
        public string Model
        {
            get { return _model; }
            set { _model = value; }
        }

        [XmlElement("SetDateTime")]
        [DataMember(Order = 2)]
        public bool SetDateTime
        {
            get { return _setDateTime; }
            set { _setDateTime = value; }
        }

        [XmlElement("EnableFormAgent")]
        [DataMember(Order = 3)]
        public bool EnableFormAgent
        {
            get { return _enableFormAgent; }
            set { _enableFormAgent = value; }
        }

        [XmlElement("WelcomeScreenForm")]
        [DataMember(Order = 4)]
        public string WelcomeScreenForm
        {
            get { return _welcomeScreenForm; }
            set { _welcomeScreenForm = value; }
        }

        [XmlElement("GenericDisplayForm")]
        [DataMember(Order = 5)]
        public string GenericDisplayForm
        {
            get { return _genericDisplayForm; }
            set { _genericDisplayForm = value; }
        }

        [XmlElement("RawTextForm")]
        [DataMember(Order = 6)]
        public string RawTextForm
        {
            get { return _rawTextForm; }
            set { _rawTextForm = value; }
        }

        [XmlElement("SignatureForm")]
        [DataMember(Order = 7)]
        public string SignatureForm
        {
            get { return _signatureForm; }
            set { _signatureForm = value; }
        }

        [XmlElement("DualSignatureForm")]
        [DataMember(Order = 8)]
        public string DualSignatureForm
        {
            get { return _dualSignatureForm; }
            set { _dualSignatureForm = value; }
        }

        [XmlElement("LoadFiles")]
        [DataMember(Order = 9)]
        public bool LoadFiles
        {
            get { return _loadFiles; }
            set { _loadFiles = value; }
        }

        [XmlElement("FormsTgzFile")]
        [DataMember(Order = 10)]
        public string FormsTgzFile
        {
            get { return _formsTgzFile; }
            set { _formsTgzFile = value; }
        }

        /// <summary>
        /// Written as a child element whose four corner values appear as attributes, through the
        /// XmlAttribute markings on SignatureCoordinates.
        /// </summary>
        [XmlElement("SignatureBoxCoordinates")]
        [DataMember(Order = 11)]
        public SignatureCoordinates SignatureBoxCoordinates
        {
            get { return _signatureBoxCoordinates; }
            set { _signatureBoxCoordinates = value; }
        }

        [XmlElement("EnableUSCommonDebitPrefer")]
        [DataMember(Order = 12)]
        public bool EnableUSCommonDebitPrefer
        {
            get { return _enableUSCommonDebitPrefer; }
            set { _enableUSCommonDebitPrefer = value; }
        }

        #region Initialization
        /// <summary>
        /// Constructor method
        /// </summary>
        public VeriFoneXPIDriverConfig()
        {
            // These defaults apply only when the object is built through this constructor, which
            // XmlSerializer does and DataContractSerializer does not.
            _baudRate = 9600;
            _model = "";
            _setDateTime = true;
            _enableFormAgent = false;
            _welcomeScreenForm = "FA_WELC.frm";
            _genericDisplayForm = "FA_GENERIC.frm";
            // The raw text form and the generic display form share one default file, as do the
            // signature and dual signature forms below, so changing one default does not change
            // its pair.
            _rawTextForm = "FA_GENERIC.frm";
            _signatureForm = "FA_SIGN.frm";
            _dualSignatureForm = "FA_SIGN.frm";
            _loadFiles = true;
            _formsTgzFile = @"VeriFoneXPI\PTxEFormAgent_files.tgz";
            // The default box spans X 1 to 479 and Y 148 to 271, giving a width of 478 and a
            // height of 123; nothing checks that the upper-left corner lies above and left of the
            // lower-right one.
            _signatureBoxCoordinates = new SignatureCoordinates(1, 148, 479, 271);
            _enableUSCommonDebitPrefer = false;
        }
        #endregion

        #region ToString
        /// <summary>
        /// Returns a fixed label and includes no setting values.
        /// </summary>
        public override string ToString()
        {
            return "VeriFone XPI PINPad Driver Data";
        }
        #endregion

        #region Data Contracts

        /// <summary>
        /// Only DataContract is applied here, while XmlSerializer handles the type through its
        /// public read/write properties and the parameterless constructor it requires.
        /// </summary>
        [DataContract]
        public class SignatureCoordinates
        {
            #region "Private Members"
            private int _upperLeftX;
            private int _upperLeftY;
            private int _lowerRightX;
            private int _lowerRightY;
            #endregion

            [XmlAttribute("UpperLeftX")]
            [DataMember(Order=0)]
            public int UpperLeftX
            {
                get { return _upperLeftX; }
                set { _upperLeftX = value; }
            }

            [XmlAttribute("UpperLeftY")]
            [DataMember(Order=1)]
            public int UpperLeftY
            {
                get { return _upperLeftY; }
                set { _upperLeftY = value; }
            }

            [XmlAttribute("LowerRightX")]
            [DataMember(Order=2)]
            public int LowerRightX
            {
                get { return _lowerRightX; }
                set { _lowerRightX = value; }
            }

            [XmlAttribute("LowerRightY")]
            [DataMember(Order=3)]
            public int LowerRightY
            {
                get { return _lowerRightY; }
                set { _lowerRightY = value; }
            }

            #region Initialization
            /// <summary>
            /// Constructor method
            /// </summary>
            public SignatureCoordinates() { }

            /// <summary>
            /// Stores the values as given, with no ordering or range checks.
            /// </summary>
            public SignatureCoordinates(int upperLeftX, int upperLeftY, int lowerRightX, int lowerRightY)
            {
                _upperLeftX = upperLeftX;
                _upperLeftY = upperLeftY;
                _lowerRightX = lowerRightX;
                _lowerRightY = lowerRightY;
            }
            #endregion

            #region ToString
            public override string ToString()
            {
                // With the defaults this yields "Upper Left:1/148, Lower Right: 479/271". The
                // invariant culture keeps the number format the same on every machine locale.
                return string.Format(CultureInfo.InvariantCulture,"Upper Left:{0}/{1}, Lower Right: {2}/{3}", _upperLeftX, _upperLeftY, _lowerRightX, _lowerRightY);
            }
            #endregion
        }

        #endregion
    }
}
