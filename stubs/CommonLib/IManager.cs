// Stand-in for the recorder's CommonLib.IManager: the base that every manager plugged into the
// master system manager derives from, and the input it accepts.
using System.Collections.Generic;

namespace CommonLib.IManager
{
    public interface IManInput
    {
        MAN_TYPE ManType { get; }
    }

    public abstract class BaseMan
    {
        protected MAN_TYPE m_nManType;
        protected List<object> m_lstInputSink = new List<object>();

        public abstract int AcceptInput(IManInput Input);
        public abstract int StartService();
        public abstract int StopService();
        public abstract int PauseService();
        public abstract int ContinueService();
        public abstract int Request(RequestObj reqObj);
    }
}
