/*
 * Answers short text requests from local clients over a named pipe, one connection at a time, on a
 * BackgroundWorker thread. Start creates a cancellation source and runs the worker, whose DoWork
 * blocks on an async loop: wait for a client, read up to 64 bytes, match the ASCII text against
 * two exact request strings, write a reply, disconnect. The listener flag, TaskMain's log flag and
 * listener port, and the shared ZKManager report feed the replies. Stop cancels the token, which
 * also disposes the pipe, then waits for the worker before disposing the source.
 */
using System;
using System.ComponentModel;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using LanleTor.Server;

namespace LanleTor.PipeLine
{
    class PipeServer
    {
        /// <summary>
        /// Log handlers are invoked on the worker thread, not on the thread that called Start.
        /// </summary>
        public delegate void Log(string text);

        private TaskMain _taskMain;
        private BackgroundWorker _backgroundWorker = new BackgroundWorker();
        private CancellationToken _cancellationToken;
        private CancellationTokenSource _cancelSource;

        const string _pipeName = @"A974A4E7-18CE-4B15-8174-FA48667F498B";
        /// <summary>
        /// Written by SetListenerRunning from other threads and read once per login reply, with no
        /// lock.
        /// </summary>
        bool _bListenerRunning;

        public event Log OnLog;

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs args)
        {
            try
            {
                // Blocks the worker thread until the loop ends; errors are logged and the stop
                // message below is always logged.
                RunPrivate().Wait();
            }
            catch (Exception e)
            {
                OnLog?.Invoke("Service: " + e.GetBaseException().Message);
            }
            OnLog?.Invoke("Service: stop listening...");
        }

        async Task RunPrivate()
        {
            OnLog?.Invoke("Service: start listening...");
            // One allowed instance means a second server with this name cannot be created, and
            // only one client is served until Disconnect.
            using (var pipeServer = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                // Under Mono a pending wait for a connection ignores the token; closing the pipe ends it.
                _cancellationToken.Register(pipeServer.Dispose);
                while (true)
                {
                    await WaitForConnection(pipeServer);
                    if (_cancelSource.IsCancellationRequested) break;

                    // A single read takes at most 64 bytes and may return fewer than the client
                    // sent, so a longer request is cut and will not match.
                    byte[] readData = new byte[64];
                    int rc = await ReadData(pipeServer, readData);
                    if (_cancelSource.IsCancellationRequested) break;

                    string requestString = string.Empty;
                    bool bLoginRequest = false;
                    bool bInfoRequest = false;
                    if (rc > 0)
                    {
                        byte[] data = new byte[rc];
                        System.Buffer.BlockCopy(readData, 0, data, 0, rc);
                        requestString = Encoding.ASCII.GetString(data);
                        if (!string.IsNullOrWhiteSpace(requestString))
                        {
                            // Equals is an exact, case-sensitive match, so trailing newlines or
                            // padding make the request unrecognised.
                            bInfoRequest = requestString.Equals("Solnovan ZK Devices");
                            bLoginRequest = requestString.Equals("Solnovan Service");
                        }
                    }

                    if (bLoginRequest || bInfoRequest)
                    {
                        // Bit 2 is always set, 1 is added while the listener runs and 8 while
                        // logging is active: running with logging gives 3 | 8 = 11, stopped
                        // without it gives 2.
                        int loginResponse = _bListenerRunning ? 3 : 2;
                        if (_taskMain.IsLogActive)
                        {
                            loginResponse |= 8;
                        }
                        string infoResponse = string.Empty;
                        if (bLoginRequest)
                        {
                            // The request is echoed, then a newline, then the code and port; with
                            // code 11 and port 5000 the reply is the request, a newline and "11
                            // 5000".
                            infoResponse = string.Format("{0}{1}{2} {3}", requestString, Environment.NewLine, loginResponse, _taskMain.Config.ListenerPort);
                        }
                        else if (bInfoRequest)
                        {
                            // Global.ZKManager must be assigned before an info request arrives,
                            // since its Report is read here.
                            infoResponse = string.Format("{0}{1}{2}", requestString, Environment.NewLine, Global.ZKManager.Report);
                        }
                        if (string.IsNullOrWhiteSpace(infoResponse))
                        {
                            infoResponse = "Unknown request";
                        }
                        // ASCII turns any character outside its range into '?'.
                        byte[] writeData = Encoding.ASCII.GetBytes(infoResponse);
                        await WriteData(pipeServer, writeData);
                    }

                    if (_cancelSource.IsCancellationRequested) break;
                    // Unrecognised or empty requests get no reply but still reach here, so the
                    // single instance is freed for the next client.
                    pipeServer.Disconnect();
                }
            }
        }

        /// <summary>
        /// Cancellation is swallowed; the caller checks the token instead. Other failures end the
        /// loop, and Start begins it again on a new pipe.
        /// </summary>
        private async Task WaitForConnection(NamedPipeServerStream pipeServer)
        {
            try
            {
                await pipeServer.WaitForConnectionAsync(_cancellationToken);
            }
            catch (Exception) when (_cancellationToken.IsCancellationRequested)
            {
            }
        }
        /// <summary>
        /// Any failure, cancellation included, returns 0, the same as a closed client, so the loop
        /// sends no reply.
        /// </summary>
        private async Task<int> ReadData(NamedPipeServerStream pipeServer, byte[] readData)
        {
            try
            {
                return await pipeServer.ReadAsync(readData, 0, readData.Length, _cancellationToken);
            }
            catch
            {
            }
            return 0;
        }
        /// <summary>
        /// Write or flush failures are ignored; the loop still disconnects the client.
        /// </summary>
        private async Task WriteData(NamedPipeServerStream pipeServer, byte[] writeData)
        {
            try
            {
                await pipeServer.WriteAsync(writeData, 0, writeData.Length, _cancellationToken);
                await pipeServer.FlushAsync(_cancellationToken);
            }
            catch
            {
            }
        }

        public PipeServer(TaskMain taskMain)
        {
            _taskMain = taskMain;
            _backgroundWorker.DoWork += Worker_DoWork;
            _backgroundWorker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        /// <summary>
        /// The token source is created before the worker begins, so a Stop right after it cancels
        /// the worker. A busy worker means the loop runs, so a second Start does nothing; one that
        /// ended on an error begins again.
        /// </summary>
        public void Start()
        {
            if (!_backgroundWorker.IsBusy)
            {
                _cancelSource = new CancellationTokenSource();
                _cancellationToken = _cancelSource.Token;
                _backgroundWorker.RunWorkerAsync();
            }
        }
        public void Stop()
        {
            // Stop before any Start, or a second Stop, returns here.
            if (_cancelSource == null) return;

            _cancelSource.Cancel();
            // Polls in 100 ms steps so the source is not disposed while the loop may still read
            // its token.
            while (_backgroundWorker.IsBusy)
            {
                Thread.Sleep(100);
            }
            _cancelSource.Dispose();
            _cancelSource = null;
        }
        public void SetListenerRunning(bool bRunning)
        {
            _bListenerRunning = bRunning;
        }
    }
}
