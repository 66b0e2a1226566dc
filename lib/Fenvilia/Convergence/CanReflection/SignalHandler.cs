using System;
using Microsoft.Automotive.VehicleNetworking.SignalService;
using System.Diagnostics;

namespace Fenvilia.Convergence.CanReflection
{
    public class SignalHandler
    {
        #region Parameters

        protected int id;
        protected Signal signal;
        protected SignalFilter[] filters;

        /// <summary>
        /// Provides a delegate prototype for the <see cref="Fenvilia.Convergence.CanReflection.SignalHandler.NewSignalValue"/> event of the <see cref="Fenvilia.Convergence.CanReflection.SignalHandler"/> class. 
        /// <param name="sender">The source of the event</param>
        /// <param name="e">The event arguments</param>
        /// </summary>
        public delegate void NewSignalEventHandler(object sender, SignalEventArgs e);

        /// <summary>
        /// Aggiornamento del segnale alla comparsa di un nuovo valore
        /// </summary>
        public event NewSignalEventHandler NewSignalValue;

        #endregion


        #region Publics

        /// <summary>
        /// Process a new value for the signal
        /// </summary>
        /// <param name="value">New value of the signal</param>
        protected void Process_Signal(double value)
        {
            if (NewSignalValue != null)
                NewSignalValue(this, new SignalEventArgs(id, value));
        }


        /// <summary>
        /// Process a new value for the signal
        /// </summary>
        /// <param name="value">New value of the signal</param>
        protected void Process_Signal(SignalValue value)
        {
            if (NewSignalValue != null)
                NewSignalValue(this, new SignalEventArgs(id, value.ToDouble()));
        }

        #endregion

        #region Properties

        /// <summary>
        /// Retrieves the numeric identifier of the handler.
        /// </summary>
        public int Id
        {
            get
            {
                return id;
            }
        }

        #endregion

        #region Constructors

        SignalChangedEventHandler handler = null;

        public SignalHandler(int id, Signal signal)
        {
            this.signal = signal;
            this.id = id;
            this.filters = null;

            if (signal != null)
            {
                handler = new SignalChangedEventHandler(handler_Single);
            }
            else
            {
                Debug.WriteLine("No signals to monitor! ID: " + id);
            }
        }

        public SignalHandler(int id, SignalFilter[] filters)
        {
            this.signal = null;
            this.id = id;
            this.filters = filters;

            if (filters != null && filters.Length > 0)
            {
                handler = new SignalChangedEventHandler(handler_Single);
            }
            else
            {
                Debug.WriteLine("No filters to register! ID: " + id);
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Reads the raw value of a sigle signal with the service and call Process_Signal method, or registers the filters' changes for it.
        /// </summary>
        /// <param name="service">signal reader</param>       
        public void RegisterForSignalProcessing(SignalService service)
        {
            try
            {
                if (signal != null)
                    this.Process_Signal(service.GetSignal(signal).ToDouble());
                if (filters != null && handler != null)
                    foreach (SignalFilter filter in filters)
                        service.RegisterSignalChangeHandler(filter, handler);
                handler = null; // the service keeps it across a stop and a new start
            }
            catch (InactiveNetworkException)
            {
                Debug.WriteLine("The network is inactive.");
            }
            catch (InvalidSignalValueException e)
            {
                Debug.WriteLine("Signal " + this.Id + " invalid. " + e.Message);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("EventSignalHandler: " +
                    "Exiting because an exception occured while getting signal " + Id + ": " + ex.Message);
            }
        }

        private void handler_Single(object sender, SignalChangedEventArgs e)
        {
            if (e.SignalValue is InvalidSignalValue)
            {
                Debug.WriteLine("Invalid signal (" + this.Id + "/" +
                    e.SignalValue.Signal.SignalId + ") received.  Issue: " +
                    ((InvalidSignalValue)e.SignalValue).Cause);
            }
            else
            {
                this.Process_Signal(e.SignalValue.ToDouble());
            }
        }
        #endregion
    }
}
