using System;
using System.Collections.Generic;
using System.Diagnostics;

using Microsoft.Automotive.VehicleNetworking;
using Microsoft.Automotive.VehicleNetworking.SignalService;
using System.Threading;

namespace Fenvilia.Convergence.CanReflection
{
    /// <summary>
    /// A encapsulated approach to handle the multiple signal handlers
    /// and hide the complexity of spawning thread and making call backs 
    /// </summary>
    public class SignalServiceHandler 
    {
        public SignalService service;
        private Thread thread;
        private List<SignalHandler> signalHandlers;

        /// <summary>
        /// Opens the service for the given access and map, with QueueLength as its queue capacity.
        /// Add handlers before Start, because the worker thread registers them only once, when it
        /// begins.
        /// </summary>
        public SignalServiceHandler(SignalAccess access, Guid map, int QueueLength)
        {
            service = SignalService.Open(access, map);
            service.QueueCapacity = QueueLength;
            signalHandlers = new List<SignalHandler>();
        }

        /// <summary>
        /// A null array and null entries are skipped. Returns the number of handlers actually
        /// added.
        /// </summary>
        public int AddSignalHandlers(SignalHandler[] hs)
        {
            Debug.WriteLine("+AddSignalHandlers");
            
            int ret = 0;
            if (hs != null)
                foreach (SignalHandler h in hs)
                    {
                        if (h != null)
                        {
                            ret += AddSignalHandlers(h);
                        }
                    }

            Debug.WriteLine("-AddSignalHandlers: " + ret);

            return ret;
        }

        /// <summary>
        /// Returns 1 when the handler is added and 0 for null. Duplicates are not checked, so the
        /// same handler can be added twice.
        /// </summary>
        public int AddSignalHandlers(SignalHandler hs)
        {
            if (hs != null)
            {
                signalHandlers.Add(hs);
                return 1;
            }
            

            return 0;
        }
        //attach signal event handlers to indicate we are interested in this signals
        //The CAN service will call back the handlers when the signal arrive
        
        public Boolean Start()
        {
            Debug.WriteLine("+Start");

            bool bRet = false;
            
            // A second Start returns false until Stop clears the field.
            if (thread == null)
            {
                    thread = new Thread(ThreadProc);
                    // A background thread does not keep the process alive.
                    thread.IsBackground = true;
                    thread.Start();
                    bRet = true;
            }

            Debug.WriteLine("-Start: " + bRet);
            return bRet;

        }
        
        /// <summary>
        /// end the signal processing and release the thread
        /// </summary>
        public void Stop  ()
        {
            Debug.WriteLine("+Stop");
            service.EndSignalChangeProcessing();
            // Clearing the field lets a later Start create a new thread.
            thread = null;
            Debug.WriteLine("-Stop");
        }
        
        /// <summary>
        /// create a background thread to process the can signals of interest
        /// </summary>
        public void ThreadProc()
        {
            Debug.WriteLine("+ThreadProc");
           try
            {
                // With no handlers, the thread exits at once without processing signals.
                if(signalHandlers.Count > 0)
                {                    
                    foreach (SignalHandler sh in signalHandlers)
                    {
                        sh.RegisterForSignalProcessing(service);
                    }

                    service.ProcessSignalChanges();
                }
            }
            catch (Exception e)
            {
                // Any exception ends the thread after logging. A new thread starts only after Stop
                // and Start.
                Debug.WriteLine("ThreadProc: Exiting because an exception occured while "
                    + "ProcessingSignalChanges." + e.Message);
                Debug.WriteLine(e.Message);
            }

            Debug.WriteLine("-ThreadProc");
        }
    }
}
