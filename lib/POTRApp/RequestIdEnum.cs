/*
 * Request codes 1 to 5; UNKNOWN is -1, whereas hCommandReceived uses 0.
 */
namespace POTRApp
{
    public enum RequestId
    {
        UNKNOWN = -1,
        POS_REQ = 1,
        HISTORY_REQ = 2,
        VPR_REQ = 3,
        SET_POS_TIME_DISTANCE = 4,
        VPR_SET_SCHEDULE_TIME_DISTANCE = 5
    }
}
