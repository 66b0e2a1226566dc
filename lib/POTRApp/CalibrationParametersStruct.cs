/*
 * Bundles app settings, trigger settings and name-keyed thresholds; a default instance has valid
 * false and null thresholds.
 */
using System.Collections.Generic;

namespace POTRApp
{
    public struct CalibrationParametersStruct
    {
        public AppParametersStruct ParametersOnBoardApplication;
        public CalibTriggerSamplingParameters ParametersTrigger;
        public Dictionary<string, object> ParametersThresholds;
        public bool valid;
    }
}
