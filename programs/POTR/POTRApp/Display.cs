/*
 * Drives a text display, status-line icon and speech beeps from one shared object. Callers write
 * text or resource messages, and scrolled text is animated by a UITimer whose tick handlers slide
 * a 14-character window across the padded string, raising ScrollEnded or ScrollAborted when done.
 * OnStartingUp must run first: it creates the window the tick handlers activate and subscribes to
 * speech and culture events that reload the HMI resources from which WriteMessage and
 * PlayBeepCallback look up entries. Beeps and grammar commits are marshalled onto the
 * application's UI context when one exists, and run directly on the caller's thread otherwise.
 */
using System;

using ELLEDEX.Automotive.StatusLine;
using Microsoft.Automotive;
using Microsoft.Automotive.Display;
using Microsoft.Automotive.Threading;
using Microsoft.Automotive.Speech;
using Microsoft.Automotive.Windows;


using Fenvilia.Convergence.Logging;


namespace POTRApp
{
    public sealed class Display
    {

        /// <summary>
        /// True requests the envelope icon on the status line and false clears it; any exception
        /// from the status-line service is logged and swallowed, so the caller never sees a
        /// failure.
        /// </summary>
        public void SetIconSms(bool bValue)
        {
            try
            {
                if (bValue)
                    ELLEDEX.Automotive.StatusLine.StatusLineService.RequestEnvelope();
                else
                    ELLEDEX.Automotive.StatusLine.StatusLineService.ClearEnvelope();

            }
            catch (Exception ex)
            {
                LogManager.WriteLine(" Exception [SetIconSms]" + ex.Message);
            }

        }


        #region Members

        /// <summary>
        /// Raised after every scroll finishes, whether it reached the end in EndScroll or was cut
        /// short by StopScroll.
        /// </summary>
        public event ScrollEndedEventHandler ScrollEnded;
        /// <summary>
        /// Raised only by StopScroll, immediately before ScrollEnded, so listeners can tell an
        /// abort from a natural end.
        /// </summary>
        public event ScrollAbortedEventHandler ScrollAborted;

        public string SpeechCulture
        {
            get
            {
                return _speechCulture;
            }
            set
            {
                _speechCulture = value;
            }
        }

        public static Display Instance
        {
            get
            {
                // Returns the one instance held by Nested, so every caller shares the same window,
                // timer and scroll state.
                return Nested.instance_Display;
            }
        }
        /// <summary>
        /// True from the moment ScrollText starts a timer until EndScroll or StopScroll resets the
        /// scroll state.
        /// </summary>
        public bool IsScrolling
        {
            get
            {
                return _bIsScrolling;
            }
        }
       
        /// <summary>
        /// Must run before any scroll tick, because the tick handlers call RequestActivation on the
        /// window created here.
        /// </summary>
        public void OnStartingUp()
        {
            this._mainWindow = new Window();

            Microsoft.Automotive.Speech.SpeechService.Started += new CultureChangedEventHandler(OnSpeechServiceStarted);
            Microsoft.Automotive.Speech.SpeechService.Shutdown += new EventHandler(OnSpeechServiceShutdown);
            // Every UI culture change reloads the HMI resources from the starting directory, so
            // message lookups in WriteMessage use the new culture's entries.
            Microsoft.Automotive.Windows.Application.Current.UICultureChanged += new CultureChangedEventHandler(Current_UICultureChanged);
            MenuManager.Instance.LoadHMIResource(Microsoft.Automotive.Windows.Application.Current.StartingDirectory);
        }

        void Current_UICultureChanged(object sender, CultureChangedEventArgs e)
        {
            MenuManager.Instance.LoadHMIResource(Microsoft.Automotive.Windows.Application.Current.StartingDirectory);
        }

        /// <summary>
        /// On each speech start this records the culture name, reloads resources, replaces the beep
        /// dialog and adds Busy and Idle handlers.
        /// </summary>
        void OnSpeechServiceStarted(object sender, CultureChangedEventArgs e)
        {
            // The culture of the SpeechService has been updated
            this.SpeechCulture = e.Culture.Name;
            // The following makes sure that the Speech can start once it is idle, after timing out
            MenuManager.Instance.LoadHMIResource(Microsoft.Automotive.Windows.Application.Current.StartingDirectory);
            _BeepDialog = new SpeechDialog();

            Microsoft.Automotive.Speech.SpeechService.Busy += new EventHandler(SpeechService_Busy);
            Microsoft.Automotive.Speech.SpeechService.Idle += new EventHandler(SpeechService_Idle);

        }

