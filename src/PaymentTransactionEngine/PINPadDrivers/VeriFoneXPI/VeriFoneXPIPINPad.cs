using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using TELNOVO.PaymentTransactionEngine;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers;
using TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI;
using static TELNOVO.PaymentTransactionEngine.PTxCore;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI {
  /// <summary>
  /// This driver supports the XPI API and FormAgent API on the VeriFone E265/E285/E355 pinpad model devices.
  /// </summary>
  public partial class VeriFoneXPIPINPad : PINPadBase, IPINPad {

    // PINPad driver constants
    public const string Name = "Verifone XPI PINPad";
    public const string ShortName = "VeriFoneXPI";

    private VeriFoneXPIDriverConfig _driverProperties = null;
    private int _xpiResponseCode = 0;

    private System.Timers.Timer _formTimer = new System.Timers.Timer();
    private string _savedMACData = null;
    private string _savedMACBlock = null;
    private bool _cashbackPromptPerformed = false;

    // XPI Command related constants
    private const double AckTimeOutValue = 5000;
    private const double CommandResponseTimeOutValue = 5000;
    private const double CommandRebootTimeOutValue = 30000;
    private const int S66MaxPacketSize = 960;
    private const int S73PacketSize = 960;
    private const int ManualEntryMinDigits = 12;
    private const int ManualEntryMaxDigits = 19;

    public VeriFoneXPIPINPad(PTxCoreConfig config, TagsObject tagsObj) : base(config, tagsObj) {
      // The handler is attached once here, and the timer is not started.
      _formTimer.Elapsed += new System.Timers.ElapsedEventHandler(FormAgentTimeoutEvent);

      _signatureCaptureSupported = false;
      _pinOperationsSupported = true;
    }

    /// <summary>
    /// Read the predefined driver data from PTxCore data folder.
    /// </summary>
    public static VeriFoneXPIDriverConfig GetDriverConfigObject() {

      // Read data and return an object
      DriverSettings<VeriFoneXPIDriverConfig> driverSettings = new DriverSettings<VeriFoneXPIDriverConfig>();
      // A missing or unreadable XML file makes Open, Close and the static accessors throw.
      if (!driverSettings.Open(PTxCoreProperties.DriversFolder + "VeriFoneXPI.xml")) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PINPadDriverNotFound));
      } else {
        return driverSettings.DriverProperties;
      }
    }

    // Save the passed driver data in PTxCore data folder.
    public static void SetDriverConfigObject(VeriFoneXPIDriverConfig dataObj) {
      DriverSettings<VeriFoneXPIDriverConfig> driverSettings = new DriverSettings<VeriFoneXPIDriverConfig>();

      // Write data from the passed object
      if (!driverSettings.Open(PTxCoreProperties.DriversFolder + "VeriFoneXPI.xml")) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.PINPadDriverNotFound));
      } else {
        driverSettings.DriverProperties = dataObj;
        driverSettings.Save();
      }
    }

    public void Open() {

      _driverProperties = VeriFoneXPIPINPad.GetDriverConfigObject();
      // A zero baud rate falls back to 9600. Because Close saves the config, the default is then
      // stored in the XML.
      if (_driverProperties.BaudRate == 0) {
        _driverProperties.BaudRate = 9600;
      }
      if (_driverProperties.EnableFormAgent) {
        // Signature capture is enabled only in FormAgent mode, and only once Open has read the
        // config.
        _signatureCaptureSupported = true;

        // Set default file names
        if (_driverProperties.WelcomeScreenForm == null || _driverProperties.WelcomeScreenForm.Length == 0) {
          _driverProperties.WelcomeScreenForm = "FA_WELC.frm";
        }
        if (_driverProperties.GenericDisplayForm == null || _driverProperties.GenericDisplayForm.Length == 0) {
          _driverProperties.GenericDisplayForm = "FA_GENERIC.frm";
        }
        if (_driverProperties.SignatureForm == null || _driverProperties.SignatureForm.Length == 0) {
          _driverProperties.SignatureForm = "FA_SIGN.frm";
        }
      }

      if (_configObj.PINPad.ConnectionType == DeviceConnectionType.SerialCOMPort) {
        /* Serial */
        OpenPort(_configObj.PINPad.SerialCommPort, _driverProperties.BaudRate, 8, Parity.None);

      } else if (_configObj.PINPad.ConnectionType == DeviceConnectionType.TCPIP) {
        /* TCPIP */
        try {
          // The TCP/IP path sets _open itself. Any failure is rethrown as a PTxCoreException that
          // carries the original exception type name.
          _deviceComms = new VeriFoneXPITcpipProtocol();
          _deviceComms.TraceEvent += new EventHandler<TraceEventArgs>(TriggerPINPadTraceEvent);
          _deviceComms.Open(new object[] { _configObj.PINPad.IPAddress, _configObj.PINPad.IPPort });
          _deviceComms.ClearBuffer();
          _open = true;
        } catch (Exception ex) {
          throw new PTxCoreException(ex.Message, ex.GetType().Name);
        }

      } else {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.InvalidConnType));
      }
    }

    public void Close() {
      ClosePort();
      // Close saves _driverProperties back to VeriFoneXPI.xml. The defaults filled in by Open and
      // the flags cleared by Initialize therefore persist.
      SetDriverConfigObject(_driverProperties);
    }

    /// <summary>
    /// Cancel the current operation.
    /// </summary>
    public bool Cancel() {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }
      _deviceComms.Cancel();
      return true;
    }

    /// <summary>
    /// Gets the serial number of the PINPad device.
    /// </summary>
    public string GetSerialNumber() {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }
      string serialNo = "";

      // Get FormAgent version
      if (_driverProperties.EnableFormAgent) {
        serialNo = FormAgentXverGetVersion();
      }

      // Get XPI serial no
      serialNo = XpiS95RequestSerialNumber();

      // Get current encryption mode
      if (_configObj.Terminal.E2EEMode != E2EEMode.NotConfigured) {
        // The mode query runs only when an E2EE mode is configured.
        XpiE00GetEncryptionMode();
      }

      return serialNo;
    }

    /// <summary>
    /// Register the encryption key.
    /// </summary>
    public bool Registart() {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }

      // Ask for encryption support, EME derived key support
      if (!XpiE20DerivedKeySupport("00")) {
        return false;
      }

      // Ask for EParms
      if (!XpiE02RetrieveEParmsData()) {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Initialize the PINPad. This includes basic setup and EMV specific AIDs and CAPK configuration.
    /// </summary>
    public bool Initialize() {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }
      // With EMV enabled, an empty AID list is rejected before anything is sent to the device.
      if (_configObj.EMV.EnableEMV && _configObj.EMV.SupportedAIDs.Count == 0) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.NoEMVAids));
      }

      // Clear any prior error messages from display
      DisplayText(Message.PINPadMessageID.WaitPINPad, false);

      // Get the serial number from the PINPad, also sets current Encryption Mode.
      GetSerialNumber();

      // Set current date and time if defined in config file
      if (_driverProperties.SetDateTime) {

        // When in Form Agent mode then use command to set device date and time
        if (_driverProperties.EnableFormAgent) {
          FormAgentXclockSetDeviceClock();
        }
        // This is cleared even when FormAgent is disabled and no clock was set. It is persisted on
        // Close, so it runs once per configuration change.
        _driverProperties.SetDateTime = false;
      }

      // Load files if defined in config file
      if (_driverProperties.EnableFormAgent && _driverProperties.LoadFiles) {

        // Set output device as NONE
        FormAgentXSetVarCommand("SFLXDAT", "1");

        // Use local tgz file
        if (!FormAgentLoadFileFromLocalFile(_driverProperties.FormsTgzFile)) {
          return false;
        }
        // The flag is cleared only after a successful load, so a failed load is retried on the
        // next Initialize. Close writes the flag back to the XML.
        _driverProperties.LoadFiles = false;

        // Notify device will reboot to load new tgz images
        TriggerEventLog(TELNOVO.PaymentTransactionEngine.EventLogArgs.Level.INFORMATIONAL, "VeriFoneXPI: Waiting 10 seconds for PINPad to reboot");
        // After the forms load the device reboots. This waits 10 seconds, then polls every 3
        // seconds, with no limit, until FormAgent reports a non-empty version.
        Sleep(10000);
        while (FormAgentXverGetVersion() == "") {
          Sleep(3000);
        }
      }

      // Configure signature parameters, only supported in Form Agent mode
      if (_driverProperties.EnableFormAgent) {
        if (!FormAgentS04ConfigureSignatureBox()) {
          return false;
        }
        if (!FormAgentS03ConfigureSignatureParameters()) {
          return false;
        }
      }

      // Set encryption mode required by terminal configuration
      if (_configObj.Terminal.E2EEMode == E2EEMode.VSP) {

        // Check current mode and configure if required
        if (XpiE00GetEncryptionMode() != "VSP") {
          // The mode is selected only when the device reports a different one, so an unchanged
          // mode is not reselected.
          if (!XpiE10SelectEncryptionMode("VSP", 0)) {
            return false;
          }
        }

      } else if (_configObj.Terminal.E2EEMode == E2EEMode.EMV_DUKPT_VSD) {

        // Check current mode and configure if required
        if (XpiE00GetEncryptionMode() != "VSD") {
          if (!XpiE10SelectEncryptionMode("VSD", 0)) {
            return false;
          }
        }

      } else if (_configObj.Terminal.E2EEMode != E2EEMode.NotConfigured) {
        // This check runs after the date, file-load and signature steps, so those may already have
        // reached the device when an unsupported mode throws.
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.E2EEModeNotSupported));
      }

      // Setup EMV AIDs and supported CAPKeys
      if (_configObj.EMV.EnableEMV) {

        // If allowed set PIN bypassing ignore (in this mode a zero lenth PIN is ignored)[2D 30 37 30 30 30 30]
        XpiD01SetPinBypassSupport(_configObj.Terminal.EnablePinBypass);

        // Set list of master AIDs to be loaded into the PINPad
        List<string> leadingDualInterfaceAidList = new List<string>();
        List<string> trailingDualInterfaceAidList = new List<string>();
        List<string> contactOnlyAidList = new List<string>();
        foreach (PTxCoreConfigAid configAid in _configObj.EMV.SupportedAIDs) {

          // AIDs also supported for contactless go to the dual interface lists
          if (_configObj.Contactless.SupportedAIDs.FindIndex(x => x.AID == configAid.AID) >= 0) {

            // AID A0000003241010 never leads the dual interface list
            if (configAid.AID == "A0000003241010") {
              trailingDualInterfaceAidList.Add(configAid.AID);

              // Visa requires to have Visa aids first in Dual interface list
            } else if (leadingDualInterfaceAidList.FindIndex(x => x.Substring(0, 10) == configAid.AID.Substring(0, 10)) < 0) {
              leadingDualInterfaceAidList.Add(configAid.AID);

              // MasterCard requires to have aids A0000000043060, A0000000042203 before other MasterCard aids
            } else if (configAid.AID == "A0000000033010") {
              leadingDualInterfaceAidList.Add(configAid.AID);
            } else if (configAid.AID == "A0000000043060") {
              leadingDualInterfaceAidList.Add(configAid.AID);
            } else if (configAid.AID == "A0000000042203") {
              leadingDualInterfaceAidList.Add(configAid.AID);
            } else {
              trailingDualInterfaceAidList.Add(configAid.AID);
            }

          } else {
            contactOnlyAidList.Add(configAid.AID);
          }
        }
        List<string> dualInterfaceAidList = new List<string>();
        // Each group is sorted on its own and the groups are concatenated. The index of an AID in
        // these lists is the record number written to the device files.
        leadingDualInterfaceAidList.Sort();
        dualInterfaceAidList.AddRange(leadingDualInterfaceAidList);
        trailingDualInterfaceAidList.Sort();
        dualInterfaceAidList.AddRange(trailingDualInterfaceAidList);
        contactOnlyAidList.Sort();

        // The master order is sorted leading dual-interface AIDs, then sorted trailing ones, then
        // sorted contact-only ones. With the example above plus a contact-only A0000000651010,
        // EST/MVT records 0 to 4 are 031010, 041010, 043060, 3241010, 651010.
        List<string> masterAidList = new List<string>();
        masterAidList.AddRange(dualInterfaceAidList);
        masterAidList.AddRange(contactOnlyAidList);

        if (!_driverProperties.EnableFormAgent) {

          // Erase any CAPK files on PINPad
          if (!XpiD12ClearCapkFiles()) {
            return false;
          }
        }

        // Create the Estmvt template file
        if (!XpiD16CreateEstmvtTemplate("EST", masterAidList.Count)) {
          return false;
        }

        if (_driverProperties.EnableFormAgent) {

          // Erase any CAPK files on PINPad, must be done after creating the Estmvt
          // in Form Agent mode
          if (!XpiD12ClearCapkFiles()) {
            return false;
          }
        }

        // Update the Est file
        for (int aidIndex = 0; aidIndex < masterAidList.Count; aidIndex++) {
          // The lookup is by exact AID and always finds the entry the list was built from. If an
          // AID is configured twice, both records are written from the first matching entry, and
          // the template count includes both.
          int cfgAidIndex = _configObj.EMV.SupportedAIDs.FindIndex(x => x.AID == masterAidList[aidIndex]);
          if (cfgAidIndex >= 0) {
            string aidLabel = GetSchemeLabel(_configObj.EMV.SupportedAIDs[cfgAidIndex].AID);
            // The EST record is keyed by the 10-character RID, while the AID record gets the full
            // configuration entry.
            if (!XpiD15UpdateEstTable(aidIndex, aidIndex, _configObj.EMV.SupportedAIDs[cfgAidIndex].AID.Substring(0, 10), aidLabel)) {
              return false;
            }

            // Write the individual AID files
            if (!XpiD13UpdateAidestTable(aidIndex, 1, _configObj.EMV.SupportedAIDs[cfgAidIndex])) {
              return false;
            }
          }
        }

        // Create the Mvt template file
        if (!XpiD16CreateEstmvtTemplate("MVT", masterAidList.Count)) {
          return false;
        }

        // Update the Mvt file
        for (int aidIndex = 0; aidIndex < masterAidList.Count; aidIndex++) {
          int cfgAidIndex = _configObj.EMV.SupportedAIDs.FindIndex(x => x.AID == masterAidList[aidIndex]);
          if (cfgAidIndex >= 0) {

            // Write the individual AID data files (TRMData, Target Percentages, Thresholds, Denials) 
            if (!XpiD14UpdateMvtTable(aidIndex, _configObj.EMV.SupportedAIDs[cfgAidIndex])) {
              return false;
            }
          }
        }

#region Update Dual Interface AIDs
        // MCAT records are numbered by their own counter, so the first A000000004 AID gets MCAT
        // record 0 whatever its EEST position.
        int mcatAidIndex = 0;
        if (_configObj.Contactless.EnableContactless) {

          // Create the EEst template file
          if (!XpiD16CreateEstmvtTemplate("EEST", dualInterfaceAidList.Count)) {
            return false;
          }

          // Update the EEst file list
          for (int aidIndex = 0; aidIndex < dualInterfaceAidList.Count; aidIndex++) {
            // emvtRecordIndex points each EEST entry at an EMVT record. EMVT records are written
            // below in leadingDualInterfaceAidList order, so a trailing AID reuses the leading
            // entry that has the same RID.
            int emvtRecordIndex = leadingDualInterfaceAidList.FindIndex(x => x == dualInterfaceAidList[aidIndex]);
            if (emvtRecordIndex < 0) {

              // Match by first 10 chars of AID
              emvtRecordIndex = leadingDualInterfaceAidList.FindIndex(x => x.Substring(0, 10) == dualInterfaceAidList[aidIndex].Substring(0, 10));
            }

            // AID A0000003241010 is matched to the A000000152 entry
            if (emvtRecordIndex < 0 && dualInterfaceAidList[aidIndex] == "A0000003241010") {
              emvtRecordIndex = leadingDualInterfaceAidList.FindIndex(x => x.Substring(0, 10) == "A000000152");
            }
            // When no EMVT record matches, this EEST record is not updated and mcatAidIndex does
            // not advance.
            if (emvtRecordIndex < 0) {
              continue;
            }

            int cfgAidIndex = _configObj.Contactless.SupportedAIDs.FindIndex(x => x.AID == dualInterfaceAidList[aidIndex]);
            if (cfgAidIndex >= 0) {
              if (!XpiD17UpdateEestTable(aidIndex, emvtRecordIndex, _configObj.Contactless.SupportedAIDs[cfgAidIndex])) {
                return false;
              }

              // Write the individual scheme specific AID data files
              if (dualInterfaceAidList[aidIndex].Substring(0, 10) == "A000000004") {
                // The MCAT index and the EEST index differ. The MCRT record uses the EEST index.
                if (!XpiD21UpdateMcat(mcatAidIndex++, aidIndex, _configObj.Contactless.SupportedAIDs[cfgAidIndex])) {
                  return false;
                }
                if (!XpiD23UpdateMcrt(aidIndex, _configObj.Contactless.SupportedAIDs[cfgAidIndex])) {
                  return false;
                }

              } else if (dualInterfaceAidList[aidIndex] == "A0000002771010") {
                if (!XpiD20UpdateIcct(_configObj.Contactless.SupportedAIDs[cfgAidIndex])) {
                  return false;
                }
              }
            }
          }

          // Create the EMVt template file
          if (!XpiD16CreateEstmvtTemplate("EMVT", leadingDualInterfaceAidList.Count)) {
            return false;
          }

          // Update the EMVt file list
          for (int aidIndex = 0; aidIndex < leadingDualInterfaceAidList.Count; aidIndex++) {
            int cfgAidIndex = _configObj.Contactless.SupportedAIDs.FindIndex(x => x.AID == leadingDualInterfaceAidList[aidIndex]);
            if (cfgAidIndex >= 0) {
              if (!XpiD19UpdateEmvtTable(aidIndex, aidIndex, _configObj.Contactless.SupportedAIDs[cfgAidIndex])) {
                return false;
              }
            }
          }
        }
#endregion

        // Write the CAPK files
        foreach (PTxCoreConfigCaKey caKey in _configObj.CAKeys) {

          // Skip if not supported AID
          if (_configObj.EMV.SupportedAIDs.FindIndex(x => x.AID.Substring(0, 10) == caKey.RID) < 0) {
            continue;
          }

          // Expired keys are skipped without failing initialization.
          if (PINPadBase.IsCapkExpired(caKey.ExpiryDate)) {

            // Skip expired keys
          } else {
            if (!XpiD11CreateCapkFile(caKey)) {
              return false;
            }
          }
        }
      }

