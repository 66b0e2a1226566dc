/*
 * Repeatedly signals key-off activity to the power notifications API for a given number of
 * seconds. Start launches one background thread that signals every two seconds and counts the
 * timer down by two. A later Start or Continue resets the timer to extend the period, and Stop
 * ends it. OnKeepAliveEnd is raised when the countdown runs out on its own, but not after Stop.
 */
using System;
using System.Threading;
using Fenvilia.Convergence.Logging;
using Microsoft.Automotive.Power;

namespace BRARITIA.Utils
{

    public class KeepAlive
    {
        public static event VoidEventHandler OnKeepAliveEnd;
        private static Thread thKeepAlive;
        private static bool IsStarted = false;
        /// <summary>
        /// Both in seconds: Timer is the time remaining and TimeOut the value Continue restores.
        /// </summary>
        private static int TimeOut, Timer; 
        /// <summary>
        /// Imposta anche il KeepAlive di sistema
        /// </summary>
        /// <param name="Time"></param>
        public static void Start(int Time)
        {
            // Timer is set before the IsStarted check, so a thread already running picks up the
            // new period too.
            TimeOut = Time;
            Timer = TimeOut;
            if (!IsStarted)
            {
                thKeepAlive = new Thread(new ThreadStart(KeepAliveMethod));
                thKeepAlive.IsBackground = true;
                thKeepAlive.Start();
                LogManager.WriteLine("[KeepAlive::Start] Started******");
                IsStarted = true;
            }
            else
            {
                Continue();
            }
        }
        #region PRIVATE_MEMBERS

        private static void KeepAliveMethod()
        {

            // Odd periods overshoot: Start(5) counts 5, 3, 1 and ends at -1, still above -20, so
            // the end event fires.
            while (Timer > 0)
            {
                LogManager.WriteLine("[KeepAlive::KeepAliveMethod] Timer: " + Timer +" Seconds");
                AutomotivePowerNotifications.SetKeyOffActivityEvent();
                Thread.Sleep(2000);
                Timer -= 2;
            }
            try
            {
                // Stop sets -20 and the loop may subtract 2 more, giving -20 or -22; both fail
                // this test, so a stopped countdown raises no event.
                bool b = (OnKeepAliveEnd != null) && Timer > -20;
                if (b)
                    OnKeepAliveEnd();
            }
            catch (Exception e)
            {
                LogManager.WriteLine("[KeepAlive::KeepAliveMethod] Excepton: " + e.Message);
            }
            // Cleared last so that a later Start creates a new thread.
            IsStarted = false;
        }
        public static void Continue()
        {
            Timer = TimeOut;
        }
        public static void Stop()
        {
            Timer = -20;
        }
        #endregion
    }
}