        void OnSpeechServiceShutdown(object sender, EventArgs e)
        {
        }




        public bool UserIsInteracting
        {
            get
            {
                return _bUserIsWorking;
            }
            set
            {
                _bUserIsWorking = value;
            }
        }



        /// <summary>
        /// Idle is the only place the code shown clears UserIsInteracting; Busy merely logs.
        /// </summary>
        void SpeechService_Idle(object sender, EventArgs e)
        {
            LogManager.WriteLine(" -- SONO IDLE");
            UserIsInteracting = false;
        }

        void SpeechService_Busy(object sender, EventArgs e)
        {
            LogManager.WriteLine(" -- SONO BUSY");
        }
        #endregion
        #region Methods

        public void WriteString(string Text, DisplayMode Mode)
        {
            WriteString(Text, Mode, null, "");
        }

        /// <summary>
        /// Only SCROLLED mode produces output; STATIC returns without writing anything. A template
        /// selects the template-based tick handler, which writes TxtParameter beside each scroll
        /// window.
        /// </summary>
        public void WriteString(string Text, DisplayMode Mode, DisplayMessage DisplayTemplate, string TxtParameter)
        {
            if (DisplayTemplate == null)
            {
                if (Mode == DisplayMode.SCROLLED)
                    ScrollText(Text);
            }
            else
            {
                if (Mode == DisplayMode.SCROLLED)
                    ScrollText(Text, DisplayTemplate, TxtParameter);
            }
        }
        /// <summary>
        /// MessageID keys into the HMI panel's resources viewed as a Hashtable. SCROLLED scrolls
        /// the message text and then calls Update on the message, while any other mode writes the
        /// message once through TryWrite with no arguments.
        /// </summary>
        public void WriteMessage(string MessageID, DisplayMode Mode)
        {
            if (Mode == DisplayMode.SCROLLED)
            {
                //scorrimento
                ScrollText(((DisplayMessage)((System.Collections.Hashtable)MenuManager.Instance.HMIPanel.Resources)[MessageID]).GetText());
                ((DisplayMessage)((System.Collections.Hashtable)MenuManager.Instance.HMIPanel.Resources)[MessageID]).Update();
            }
            else
                ((DisplayMessage)((System.Collections.Hashtable)MenuManager.Instance.HMIPanel.Resources)[MessageID]).TryWrite(new object[0]);
        }
        /// <summary>
        /// Unlike EndScroll, this checks the timer for null, so it is safe to call before any
        /// scroll has started. It raises ScrollAborted and then ScrollEnded even when nothing was
        /// scrolling.
        /// </summary>
        public void StopScroll()
        {
            if (_ScrollTimer != null && _ScrollTimer.IsEnabled)
            {
                _ScrollTimer.Stop();
                _ScrollTimer.IsEnabled = false;
            }
            _iScrCount = 0;
            _stringToScroll = "";
            _bIsScrolling = false;


            //notifica esterna
            EventArgs args = new EventArgs();
            if (ScrollAborted != null)
                ScrollAborted.Invoke(args);

            //notifica esterna
            if (ScrollEnded != null)
                ScrollEnded.Invoke(args);
        }


        public void SetMainWindow(Window newWindow)
        {
            this._mainWindow = newWindow;
        }

        #endregion



        #region Private

