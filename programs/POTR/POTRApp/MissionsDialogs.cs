using System;
using System.Collections;

using Fenvilia.Convergence.Logging;
using Microsoft.Automotive.Shell;
using Microsoft.Automotive.Speech;
using Microsoft.Automotive.Windows;
using Microsoft.Automotive.Windows.Input;

namespace POTRApp
{
    /// <summary>
    /// Missions: the voice dialogs of the missions menu. After a mission is read the driver
    /// browses, starts, asks a call or removes it; after the running mission is read the driver
    /// tells its new state, confirmed before it is sent to the control center.
    /// </summary>
    public sealed partial class Missions
    {
        /// <summary>
        /// Detaches the handlers of the voice dialogs still waiting for a recognition.
        /// </summary>
        private void UnregisterVoiceEventHandler()
        {
            if (MenuManager.Instance.SpeechPanel == null)
                return;
            Hashtable speech = MenuManager.Instance.SpeechPanel.Resources;
            Grammar actions = (Grammar)speech["GRM_012_MissionActionGrammar"];
            actions.Recognition -= new EventHandler(OnMissionActionRecognition);
            actions.Active = false;
            Grammar states = (Grammar)speech["GRM_013_MissionStateGrammar"];
            states.Recognition -= new EventHandler(OnMissionStateRecognition);
            states.Active = false;
            ((Grammar)speech["GRM_005_YesNoGrammar"]).Recognition -= new EventHandler(OnMissionStateConfirmed);
            _bMissionState = false;
        }

        private void _MissionsDialog_Cancel(object sender, EventArgs e)
        {
            UnregisterVoiceEventHandler();
            _bVoiceActivated = false;
            if (_MissionsDialog != null)
            {
                _MissionsDialog.Cancel -= new EventHandler(_MissionsDialog_Cancel);
                _MissionsDialog.Dispose();
                _MissionsDialog = null;
            }
            UnregisterKeysEvents();
            _mainWindow.Hide();
            MainMenu.Current.Show(false, false);
        }

        /// <summary>
        /// The missions dialog is over with nothing more to ask: back to the main menu.
        /// </summary>
        private void MissionsDialog_Ended(object sender, SpeechDialogEndedEventArgs e)
        {
            ((SpeechDialog)sender).Ended -= new SpeechDialogEndedEventHandler(MissionsDialog_Ended);
            if (sender != _MissionsDialog || _bMissionState)
                return;
            UnregisterVoiceEventHandler();
            _MissionsDialog.Dispose();
            _MissionsDialog = null;
            _MyMsgDisplay.PlayBeep(); // Do bip sound
            UnregisterKeysEvents();
            _mainWindow.Hide();
            MainMenu.Current.Show(false, false);
        }

        /// <summary>
        /// The running mission has been read: the driver tells its new state.
        /// </summary>
        private void myAnn5_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= new SpeechInteractionEndedEventHandler(myAnn5_Ended);
            AskMissionQuestion("GRM_013_MissionStateGrammar", new EventHandler(OnMissionStateRecognition), "QST_010_MissionStateQuestion");
        }

        /// <summary>
        /// A mission has been read: the driver browses the missions or acts on this one.
        /// </summary>
        private void myAnn6_Ended(object sender, SpeechInteractionEndedEventArgs e)
        {
            ((Announcer)sender).Ended -= new SpeechInteractionEndedEventHandler(myAnn6_Ended);
            AskMissionQuestion("GRM_012_MissionActionGrammar", new EventHandler(OnMissionActionRecognition), "QST_009_MissionQuestion");
        }

        private void AskMissionQuestion(string strGrammar, EventHandler handler, string strQuestion)
        {
            Grammar g = (Grammar)MenuManager.Instance.SpeechPanel.Resources[strGrammar];
            g.Recognition -= handler;
            g.Recognition += handler;
            g.Active = true;

            _MissionsDialog = new SpeechDialog();
            _MissionsDialog.Ended += new SpeechDialogEndedEventHandler(MissionsDialog_Ended);
            _MissionsDialog.Cancel += new EventHandler(_MissionsDialog_Cancel);
            _MissionsDialog.Enqueue((Announcer)MenuManager.Instance.SpeechPanel.Resources[strQuestion], true);
            _MissionsDialog.Start();
        }

