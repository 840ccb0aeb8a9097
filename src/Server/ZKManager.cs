using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanleTor.Server
{
    /// <summary>
    /// Keeps one ZKDevice per terminal serial number and the access-control server's address that
    /// their forwarding loops use.
    /// </summary>
    class ZKManager
    {
        public delegate void Log(string message);

        public event Log OnLog;

        private Dictionary<string, ZKDevice> _devices = new Dictionary<string, ZKDevice>();

        private string _sw3IP = Constants.DefaultIP;

        public string Sw3IP
        {
            get
            {
                lock (this)
                {
                    return _sw3IP;
                }
            }
        }

        public void SetSw3IP(string ip)
        {
            lock (this)
            {
                _sw3IP = ip;
            }
        }

        /// <summary>
        /// One device report line per terminal.
        /// </summary>
        public string Report
        {
            get
            {
                lock (_devices)
                {
                    return string.Join(Environment.NewLine, _devices.Values.Select(r => r.Report));
                }
            }
        }

        /// <summary>
        /// Called on every request from a terminal. A new terminal is created and its forwarding
        /// loop started; a terminal without options, or not connected until now, gets the options
        /// request queued. Null for a blank serial number.
        /// </summary>
        public ZKDevice DeviceRequest(string serialNumber)
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                return null;
            }

            lock (_devices)
            {
                ZKDevice device;

                if (!_devices.TryGetValue(serialNumber, out device))
                {
                    device = new ZKDevice(serialNumber);
                    device.OnLog += Device_OnLog;
                    device.InitialiseDataFile();
                    _devices.Add(serialNumber, device);
                }

                lock (device)
                {
                    if (!device.HasOptions || !device.IsConnected)
                    {
                        device.Connected();
                    }

                    device.UpdateDateTime();
                }

                return device;
            }
        }

        /// <summary>
        /// Answers the management software; a serial number with no terminal is not connected.
        /// </summary>
        public async Task<string> SolnovanRequest(string serialNumber, SolnovanType type, Ceen.IHttpRequest request)
        {
            string body = await Tool.GetBodyAsync(request);
            string result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.NotConnected);
            ZKDevice device;

            lock (_devices)
            {
                _devices.TryGetValue(serialNumber, out device);
            }

            if (device != null)
            {
                lock (device)
                {
                    device.SolnovanRequest(type, body, out result);
                }
            }

            return result;
        }

        /// <summary>
        /// Stops every terminal's forwarding loop, waits for them and forgets the terminals.
        /// </summary>
        public void Clear()
        {
            lock (_devices)
            {
                foreach (var device in _devices.Values)
                {
                    device.StopBackgroundWorker();
                }

                foreach (var device in _devices.Values)
                {
                    while (!device.IsBackgroundWorkerStopped())
                    {
                        Thread.Sleep(50);
                    }

                    device.OnLog -= Device_OnLog;
                }

                _devices.Clear();
            }
        }

        private void Device_OnLog(string info)
        {
            OnLog?.Invoke(info);
        }
    }
}