        /// <summary>
        /// Only reached from the tick handlers, so the timer is known to exist here; it resets the
        /// counter, text and flag and raises ScrollEnded alone.
        /// </summary>
        private void EndScroll()
        {
            if (_ScrollTimer.IsEnabled)
            {
                _ScrollTimer.Stop();
                _ScrollTimer.IsEnabled = false;
            }
            _iScrCount = 0;
            _stringToScroll = "";
            _bIsScrolling = false;

            //notifica esterna
            EventArgs args = new EventArgs();
            if (ScrollEnded != null)
                ScrollEnded.Invoke(args);
        }
        private void ScrollText(string Text)
        {
            ScrollText(Text, null, "");
        }
        /// <summary>
        /// Any running scroll is replaced: the old timer is stopped and a new timer is created with
        /// interval 150, so ticks restart from index 0 with the new text.
        /// </summary>
        private void ScrollText(string Text, DisplayMessage DispTemplate, string TxtParameter)
        {
            _stringToScroll = Text;
            _iScrCount = 0;
            _bIsScrolling = true;

            if (_ScrollTimer != null)
                _ScrollTimer.Stop();
            _ScrollTimer = new UITimer(150);

            if (DispTemplate == null)
                _ScrollTimer.Tick += new EventHandler(ScrollString);
            else
            {
                // The template and its parameter are kept in fields because the tick handler
                // receives no arguments beyond the timer's own.
                _Scroll4LinesTemp = DispTemplate;
                _Txt4LinesParameter = TxtParameter;
                _ScrollTimer.Tick += new EventHandler(ScrollString4Lines);
            }

            _ScrollTimer.IsEnabled = true;
            _ScrollTimer.Start();
        }

        /// <summary>
        /// Each tick shows TmpSr.Substring(_iScrCount, 14) through the template, writing the
        /// parameter and the window as two values. For a 2-character text, ticks run at indices 0
        /// to 15, and the tick at 15 (13 + 2) shows the window and then calls EndScroll. If the
        /// window runs past the padded string, the Substring exception is logged and the scroll
        /// ends.
        /// </summary>
        private void ScrollString4Lines(object sender, object stateInfo)
        {
            string ScrStr = string.Empty;
            // The spaces on both sides make the text enter from the right and leave on the left;
            // the end bound 13 + LengthTS depends on the length of this padding.
            string TmpSr = "             " + _stringToScroll + "              ";

            if (VprManager.Instance.Device == "HEAVY")
                TmpSr = TmpSr.Replace(' ', ' ');
            else
                TmpSr = TmpSr.Replace(' ', ' ');

            int LengthTS = _stringToScroll.Length;

            try
            {
                ScrStr = TmpSr.Substring(_iScrCount, 14);

                _mainWindow.RequestActivation();
                _Scroll4LinesTemp.Write(new object[] { _Txt4LinesParameter, ScrStr });

                if (_iScrCount >= (13 + LengthTS))
                {
                    EndScroll();
                }
                else
                    _iScrCount++;

            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[Display::ScrollString] Exception: " + ex.Message);

                EndScroll();
            }
        }
        /// <summary>
        /// Metodo privato atttivato dal timer per lo scorrimento del testo
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="stateInfo"></param>
        private void ScrollString(object sender, object stateInfo)
        {
            string ScrStr = string.Empty;
            string TmpSr = "             " + _stringToScroll + "              ";

            if (VprManager.Instance.Device == "HEAVY")
                TmpSr = TmpSr.Replace(' ', ' ');
            else
                TmpSr = TmpSr.Replace(' ', ' ');

            int LengthTS = _stringToScroll.Length;

            try
            {
                _DispConfig = new DisplayConfig(InformationLayoutType.IBOX1);
                _ScrollDispMsg = new DisplayMessage();
                _ScrollDispMsg.Configs.Add(_DispConfig);

                ScrStr = TmpSr.Substring(_iScrCount, 14);
                _DispConfig.Lines.Add(new DisplayLine(ScrStr));
                _mainWindow.RequestActivation();
                _ScrollDispMsg.Write(new object[0]);

                // The window at index 13 + LengthTS is still shown before EndScroll, so a text of
                // length L produces L + 14 ticks.
                if (_iScrCount >= (13 + LengthTS))
                {
                    EndScroll();
                }
                else
                    _iScrCount++;

            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[Display::ScrollString] Exception: " + ex.Message);

                EndScroll();
            }

        }

        /// <summary>
        /// Plays the earcon whose speech resource key is earconSrAsleep, running the callback on
        /// the UI context when one exists.
        /// </summary>
        public void PlayBeep()
        {

            try
            {
                LogManager.WriteLine("[Display::PlayBeep] !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! BEEEP ");

                if (Microsoft.Automotive.Windows.Application.Current.Context == null)
                    PlayBeepCallback("earconSrAsleep");
                else
                    Microsoft.Automotive.Windows.Application.Current.Context.Invoke(new UIContextOperationCallback(PlayBeepCallback), "earconSrAsleep");
                
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[Display::PlayBeep] Exception: " + ex.Message);
            }
        }