        private void OnMissionActionRecognition(object sender, EventArgs e)
        {
            Grammar g = (Grammar)sender;
            g.Recognition -= new EventHandler(OnMissionActionRecognition);
            g.Active = false;
            KeyEventArgs select = new KeyEventArgs(Key.MenuSelect);

            switch (g.RecognitionResult.Properties[0].Value)
            {
                case 1: // next mission
                    _IDMissionToDisplay = (_IDMissionToDisplay + 1) % _NumberOfMissions;
                    VoiceMissionHandler(false);
                    break;
                case 2: // previous mission
                    _IDMissionToDisplay = (_IDMissionToDisplay + _NumberOfMissions - 1) % _NumberOfMissions;
                    VoiceMissionHandler(false);
                    break;
                case 3: // start the mission
                    _StateMachine = hMissionStateMachine.STARTINGMISSION_STATUS;
                    SM_KeyUp_StartingMission(select);
                    break;
                case 4: // call request
                    _StateMachine = hMissionStateMachine.REQUESTINGCALL_STATUS;
                    SM_KeyUp_RequestingCall(select);
                    break;
                case 5: // remove the mission
                    _StateMachine = hMissionStateMachine.DELETINGMISSION_STATUS;
                    SM_KeyUp_DeletingMission(select);
                    break;
                default: // exit: MissionsDialog_Ended closes the menu
                    break;
            }
        }

        private void OnMissionStateRecognition(object sender, EventArgs e)
        {
            Grammar g = (Grammar)sender;
            g.Recognition -= new EventHandler(OnMissionStateRecognition);
            g.Active = false;

            _iChangeMissionStatusMenuItem = g.RecognitionResult.Properties[0].Value;
            if (_iChangeMissionStatusMenuItem < 0 || _iChangeMissionStatusMenuItem > 3)
                return;
            _bMissionState = true;
            DisplayPrintString(_MissionsStateArrayList[_iChangeMissionStatusMenuItem].ToString());
            ReadString3(_iChangeMissionStatusMenuItem);
        }

        /// <summary>
        /// The new state of the running mission has been read back: the driver confirms it.
        /// </summary>
        private void Startquestion()
        {
            Grammar yesNo = (Grammar)MenuManager.Instance.SpeechPanel.Resources["GRM_005_YesNoGrammar"];
            yesNo.Recognition -= new EventHandler(OnMissionStateConfirmed);
            yesNo.Recognition += new EventHandler(OnMissionStateConfirmed);
            yesNo.Active = true;

            _MissionsDialog = new SpeechDialog();
            _MissionsDialog.Ended += new SpeechDialogEndedEventHandler(MissionsDialog_Ended);
            _MissionsDialog.Cancel += new EventHandler(_MissionsDialog_Cancel);
            _MissionsDialog.Enqueue((Announcer)MenuManager.Instance.SpeechPanel.Resources["QST_004_ConfirmQuestion"], true);
            _MissionsDialog.Start();
        }

        private void OnMissionStateConfirmed(object sender, EventArgs e)
        {
            Grammar g = (Grammar)sender;
            g.Recognition -= new EventHandler(OnMissionStateConfirmed);
            _bMissionState = false;
            if (g.RecognitionResult.RuleId != 100)
            {
                VoiceMissionHandler(false);
                return;
            }

            KeyEventArgs select = new KeyEventArgs(Key.MenuSelect);
            switch (_iChangeMissionStatusMenuItem)
            {
                case 0:
                    _StateMachine = hMissionStateMachine.DELETINGMISSION_STATUS;
                    SM_KeyUp_DeletingMission(select);
                    break;
                case 1:
                    _StateMachine = hMissionStateMachine.RECEIVERNOTFOUNDING_STATUS;
                    SM_KeyUp_ReceiverNotFounding(select);
                    break;
                case 2:
                    _StateMachine = hMissionStateMachine.POSTPONING_STATUS;
                    SM_KeyUp_PostponingMission(select);
                    break;
                default:
                    _StateMachine = hMissionStateMachine.COMPLETING_STATUS;
                    SM_KeyUp_CompletingMission(select);
                    break;
            }
            LogManager.WriteLine("[Missions::OnMissionStateConfirmed] Mission state sent");
        }
    }
}
