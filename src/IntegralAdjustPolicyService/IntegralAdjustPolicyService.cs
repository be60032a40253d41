/*
 * Hosts the work as a Windows service. Construction names the service from the INI settings and
 * prepares a lowest-priority thread that runs Threads.ResetIntegralThread. OnStart starts that
 * thread and OnStop aborts it, since its loop never returns by itself.
 */
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;

namespace IntegralAdjustPolicyService
{
    public class IntegralAdjustPolicyService : ServiceBase
    {
        private IContainer components = null;

        public IntegralAdjustPolicyService()
        {
            this.InitializeComponent();
            // The thread must exist before OnStart, which calls Start on this field.
            InitThread();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = Configure.ConfigData.InstallServiceName;
        }
        
        //创建线程
        Thread ResetIntegralThread;

        protected override void OnStart(string[] args)
        {
            ResetIntegralThread.Start();
        }

        protected override void OnStop()
        {
            ResetIntegralThread.Abort();
        }

        /// <summary>
        /// 初始化线程
        /// </summary>
        private void InitThread()
        {
            ResetIntegralThread = new Thread(Threads.ResetIntegralThread);
             
            ResetIntegralThread.Priority = ThreadPriority.Lowest;


        }
        
    }



}