        /// <summary>
        /// Same path as PlayBeep but with the resource key 3earconSrAsleep.
        /// </summary>
        public void PlayTritticoBeep()
        {

            try
            {

                if (Microsoft.Automotive.Windows.Application.Current.Context == null)
                    PlayBeepCallback("3earconSrAsleep");
                else
                    Microsoft.Automotive.Windows.Application.Current.Context.Invoke(new UIContextOperationCallback(PlayBeepCallback), "3earconSrAsleep");
                

            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[Display::PlayBeep] Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// arg is a key into the speech panel's resources, and the string found there feeds the
        /// Announcer. While the beep dialog is running, its queue is cleared, the announcement is
        /// enqueued and an Ended handler is added that hides the main window; otherwise the
        /// announcement goes to the speech service at background priority. The call then blocks its
        /// thread for 500 ms. The key is returned on every path, including when there is no speech
        /// panel or an exception is logged.
        /// </summary>
        public object PlayBeepCallback(object arg) {
            string sarg = arg.ToString();
            if (MenuManager.Instance.SpeechPanel == null)
                return arg;
            try
            {
                Announcer _playBeepEcho = new Announcer((string)MenuManager.Instance.SpeechPanel.Resources[sarg]);

                if (_BeepDialog == null)
                    _BeepDialog = new SpeechDialog();

                if (_BeepDialog.IsRunning)
                {
                    _BeepDialog.ClearQueue();
                    _BeepDialog.Enqueue(_playBeepEcho, true );
                    _BeepDialog.Ended += new SpeechDialogEndedEventHandler(BeepDialog_Ended);
                }
                else
                    SpeechService.Enqueue(_playBeepEcho, SpeechPriority.BACKGROUND);

                // Wait a while
                System.Threading.Thread.Sleep(500);


                return arg;
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[Display::PlayBeepCallback] Exception: " + ex.Message);
                return arg;
            }
        }

        private void BeepDialog_Ended(object sender, SpeechDialogEndedEventArgs e)
        {
            this._mainWindow.Hide();
        }

        /// <summary>
        /// Commits on the UI context when one exists, and otherwise directly on the calling thread.
        /// </summary>
        public void SafeGrammarCommit(Grammar GrammarToCommit)
        {
            if (Microsoft.Automotive.Windows.Application.Current.Context == null)
                GrammarCommitCallback(GrammarToCommit);
            else
                Microsoft.Automotive.Windows.Application.Current.Context.Invoke(new UIContextOperationCallback(GrammarCommitCallback), GrammarToCommit);
        }

        /// <summary>
        /// Returns the grammar after a successful commit and null when the commit throws. An
        /// argument that is not a Grammar becomes null through the as cast, so Commit fails and
        /// that failure is logged the same way.
        /// </summary>
        private object GrammarCommitCallback(object arg)
        {
            try
            {
                Grammar local_arg = arg as Grammar;

                local_arg.Commit();

                return arg;
            }
            catch (Exception ex)
            {
                LogManager.WriteLine("[Display::GrammarCommitCallback] Exception: " + ex.Message);
                return null;
            }
            
        }

        #endregion

        #region Config
        public enum DisplayMode { STATIC, SCROLLED };

        public delegate void ScrollAbortedEventHandler(EventArgs e);
        public delegate void ScrollEndedEventHandler(EventArgs e);
        #endregion

        #region Declarations

        private Window _mainWindow;
        private string _stringToScroll;
        private DisplayMessage _ScrollDispMsg;
        private DisplayMessage _Scroll4LinesTemp;
        private string _Txt4LinesParameter;
        private DisplayConfig _DispConfig;
        private UITimer _ScrollTimer;
        private SpeechDialog _BeepDialog;
        private string _speechCulture;

        /// <summary>
        /// Index of the first character of the current 14-character window in the padded scroll
        /// string; it is reset to 0 at each scroll start and end.
        /// </summary>
        private int _iScrCount = 0;
        private bool _bUserIsWorking = false;
        private bool _bIsScrolling = false;

        #endregion

    }


}
