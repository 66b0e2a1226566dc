using System;
using System.Collections;
using Microsoft.Automotive.Display;
using Microsoft.Automotive.Shell;
using Microsoft.Automotive.Speech;
using Microsoft.Automotive.Windows;
using Microsoft.Automotive.Windows.Input;

using Fenvilia.Convergence.Logging;

namespace POTRApp
{
  /// <summary>
  /// Driver identification and driver state: key handling on the state machine and the voice dialogs.
  /// </summary>
  public sealed partial class DriverHandling
  {
    private int _iDigitIndex = 0;

    /// <summary>
    /// Dispatches the keys of the HMI panel on the driver menu state machine.
    /// </summary>
    private void KeyUpPressedEventHandler(object sender, KeyEventArgs e)
    {
        if (DriverDistractionCheck())
            return;

        if (e.Key == Key.Back)
        {
            KillDriverIDMenu();
            this.UnregisterVoiceEventHandler();
            UnregisterKeysEvents();
            this._bStopCheckingMenuManagerThread = false;
            this._StateMachine = hDriverStateMachine.IDLE;
            _mainWindow.Hide();
            MainMenu.Current.Show(false, false);
            return;
        }

        switch (this._StateMachine)
        {
            case hDriverStateMachine.IDLE:
            case hDriverStateMachine.SHOW_STATE:
                DriverStateMenu();
                break;
            case hDriverStateMachine.SCROLLING_STATE:
                ChangeDriverStateItemScrolling(e);
                break;
            case hDriverStateMachine.CONFIRMING_STATE:
                ConfirmDriverState(e);
                break;
            case hDriverStateMachine.SHOW_INPUTDIGIT:
                InputDriverIDDigit(e);
                break;
        }
    }

    /// <summary>
    /// Digit entry by keys: Up/Down change the digit, Return/Add confirm it; the fourth one verifies the ID.
    /// </summary>
    private void InputDriverIDDigit(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                this._driverID[_iDigitIndex] = (this._driverID[_iDigitIndex] + 1) % 10;
                break;
            case Key.Down:
                this._driverID[_iDigitIndex] = (this._driverID[_iDigitIndex] + 9) % 10;
                break;
            case Key.Return:
            case Key.Add:
                _iDigitIndex++;
                if (_iDigitIndex == 4)
                {
                    Display display = Display.Instance;
                    this._bStopCheckingMenuManagerThread = false;
                    if (VerifyDriverID(this._driverID))
                    {
                        VerificationSuccess();
                        this.OnDriverChanged(this.CurrentDriverID, this.PreviousDriverID);
                        this._bIdentificazioneAutistaconclusa = true;
                        SaveDriverData();
                        if (CalibrationManager.Instance.Current.ParametersOnBoardApplication.ApplicationDriverActivity == (byte)ParametersOnBoardApplicationStruct.AppDriverActivityType.INSERTED)
                        {
                            this._StateMachine = hDriverStateMachine.SHOW_STATE;
                            DriverStateMenu();
                            return;
                        }
                    }
                    else
                        VerificationFailed();
                    display.PlayBeep();
                    UnregisterKeysEvents();
                    this._StateMachine = hDriverStateMachine.IDLE;
                    _mainWindow.Hide();
                    MainMenu.Current.Show(false, false);
                    return;
                }
                break;
            default:
                return;
        }
        ShowDriverIDDigits();
    }

    private void ShowDriverIDDigits()
    {
        object[] digits = new object[4];
        for (int i = 0; i < 4; i++)
            digits[i] = (i <= _iDigitIndex) ? (object)this._driverID[i] : (object)'*';
        this._displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_009_IdentifyDriver")]);
        this._displayMessage.TryWrite(digits);
    }

    /// <summary>
    /// Asks for the 4-digit driver ID: digit by digit by voice (QST_003), or by keys.
    /// </summary>
    private void DriverIdentificationRecognition()
    {
        this._bStopCheckingMenuManagerThread = true;
        _ArrayDriverIDRecognition.Clear();
        ResetDriverID();
        _iDigitIndex = 0;
        _bCancelID = false;
        _Rico = false;

        this._displayMessage = (DisplayMessage)(MenuManager.Instance.HMIPanel.Resources[("HMI_009_IdentifyDriver")]);
        this._displayMessage.TryWrite(new Object[] { '*', '*', '*', '*' });

        if (!this._bVoiceActivated)
        {
            this._StateMachine = hDriverStateMachine.SHOW_INPUTDIGIT;
            ShowDriverIDDigits();
            return;
        }

        Grammar digitGrammar = (Grammar)(MenuManager.Instance.SpeechPanel.Resources[("GRM_006_DigitGrammar")]);
        digitGrammar.Recognition -= new EventHandler(DriverIDDigit_Recognition);
        digitGrammar.Recognition += new EventHandler(DriverIDDigit_Recognition);
        digitGrammar.Active = true;

        _DriverIDdialog = new SpeechDialog();
        _DriverIDdialog.Ended += new SpeechDialogEndedEventHandler(this.DriverIDdialog_Ended);
        _DriverIDdialog.Enqueue((Announcer)MenuManager.Instance.SpeechPanel.Resources["QST_003_DriverIDQuestion"], true);
        _DriverIDdialog.Start();
    }

