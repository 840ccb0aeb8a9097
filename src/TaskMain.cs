/*
 * Runs the service's worker thread: it creates the Server.Global manager object, then every few
 * seconds reloads Config from the registry and applies it to that manager, the log switch, the
 * HTTP Listener and the PipeServer. DoStart launches the thread; DoStop sets the Stop flag and
 * polls until the thread has stopped the pipe server, the listener and the manager. WriteMessage
 * is the shared log sink for the listener, the pipe server and the manager.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;

namespace LanleTor
{
    class TaskMain
    {
        public Config Config { get; set; }

        public Listener Listener { get; set; }

        public PipeLine.PipeServer PipeServer { get; set; }

        Log Log { get; set; }

        /// <summary>
        /// DoStop sets Stop and the loop polls it; ThreadStopped starts true, is set false when the
        /// thread begins and true again after teardown, and DoStop waits on it every 500 ms.
        /// </summary>
        bool Stop { get; set; }
        bool ThreadStopped { get; set; }

        public bool IsLogActive { get; set; }

        string _lastLog = string.Empty;

        public TaskMain()
        {
            ThreadStopped = true;

            Config = new Config();
            Listener = new Listener(this);
            PipeServer = new PipeLine.PipeServer(this); 
            PipeServer.OnLog += WriteMessage;

            Log = new Log("Log", "MainService");
        }

        /// <summary>
        /// Writes only while IsLogActive, which stays false until the first successful Config.Load,
        /// so earlier messages are dropped; an exact repeat of the last written message is also
        /// skipped.
        /// </summary>
        public void WriteMessage(string strText)
        {
            if (string.IsNullOrWhiteSpace(strText))
            {
                return;
            }

            if (IsLogActive && !_lastLog.Equals(strText))
            {
                _lastLog = strText;
                Log.Write(strText);
            }
        }

        public void DoStart()
        {
            Stop = false;
            Thread thread = new Thread(new ThreadStart(ThreadProcedure));
            thread.Start();
        }

        public void DoStop()
        {
            lock (this)
            {
                Stop = true;
            }

            while (!ThreadStopped)
            {
                Thread.Sleep(500);
            }

            WriteMessage("Service stopped");
        }

        public void ThreadProcedure()
        {
            //marcador de arranque
            ThreadStopped = false;

            //control de errores
            List<string> errors = new List<string>();

            // With bFirst this forces a load on the first pass; later loads run once ts.Seconds
            // exceeds 5, which with the 500 ms sleep is about every six seconds, and dtReload is
            // pulled back to now if the clock moves backwards.
            DateTime dtReload = DateTime.Now;
            bool bFirst = true;

            Server.Global.ZKManager = new Server.ZKManager();
            Server.Global.ZKManager.OnLog += ZKManager_OnLog;

            //bucle
            while (!Stop)
            {
                //recursos
                DateTime dtNow = DateTime.Now;
                
                //fix fecha
                if (dtNow < dtReload)
                    dtReload = dtNow;

                //calculos
                TimeSpan ts = dtNow - dtReload;

                //tareas programadas
                if (bFirst || ts.Seconds > 5)
                {
                    errors.Clear();

                    // Load returns false only when the registry cannot be read; the listener and
                    // pipe server are then left as they were and only the errors are logged.
                    if (Config.Load(errors))
                    {
                        Server.Global.ZKManager.SetSw3IP(Config.Seltalor3_IP);

                        IsLogActive =  Config.LogActivated;

                        if (bFirst)
                        {
                            string strMsg = "Service started: version " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                            WriteMessage(strMsg);
                        }

                        // Restarts the listener only if it is not running or the configured port
                        // changed; PipeServer is told the resulting state before it is started.
                        Listener.Start();

                        PipeServer.SetListenerRunning(Listener.IsRunning);
                        PipeServer.Start();

                    }

                    //imprimmos errores
                    foreach (string strMsg in errors)
                    {
                        WriteMessage(strMsg);
                    }

                    //guardamos las recargas
                    dtReload = DateTime.Now;

                    bFirst = false;
                }

                //dormimos para no secar la maquina
                Thread.Sleep(500);

                //break para salir
                if (Stop)
                    break;
            }

            //limpiamos errores
            errors.Clear();

            //detenemos los elementos
            PipeServer.Stop();
            // Teardown stops the pipe server, then the listener, then the manager, the reverse of
            // start-up, and detaches the manager from WriteMessage before clearing it.
            Listener.Stop();

            Server.Global.ZKManager.OnLog -= ZKManager_OnLog;
            Server.Global.ZKManager.Clear();
            Server.Global.ZKManager = null;

            //rearmamos el apagado
            ThreadStopped = true;

            //limpiamos los logs
            _lastLog = string.Empty;
        }

        private void ZKManager_OnLog(string message)
        {
            WriteMessage(message);
        }

    }
}
