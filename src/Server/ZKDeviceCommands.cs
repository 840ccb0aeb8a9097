using System;
using System.Collections.Generic;

namespace LanleTor.Server
{
    /// <summary>
    /// One package of queued commands. They go to the device one at a time, in order; each waits
    /// for its reply before the next is handed out.
    /// </summary>
    class ZKDeviceCommands
    {
        private List<ZKDeviceCommand> _commands = new List<ZKDeviceCommand>();

        // Index of the command handed out next, or waiting for its reply.
        private int _current = 0;

        private int _lastId = 0;

        // When the current command was handed out; null while it has not been.
        private DateTime? _handedOut;

        internal int PackageNumber { get; private set; }

        internal bool AutoDelete { get; set; }

        /// <summary>
        /// How long a handed-out command may wait for its reply before it is handed out again.
        /// 0 waits without limit.
        /// </summary>
        internal int ExecutionSeconds { get; set; }

        internal bool Done { get; private set; }

        internal int ExecutionResult { get; private set; }

        internal ZKDeviceCommands(int packageNumber)
        {
            this.PackageNumber = packageNumber;
        }

        internal int Count
        {
            get { return _commands.Count; }
        }

        internal ZKDeviceCommand GetCommandAt(int index)
        {
            return (index >= 0 && index < _commands.Count) ? _commands[index] : null;
        }

        /// <summary>
        /// The command marked last ends the package when it succeeds.
        /// </summary>
        internal void AddCommand(int id, string command, bool last = false)
        {
            _commands.Add(new ZKDeviceCommand(id, command));

            if (last)
            {
                _lastId = id;
            }
        }

        internal bool IsDeviceOptions
        {
            get { return _commands.Count > 0 && _commands[0].Command.StartsWith(Constants.Command_GetOptions); }
        }

        /// <summary>
        /// False while a handed-out command waits for its reply within its time.
        /// </summary>
        internal bool Ready
        {
            get
            {
                if (this.Done || _handedOut == null)
                {
                    return true;
                }

                return this.ExecutionSeconds > 0 && (DateTime.Now - _handedOut.Value).TotalSeconds > this.ExecutionSeconds;
            }
        }

        internal string Next(ZKDeviceOptions options)
        {
            if (this.Done || _current >= _commands.Count)
            {
                return null;
            }

            _handedOut = DateTime.Now;
            return _commands[_current].ToZKCommand(options);
        }

        /// <summary>
        /// True when the id is one of this package's commands. A reply of 0 to the current command
        /// moves on; any other reply ends the package with that result.
        /// </summary>
        internal bool CommandDone(int id, int result, out string info)
        {
            info = string.Empty;
            int index = _commands.FindIndex(r => r.ID == id);

            if (index < 0)
            {
                return false;
            }

            info = string.Format("Package {0}, command {1}: result {2}", this.PackageNumber, id, result);

            if (this.Done || index != _current)
            {
                return true;
            }

            _handedOut = null;

            if (result != 0)
            {
                this.ExecutionResult = result;
                this.Done = true;
            }
            else if (++_current >= _commands.Count || id == _lastId)
            {
                this.ExecutionResult = 0;
                this.Done = true;
            }

            return true;
        }
    }
}
