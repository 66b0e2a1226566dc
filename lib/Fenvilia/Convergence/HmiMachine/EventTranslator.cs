/*
 * Translates input from a keyboard panel, a speech dialog and a grammar into HmiEventsEnum values,
 * which it raises through the single UIEvent. Clients pass arrays of HmiEventsEnum to
 * RegisterNeededEvents and UnregisterNeededEvents. These attach or detach one private handler per
 * source, and every key event shares the one KeyUp handler. When a source fires, its handler
 * raises UIEvent with the matching enum value boxed as the parameter. EventFromName maps text
 * names to the same enum for callers that work with strings.
 */
using System;
using System.Collections.Generic;
using Microsoft.Automotive.Windows;
using Microsoft.Automotive.Windows.Controls;
using Microsoft.Automotive.Windows.Input;
using Microsoft.Automotive.Speech;
using System.Diagnostics;
using Fenvilia.Convergence.Logging;
using System.Runtime.CompilerServices;

namespace Fenvilia.Convergence.HmiMachine
{
    public class EventTranslator
    {
        /// <summary>
        /// Subscribers receive an HmiEventsEnum value boxed as object, so they must cast or unbox
        /// it back to read it.
        /// </summary>
        public delegate void UIEventHandler(object UIEventParameter);

        public event UIEventHandler UIEvent;

        /// <summary>
        /// Holds the events that was registered by the clients
        /// </summary>
        private List<EventStruct> _currentlyRegisteredEvents;

        private NonVisualPanel _SpeechPanel;

        private NonVisualPanel _HmiPanel;

        private Microsoft.Automotive.Speech.SpeechDialog _theSpeechDialog;
        
        private Microsoft.Automotive.Speech.Grammar _theGrammar;

        /// <summary>
        /// Held by _HmiPanel_KeyUp for the whole translation and the UIEvent call, so key events
        /// are handled one at a time and subscribers run while it is held.
        /// </summary>
        private Object _lockingEventHandler;

        /// <summary>
        /// Serializes RegisterNeededEvents and UnregisterNeededEvents against each other; the key,
        /// speech and grammar handlers never take it.
        /// </summary>
        private Object _lockingRegistrationEvents;

        /// <summary>
        /// Scratch value for the key being translated; only _HmiPanel_KeyUp writes it, under
        /// _lockingEventHandler, and it is reset to NotValid for each key.
        /// </summary>
        private HmiEventsEnum _theEvent = HmiEventsEnum.NotValid;

