using System;
using System.Collections;
using System.Threading;

using Fenvilia.Convergence.Logging;
using Microsoft.Automotive.Shell;
using Microsoft.Automotive.Windows;
using Microsoft.Automotive.Windows.Input;
using Microsoft.Automotive.Speech;
using Microsoft.Automotive.Display;

namespace POTRApp
{
    /// <summary>
    /// Messages: key dispatch on the state machine and the voice dialogs of the messages menu.
    /// </summary>
    public sealed partial class Messages
    {
        /// <summary>
        /// KeyUp state machine: every key goes to the handler of the current menu level.
        /// </summary>
        private void KeyUpPressedEventHandler(object sender, KeyEventArgs e)
        {
            LogManager.WriteLine(" Messagess.cs  KeyUp PRESSED");
            if (DriverDistractionCheck())
                return;

            // Released before the long-press time: a short press
            if (_LongPressureKeyTimer != null && _LongPressureKeyTimer.IsEnabled)
            {
                _LongPressureKeyTimer.Stop();
                _LongPressureKeyTimer.Tick -= _LongPressureKeyTimer_Tick;
            }

            // A key stops the voice dialog: the menu goes on by keys
            if (_bVoiceActivated && _MessagesDialog != null)
            {
                _MessagesDialog.Cancel -= this._MessagesDialog_Cancel;
                _MessagesDialog.Dispose();
                UnregisterVoiceEventHandler();
                _bVoiceActivated = false;
            }

            switch (_StateMachine)
            {
                case hMessagesStateMachine.FIRST_MENU:
                    SM_KeyUp_FirstMenu(e);
                    break;
                case hMessagesStateMachine.OPTION_MENU:
                    SM_KeyUp_ScrollingOption(e);
                    break;
                case hMessagesStateMachine.ANSWER_MENU:
                    SM_KeyUp_ScrollingAnswerOption(e);
                    break;
                case hMessagesStateMachine.DELETING_STATUS:
                    SM_KeyUp_DeletingSMSMenu(e);
                    break;
                case hMessagesStateMachine.OPTION_NOTICE_MENU:
                    SM_KeyUp_NoticeOptionMenu(e);
                    break;
                case hMessagesStateMachine.NOTIFICATION_MENU:
                    // A new message has been notified: the key opens the list of messages
                    ReceivedMessagesItemButton(sender);
                    break;
            }
        }

