using System;
using System.Collections.Generic;
using static TELNOVO.PaymentTransactionEngine.EventLogArgs;

namespace TELNOVO.PaymentTransactionEngine.PINPadDrivers.VeriFoneXPI
{
    /// <summary>
    /// Driver for the Verifone transaction devices that use the XPI protocol
    /// </summary>
    public partial class VeriFoneXPIPINPad : PINPadBase, IPINPad
    {
        #region IPINPad Interface Methods

        /// <summary>
        /// Check if the device is ready to get the card by either swipe or chip
        /// </summary>
        public bool GetSwipeOrInsert()
        {
            if (_open == false)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ObjectNotOpen));

            // Change the prompt based on whether contactless is allowed or not
            if (_configObj.Contactless.EnableContactless)
            {
                if (XpiD30PromptMessageChanges(GetTransactionString(), GetPINPadText(Message.PINPadMessageID.SwipeChipContactlessCard, _cardHolderLanguage), GetPINPadText(Message.PINPadMessageID.Cancel, _cardHolderLanguage)) == false)
                    return false;
            }
            else
            {
                if (XpiD30PromptMessageChanges(GetTransactionString(), GetPINPadText(Message.PINPadMessageID.SwipeChipCard, _cardHolderLanguage), GetPINPadText(Message.PINPadMessageID.Cancel, _cardHolderLanguage)) == false)
                    return false;
            }

            bool retry = true;
            bool status;

            // The loop ends on a successful read that passes both checks, or on a failed read with
            // a non-zero ErrorId. A failed read with no ErrorId repeats only when TrxSource is
            // ICC_FAIL or ICC_CMD_REJECT. On failure an inserted card is ejected before deciding,
            // and status stays false.
            do
            {
                _cashbackPromptPerformed = false;  // Reset this flag in case of a retry

                // Attempt to read the card
                status = XpiC30EnableCardInsert();
                if (status == true)
                {
                    // A contactless read is sent back for a chip insert only when FormAgent is
                    // enabled, the application ID starts with "A000000004", the transaction type
                    // needs full EMV data and the cryptogram is "00". All four must hold;
                    // otherwise the read is accepted or handled by the checks below.
                    if (_driverProperties.EnableFormAgent && _tagsObj.GetIntValue(TagsObject.Element.ProcessingMethod) == (int)TagsObject.TxnDataProcessingMethodCode.ContactlessEMVTags
                        && _tagsObj.GetStringValue(TagsObject.Element.ApplicationId).Substring(0, 10) == "A000000004"
                        && PTxCore.IsFullEmvDataTransaction((PTxCore.TxnType)_tagsObj.GetIntValue(TagsObject.Element.PosTrxType), _tagsObj.GetStringValue(TagsObject.Element.ApplicationId))
                        && _tagsObj.GetStringValue(TagsObject.Element.TrxCryptogram) == "00")
                    {
                        DisplayText(Message.PINPadMessageID.InsertChipCard, false);
                        PINPadBase.Sleep(2000);
                        // In a do-while, continue jumps to the while (retry) test. retry is still
                        // true here because the success branch never clears it, so the card read
                        // is repeated after the insert prompt.
                        continue;
                    }
                    else if (_xpiResponseCode == 31) //illegal chip fallback
                    {
                        // Response code 31 also repeats the read without any extra prompt, because
                        // retry is still true at this point.
                        continue;
                    }

                    break;  // We're done
                }
                else
                {
                    // Remove the card if it is inserted so the customer doesn't walk away with it
                    if (_cardInserted)
                        EmvRemoveCard("");

                    // Retry the read if its a chip error
                    if (_tagsObj.GetIntValue(TagsObject.Element.ErrorId) 
                        != (int)TagsObject.ErrorCondition.noError)
                        retry = false;
                    else
                        if (_tagsObj.GetIntValue(TagsObject.Element.TrxSource) == (int)TagsObject.TxnSourceCode.ICC_FAIL ||
                        _tagsObj.GetIntValue(TagsObject.Element.TrxSource) == (int)TagsObject.TxnSourceCode.ICC_CMD_REJECT)
                        retry = true;
                    else
                        retry = false;
                }
            } while (retry);