#region Initialize Contactless Reader
      if (_configObj.Contactless.EnableContactless) {
        if (!XpiD18InitializeCtlsReader()) {
          return false;
        }
      }
#endregion

      // Additional EMV setting that require EMV files are configured
      if (XpiD25AdditionalEmvInfo()) {

        // Notify device will reboot to load new tgz images
        TriggerEventLog(TELNOVO.PaymentTransactionEngine.EventLogArgs.Level.INFORMATIONAL, "VeriFoneXPI: Waiting 10 seconds for PINPad to reboot");
        Sleep(10000);
        while (XpiS95RequestSerialNumber() == string.Empty) {
          Sleep(3000);
        }
      }

      return true;
    }

    /// <summary>
    /// Download the application file(s).
    /// </summary>
    /// <param name="fileName">File name to download</param>
    /// <param name="restartDevice">If true the device will be restart after completing the download.</param>
    public bool Download(string fileName, bool restartDevice) {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }
      // Download works only over a serial port. Over TCP/IP it returns false without logging.
      if (_configObj.PINPad.ConnectionType != DeviceConnectionType.SerialCOMPort) {
        return false;
      }
      if (!File.Exists(fileName)) {
        TriggerEventLog(TELNOVO.PaymentTransactionEngine.EventLogArgs.Level.ERROR, Message.GetOperatorText(Message.OperatorMessageID.DriverFileMissing) + " (" + fileName + ")", true);
        return false;
      }

      if (_driverProperties.EnableFormAgent) {

        // PINPad must already be in download mode for Form Agent mode.
        return FormAgentXdldZontalkDownload(fileName, 'P', restartDevice);

      } else {

        // Must use download request command to get PINPad into download mode.
        if (!XpiDownloadRequest('P', '1')) {
          return false;
        }
        // This is reached only after the device accepted the download request.
        return VeriFoneDdlDownload(fileName);
      }
    }

    /// <summary>
    /// Clear PINPad display, uses FA_CLS form in Form Agent mode.
    /// </summary>
    public bool ClearDisplay() {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }

      if (_driverProperties.EnableFormAgent) {

        // Use Form Agent to display forms without prompt.
        FormAgentXclsClearScreen();
      }
      // In FormAgent mode both the FormAgent clear and S14 run, and only the S14 result is
      // returned.
      return XpiS14DisplayMessage("", "");
    }

    #region Display methods

    /// <summary>
    /// Display text on the PINPad device.
    /// </summary>
    public PINPadEvent DisplayText(string text, bool waitForKey) {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }
      // Only caller-supplied text is reversed in this overload.
      if (_cardHolderLanguage == Language.Arabic) {
        text = ReverseText(text);
      }
      return XpiDisplayText(text, waitForKey);
    }

    /// <summary>
    /// Display text on the PINPad device.
    /// </summary>
    public PINPadEvent DisplayText(Message.PINPadMessageID id, bool waitForKey) {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }
      return XpiDisplayText(GetPINPadText(id, _cardHolderLanguage), waitForKey);
    }

    /// <summary>
    /// Display raw text (base64 encoded) without prompting operator. In FormAgent mode uses text display form, otherwise uses S14 XPI command.
    /// </summary>
    public PINPadEvent DisplayRawText(string[] textLines, bool waitForKey) {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }
      if (!_driverProperties.EnableFormAgent) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FormAgentRequired));
      }

      // Use Form Agent to display forms without prompt.
      return FormAgentDisplayForm(_driverProperties.RawTextForm, textLines, waitForKey);
    }

    /// <summary>
    /// Display secure prompt without prompting operator.  Only availble in FormAgent mode and is not encrypted.
    /// </summary>
    public PINPadEvent DisplaySecurePrompt(int promptIndex, string formName) {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }
      if (!_driverProperties.EnableFormAgent) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FormAgentRequired));
      }

      // Use Form Agent to display forms without prompt.
      return FormAgentDisplayForm(formName, new string[] { GetPINPadText((Message.PINPadMessageID)promptIndex, _cardHolderLanguage) }, false);
    }

    /// <summary>
    /// Display a menu.  Waits for response without prompting operator, PINPad select is on PINPad.
    /// </summary>
    public PINPadEvent DisplayMenu(string title, string[] items) {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }

      // Use the XPI mode to display the menu options
      string item1 = string.Empty;
      // Only the first four items are shown, and missing items are sent as empty strings. A null
      // array throws.
      if (items.Length >= 1) {
        item1 = items[0];
      }
      string item2 = string.Empty;
      if (items.Length >= 2) {
        item2 = items[1];
      }
      string item3 = string.Empty;
      if (items.Length >= 3) {
        item3 = items[2];
      }
      string item4 = string.Empty;
      if (items.Length >= 4) {
        item4 = items[3];
      }

      return XpiS13DisplayMenu(title, string.Empty, item1, item2, item3, item4);
    }

    /// <summary>
    /// Display custom form and map values in textLines to custom form variables starting at index 0
    /// A variable name must match the control name in the form
    /// </summary>
    /// <param name="localFileName">File name to display</param>
    /// <param name="formName">Name of form in FA</param>
    /// <param name="textLines">List of values to populate to form</param>
    /// <returns></returns>
    public PINPadEvent DisplayCustomForm(string localFileName, string formName, string[] textLines, bool waitForKey) {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }
      if (!_driverProperties.EnableFormAgent) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FormAgentRequired));
      }

      // Use this form if local file is not defined
      if (localFileName != null && localFileName.Length > 0) {

        // PINPad must already be in download mode for Form Agent mode.
        if (!FormAgentLoadFileFromLocalFile(localFileName)) {
          return PINPadEvent.ERROR;
        }
      }

      // Use Form Agent to display forms without prompt.
      return FormAgentDisplayForm(formName, textLines, waitForKey);
    }

    /// <summary>
    /// Display custom form and map values in controls to custom forms
    /// </summary>
    /// <param name="localFileName">File name to display</param>
    /// <param name="formName">Name of form in FA</param>
    /// <param name="controls">Controlname and text data</param>
    /// <returns></returns>
    public PINPadEvent DisplayCustomForm(string localFileName, string formName, FormAgentControl[] controls, bool waitForKey) {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }
      if (!_driverProperties.EnableFormAgent) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.FormAgentRequired));
      }

      // Use this form is local file is not defined
      if (localFileName != null && localFileName.Length > 0) {

        // PINPad must already be in download mode for Form Agent mode.
        if (!FormAgentLoadFileFromLocalFile(localFileName)) {
          // A failed load returns ERROR without displaying anything.
          return PINPadEvent.ERROR;
        }
      }

      // Use Form Agent to display forms without prompt.
      return FormAgentDisplayForm(formName, controls, waitForKey);
    }

    /// <summary>
    /// Display welcome screen and restart device.
    /// </summary>
    public bool DisplayWelcomeScreen() {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }

      if (_driverProperties.EnableFormAgent) {
        // The welcome text uses the merchant language, not the cardholder language. The result is
        // true only for PINPadEvent.OK.
        return FormAgentDisplayForm(_driverProperties.WelcomeScreenForm, new string[] { GetPINPadText(Message.PINPadMessageID.ShowWelcome, _configObj.Merchant.Language), "" }, false) == PINPadEvent.OK;

      } else {
        return XpiS01QueryAndInitialize();
      }
    }

    #endregion

    #region Keypad and Crypto methods

    /// <summary>
    /// Load PINPad session keys. Generated by SADE.
    /// </summary>
    public bool LoadSessionKeys(string macSessionKey, string pinSessionKey, string msgSessionKey) {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }
      if (_configObj.Terminal.KeyManagement != KeyManagement.SADE) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.KeyManagementNotSADE));
      }

      return XpiS84LoadWorkingKeys(macSessionKey, pinSessionKey, msgSessionKey);
    }

    /// <summary>
    /// Generate MAC used for cashback on contactless operations, TRC can be ASCII or Hex, uses EPP LetDUKPT INP.
    /// </summary>
    public string GenerateMac(string macText) {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }
      if (_configObj.Terminal.KeyManagement != KeyManagement.SADE) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.KeyManagementNotSADE));
      }
      // Empty or null text returns an empty MAC without a device call.
      if (macText == null || macText.Length == 0) {
        return "";
      }

      return XpiS66CreateMac(macText);
    }

    /// <summary>
    /// Verify MAC used for cashback on contactless operations, TRC can be ASCII or Hex, uses EPP LetDUKPT INP.
    /// </summary>
    public bool VerifyMac(string macText, string macValue) {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }
      if (_configObj.Terminal.KeyManagement != KeyManagement.SADE) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.KeyManagementNotSADE));
      }
      if (macText == null || macText.Length == 0 || macValue == null || macValue.Length == 0) {
        return false;
      }

      // Remember verified MAC for PVV generation
      _savedMACData = macText;
      _savedMACBlock = macValue;

      // Text longer than 960 characters is validated on the device with S73. Up to 960, the MAC is
      // computed with S66 and compared as an exact, case-sensitive string. For example, 961
      // characters go to S73 and 960 go to S66.
      if (macText.Length > S66MaxPacketSize) {
        return XpiS73ValidateMac(macText, macValue);
      }
      string calculatedMac = XpiS66CreateMac(macText);
      if (calculatedMac == macValue) {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Decrypt balance sent by cloud.
    /// </summary>
    public bool DecryptBalance(string encryptedBalance, string msgSessionKey) {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }
      if (_configObj.Terminal.KeyManagement != KeyManagement.SADE) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.KeyManagementNotSADE));
      }

      // Message to show to cardholder as password
      return XpiS72DecryptBalance(encryptedBalance, GetPINPadText(Message.PINPadMessageID.ExpiryDate, _cardHolderLanguage), msgSessionKey);
    }

    #endregion

    #region Entry methods

    /// <summary>
    /// Get manual entry of PAN, expiry date, security code, and issue number if configured.
    /// </summary>
    public bool GetManualEntry() {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }
      // Manual entry is allowed only in the VSP and VSD encryption modes.
      if (_configObj.Terminal.E2EEMode != E2EEMode.VSP && _configObj.Terminal.E2EEMode != E2EEMode.EMV_DUKPT_VSD) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.E2EERequired));
      }

      // Prompt customer for CC# and Expiry with S16
      if (!XpiS16ObtainCardData()) {
        return false;
      }

      if (_configObj.Terminal.E2EEMode == E2EEMode.VSP) {

        // Ask for EParms
        if (!XpiE02RetrieveEParmsData()) {
          return false;
        }

      } else if (_configObj.Terminal.E2EEMode == E2EEMode.EMV_DUKPT_VSD) {

        // Ask for encrypted CC# and Expiry
        if (!XpiE06GetEncryptedData()) {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Get a swiped card
    /// </summary>
    /// <returns>True if user processed a swipe</returns>
    public bool GetSwipe() {
      if (!_open) {
        throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.DeviceNotOpen));
      }

      // Display xaction total if it has been loaded
      string xactionTotal = string.Empty;
      // A zero amount is still shown. Only a negative value leaves the total blank.
      if (_tagsObj.GetIntValue(TagsObject.Element.TransactionAmount) >= 0) {
        xactionTotal = GetTransactionString();
      }

      // Display swipe card message to customer only if 
      // using driver form agent forms.
      if (!XpiD30PromptMessageChanges(
        xactionTotal,
        GetPINPadText(Message.PINPadMessageID.SwipeCard, _cardHolderLanguage),
        "")) {
        return false;
      }

      // Wait for card swipe with S20 with response 6B
      if (!XpiS20ObtainTrack2()) {
        return false;
      }

      // Remove the terminating null on Swiped data
      string sTrk1 = _tagsObj.GetStringValue(TagsObject.Element.SwipedTrack1);
      // Only one trailing '?' is removed, using an ordinal comparison.
      if (sTrk1.EndsWith("?", StringComparison.Ordinal)) {
        sTrk1 = sTrk1.Substring(0, sTrk1.Length - 1);
        _tagsObj.SetStringValue(TagsObject.Element.SwipedTrack1, sTrk1);
      }
      string sTrk2 = _tagsObj.GetStringValue(TagsObject.Element.SwipedTrack2);
      if (sTrk2.EndsWith("?", StringComparison.Ordinal)) {
        sTrk2 = sTrk2.Substring(0, sTrk2.Length - 1);
        _tagsObj.SetStringValue(TagsObject.Element.SwipedTrack2, sTrk2);
      }

      // Track 2 is parsed only when the card type is non-zero.
      if (_tagsObj.GetIntValue(TagsObject.Element.CardType) != 0) {
        ParseTrack2();
      }

      // After a swipe, VSP fetches EParms and VSD fetches encrypted card data. With any other
      // mode, nothing more is requested.
      if (_configObj.Terminal.E2EEMode == E2EEMode.VSP) {

        // Ask for EParms
        if (!XpiE02RetrieveEParmsData()) {
          return false;
        }

      } else if (_configObj.Terminal.E2EEMode == E2EEMode.EMV_DUKPT_VSD) {

        // Ask for encrypted CC# and Expiry
        if (!XpiE06GetEncryptedData()) {
          return false;
        }
      }

      return true;
    }

    #endregion

  }
}
