using System;

using CommonLib;
using CommonLib.IManager;

namespace DllHealthChkMan
{
    /// <summary>
    /// Input sink of one manager type: a request that arrives through it is handed to the
    /// manager's Request.
    /// </summary>
    public class HealthChkInputSink
    {
        private MAN_TYPE m_nManType;
        private Func<RequestObj, int> m_Request;

        public HealthChkInputSink(MAN_TYPE manType, Func<RequestObj, int> request)
        {
            m_nManType = manType;
            m_Request = request;
        }

        /// <summary>
        /// Returns the result of Request, or -1 when the input is not a RequestObj.
        /// </summary>
        public int AcceptInput(IManInput Input)
        {
            RequestObj reqObj = Input as RequestObj;

            if (reqObj == null)
                return (int)RET_TYPE.RET_FAIL;

            return m_Request(reqObj);
        }
    }
}
