/*
 * Loads a state machine from an XML file and runs it against HMI and speech events.
 * ParseXmlMachine builds State objects, each holding Transitions keyed by event name, and finds
 * the subclass whose action methods will be invoked by reflection. Run picks the initial state,
 * creates an EventTranslator, registers that state's events and feeds the starting event through
 * the same handler used for UI events. For each event the handler finds the matching transition
 * and unregisters the current listeners. It then calls the named action with parameters split from
 * the XML, maps the returned string to the next state, and registers that state's events. The
 * constructor must run first, then ParseXmlMachine, then Run.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Collections.Generic;
// for threads
using System.Threading;

// For processing speech
using Microsoft.Automotive.Speech;
using Microsoft.Automotive.Display;

// Used for windows functions
using Microsoft.Automotive.Windows;

// For HMI functions
using Microsoft.Automotive.Windows.Controls;
using Microsoft.Automotive.Shell;

// For keyboard events


namespace Fenvilia.Convergence.HmiMachine
{
    /// <summary>
    /// A machine state: a name, an id taken from a counter shared by all instances, and its
    /// outgoing transitions in the order they were added.
    /// </summary>
    internal class State
    {
        // Internal static number. Used for assigning at new state
        private static int _internalUniqueId = 0;

        // And objet for locking static member
        private static object _UidLock = new object();

        // State's properties
        private List<Transition> _transitionsList;
        private int _Uid;
        private string _name;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public int UniqueId
        {
            get { return _Uid; }
        }
        
        // Class constructor
        public State(string StateName)
        {
            // Lock the static member (in case of multi-thread program)
            lock (_UidLock)
            {
                // Ids start at 0 and rise by one per construction across the whole process, so the
                // placeholder state created in ParseXmlMachine also consumes an id.
                _Uid = _internalUniqueId;
                _internalUniqueId++;

                _name = StateName;
            }

            _transitionsList = new List<Transition>();
        }

        public void AddTransition(Transition t)
        {
           _transitionsList.Add(t);
        }

        /// <summary>
        /// Builds one entry per transition, in insertion order, by translating each event name; two
        /// transitions on the same event yield that event twice. Example: transitions on events
        /// named A and B give a two-element array.
        /// </summary>
        public HmiEventsEnum[] GetListenedEvents()
        {
            int Counter = 0;

            HmiEventsEnum[] hee = new HmiEventsEnum[_transitionsList.Count];

            foreach(Transition t in _transitionsList)
                {
                    hee[Counter++] = EventTranslator.EventFromName(t.InEventName);
                }

            return hee;
        }

        /// <summary>
        /// The first transition whose translated event matches wins. When none matches, a fresh
        /// Transition with ActionName "" is returned, and the event handler reads that empty name
        /// as "no transition here".
        /// </summary>
        public Transition GetTransitionFromEvent(HmiEventsEnum EventToFind)
        {
            foreach (Transition t in _transitionsList)
            {
                if (EventTranslator.EventFromName(t.InEventName) == EventToFind)
                {
                    return t;
                }
            }

            Transition EmptyTransition = new Transition();
            EmptyTransition.ActionName = "";

            return EmptyTransition;
        }
    }

    public class Action
    {
        public Action()
        {
        }
    }

    /// <summary>
    /// Wraps the translated HMI event; the event handler builds one for each event it receives.
    /// </summary>
    public class EngineEventArgs : System.EventArgs
    {
        private HmiEventsEnum _eventTranslated;
        public HmiEventsEnum EngineEvent { get { return _eventTranslated; } }

        public EngineEventArgs(HmiEventsEnum e)
        {
            _eventTranslated = e;
        }
    }

    /// <summary>
    /// The constructor is protected, so instances come from subclasses, and the action methods
    /// named in the XML are looked up on that subclass type.
    /// </summary>
    public class Engine
    {

        private NonVisualPanel _SpeechPanel;
        private NonVisualPanel _HmiPanel;
        private EventTranslator _theET;
        private Window _mainWindow;

        // Machine's properties
        private string _assemblyName;
        private Assembly _assembly;
        private State _currentState;
        
        private Object _obj;
        private Type _reflectedType;

        private Mutex _speechMutex;
        private Object _lockingDialog;
        private SpeechDialog _theSpeechDialog;
        private Grammar _theGrammar;

        private List<State> _listOfStates;

       
        public delegate void EngineEventHandler(object sender, EngineEventArgs e);
        public event EngineEventHandler EngineEvent;

        public EventTranslator ET { get { return _theET; } }

        /// <summary>
        /// Reads the XML sequentially and keeps a current state and current transition that later
        /// elements attach to. Element order therefore matters: State, then Transition, then
        /// Action, then ResultingState. End tags have no attributes, so they reach the else
        /// branches and change nothing.
        /// </summary>
        public void ParseXmlMachine(string FileName)
        // This method parse the state machine definition. 
        {
            if (!File.Exists(FileName)) throw new Exception("No State machine XML file found");

         //Get the State machine description file

            StreamReader theReader = new StreamReader(FileName,false);
            XmlTextReader xmltr = new XmlTextReader(theReader);
            // With no resolver, external entities and DTDs referenced by the file are not fetched.
            xmltr.XmlResolver = null;

            // Placeholder so that an Action before any State has something to attach to; this
            // state is never put in _listOfStates, so such transitions are unreachable.
            State currState = new State("null");
            Transition currState_Transition = new Transition();
            currState_Transition.ResultingStateDictionary = new Dictionary<string, string>();

            bool hadAssemblyName = false;

            while (xmltr.Read())
            {

                if (xmltr.Name != "")
                {
                    switch (xmltr.Name)
                    {

                        case "StateMachineDescription":
                            if (xmltr.HasAttributes)
                            {
                                // Only the first StateMachineDescription element with attributes
                                // sets the name; the name is only logged, and the type search
                                // below uses the calling assembly.
                                if (!hadAssemblyName)
                                {
                                    _assemblyName = xmltr.GetAttribute("MachineAssemblyName");
                                    System.Diagnostics.Debug.WriteLine("StateMachineDescription: MachineAssemblyName = " + _assemblyName);
                                    hadAssemblyName = true;
                                }
                            }
                            else
                                xmltr.MoveToElement();

                            continue;

                        case "State":
                            if (xmltr.HasAttributes)
                            {
                                string StateName = xmltr.GetAttribute("NameOfState");
                                System.Diagnostics.Debug.WriteLine("State: StateName = " + StateName);

                                // Every following Transition attaches to this state until the next
                                // State element.
                                currState = new State(StateName);
                                _listOfStates.Add(currState);

                            }
                            else
                                xmltr.MoveToElement();

                            continue;

                        case "Transition":
                            if (xmltr.HasAttributes)
                            {
                                // The transition is created here but only added to the state when
                                // its Action element is read. A Transition without an Action is
                                // never added, and one with two Actions is added twice.
                                currState_Transition = new Transition();

                                currState_Transition.InEventName = xmltr.GetAttribute("EventOccurred");
                                System.Diagnostics.Debug.WriteLine("\tTransition: EventOcurred = " + currState_Transition.InEventName);
                                currState_Transition.ResultingStateDictionary = new Dictionary<string, string>();
                            }
                            else
                                xmltr.MoveToElement();

                            continue;

                        case "Action":
                            if (xmltr.HasAttributes)
                            {
                                currState_Transition.ActionName = xmltr.GetAttribute("FunctionName");
                                currState_Transition.ActionParameterName = xmltr.GetAttribute("Parameter");
                                System.Diagnostics.Debug.WriteLine("\t\tAction: " + currState_Transition.ActionName + " Parameter = " + currState_Transition.ActionParameterName);

                                // The same object is added, so ResultingState elements read after
                                // the Action still fill this transition's dictionary.
                                currState.AddTransition(currState_Transition);
                                
                            }
                            else
                                xmltr.MoveToElement();

                            continue;

                        case "ResultingState":
                            if (xmltr.HasAttributes)
                            {
                                // Maps an action's return string to the trimmed text of the
                                // element, e.g. ActionReturnValue="Ok" with text " Menu " gives Ok
                                // → Menu. Dictionary.Add throws on a repeated key within one
                                // transition or a missing attribute.
                                string Parameter = xmltr.GetAttribute("ActionReturnValue");
                                xmltr.MoveToContent();
                                string ResultingState = xmltr.ReadString();
                                ResultingState = ResultingState.Trim();

                                System.Diagnostics.Debug.WriteLine("\t\t\tResultingState: Par = " + Parameter + " ResultingState = " + ResultingState);
                                
                                currState_Transition.ResultingStateDictionary.Add(Parameter, ResultingState);
                            }
                            else
                                xmltr.MoveToElement();
                            continue;
                    }
                }
            }

            xmltr.Close();
            xmltr = null;

            theReader.Close();
            theReader = null;

            // This is the assembly of the method that called ParseXmlMachine, so that caller
            // should live in the assembly defining the Engine subclass.
            _assembly = Assembly.GetCallingAssembly();

            Type[] t = _assembly.GetTypes();

                     
            // Takes the first type whose direct base type is named "Engine"; deeper subclasses do
            // not match, and if none is found _reflectedType stays null.
            foreach (Type y in t)
            {
                if (y.BaseType != null && y.BaseType.Name == "Engine")
                {
                    _reflectedType = y;
                    break;
                }
            }

            // Actions are invoked on this instance, so overrides in the subclass take effect.
            _obj = this;

            // These calls store the same panels again, while SetMainWindow ignores its argument
            // and replaces the window with a new one showing the HMI panel.
            SetHmiPanel(_HmiPanel);
            SetSpeechPanel(_SpeechPanel);
            SetMainWindow(_mainWindow);
        }

        // Private member containing the state when the speech recognition engine is busy.


        bool _speechBusy = false;

        // Engine File constructor
        protected Engine(NonVisualPanel SpeechPanel, NonVisualPanel HmiPanel)
        {
            // Store the method containing the speech panel
            _SpeechPanel = SpeechPanel;
            // The window hosts the HMI panel and is activated at once so it can receive keyboard
            // events.
            _HmiPanel = HmiPanel;

            // Generate a window and a panel for handling the keyboard events
            _mainWindow = new Window();
            _mainWindow.Content = _HmiPanel;
            _mainWindow.RequestActivation();

            _listOfStates = new List<State>();
            _lockingDialog = new Object();

            // A SpeechDiaog must be started
            _theSpeechDialog = new SpeechDialog();                
        }

        /// <summary>
        /// Requires ParseXmlMachine to have filled _listOfStates. If no state has the given name,
        /// _currentState stays as it was (null on a first run), and GetListenedEvents then throws.
        /// </summary>
        public void Run(string InitialState, HmiEventsEnum StartingEvent)
        {
            // Find the State where to start
            foreach (State s in _listOfStates)
            {  
                if (InitialState == s.Name)
                {
                    _currentState = s;
                    break;
                }

            }

            _theET = new EventTranslator(_SpeechPanel,_HmiPanel,_theSpeechDialog,_theGrammar);
            _theET.RegisterNeededEvents(_currentState.GetListenedEvents());
            // Removing before adding keeps a single subscription of the handler on this
            // translator.
            _theET.UIEvent -= _theET_UIEvent;
            _theET.UIEvent += _theET_UIEvent;

            System.Diagnostics.Debug.WriteLine("Starting State: " + _currentState.Name);
            // The starting event is processed synchronously, so the first action runs before Run
            // returns.
            FireEvent(StartingEvent);
        }
                       
        /// <summary>
        /// Detaches the handler and drops the translator; Run creates a new one if called again.
        /// </summary>
        public void Stop()
        {
            _theET.UIEvent -= _theET_UIEvent;
            _theET = null;
        }

        /// <summary>
        /// When the action result is not a key, TryGetValue leaves StateName null, and
        /// GetStateFromName normally returns null. Example: with {Ok: Menu}, "Ok" gives the Menu
        /// state and "Error" gives null, which ends the machine.
        /// </summary>
        private State GetStateFromActionResult(Transition t,string ActionResult)
        {
            string StateName;
            t.ResultingStateDictionary.TryGetValue(ActionResult, out StateName);

            return GetStateFromName(StateName);
        }

        private State GetStateFromName(string StateName)
        {
            foreach (State st in _listOfStates)
            {
                if (StateName == st.Name) return st;
            }
   
            return null;
        }

        public void FireEvent(HmiEventsEnum EventToBeFired)
        {
            _theET_UIEvent(EventToBeFired);
        }

        /// <summary>
        /// Trims only spaces at both ends and splits on ',' or '|', keeping inner spaces. Example:
        /// " a,b|c " gives {"a","b","c"}; "a, b" gives {"a"," b"}. The element count must equal the
        /// action's parameter count or Invoke throws.
        /// </summary>
        private Object[] GetParametersNameOfAction(Transition t)
        {
            string StringReceived = t.ActionParameterName;
            string ReducedString = StringReceived.Trim(new Char[] { ' ' });

            string[] ObjectParNames = ReducedString.Split(new Char[] { ',', '|' });

            return ObjectParNames;
        }
        
        /// <summary>
        /// The translator raises this handler for UI events, and FireEvent calls it directly, so
        /// both paths share the same transition logic.
        /// </summary>
        private void _theET_UIEvent(Object UIEventParameter)
        // Every time there is a UI event the state machine handles that event:
        {
            // Get the event that actually occurred and the EventArgs, for the event handling
           HmiEventsEnum CatchedEvent = (HmiEventsEnum)UIEventParameter;
           EngineEventArgs EngineEventParameters = new EngineEventArgs(CatchedEvent);

            // Got an (HMI)Event
            System.Diagnostics.Debug.WriteLine("Machine event received: " + CatchedEvent);

            // Check if the event we needed to handle is between the ones allowed in the state
            // In positive case do:
            //  -Remove all listeners for the current State

            Transition t = _currentState.GetTransitionFromEvent(CatchedEvent);
            // An empty name is the marker from GetTransitionFromEvent for an event the current
            // state does not handle; the event is then only logged.
            if (t.ActionName != "")
            {
                // Unregister the listeners for the current example in order to prevent blocking during the transition phase
                _theET.UnregisterNeededEvents(_currentState.GetListenedEvents());

                // Call the action
                Object[] ObjectParNames = GetParametersNameOfAction(t);

                // Looks up a public method by name only; overloads sharing the name make GetMethod
                // throw.
                MethodInfo mi = _reflectedType.GetMethod(t.ActionName);
                // Actions must return a string, because the result is the key into the
                // transition's ResultingStateDictionary.
                string ActionResult = (string)mi.Invoke(_obj, ObjectParNames);

                // Get by the associative array the next state
                State NextState = GetStateFromActionResult(t, ActionResult);

                // Machine can handle the event
                //  If the resulting state is different from the one expressed in the state machine then:
                if (NextState != null)
                {
                    // The new state's events are registered only after the switch, so the machine
                    // listens only for what the new state handles.
                    _currentState = NextState;
                    // Set the listener for the next state
                    _theET.RegisterNeededEvents(_currentState.GetListenedEvents());
                    System.Diagnostics.Debug.WriteLine("Going to state " + _currentState.Name);
                }
                else
                {
                    // Got an undefined state, exit the machine
                    System.Diagnostics.Debug.WriteLine("Exiting machine");
                    // A result with no matching ResultingState ends the machine: no listeners are
                    // registered again.
                    _currentState = null;


                }
            }
            else
            {
                // Machine cannot handle the event
                System.Diagnostics.Debug.WriteLine("No transition for event " + CatchedEvent + " in state " + _currentState.Name);
            }
              
        }

        
        public void SetHmiPanel(NonVisualPanel HmiPanel)
        {
            _HmiPanel = HmiPanel;
        }

        public void SetSpeechPanel(NonVisualPanel SpeechPanel)
        {
            _SpeechPanel = SpeechPanel;
        }

        /// <summary>
        /// Builds a new window showing the current HMI panel each time.
        /// </summary>
        public void SetMainWindow(Window MainWindow)
        {
            _mainWindow = new Window();
            _mainWindow.Content = _HmiPanel;
        }

        // Virtually Action methods, to be overridden by the custom made class
        public virtual string PlayTTS(string SpeechPanelResourceName)
        {
            // The named speech panel resource is cast to string and used as the text to speak.
            Announcer VoiceObject = new Announcer((string)_SpeechPanel.Resources[SpeechPanelResourceName]);
            

            // Activate the window for TTS to be played (window has no graphic element).
            _mainWindow.RequestActivation();
            // Enqueues and starts the dialog, then returns "Ok" without waiting for speech to
            // finish.
            _theSpeechDialog.Enqueue(VoiceObject, true);
            _theSpeechDialog.Start();

            System.Diagnostics.Debug.WriteLine("PlayTTS: " + SpeechPanelResourceName);                            
            return "Ok";
        }

        public virtual string WaitForGrammarRecognition(string SpeechPanelResourceName)
        {
            // Commits the named grammar, activates its rule and turns on recognition, returning
            // "Ok" right after activation.
            Grammar theGrammar = (Grammar)_SpeechPanel.Resources[SpeechPanelResourceName];

            theGrammar.Commit();
            theGrammar.ActivateRule(1);

            SpeechService.ActivateSR();
  
            return "Ok";
        }

        /// <summary>
        /// Needs two parameters, so the XML Parameter holds two names, e.g. "Msg1,Voice1".
        /// </summary>
        public virtual string PrintDisplayAndStartTTS(string HmiPanelResourceName, string SpeechPanelResourceName)
        {
            string ReturnValue = "Error";
            try
            {
                _mainWindow.RequestActivation();
                DisplayMessage MessageToDisplay = (DisplayMessage)_HmiPanel.Resources[HmiPanelResourceName];
                MessageToDisplay.TryWrite();

                // Set before the speech steps, so a failure while speaking still returns "Ok", and
                // only a display failure returns "Error".
                ReturnValue = "Ok";
                System.Diagnostics.Debug.WriteLine("PrintDisplay: " + HmiPanelResourceName);

                string SpokenString = string.Empty; 
                SpokenString = (string)_SpeechPanel.Resources[SpeechPanelResourceName];
                Announcer VoiceObject = new Announcer(SpokenString);
                _theSpeechDialog.Enqueue(VoiceObject, true);
                _theSpeechDialog.Start();

                System.Diagnostics.Debug.WriteLine("PlayTTS: " + SpeechPanelResourceName);
                                           
            }
            catch (Exception ex)
            {
                    System.Diagnostics.Debug.WriteLine("Exception PrintDisplay: " + ex.Message);                
            }

            return ReturnValue;
        }
        /// <summary>
        /// Returns "Error" if the lookup, cast or write throws, letting the XML route that outcome
        /// to a different state via ActionReturnValue="Error".
        /// </summary>
        public virtual string PrintDisplay(string HmiPanelResourceName)
        {
            string ReturnValue = "Error";
            try
            {               
                _mainWindow.RequestActivation();
                DisplayMessage MessageToDisplay = (DisplayMessage)_HmiPanel.Resources[HmiPanelResourceName];
                MessageToDisplay.TryWrite();

                ReturnValue = "Ok";
                System.Diagnostics.Debug.WriteLine("PrintDisplay: " + HmiPanelResourceName);                
            }
            catch (Exception ex)
            {
                    System.Diagnostics.Debug.WriteLine("Exception PrintDisplay: " + ex.Message);
            }

            return ReturnValue;
        }
        /// <summary>
        /// Takes one string, so its transition still needs a Parameter value that splits into one
        /// element.
        /// </summary>
        public virtual string DoNothing(string s)
        {
            System.Diagnostics.Debug.WriteLine("DoNothing");
            
            return "Ok";
            
        }
        /// <summary>
        /// Returns "Ok" on every path, including after a caught exception, so the next state does
        /// not depend on whether hiding succeeded.
        /// </summary>
        public virtual string ClearAndExitMenu(string s)
        {
            try
            {

                _mainWindow.RequestActivation();

                MainMenu.Current.Show(false, false);

                _mainWindow.Hide();
                System.Diagnostics.Debug.WriteLine("ClearAndExitMenu");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Exception ClearAndExitMenu: " + ex.Message);
            }
            return "Ok";

       }

 
    }

 }
