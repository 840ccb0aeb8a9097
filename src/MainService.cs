/*
 * Windows service shell: OnStart creates a TaskMain and starts its worker thread, and OnStop
 * blocks in DoStop until that thread has shut everything down.
 */
using System.ServiceProcess;

namespace LanleTor
{
    public partial class MainService : ServiceBase
    {
        TaskMain _taskMain;

        public MainService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            _taskMain = new TaskMain();
            _taskMain.DoStart();
        }

        protected override void OnStop()
        {
            if (_taskMain != null)
            {
                _taskMain.DoStop();
                _taskMain = null;
            }
        }
    }
}