            // Post-read steps run only after a successful read, in this order: strip the trailing
            // '?', parse track 2, take the contactless online PIN, then fetch E2EE data. A failure
            // in the PIN or E2EE step returns false even though the card was read.
            if (status)
            {
                // Reverse the question marks that the device added to the card number and expiry date
                if (_tagsObj.GetIntValue(TagsObject.Element.ProcessingMethod) == (int)TagsObject.TxnDataProcessingMethodCode.MagstripeRead ||
                    _tagsObj.GetIntValue(TagsObject.Element.ProcessingMethod) == (int)TagsObject.TxnDataProcessingMethodCode.EMVTagsFallback)
                {
                    // Only one trailing '?' is removed, and only for magstripe or fallback reads.
                    // For example, "4111111111111111?" becomes "4111111111111111". A value without
                    // '?' is left unchanged.
                    string s = _tagsObj.GetStringValue(TagsObject.Element.PrimaryAcctNum);
                    if (s.EndsWith("?", StringComparison.Ordinal))
                    {
                        // Strip off the ending ?
                        s = s.Substring(0, s.Length - 1);
                        _tagsObj.SetStringValue(TagsObject.Element.PrimaryAcctNum, s);
                    }
                    s = _tagsObj.GetStringValue(TagsObject.Element.ExpiryDate);
                    if (s.EndsWith("?", StringComparison.Ordinal))
                    {
                        // Strip off the ending ?
                        s = s.Substring(0, s.Length - 1);
                        _tagsObj.SetStringValue(TagsObject.Element.ExpiryDate, s);
                    }
                }

                // Populate the tags if this was a mag stripe or fallback
                ParseTrack2();

                // Get the online PIN for contactless
                if (_tagsObj.GetIntValue(TagsObject.Element.ProcessingMethod) == (int)TagsObject.TxnDataProcessingMethodCode.ContactlessEMVTags &&
                    PTxCore.IsContactlessOnlinePinRequired(_tagsObj))
                {
                    if (GetOnlinePin(PinEntryPrompt.EnterPin) != PINPadEvent.Entry)
                        return false;
                }

                // Get the E2EE parms or encrypted PAN block from the device
                if (_configObj.Terminal.E2EEMode == PTxCore.E2EEMode.VeriShield)
                {
                    // The VeriShield and VeriFone modes each need one extra device call. Any other
                    // E2EE mode sends nothing here.
                    if (XpiE02RetrieveEParmsData() == false)
                        return false;
                }
                else if (_configObj.Terminal.E2EEMode == PTxCore.E2EEMode.VeriFone)
                {
                    if (XpiE06GetEncryptedData() == false)
                        return false;
                }
            }

