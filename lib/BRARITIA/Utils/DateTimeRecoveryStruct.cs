/*
 * Holds a DateTime read from the network alongside a second DateTime marked valid.
 */
using System;

namespace BRARITIA.Utils
{
    public struct DateTimeRecoveryStruct
    {
        public DateTime DateTimeReadFromNetwork;
        public DateTime DateTimeValid;
    }
}
