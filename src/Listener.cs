/*
 * Runs the embedded HTTP server that receives device traffic on the configured port. Start
 * compares the running port with Config.ListenerPort and, when it differs or nothing runs, stops
 * the old server, tries to open the port in the Windows firewall, builds the route table and
 * starts HttpServer.ListenAsync with a fresh cancellation token. Stop cancels that token and waits
 * for the task. Status lines go to TaskMain.WriteMessage, with success and error texts suppressed
 * while they repeat the previous one, since Start is called on every configuration reload.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Reflection;
using NetFwTypeLib;
using Ceen.Httpd.Handler;
using Ceen.Httpd;
using Ceen.Httpd.Logging;

namespace LanleTor
{
    class Listener
    {
        CancellationTokenSource _tokenSource;
        Task _task;
        bool _bRunning;
        int _listenerPort;
        /// <summary>
        /// Port of the currently running server, or 0 after a failed start; Start compares it with
        /// the configured port to decide whether a restart is needed.
        /// </summary>
        int _listenerStartPort;
        TaskMain _taskMain;
        /// <summary>
        /// Last success or error text sent; SuccessMessage and ErrorMessage share it, so each
        /// outcome is written once until the other one occurs.
        /// </summary>
        string _lastMessage = string.Empty;

        public Listener(TaskMain taskMain)
        {
            _taskMain = taskMain;
        }

        public bool IsRunning
        {
            get
            {
                return _bRunning;
            }
        }

        /// <summary>
        /// When already running on the configured port this only re-emits the success message,
        /// which _lastMessage then suppresses; a changed ListenerPort in the registry causes a stop
        /// and a restart on the new port at the next call.
        /// </summary>
        public void Start()
        {
            //si estamos en marcha verificamos que el puerto de escucha sea el mismo que comenzamos a escuchar, si es el mismo salimos
            if (_bRunning && _listenerStartPort == _taskMain.Config.ListenerPort)
            {
                SuccessMessage();
                return;
            }

            //paramos el listener
            Stop();

            //******************************
            //tomamos el puerto de escucha

            _listenerPort = _taskMain.Config.ListenerPort;

            //******************************
            //habilitar puerto en firewall

            EnableFW();

            //******************************
            //habilitamos el listener

            _tokenSource = new CancellationTokenSource();

            // start the server 
            ServerConfig cfg = new ServerConfig()
                .AddLogger(new Ceen.Httpd.Logging.CLFStdOut())
                .AddRoute("/iclock/cdata", new Server.ZkRequestCData())
                .AddRoute("/iclock/getrequest", new Server.ZkRequestGetNextMessage())
                .AddRoute("/iclock/push", new Server.ZkRequestPush())
                .AddRoute("/iclock/registry", new Server.ZkRequestRegistry())
                .AddRoute("/iclock/devicecmd", new Server.ZkRequestResponse())
                .AddRoute("/iclock/querydata", new Server.ZkRequestQueryData())
                .AddRoute("/iclock/ping", new Server.ZkRequestPing())
                .AddRoute("/iclock/rtdata", new Server.ZkRequestRtData())
                .AddRoute("/solnovan_command", new Server.SolnovanRequest())
                .AddRoute(new FileHandler(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Files")));

            // Binds on every IPv4 interface at _listenerPort; the token from _tokenSource is what
            // Stop later cancels to end the server.
            _task = HttpServer.ListenAsync(new IPEndPoint(IPAddress.Any, _listenerPort), false, cfg, _tokenSource.Token);

            // A task still in WaitingForActivation means the async listen has not completed, which
            // is taken as running; a task that has already faulted or finished counts as a failed
            // start.
            _bRunning = (_task != null && _task.Status == TaskStatus.WaitingForActivation);

            if (_bRunning)
            {
                SuccessMessage();
                _listenerStartPort = _listenerPort;
            }
            else
            {
                ErrorMessage();
                _listenerStartPort = 0;
            }
        }

        private void SuccessMessage()
        {
            string strMsg = string.Format("Push server - SUCCESS: listening at port {0}", _listenerPort);
            if (!strMsg.Equals(_lastMessage))
            {
                _taskMain.WriteMessage(strMsg);
            }

            _lastMessage = strMsg;
        }

        private void ErrorMessage()
        {
            string strMsg = string.Format("Push server - ERROR: can't start to listen at port {0}", _listenerPort);
            if (!strMsg.Equals(_lastMessage))
            {
                _taskMain.WriteMessage(strMsg);
            }

            _lastMessage = strMsg;
        }

        /// <summary>
        /// Acts only when a server was started; exceptions from cancelling or from the ended task
        /// are swallowed, and _bRunning is cleared at the end in either case.
        /// </summary>
        public void Stop()
        {
            if (_bRunning)
            {
                try
                {
                    _tokenSource.Cancel();
                }
                catch { }

                try
                {
                    // Waits for the listen task to end, so Start does not begin a new server while
                    // the old task is still running.
                    _task.Wait();
                }
                catch { }

                string strMsg = string.Format("Push server - STOPPED: stopped listening at port {0}", _listenerPort);
                _taskMain.WriteMessage(strMsg);
            }

            _bRunning = false;
        }

        /// <summary>
        /// Adds a TCP rule for _listenerPort, scope all addresses, to the globally open ports of
        /// the current firewall profile through the COM objects HNetCfg.FwMgr and
        /// HNetCfg.FWOpenPort. Either failure is logged and returns false; Start ignores the result
        /// and starts the server regardless.
        /// </summary>
        private bool EnableFW()
        {
            INetFwMgr fwMgr;

            try
            {
                Type objectType = Type.GetTypeFromProgID("HNetCfg.FwMgr");
                fwMgr = (INetFwMgr)Activator.CreateInstance(objectType);
            }
            catch (Exception ex)
            {
                _taskMain.WriteMessage(string.Format("Can't enable port {0} on windows firewall", _listenerPort));
                _taskMain.WriteMessage(ex.Message);
                return false;
            }

            try
            {
                Type type = Type.GetTypeFromProgID("HNetCfg.FWOpenPort");
                INetFwOpenPort port = (INetFwOpenPort)Activator.CreateInstance(type);
                INetFwProfile profile = fwMgr.LocalPolicy.CurrentProfile;

                port.Scope = NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
                port.Enabled = true;
                port.Name = string.Format("Solnovan Speed Face Push Server port: {0}", _listenerPort);
                port.Port = _listenerPort;
                port.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;

                profile.GloballyOpenPorts.Add(port);
            }
            catch (Exception ex)
            {
                _taskMain.WriteMessage(string.Format("Can't add port {0} to windows firewall", _listenerPort));
                _taskMain.WriteMessage(ex.Message);
                return false;
            }

            return true;
        }
    }
}
