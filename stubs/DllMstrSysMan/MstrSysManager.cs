// Stand-in for the recorder's master system manager (DllMstrSysMan), the host that loads this
// manager and receives its events. It only writes each event to standard output.
using System;

using CommonLib;

namespace DllMstrSysMan
{
    public class MstrSysManager
    {
        private static readonly MstrSysManager m_MstrSysManager = new MstrSysManager();

        public static MstrSysManager GetInstance()
        {
            return m_MstrSysManager;
        }

        /// <summary>
        /// One line per event: its command, m_nParam and the number of items in m_lstData.
        /// </summary>
        public void OnEvent(EventObj evt)
        {
            Console.WriteLine("MstrSysManager::OnEvent {0} param[{1}] data[{2}]", evt.m_nCommand, evt.m_nParam, evt.m_lstData.Count);
        }
    }
}
