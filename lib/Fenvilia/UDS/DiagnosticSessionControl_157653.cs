/*
 * Extends the session control response data with two integer fields, P2 and P2x.
 */
using Fenvilia.Transport;

namespace Fenvilia.UDS
{
    public class DiagnosticSessionControl_157653_Response : DiagnosticSessionControlResponseData
    {
        public int P2;
        public int P2x;
    }
}
