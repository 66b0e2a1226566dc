/*
 * Wraps the outgoing queue of DataToSendStruct items; a default instance leaves it null.
 */
using System.Collections.Generic;

namespace POTRApp
{
    public struct SendQueueStructToSave
    {
        public List<DataToSendStruct> SendQueue;
    }
}