        /// <summary>
        /// Detaches the handlers of the voice dialogs still waiting for a recognition.
        /// </summary>
        private void UnregisterVoiceEventHandler()
        {
            if (MenuManager.Instance.SpeechPanel == null)
                return;
            Hashtable speech = ((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources;
            if (_b1)
                ((Grammar)speech["GRM_010_NoticeOptionGrammar"]).Recognition -= this.Messages_NoticeOption;
            if (_b2)
                ((Grammar)speech["GRM_005_YesNoGrammar"]).Recognition -= this.Messages_Deleting;
            if (_b3)
                ((Grammar)speech["GRM_009_MessageActionGrammar"]).Recognition -= this.OnMessageActionRecognition;
            if (_b4)
                ((Grammar)speech["GRM_011_AnswerGrammar"]).Recognition -= this.Messages_Answering;
            if (_b5)
                ((Grammar)speech["GRM_005_YesNoGrammar"]).Recognition -= this.ConfirmReadingHandler;
            ((Grammar)speech["GRM_008_MessagesMenuGrammar"]).Recognition -= this.OnMessagesMenuRecognition;
            _b1 = _b2 = _b3 = _b4 = _b5 = false;
        }

        /// <summary>
        /// Voice: asks whether to read the messages or to set the notice option.
        /// </summary>
        private void MessagesMenuSecondLevel()
        {
            UnregisterVoiceEventHandler();
            Grammar g = (Grammar)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["GRM_008_MessagesMenuGrammar"];
            g.Recognition += this.OnMessagesMenuRecognition;
            g.Active = true;

            _MessagesDialog = new SpeechDialog();
            _MessagesDialog.Ended += this.OnMessagesMenuQuestionEnded;
            _MessagesDialog.Cancel += this.OnMessagesMenuQuestionCancel;
            _MessagesDialog.Enqueue((Announcer)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["QST_001_MessagesMenuQuestion"], true);
            _MessagesDialog.Start();
        }

        /// <summary>
        /// Voice: tells the current notice option and asks the new one.
        /// </summary>
        private void VoiceHandlerNoticeOption()
        {
            if (_TypeOfNotice == hTypeOfNotice.ACOUSTIC)
                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_056_ST_Acustic"]).TryWrite();
            else
                ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_057_ST_Announced"]).TryWrite();

            Grammar g = (Grammar)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["GRM_010_NoticeOptionGrammar"];
            g.Recognition -= this.Messages_NoticeOption;
            g.Recognition += this.Messages_NoticeOption;
            g.Active = true;
            _b1 = true;

            _MessagesDialog = new SpeechDialog();
            _MessagesDialog.Cancel += this._MessagesDialog_Cancel;
            _MessagesDialog.Enqueue((Announcer)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["QST_002_NoticeOptionQuestion"], true);
            _MessagesDialog.Start();
        }

        /// <summary>
        /// Adds the question asked after a message has been read to the messages dialog, with its grammar
        /// (GRM_0nn, nn = iGrammar): answer, delete, next, previous or exit.
        /// </summary>
        private void CaricaQuestion(string strQuestion, int iGrammar)
        {
            Hashtable speech = (Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources;
            string grammarPrefix = "GRM_" + iGrammar.ToString("000") + "_";
            foreach (DictionaryEntry entry in speech)
            {
                if (((string)entry.Key).StartsWith(grammarPrefix))
                {
                    Grammar g = (Grammar)entry.Value;
                    g.Recognition -= this.OnMessageActionRecognition;
                    g.Recognition += this.OnMessageActionRecognition;
                    g.Active = true;
                    _b3 = true;
                }
            }
            _MessagesDialog.Enqueue((Announcer)speech[strQuestion], true);
            _bFlagFirstTime = false;
        }

        private void OnMessageActionRecognition(object sender, EventArgs e)
        {
            Grammar g = (Grammar)sender;
            g.Recognition -= this.OnMessageActionRecognition;
            _b3 = false;
            Hashtable speech = (Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources;

            switch (g.RecognitionResult.Properties[0].Value)
            {
                case 1:
                    // Answer: the replies are read one by one
                    _iAnswrMenuItem = 0;
                    _Answertodisp = 1;
                    Grammar answer = (Grammar)speech["GRM_011_AnswerGrammar"];
                    answer.Recognition -= this.Messages_Answering;
                    answer.Recognition += this.Messages_Answering;
                    answer.Active = true;
                    _b4 = true;
                    _StateMachine = hMessagesStateMachine.ANSWER_MENU;
                    ReadReplySMS();
                    break;
                case 2:
                    // Delete, after confirmation
                    _Answertodisp = _iSMSIndex + 1;
                    _StateMachine = hMessagesStateMachine.DELETING_STATUS;
                    ((DisplayMessage)((Hashtable)((FrameworkElement)MenuManager.Instance.HMIPanel).Resources)["HMI_049_RemoveSMS"]).TryWrite(new object[] { _Answertodisp.ToString() });
                    Grammar yesNo = (Grammar)speech["GRM_005_YesNoGrammar"];
                    yesNo.Recognition -= this.Messages_Deleting;
                    yesNo.Recognition += this.Messages_Deleting;
                    yesNo.Active = true;
                    _b2 = true;
                    _MessagesDialog = new SpeechDialog();
                    _MessagesDialog.Enqueue((Announcer)speech["QST_004_ConfirmQuestion"], true);
                    _MessagesDialog.Start();
                    break;
                case 3:
                    _iSMSIndex++;
                    if (!(_iSMSIndex < _SMSList.Count))
                        _iSMSIndex = 0;
                    ReadReceivedSMS();
                    break;
                case 4:
                    _iSMSIndex--;
                    if (_iSMSIndex < 0)
                        _iSMSIndex = _SMSList.Count - 1;
                    ReadReceivedSMS();
                    break;
                default:
                    _MyMsgDisplay.PlayBeep();
                    _mainWindow.Hide();
                    MainMenu.Current.Show(false, false);
                    UnregisterKeysEvents();
                    break;
            }
        }

        private void _MessagesDialog_Cancel(object sender, EventArgs e)
        {
            _MessagesDialog.Cancel -= this._MessagesDialog_Cancel;
            UnregisterVoiceEventHandler();
            _bVoiceActivated = false;
            _MessagesDialog.Dispose();
            _mainWindow.Hide();
            MainMenu.Current.Show(false, false);
            UnregisterKeysEvents();
        }

        /// <summary>
        /// A reply has been read: the driver sends it, or asks for the next or previous one.
        /// </summary>
        private void annReplayReader_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= this.annReplayReader_Ended;

            _MessagesDialog = new SpeechDialog();
            _MessagesDialog.Cancel += this._MessagesDialog_Cancel;
            _MessagesDialog.Enqueue((Announcer)((Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources)["QST_008_AnswerQuestion"], true);
            _MessagesDialog.Start();
        }

        /// <summary>
        /// A new message has been announced: with the ANNOUNCED notice the driver may have it read at once.
        /// </summary>
        private void NewSMSAnnouncerEnded(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= this.NewSMSAnnouncerEnded;

            if (_TypeOfNotice != hTypeOfNotice.ANNOUNCED)
            {
                _MessagesDialog.Dispose();
                _MyMsgDisplay.PlayBeep();
                _mainWindow.Hide();
                return;
            }

            Hashtable speech = (Hashtable)((FrameworkElement)MenuManager.Instance.SpeechPanel).Resources;
            Grammar yesNo = (Grammar)speech["GRM_005_YesNoGrammar"];
            yesNo.Recognition -= this.ConfirmReadingHandler;
            yesNo.Recognition += this.ConfirmReadingHandler;
            yesNo.Active = true;
            _b5 = true;

            _MessagesDialog = new SpeechDialog();
            _MessagesDialog.Enqueue((Announcer)speech["QST_011_ReadNowQuestion"], true);
            _MessagesDialog.Start();
        }
    }
}
