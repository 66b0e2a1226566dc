using System.Collections.Generic;
using Microsoft.Automotive.Speech;
using System.Globalization;
using Microsoft.Automotive.Windows;

namespace Fenvilia.Convergence.VehiclePerformanceRecord
{
    /*
       Gets the Selected language on the OnBoard Display
    
       The OBD UI is able to change the language dynamically without
       turning off, so all OBD languages is supported on the SpeechService
       in runtime. The only thing the application needs to verify is the actual
       language and not an initial one, that's is why this VPR uses a more complex
       way to retrieve the value, by an event handler. 

	   1)	This VPR is only to be supported in the OnBoard Display 
    */

    public class OnBoardDisplaySelectedLanguageVpr : VprEngine
    {
        // use a intermedium value
        private string _value = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

        /// <summary>
        /// The value starts as the current culture's two-letter code until SpeechService raises
        /// Started. That static event keeps this instance referenced while subscribed.
        /// </summary>
        public OnBoardDisplaySelectedLanguageVpr(Dictionary<string, object> calibrationParams)
            : base(calibrationParams)
        {
            // VPR basic type (string, double or long)
            _vprType = typeof(string);

            // Setup the event handler
            SpeechService.Started += OnSpeechServiceChangeEvent;            
        }

        // Get / Set the VPR from internal variable
        public override string Value
        {
            // Reads return the stored two-letter code, not the attribute-formatted value passed to
            // base.Value.
            get
            {
                lock (this)
                {
                    return _value;
                }
            }
            set
            {
                // Set will contain vpr attributes on it format.
                base.Value = value;

                // The speech handler already holds this lock when it calls the setter. Monitor
                // locks are reentrant, so this nested lock does not block.
                lock (this)
                {
                    _value = value;
                }
            }
        }

        // Reinitialize thresholds from calibration profile instance
        protected override void ReInitThresholds()
        {
        } 

        // send signal to process
        public override void OnSignalReceived(SignalVal e)
        {
            // Do nothing
            return;
        }

        // Method for event handler invocation
        public void OnSpeechServiceChangeEvent(object sender, CultureChangedEventArgs e)
        {
            // ISO like "en" always two letters
            lock (this)
            {
                // Send in the set value for processing the value and saving it.
                Value = e.Culture.TwoLetterISOLanguageName;
            }
        }
    }    
}