    private void DriverIDDigit_Recognition(object sender, EventArgs e)
    {
        Grammar Gram = (Grammar)sender;
        _Rico = true;
        if (Gram.RecognitionResult.RuleId != 60)
        {
            // "cancel": the ID is asked again from the first digit
            _bCancelID = true;
            ResetDriverID();
            return;
        }
        if (_bCancelID)
        {
            _ArrayDriverIDRecognition.Clear();
            _bCancelID = false;
        }
        int digit = Gram.RecognitionResult.Properties[0].Value;
        _driverID[_ArrayDriverIDRecognition.Count] = digit;
        _ArrayDriverIDRecognition.Add(digit);
        _iDigitIndex = _ArrayDriverIDRecognition.Count - 1;
        ShowDriverIDDigits();

        if (_ArrayDriverIDRecognition.Count == 4)
        {
            Gram.Recognition -= new EventHandler(DriverIDDigit_Recognition);
            Gram.Active = false;
            // the digit dialog is over: its end must not ask for a digit again
            _DriverIDdialog.Ended -= new SpeechDialogEndedEventHandler(this.DriverIDdialog_Ended);
            PronunciaIDeChiedeConferma();
        }
    }

    /// <summary>
    /// The ID has been read back: the driver confirms it (yes: rule 100).
    /// </summary>
    private void IdentificationReader_Ended(object sender, SpeechInteractionEndedEventArgs e)
    {
        ((Announcer)sender).Ended -= new SpeechInteractionEndedEventHandler(this.IdentificationReader_Ended);

        Grammar yesNo = (Grammar)(MenuManager.Instance.SpeechPanel.Resources[("GRM_005_YesNoGrammar")]);
        yesNo.Recognition -= new EventHandler(ConfirmIDDriverState);
        yesNo.Recognition += new EventHandler(ConfirmIDDriverState);
        yesNo.Active = true;

        _bIdConfirm = false;
        _DriverIDdialog = new SpeechDialog();
        _DriverIDdialog.Ended += new SpeechDialogEndedEventHandler(ConfirmIDdialog_Ended);
        _DriverIDdialog.Cancel += new EventHandler(ConfirmIDdialog_Cancelled);
        _DriverIDdialog.Enqueue((Announcer)MenuManager.Instance.SpeechPanel.Resources["QST_004_ConfirmQuestion"], true);
        _DriverIDdialog.Start();
    }

    /// <summary>
    /// The ID was refused: back to the main menu.
    /// </summary>
    private void NOKAnn_Ended(object sender, SpeechInteractionEndedEventArgs e)
    {
        Display display = Display.Instance;
        ((Announcer)sender).Ended -= new SpeechInteractionEndedEventHandler(this.NOKAnn_Ended);
        if (_DriverIDdialog != null)
            _DriverIDdialog.Dispose();
        this._bStopCheckingMenuManagerThread = false;
        _mainWindow.Hide();
        MainMenu.Current.Show(false, false);
        display.PlayBeep();
        UnregisterKeysEvents();
    }

    /// <summary>
    /// Asks the new driver state: by voice (driving/resting/working/available, then yes/no), or by keys.
    /// </summary>
    private void ChangeDriverStateItem()
    {
        _mainWindow.RequestActivation();
        _mainWindow.Content = (FrameworkElement)(MenuManager.Instance.HMIPanel);
        DriverStateMenu();
        if (!this._bVoiceActivated)
            return;

        _StateRecognized = false;
        Grammar stateGrammar = (Grammar)(MenuManager.Instance.SpeechPanel.Resources[("GRM_007_DriverStateGrammar")]);
        stateGrammar.Recognition -= new EventHandler(ChangeDriverState_Recognition);
        stateGrammar.Recognition += new EventHandler(ChangeDriverState_Recognition);
        stateGrammar.Active = true;
        Grammar yesNo = (Grammar)(MenuManager.Instance.SpeechPanel.Resources[("GRM_005_YesNoGrammar")]);
        yesNo.Recognition -= new EventHandler(ConfirmChangeDriverState_Recognition);
        yesNo.Recognition += new EventHandler(ConfirmChangeDriverState_Recognition);
        yesNo.Active = true;

        if (_DriverIDdialog != null)
            _DriverIDdialog.Dispose();
        _DriverIDdialog = new SpeechDialog();
        _DriverIDdialog.Enqueue((Announcer)MenuManager.Instance.SpeechPanel.Resources["QST_005_DriverStateQuestion"], true);
        _DriverIDdialog.Start();
    }

    /// <summary>
    /// Detaches the voice handlers of the driver dialogs.
    /// </summary>
    private void UnregisterVoiceEventHandler()
    {
        if (MenuManager.Instance.SpeechPanel == null)
            return;
        Hashtable speech = MenuManager.Instance.SpeechPanel.Resources;
        Grammar digitGrammar = (Grammar)speech["GRM_006_DigitGrammar"];
        digitGrammar.Recognition -= new EventHandler(DriverIDDigit_Recognition);
        digitGrammar.Active = false;
        Grammar stateGrammar = (Grammar)speech["GRM_007_DriverStateGrammar"];
        stateGrammar.Recognition -= new EventHandler(ChangeDriverState_Recognition);
        stateGrammar.Active = false;
        Grammar yesNo = (Grammar)speech["GRM_005_YesNoGrammar"];
        yesNo.Recognition -= new EventHandler(ConfirmIDDriverState);
        yesNo.Recognition -= new EventHandler(ConfirmChangeDriverState_Recognition);
    }
  }
}