            return status;
        }


        /// <summary>
        /// Prompt the card holder for selection of debit or credit
        /// </summary>
        public PINPadEvent SelectCreditOrDebit()
        {
            if (_open == false)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ObjectNotOpen));

            // The menu is shown again for any event not handled below, so only a selection, error,
            // timeout, clear or cancel leaves the loop.
            while (true)
            {
                string l1 = "";
                string l2 = "";
                // Split the 'Credit or Debit' message into two lines
                string[] s = GetPINPadText(Message.PINPadMessageID.CreditOrDebit, _cardHolderLanguage).Split(new[] { ' ' });
                if (s.Length == 2) // Two words means the last word goes onto a second line
                {
                    l1 = s[0];
                    l2 = s[1];
                }
                else if (s.Length == 3) // Three words means the last two words go onto a second line
                {
                    l1 = s[0];
                    l2 = s[1] + " " + s[2];
                }

                PINPadEvent eventCode = XpiS13DisplayMenu(l1, l2, GetPINPadText(Message.PINPadMessageID.DEBIT, _cardHolderLanguage), GetPINPadText(Message.PINPadMessageID.CREDIT, _cardHolderLanguage), "", "");

                switch (eventCode)
                {
                    // The button events follow the argument order of the S13 call: Ok1 is the
                    // DEBIT option and Ok2 is the CREDIT option.
                    case PINPadEvent.Ok1:
                        _tagsObj.SetIntValue(TagsObject.Element.TrxCardCategory, (int)TagsObject.TxnCardCategoryCode.Debit);
                        return PINPadEvent.Entry;

                    case PINPadEvent.Ok2:
                        _tagsObj.SetIntValue(TagsObject.Element.TrxCardCategory, (int)TagsObject.TxnCardCategoryCode.Credit);
                        return PINPadEvent.Entry;

                    // Driver caught error
                    case PINPadEvent.Error:
                    // Timeout
                    case PINPadEvent.Timeout:
                    // Clear key
                    case PINPadEvent.Clear:
                    // Operator aborted
                    case PINPadEvent.Cancel:
                        return eventCode;
                }
            }
        }

        /// <summary>
        /// Execute a magnetic stripe debit
        /// </summary>
        public PINPadEvent DoMsrDebit(bool retryAttempt)
        {
            if (_open == false)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ObjectNotOpen));

            // Determine if manual cashback is required
            if (PTxCore.IsCashbackAllowed(_tagsObj, _configObj) && retryAttempt == false)
            {
                // The cashback prompt is skipped on a retry so the amount is not asked for twice.
                PINPadEvent result = XpiS21DataEntryRequest();
                if (result != PINPadEvent.Entry)
                    return result;
            }

            // Emulate visa and intac terminals primarily for debit
            if (_configObj.Terminal.KeyManagement == PTxCore.KeyManagement.DukptVisa)
                return XpiS70InteracRequest();
            else if (_configObj.Terminal.KeyManagement == PTxCore.KeyManagement.MAC)
            {
                // Perform a spend confirmation except for balance inquiries
                if (_tagsObj.GetIntValue(TagsObject.Element.TrxType) != (int)PTxCore.TxnType.BalanceInquiry)
                {
                    PINPadEvent result = XpiS11DisplayMessageWaitForKey(GetTransactionString(), GetAmountConfirmationString());
                    if (result != PINPadEvent.Entry)
                        return result;
                }

                PINPadEvent eventCode;
                if (_tagsObj.GetIntValue(TagsObject.Element.TrxAccountSelection) == (int)TagsObject.TxnCardCategoryCode.EbtSelect)
                {
                    eventCode = DoEmvDebitAccountSelect();
                    if (eventCode != PINPadEvent.Entry)
                        return eventCode;
                }

                // The display is cleared whatever the PIN entry result was, and that result is
                // returned unchanged.
                eventCode = XpiZ62AcceptAndEncryptPinDisplayMessage(Message.PINPadMessageID.PresentYourCard);
                ClearDisplay();
                return eventCode;
            }
            else
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ConfigurationError));  // DUKPT MasterCard not supported
        }

        /// <summary>
        /// Pass the tags that the Verifone device wants to know about
        /// </summary>
        public bool EmvStart()
        {
            if (_open == false)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ObjectNotOpen));

            // Add the Proprietary Tags to the list we want to get from the card
            if (PTxCoreProperties.ProprietaryEmvTags != null && PTxCoreProperties.ProprietaryEmvTags.Count > 0)
            {
                // The element enums are sent as their int values. With no proprietary tags, no C36
                // is sent and the method succeeds.
                List<int> tagList = new List<int>();
                foreach (TagsObject.Element e in PTxCoreProperties.ProprietaryEmvTags)
                {
                    tagList.Add((int)e);
                }
                if (XpiC36GetEmvTags(tagList.ToArray()) == false)
                    return false;
            }
            
            return true;
        }

        /// <summary>
        /// Exchange the transaction information with the card
        /// </summary>
        public bool EmvExecute()
        {
            if (_open == false)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ObjectNotOpen));

            // In quick chip mode no spend confirmation or PIN prompt is shown here. C34 is sent
            // only for an authorisation whose cryptogram is an ARQC.
            if (_configObj.EMV.EnableQuickChip)
            {
                if (XpiC32EmvTxnRequest() == false)
                    return false;

                // If this was an EMV for a sale and the card wants to go online to the host, don't break the connection to the card.
                else if (_tagsObj.GetIntValue(TagsObject.Element.HostTransType) == (int)TagsObject.HostTxnType.Authorisation
                     && PTxCore.GetCryptogramType(_tagsObj.GetStringValue(TagsObject.Element.TrxCryptogram)) == (int)TagsObject.CryptogramType.ARQC)
                {
                    // Send a C34 Fx1 to clean up the chip card connection
                    if (XpiC34EmvTxnCompleteOnline() == false)
                        return false;
                }
            }
            else
            {
                // In full EMV mode the confirmation block below is skipped for PIN verify, unblock
                // and change, for refund, for balance inquiry, for re-presented cards, and when
                // EnableEmvAmountConfirmPrompt is false. C32 is still sent in all of these cases.
                PTxCore.TxnType txnType = (PTxCore.TxnType)_tagsObj.GetIntValue(TagsObject.Element.TrxType);

                // Prompt for spend confirmation before sending C32
                //   Collect the application usage control before getting the confirmation
                //   Prompt for cashback before the spend confirmation
                //   Don't prompt if EnableEmvAmountConfirmPrompt is false
                if (txnType != PTxCore.TxnType.PinVerify &&
                    txnType != PTxCore.TxnType.PinUnblock &&
                    txnType != PTxCore.TxnType.PinChange &&
                    txnType != PTxCore.TxnType.Refund &&
                    txnType != PTxCore.TxnType.BalanceInquiry &&
                    _tagsObj.GetBoolValue(TagsObject.Element.RePresentFlag) == false && PTxCoreProperties.EnableEmvAmountConfirmPrompt == true)
                {
                    // The result of C20 is not checked, so a failure to read the application usage
                    // control does not stop the transaction.
                    if (_configObj.Terminal.EnableDebitCashback || _configObj.Terminal.EnableCreditCashback)
                        XpiC20GetEmvTag(TagsObject.Element.ApplicationUsageControl);

                    // Determine if manual cashback is required
                    if (PTxCore.IsCashbackAllowed(_tagsObj, _configObj) && _cashbackPromptPerformed == false)
                    {
                        // The cashback prompt is skipped if _cashbackPromptPerformed is already
                        // set. GetSwipeOrInsert clears this flag on every read attempt.
                        if (XpiS21DataEntryRequest() != PINPadEvent.Entry)
                            return false;
                    }

                    // Perform a spend confirmation for EMV / Debit / Sale / Credit
                    if (XpiS11DisplayMessageWaitForKey(GetTransactionString(), GetAmountConfirmationString()) != PINPadEvent.Entry)
                        return false;

                    // EBT account selection comes after the spend confirmation, so a cancel at the
                    // confirmation never reaches the selection menu.
                    if (_tagsObj.GetIntValue(TagsObject.Element.TrxAccountSelection) == (int)TagsObject.TxnCardCategoryCode.EbtSelect)
                        if (DoEmvDebitAccountSelect() != PINPadEvent.Entry)
                            return false;
                }

                if (XpiC32EmvTxnRequest() == false)
                    return false;
                else
                {
                    // PIN unblock
                    if (txnType == PTxCore.TxnType.PinUnblock)
                    {
                        // PIN unblock asks for the assigned PIN and then a confirmation entry. PIN
                        // change asks for the current PIN and then the assigned PIN. Under MAC key
                        // management, GetOnlinePin returns Error for EnterAssignedPin and
                        // ConfirmEntry.
                        if (GetOnlinePin(PinEntryPrompt.EnterAssignedPin) != PINPadEvent.Entry)
                            return false;
                        if (GetOnlinePin(PinEntryPrompt.ConfirmEntry) != PINPadEvent.Entry)
                            return false;
                    }
                    // PIN change
                    else if (txnType == PTxCore.TxnType.PinChange)
                    {
                        if (GetOnlinePin(PinEntryPrompt.EnterCurrentPin) != PINPadEvent.Entry)
                            return false;
                        if (GetOnlinePin(PinEntryPrompt.EnterAssignedPin) != PINPadEvent.Entry)
                            return false;
                    }
                    // PIN verify
                    else if (txnType == PTxCore.TxnType.PinVerify)
                    {
                        if (GetOnlinePin(PinEntryPrompt.EnterPin) != PINPadEvent.Entry)
                            return false;
                    }
                }
            }

            return true;
        }

        public bool EmvFinish()
        {
            if (_open == false)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ObjectNotOpen));

            // EmvFinish requires that a host transaction type has already been recorded.
            // HostTxnType.Null throws.
            if (_tagsObj.GetIntValue(TagsObject.Element.HostTransType) == (int)TagsObject.HostTxnType.Null)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ExecutionError) + ": EmvFinish() Method");

            // In quick chip mode C34 is already sent in EmvExecute, so calling EmvFinish throws.
            if (_configObj.EMV.EnableQuickChip)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ObjectNotDisabled) + ": EmvFinish() Method"); 

            // Write the script file to force a PIN change
            string s = _tagsObj.GetStringValue(TagsObject.Element.EMVPinChangeCommand1);
            // Each PIN change script is written only when its command is non-empty, and always
            // before C34. The C25 results are not checked.
            if (s.Length > 0)
                XpiC25WriteToScriptFile(TagsObject.Element.EMVPinChangeCommand1, 0x01, 0x0000, s);

            // Write the script file to force a PIN change
            s = _tagsObj.GetStringValue(TagsObject.Element.EMVPinChangeCommand2);
            if (s.Length > 0)
                XpiC25WriteToScriptFile(TagsObject.Element.EMVPinChangeCommand2, 0x01, 0x0000, s);

            if (XpiC34EmvTxnCompleteOnline() == false)
                return false;

            return true;
        }

        public bool EmvCancel()
        {
            if (_open == false)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ObjectNotOpen));

            // No device command is sent; the call only checks that the driver is open.
            return true; // not implemented in driver
        }

        /// <summary>
        /// Prompt the card holder to remove the card
        /// </summary>
        public bool EmvRemoveCard(string text)
        {
            if (_open == false)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ObjectNotOpen));

            // Second-language text is reversed before it is sent. The empty text used by
            // GetSwipeOrInsert passes through unchanged.
            if (_cardHolderLanguage == PTxCore.Language.Second)
                text = ReverseText(text);

            // I02 is repeated while _cardInserted stays set. A false result from I02 ends the loop
            // and the method returns false.
            while (_cardInserted)
            {
                if (XpiI02CardRemove(text) == false)
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Check if a ICC is inserted into the device
        /// </summary>
        public bool CheckCardInserted()
        {
            if (_open == false)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ObjectNotOpen));

            // Send the I05 message to determine if there is a card inserted.
            XpiI05CardPresenceRequest();

            // The I05 result is not checked. The returned value is whatever _cardInserted holds
            // afterwards.
            return _cardInserted;
        }


        /// <summary>
        /// Present a screen with the supplied text and prompt for the customer to click the Signature Accepted or Decline button
        /// </summary>
        public PINPadEvent GetSignatureCapture(string[] textLines)
        {
            if (_open == false)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ObjectNotOpen));

            // When signature capture is unsupported, Error is returned without sending anything to
            // the device.
            if (!_signatureCaptureSupported)
                return PINPadEvent.Error;
            else
                return FormAgentDisplaySignatureForm(_driverProperties.SignatureForm, textLines);
        }


        /// <summary>
        /// Present a screen with the supplied text and prompt for the customer to click the Signature Accepted or Decline button
        /// </summary>
        public PINPadEvent GetDualSignatureCapture(string[] textLines)
        {
            if (_open == false)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ObjectNotOpen));

            if (!_signatureCaptureSupported)
                return PINPadEvent.Error;
            else
                return FormAgentDisplaySignatureForm(_driverProperties.DualSignatureForm, textLines);
        }



        /// <summary>
        /// Gets an online PIN press at the point of sale device.
        /// </summary>
        public PINPadEvent GetOnlinePin(PinEntryPrompt promptType)
        {
            if (_open == false)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ObjectNotOpen));

            // Under DukptVisa, IncorrectPin and ConfirmEntry both map to the S67 re-enter prompt.
            if (_configObj.Terminal.KeyManagement == PTxCore.KeyManagement.DukptVisa)
            {
                switch (promptType)
                {
                    case PinEntryPrompt.EnterPin:
                        return XpiS67PinReentry(S67Prompt.EnterPin);

                    case PinEntryPrompt.IncorrectPin:
                        return XpiS67PinReentry(S67Prompt.ReEnterPin);

                    case PinEntryPrompt.EnterCurrentPin:
                        return XpiS67PinReentry(S67Prompt.EnterCurrentPin);

                    case PinEntryPrompt.EnterAssignedPin:
                        return XpiS67PinReentry(S67Prompt.EnterAssignedPin);

                    case PinEntryPrompt.ConfirmEntry:
                        return XpiS67PinReentry(S67Prompt.ReEnterPin);

                    default:
                        return PINPadEvent.Error;
                }
            }
            else if (_configObj.Terminal.KeyManagement == PTxCore.KeyManagement.MAC)
            {
                // MAC key management supports only EnterPin, IncorrectPin and EnterCurrentPin. Any
                // other prompt returns Error without touching the device or clearing the display.
                PINPadEvent eventCode = PINPadEvent.Error;

                switch (promptType)
                {
                    case PinEntryPrompt.EnterPin:
                        eventCode = XpiZ62AcceptAndEncryptPinDisplayMessage(Message.PINPadMessageID.PresentYourCard);
                        break;

                    case PinEntryPrompt.IncorrectPin:
                        eventCode = XpiZ62AcceptAndEncryptPinDisplayMessage(Message.PINPadMessageID.IncorrectPinPresentYourCardToTryAgain);
                        break;

                    case PinEntryPrompt.EnterCurrentPin:
                        eventCode = XpiZ62AcceptAndEncryptPinDisplayMessage(Message.PINPadMessageID.EnterPin);
                        break;

                    default:
                        return PINPadEvent.Error;
                }

                // The display is cleared after every Z62 call, including failed ones.
                ClearDisplay();
                return eventCode;
            }
            else
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ConfigurationError));
        }

        /// <summary>
        /// This function has been included for VivoTech implementations.
        /// </summary>
        public bool EmvVerifyOfflinePin()
        {
            if (_open == false)
                throw new PTxCoreException(Message.GetOperatorText(Message.OperatorMessageID.ObjectNotOpen));

            // Send a C32 request; no RN field is populated
            // as a result the device will execute offline PIN.
            if (XpiC32EmvTxnRequest() == false)
                return false;

            // RequestId is set to PostHostResponse only when C32 succeeds.
            _tagsObj.SetIntValue(TagsObject.Element.RequestId, (int)TagsObject.ReqId.PostHostResponse);

            return true;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Route information to either Display Methods below
        /// If FormAgent is not enabled, use the default Verifone screens
        /// </summary>
        private PINPadEvent XpiDisplayText(string text, bool waitForKey)
        {
            if (text == null)
                return PINPadEvent.Error;
            // FORMAGENT IS USED
            else if (_driverProperties.EnableFormAgent)
            {
                // Call the Display Form with a blank signature prompt line as the second paramater. Set waitForKey parameter based on input here. 
                return FormAgentDisplayForm(_driverProperties.GenericDisplayForm, new[] { text, " " }, waitForKey);
            }
            // FORMAGENT IS NOT USED
            else
            {
                string firstLine = "";
                string secondLine = "";
                // Split the text onto two lines if necessary
                if (text.Length <= 16)
                    firstLine = text;
                if (text.Length > 16)
                {
                    // Split the string into two lines
                    firstLine = text.Substring(0, 16);
                    secondLine = text.Substring(16);
                }

                if (waitForKey)
                    return (XpiS11DisplayMessageWaitForKey(firstLine, secondLine));
                else
                {
                    // A successful S14 maps to Ok, not Entry, because no key press is awaited.
                    if (XpiS14DisplayMessage(firstLine, secondLine) == false)
                        return PINPadEvent.Error;
                    else
                        return PINPadEvent.Ok;
                }
            }
        }

        private PINPadEvent DoEmvDebitAccountSelect()
        {
            // Ok1 is the ManualEntry option and Ok2 is the DEFAULT option, following the S13
            // argument order. Entry and every other event set ErrorId to driverError and return
            // Error.
            switch (XpiS13DisplayMenu(GetPINPadText(Message.PINPadMessageID.EnterAccountType, _cardHolderLanguage), "", GetPINPadText(Message.PINPadMessageID.ManualEntry, _cardHolderLanguage), GetPINPadText(Message.PINPadMessageID.DEFAULT, _cardHolderLanguage), "", ""))
            {
                case PINPadEvent.Entry:
                    _tagsObj.SetIntValue(TagsObject.Element.ErrorId, (int)TagsObject.ErrorCondition.driverError);
                    return PINPadEvent.Error;
                case PINPadEvent.Ok1:
                    _tagsObj.SetIntValue(TagsObject.Element.FundSource, (int)TagsObject.TxnFundSourceCode.NoAccount);
                    return PINPadEvent.Entry;
                case PINPadEvent.Ok2:
                    _tagsObj.SetIntValue(TagsObject.Element.FundSource, (int)TagsObject.TxnFundSourceCode.DefaultAccount);
                    return PINPadEvent.Entry;
                default:
                    _tagsObj.SetIntValue(TagsObject.Element.ErrorId, (int)TagsObject.ErrorCondition.driverError);
                    return PINPadEvent.Error;
            }
        }

        #endregion

        #region XPI API Methods
        #region Download / Raw Data
        /// <summary>
        /// XPI Command = *01
        /// Initiates communication to the XPI application running on the VeriFone terminal
        /// from the POS host, and requests that the terminal enter a file download mode
        /// </summary>
        private bool XpiDownloadRequest(char downloadType, char appType)
        {
            // The message is 6 bytes: "*01", the download type, the byte value 50 (the response
            // buffer size, not the character '2') and the application type.
            byte[] txBuffer = new byte[50];
            int length = 0;

            TriggerEventLog(Level.Low, "VeriFoneXPI: Download Request");

            // Copy command identifier
            Array.Copy(System.Text.Encoding.ASCII.GetBytes("*01"), 0, txBuffer, length, 3);
            length += 3;

            // Copy Download type
            txBuffer[length++] = (byte)downloadType;

            // 50 Byte buffer for recieving response messages
            txBuffer[length++] = 50;

            // Copy the application type
            txBuffer[length++] = (byte)appType;


            // Send to the terminal
            if (XpiSendMessage(txBuffer, length, "*01 Command") == false)
                return false;

            return true;
        }
        #endregion

        #region Configuration
        /// <summary>
        /// XPI Command = M40
        /// Gets the values of a collection of terminal configuration variables
        /// </summary>
        public List<string> XpiM40GetConfigVariable(List<string> variables)
        {
            // The buffer is fixed at 100 bytes. Each variable adds 1 FS plus its name, so 3 plus
            // that total must not exceed 100 or Array.Copy throws. ASCII encodes one byte per
            // character, so the name's Length matches its byte count.
            byte[] txBuffer = new byte[100];
            int length = 0;

            TriggerEventLog(Level.Low, "VeriFoneXPI: M40 Get Configuration Variable");

            // Copy command identifier
            Array.Copy(System.Text.Encoding.ASCII.GetBytes("M40"), 0, txBuffer, length, 3);
            length += 3;

            foreach (string variable in variables)
            {
                // Add the FS to the message
                txBuffer[length++] = (byte)Fs;

                // Add the Variable Name
                Array.Copy(System.Text.Encoding.ASCII.GetBytes(variable), 0, txBuffer, length, variable.Length);
                length += variable.Length;

                TriggerEventLog(Level.High, variable);
            }

            if (XpiSendMessage(txBuffer, length, "M40 Command") == false)
                return null;

            // Set the vairables from the response into the dictionary.
            byte[] rxBuffer = XpiRecvMessage(CommandResponseTimeOutValue, "", "M40 Response");
            // A usable reply needs more than the 3-byte command header.
            if (rxBuffer == null || rxBuffer.Length < 4)
                return null;

            List<string> response = new List<string>();
            var vars = System.Text.Encoding.Default.GetString(rxBuffer, 3, rxBuffer.Length - 3).Split(Fs);

            foreach (string v in vars)
            {
                // Only an entry with exactly one '=' yields a value. Any other entry still adds an
                // empty string, which keeps one list item per field in the reply.
                string[] n = v.Split('=');
                string value = string.Empty;
                if (n.Length == 2) //Var name+(=)+value
                    value = n[1];

                response.Add(value);

                TriggerEventLog(Level.High, value);
            }

            return response;
        }

        /// <summary>
        /// XPI Command = M41
        /// Sets the values of a set of terminal variables to the values supplied.
        /// </summary>
        /// <param name="variables">Dictionary of tag/value pairs</param>
        public bool XpiM41SetConfigVariable(Dictionary<string, string> variables)
        {
            // The buffer is fixed at 400 bytes, and every "name=value" pair adds its length plus
            // one FS. Overflowing it makes Array.Copy throw.
            byte[] txBuffer = new byte[400];
            int length = 0;

            TriggerEventLog(Level.Low, "VeriFoneXPI: M41 Set Configuration Variable");

            // Copy command identifier
            Array.Copy(System.Text.Encoding.ASCII.GetBytes("M41"), 0, txBuffer, length, 3);
            length += 3;

            foreach (KeyValuePair<string, string> variable in variables)
            {
                // Add the FS to the message
                txBuffer[length++] = (byte)Fs;

                // Add the Variable Name
                string s = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}={1}", variable.Key, variable.Value);
                Array.Copy(System.Text.Encoding.ASCII.GetBytes(s), 0, txBuffer, length, s.Length);
                length += s.Length;

                TriggerEventLog(Level.High, s);
            }

            if (XpiSendMessage(txBuffer, length, "M41 Command") == false)
                return false;

            // Set the vairables from the response into the dictionary.
            byte[] rxBuffer = XpiRecvMessage(CommandResponseTimeOutValue, "", "M41 Response");
            if (rxBuffer == null || rxBuffer.Length < 4)
                return false;

            // Fields are read from offset 4 onward. The set counts as failed if any field is
            // exactly "0"; a reply with no "0" field counts as success.
            List<string> response = new List<string>(System.Text.Encoding.Default.GetString(rxBuffer, 4, rxBuffer.Length - 4).Split(Fs));
            foreach (string result in response)
                TriggerEventLog(Level.High, "result=" + result);

            return !response.Contains("0");
        }
        #endregion

        #region Basic Terminal Functionality
        /// <summary>
        /// XPI Command = X18
        /// Sends a device cancel message to the Verifone Ruby device.
        /// No supported in XPI.
        /// </summary>
        private bool XpiX18Cancel()
        {
            // Only a single protocol-error byte goes to the device, not a framed message, and the
            // result is always true.
            byte[] response = new byte[2];
            response[0] = (byte)XpiResponseCode.RESPONSE_PROTOCOL_ERROR;

            // Cancel the current multi-part message.
            XpiSendChar((byte)XpiResponseCode.RESPONSE_PROTOCOL_ERROR);

            return true;
        }

        /// <summary>
        /// XPI Command = S00
        /// Cancel the current operation.
        /// </summary>
        /// <remarks>
        /// According to the XPI specifications, the XPI Terminal should not
        /// need to send a NAK response. While emulating the behavior of the 
        /// VeriFone TransNac xPi, we determined that sending a NAK will
        /// force the terminal to reset.
        /// 
        /// The S00 command requirements for NAKs do not support this behavior
        /// either.
        /// </remarks>
        private bool XpiS00Cancel()
        {
            byte[] txBuffer = new byte[3];
            int length = 0;

            TriggerEventLog(Level.Low, "VeriFoneXPI: S00 Cancel");

            // Copy command identifier
            Array.Copy(System.Text.Encoding.ASCII.GetBytes("S00"), 0, txBuffer, length, 3);
            length += 3;

            // Send to the terminal
            // Do not expect a response ourselves.  We're cancelling so the signature or pin prompt may still actually be on the screen for the user.
            if (XpiSendMessage(txBuffer, length, "S00 Command") == false)
                return false;

            // Do not check for a reply because the normal ACK was just swallowed in XpiRecvMessage().
            // The loop is needed because the Nac Xpi and XpiEmu sometimes send multiple responses to a cancel.
            if (_driverProperties.EnableFormAgent == false)
            {
                // Without FormAgent, one pending reply is drained and ACKed. A timeout or any
                // exception is ignored, so once S00 is sent the method returns true.
                try
                {
                    byte[] recvBuffer = _deviceComms.Receive(1000);
                    if (recvBuffer != null && recvBuffer.Length > 0)
                    {
                        _deviceComms.RemoveFromReceiveBuffer(recvBuffer.Length, "S00 Response");
                        XpiSendChar((byte)XpiResponseCode.RESPONSE_ACK);
                    }
                }
                catch { }
            }

            return true;
        }


        /// <summary>
        /// XPI Command = S01
        /// Query and Initialize the device
        /// </summary>
        private bool XpiS01QueryAndInitialize()
        {
            byte[] txBuffer = new byte[10];
            int length = 0;

            TriggerEventLog(Level.Low, "VeriFoneXPI: S01 Query");

            // Copy command identifier
            Array.Copy(System.Text.Encoding.ASCII.GetBytes("S01"), 0, txBuffer, length, 3);
            length += 3;

            // This single '3' byte is the only parameter S01 sends.
            txBuffer[length++] = (byte)'3';

            // Send to the terminal

            if (XpiSendMessage(txBuffer, length, "S01 Command") == false)
                return false;

            return true;
        }


        /// <summary>
        /// XPI Command = S11
        /// Displays a message on the terminal LCD screen, waits for the operator to press one of the two Function keys 
        /// marked with the symbols "C" and "/\" to proceed.
        /// 
        ///  Return Code:
        ///     0     "C" function key pressed.
        ///     2     "/\" function key pressed.
        ///     1     Operator abort transaction.
        /// </summary>
        private PINPadEvent XpiS11DisplayMessageWaitForKey(string line1, string line2)
        {
            // Create the buffer
            byte[] txBuffer = new byte[line1.Length + line2.Length + 4];
            int length = 0;

            TriggerEventLog(Level.Low, "VeriFoneXPI: S11 Display Message, Wait for Key");

            // Copy command identifier
            Array.Copy(System.Text.Encoding.ASCII.GetBytes("S11"), 0, txBuffer, length, 3);
            length += 3;

            if (line1.Length > 16)
                line1 = line1.Substring(0, 16);
            // Copy message Line 1
            byte[] encodedString = GetEncodedLanguageByteArray(line1);
            Array.Copy(encodedString, 0, txBuffer, length, encodedString.Length);
            length += encodedString.Length;

            // Seperator
            txBuffer[length++] = (byte)Fs;

            if (line2.Length > 0)
            {
                if (line2.Length > 16)
                    line2 = line2.Substring(0, 16);
                // Copy message Line 2
                encodedString = GetEncodedLanguageByteArray(line2);
                Array.Copy(encodedString, 0, txBuffer, length, encodedString.Length);
                length += encodedString.Length;
            }

            TriggerEventLog(Level.High, "Message: " + line1 + " / " + line2);

            if (XpiSendMessage(txBuffer, length, "S11 Command") == false)
                return PINPadEvent.Error;

            // The call waits up to 20000 for the reply before treating it as a failure.
            byte[] recvBuffer = XpiRecvMessage(20000, "000", "S11 Response");
            if (recvBuffer == null)
                return PINPadEvent.Error;

            TriggerEventLog(Level.High, "S11 Response = " + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:00}", _xpiResponseCode));

            // Codes 1 and 2 both record userCancel but return Cancel and Clear respectively. Code
            // 4 is a timeout. Code 3 and any other code record driverError.
            switch (_xpiResponseCode)
            {
                case 0:
                    // Function key confirmation 'keep'
                    return PINPadEvent.Entry;
                case 1:
                    // Operator abort transaction
                    _tagsObj.SetIntValue(TagsObject.Element.ErrorId, (int)TagsObject.ErrorCondition.userCancel);
                    return PINPadEvent.Cancel;
                case 2:
                    // Function key 'clear'
                    _tagsObj.SetIntValue(TagsObject.Element.ErrorId, (int)TagsObject.ErrorCondition.userCancel);
                    return PINPadEvent.Clear;
                case 4:
                    // Timeout
                    _tagsObj.SetIntValue(TagsObject.Element.ErrorId, (int)TagsObject.ErrorCondition.timeoutExpired);
                    return PINPadEvent.Timeout;
                default:
                    _tagsObj.SetIntValue(TagsObject.Element.ErrorId, (int)TagsObject.ErrorCondition.driverError);
                    return PINPadEvent.Error;
            }
        }
        #endregion
        #endregion
    }
}
