using System;
using System.Threading;
using Microsoft.Automotive;
using Microsoft.Automotive.DigitalIO;
using Microsoft.Automotive.Power;
using Fenvilia.Convergence.Logging;

namespace PowerButtonManager
{
        internal class PowerButton
        {
            //Declaration and handling of events
            private static PowerButtonEventHandler powerButtonEvent;
            public static event PowerButtonEventHandler OnPowerButton 
            {
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
                add
                {
                    powerButtonEvent += value;
                }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
                remove
                {
                    powerButtonEvent -= value;
                }
            }

            private static bool _bRunning = false;
            public static bool bRunning { get { return _bRunning; } }

            private static bool bExitThread;
            private static Thread PowerButtonController;
            
            private static PowerStateNotificationTrigger PSNtrigger;
            private static PowerButtonNotificationTrigger PBNtrigger;
            
            /// <summary>
            /// Method to start the monitoring of the Power Button
            /// </summary>
            /// <param name="TypeOfTrigger">  Desired Power Button State functionality</param>
            /// <param name="PowerState">   Power State at which the event must be notified</param>
            /// <returns></returns>
            public static bool Start(PowerButtonNotificationTrigger TypeOfTrigger, PowerStateNotificationTrigger PowerState)
            {
                PBNtrigger = TypeOfTrigger;
                PSNtrigger = PowerState;

                if (!_bRunning)
                {
                    try
                    {
                        PowerButtonController = new Thread(PowerButtonThread);
                        PowerButtonController.IsBackground = true;
                        bExitThread = false;
                        PowerButtonController.Start();
                        _bRunning = true;
                        LogManager.WriteLine("[PowerButton::Start]******************************");
                        LogManager.WriteLine("[PowerButton::Start]     Power Button Started     ");
                        LogManager.WriteLine("[PowerButton::Start]******************************");
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                    return false;

            }

            /// <summary>
            /// Method to stop the monitoring of the Power Button
            /// </summary>
            public static bool Stop()
            {
                if (_bRunning)
                {
                    try
                    {
                        bExitThread = true;
                        PowerButtonController.Join();
                        _bRunning = false;
                        LogManager.WriteLine("[PowerButton::Stop]******************************");
                        LogManager.WriteLine("[PowerButton::Stop]     Power Button Stopped     ");
                        LogManager.WriteLine("[PowerButton::Stop]******************************");
                        return true;

                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                    return false;

            }


            private static void PowerButtonThread()
            {
                bool lastState;
                GeneralPurposeIO io = new GeneralPurposeIO(0);
                lastState = io.Input;

                while (!bExitThread)
                {
                    try
                    {
                        if (lastState != io.Input)
                        {
                            if (  ( (PSNtrigger == PowerStateNotificationTrigger.Always) || ( (PSNtrigger == PowerStateNotificationTrigger.OnKeyOff) && !IsKeyOn) ||
                                  ( (PSNtrigger == PowerStateNotificationTrigger.OnKeyOn) && IsKeyOn) )
                                )
                            if ( ((PBNtrigger == PowerButtonNotificationTrigger.OnPowerButtonDown) && (lastState))
                                     || ((PBNtrigger == PowerButtonNotificationTrigger.OnPowerButtonUp) && (!lastState))
                                     || (PBNtrigger == PowerButtonNotificationTrigger.OnPowerButtonChangeState)
                                   )
                            {
                                LogManager.WriteLine("[PowerButton::PowerButtonThread]Power Button Event");
                                if (powerButtonEvent != null)
                                    powerButtonEvent();

                            }
                            LogManager.WriteLine("[PowerButton::PowerButtonThread]Power button Change State---->" + io.Input);
                            lastState = io.Input;
                        }
                        Thread.Sleep(200);
                    }
                    catch (Exception e)
                    {
                        LogManager.WriteLine("[PowerButton::PowerButtonThread]Exception during PowerButton thread: " + e.Message);
                        Thread.Sleep(2000);
                    }

                }
            }

            ///This function returns true if the key is On, and false if it's not
            public static bool IsKeyOn
            {
                get
                {
                    String strCurrentValue = null;
                    ExtendedAutomotivePowerState currentPowerState = 0;
                    AutomotivePowerNotifications.GetSystemPowerState(out strCurrentValue, out currentPowerState);
                    if ((strCurrentValue == "keyon") && (currentPowerState == ExtendedAutomotivePowerState.IpodPlaybackReady))
                        return true;
                    else
                        return false;
                }
            }

        }
}
