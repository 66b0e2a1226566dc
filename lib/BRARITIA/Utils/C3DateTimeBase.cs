using POTRApp;

namespace BRARITIA.Utils
{
    public sealed partial class C3DateTime
    {
        /// <summary>
        /// Date/time sources to compare DateTimeSource with
        /// </summary>
        public static class BaseForDateTimeEvaluation
        {
            public const hDateTimeSource Nothing = hDateTimeSource.NOT_VALID;
        }
    }
}
