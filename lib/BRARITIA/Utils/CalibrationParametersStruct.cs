/*
 * Bundles application settings, trigger settings, a string-keyed threshold dictionary and a
 * validity flag; a default instance has valid false and a null dictionary.
 */
using System;
using System.Collections.Generic;

namespace BRARITIA.Utils
{
    public struct CalibrationParametersStruct
    {
        public AppParametersStruct ParametersOnBoardApplication;
        public CalibTriggerSamplingParameters ParametersTrigger;
        public System.Collections.Generic.Dictionary<string, object> ParametersThresholds;
        public Boolean valid;
    }
}
