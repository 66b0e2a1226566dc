/*
 * Event data carrying a numeric signal value together with an integer id, both fixed at
 * construction and exposed read-only.
 */
using System;



namespace Fenvilia.Convergence.CanReflection
{
    public class SignalEventArgs : EventArgs
    {
        double _value;
        int _id;

        public SignalEventArgs(int id, double value) 
        {
            _value = value;
            _id = id;
        }

        public double Value
        {
            get
            {
                return _value;
            }
        }

        public int Id
        {
            get
            {
                return _id;
            }
        }
    }
}
