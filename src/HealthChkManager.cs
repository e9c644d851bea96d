/*
 * Exposes the health-check subsystem as a process-wide singleton built on BaseMan. The static
 * constructor creates the one instance, whose private constructor registers a SYSTEM input sink
 * and builds the SystemControl that does the work. The static constructor then passes that sink to
 * SystemControl.Initialize. Service start and stop and each Request are forwarded to that
 * SystemControl, while pause and continue do nothing.
 */
using System;

using CommonLib.IManager;
using CommonLib;


using LOG = CommonLib.Control.NVRUtil;

namespace DllHealthChkMan
{
    public class HealthChkManager : BaseMan
    {
        public delegate void DriveChange_EventHandler();

        /// <summary>
        /// Set once by the static constructor and returned by GetInstance; it stays null when the
        /// private constructor throws, because the static constructor's catch only logs.
        /// </summary>
        private static readonly HealthChkManager m_HealthChkManager;
        private static SystemControls.SystemControl m_sysCtrl;
        private static HealthChkInputSink m_ISysManSink;
        public DriveChange_EventHandler driveChangeEvent;

        private HealthChkManager() 
        {
            try
            {
                LOG.OutputDebugString(LOG.LogLevel.CRITICAL, this, "HealthChkManager");
                m_nManType = MAN_TYPE.END;
                m_ISysManSink = new HealthChkInputSink(MAN_TYPE.SYSTEM, Request);
                m_lstInputSink.Add(m_ISysManSink);

                // Invoking the public driveChangeEvent runs OnDriveChange, which has SystemControl
                // diff the SCSI drive list and raise disk events.
                driveChangeEvent += OnDriveChange;

                m_sysCtrl = new SystemControls.SystemControl();
            }
            catch
            {
                throw;
            }
        }

        static HealthChkManager()
        {
            try
            {
                m_HealthChkManager = new HealthChkManager();
                // Runs after the instance exists because m_sysCtrl is created inside the instance
                // constructor.
                m_sysCtrl.Initialize(m_ISysManSink);
            }
           catch (Exception ex)
            {
                LOG.OutputDebugString(LOG.LogLevel.ERROR, null, string.Format("### DllHealthChkManager::HealthChkManager() [{0}] ###\n", ex.Message));
            }
        }

        private void OnDriveChange()
        {
            LOG.OutputDebugString("## HealthChkMan:: OnDriveChange()");
            m_sysCtrl.OnDriveChange();
        }

        public static HealthChkManager GetInstance()
        {
            return m_HealthChkManager;
        }

        /// <summary>
        /// Only SYSTEM inputs are accepted, returning 0; any other type returns -1. The sink is
        /// added to m_lstInputSink only when it is not there yet.
        /// </summary>
        public override int AcceptInput(IManInput Input)
        {
            MAN_TYPE manType = Input.ManType;

            if (manType == MAN_TYPE.SYSTEM)
            {
                if (!m_lstInputSink.Contains(m_ISysManSink))
                    m_lstInputSink.Add(m_ISysManSink);
                m_ISysManSink.AcceptInput(Input);
            }
            else
            {
                return -1;
            }

            return 0;
        }

        public override int StartService()
        {
            m_sysCtrl.StartService();
            return 0;
        }

        public override int StopService()
        {
            m_sysCtrl.StopService();
            return 0;
        }        

        public override int PauseService()
        {
            return 0;
        }

        public override int ContinueService()
        {
            return 0;
        }

        public override int Request(RequestObj reqObj)
        {
            return (int)m_sysCtrl.Request(ref reqObj);
        }
    }
}