        /// <summary>
        /// Matching is exact and case-sensitive, and any other text, including null or an empty
        /// string, gives NotValid. For example "ShortKeyTel" gives ShortPressureKeyTel while
        /// "shortkeytel" gives NotValid. ShortPressureKeySource and ShortPressureKeySpeak have no
        /// name here.
        /// </summary>
        public static HmiEventsEnum EventFromName(string EventName)
        {
            switch (EventName)
            {
                case "ShortKeyUp":
                    return HmiEventsEnum.ShortPressureKeyScanUp;
                case "ShortKeyDown":
                    return HmiEventsEnum.ShortPressureKeyScanDown;
                case "ShortKeyCancel":
                    return HmiEventsEnum.ShortPressureKeyCancel;
                case "ShortKeyTel":
                    return HmiEventsEnum.ShortPressureKeyTel;
                case "InitKeyboard":
                    return HmiEventsEnum.InitKeyboard;
                case "InitVoice":
                    return HmiEventsEnum.InitVoice;
                case "SpeakingEnded":
                    return HmiEventsEnum.SpeakingEnded;
                case "GrammarRecognized":
                    return HmiEventsEnum.GrammarRecognized;
            }
            return HmiEventsEnum.NotValid;
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="SpeechPanel">Speech (voice) panel object source</param>
        /// <param name="HmiPanel">HMI (keyboard) panel object source</param>
        /// <param name="DialogForTTS">Speech dialog that is generating the TTS voice output</param>
        public EventTranslator(NonVisualPanel SpeechPanel, NonVisualPanel HmiPanel, Microsoft.Automotive.Speech.SpeechDialog DialogForTTS, Microsoft.Automotive.Speech.Grammar GrammarActive)
        {
            // The constructor only stores references and attaches nothing, so UIEvent stays silent
            // until RegisterNeededEvents runs.
            _currentlyRegisteredEvents = new List<EventStruct>();
            _SpeechPanel = SpeechPanel;
            _HmiPanel = HmiPanel;
            _theSpeechDialog = DialogForTTS;
            _theGrammar = GrammarActive;
            _lockingEventHandler = new object();
            _lockingRegistrationEvents = new object();
        }

        /// <summary>
        /// For each value in the array, attaches the handler for that value's source. Values with
        /// no case here, such as InitKeyboard or InitVoice, are ignored.
        /// </summary>
        public void RegisterNeededEvents(HmiEventsEnum[] ListenedEvents)
        {
            lock (_lockingRegistrationEvents)
            {
                // The six key events share the single KeyUp handler, so within one call this flag
                // makes the detach-attach pair run once, however many key events the array lists.
                bool RegisteredHmiEvents = false;
                foreach (HmiEventsEnum e in ListenedEvents)
                {
                    switch (e)
                    {
                        case HmiEventsEnum.ShortPressureKeyScanDown:
                        case HmiEventsEnum.ShortPressureKeyScanUp:
                        case HmiEventsEnum.ShortPressureKeyCancel:
                        case HmiEventsEnum.ShortPressureKeyTel:
                        case HmiEventsEnum.ShortPressureKeySource:
                        case HmiEventsEnum.ShortPressureKeySpeak:
                            if (!RegisteredHmiEvents)
                            {
                                // Detaching before attaching keeps at most one copy of the
                                // handler, even across repeated calls, so a key press raises
                                // UIEvent once.
                                this._HmiPanel.KeyUp -= new KeyEventHandler(_HmiPanel_KeyUp);
                                this._HmiPanel.KeyUp += new KeyEventHandler(_HmiPanel_KeyUp);
                                RegisteredHmiEvents = true;
                            }
                            break;
                        case HmiEventsEnum.SpeakingEnded:
                            _theSpeechDialog.Ended -=
                                new Microsoft.Automotive.Speech.SpeechDialogEndedEventHandler(_theSpeechDialog_Ended);
                            _theSpeechDialog.Ended +=
                                new Microsoft.Automotive.Speech.SpeechDialogEndedEventHandler(_theSpeechDialog_Ended);
                            break;
                        case HmiEventsEnum.GrammarRecognized:
                            _theGrammar.Recognition -= new EventHandler(_theGrammar_Recognition);
                            _theGrammar.Recognition += new EventHandler(_theGrammar_Recognition);
                            break;
                    }
                }
            }
        }


        /// <summary>
        /// Raises GrammarRecognized for any recognition without examining the sender or arguments;
        /// unlike the key handler it takes no lock.
        /// </summary>
        private void _theGrammar_Recognition(object sender, EventArgs e)
        {
            Debug.WriteLine("GRAMMAR RECOGNITION !!!!");
            if (UIEvent != null)
                UIEvent(HmiEventsEnum.GrammarRecognized);
        }


        /// <summary>
        /// Because all key events share one handler, naming any single key event here detaches it
        /// and stops translation of every key, including keys that other callers still want.
        /// </summary>
        public void UnregisterNeededEvents(HmiEventsEnum[] ListenedEvents)
        {
            lock (_lockingRegistrationEvents)
            {
                foreach (HmiEventsEnum e in ListenedEvents)
                {
                    switch (e)
                    {
                        case HmiEventsEnum.ShortPressureKeyScanDown:
                        case HmiEventsEnum.ShortPressureKeyScanUp:
                        case HmiEventsEnum.ShortPressureKeyCancel:
                        case HmiEventsEnum.ShortPressureKeyTel:
                        case HmiEventsEnum.ShortPressureKeySource:
                        case HmiEventsEnum.ShortPressureKeySpeak:
                            _HmiPanel.KeyUp -= new KeyEventHandler(_HmiPanel_KeyUp);
                            break; //We don't need to unregister all Hmi events. UI supports unique key registrations.
                        case HmiEventsEnum.SpeakingEnded:
                            _theSpeechDialog.Ended -=
                                new Microsoft.Automotive.Speech.SpeechDialogEndedEventHandler(_theSpeechDialog_Ended);
                            break;
                        case HmiEventsEnum.GrammarRecognized:
                            _theGrammar.Recognition -= new EventHandler(_theGrammar_Recognition);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Forwards any end of the speech dialog as SpeakingEnded; the end arguments are not
        /// inspected.
        /// </summary>
        private void _theSpeechDialog_Ended(object sender, SpeechDialogEndedEventArgs e)
        {
            if (UIEvent != null)
                UIEvent(HmiEventsEnum.SpeakingEnded);
        }

        /// <summary>
        /// Maps a released key to an event value and raises it. For example Key.Back gives
        /// ShortPressureKeyCancel. Key.Source and any key not listed keep NotValid, and UIEvent is
        /// still raised with that value.
        /// </summary>
        private void _HmiPanel_KeyUp(object sender, KeyEventArgs e)
        {
            lock(_lockingEventHandler)
            {
                // Resetting first means a key without a case never carries over the value from the
                // previous key.
                _theEvent = HmiEventsEnum.NotValid;

                Debug.WriteLine("Evento: "+e.Key.ToString());

                switch (e.Key)
                {
                    case Key.MenuUp:
                        _theEvent = HmiEventsEnum.ShortPressureKeyScanUp;
                        break;
                    case Key.MenuDown:
                        _theEvent = HmiEventsEnum.ShortPressureKeyScanDown;
                        break;
                    case Key.Back:
                        _theEvent = HmiEventsEnum.ShortPressureKeyCancel;
                        break;
                    case Key.AirCondition:
                        _theEvent = HmiEventsEnum.ShortPressureKeyTel;
                        break;
                    case Key.Source:
                        break;
                }

                // Raised while _lockingEventHandler is held, so the next key event waits until
                // every subscriber has returned.
                if (UIEvent != null)
                    UIEvent(_theEvent);
            }
        }

        public void ClearAllEvents()
        {
        }
    }
}
