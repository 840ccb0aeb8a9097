/*
 * Keeps the server-side state for one device: a queue of command packages, the device options,
 * table counts, palm templates and the last-contact time. Commands go out one at a time through
 * NextMessage, and Response settles each one from the device's reply. Client requests enter
 * through SolnovanRequest, which checks the body, queues packages and answers with tab-separated
 * key=value text. That text starts with a result code and often carries a package id that
 * RequestResult polls later. Device uploads arrive through QueryData, RtData, CData and RtLog.
 * InitialiseDataFile must run before RtLog(string), because it creates the data file that the
 * background worker drains as XML pushes.
 */
using LanleTor.Server.Data;
using LanleTor.Seltalor3;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;

namespace LanleTor.Server
{
    class ZKDevice
    {
        /// <summary>
        /// Signature of OnLog handlers; each call passes one formatted message, which may span
        /// several lines.
        /// </summary>
        public delegate void Log(string info);

        /// <summary>
        /// Raised with progress and query text; every raise in this class first checks that someone
        /// has subscribed.
        /// </summary>
        public event Log OnLog;

        /// <summary>
        /// Last command id handed out; it is read only through NextCommandId, which keeps ids
        /// within 1..65534.
        /// </summary>
        private int _commandID = 0;

        /// <summary>
        /// Last package id handed out; NextPackageId keeps it within 1..65534, separately from
        /// command ids.
        /// </summary>
        private int _packageID = 0;

        /// <summary>
        /// Serial number given to the constructor; it is used only to open the DataFile, while logs
        /// and pushes use Options.SerialNumber taken from the device's options.
        /// </summary>
        private string _serialNumber = string.Empty;

        /// <summary>
        /// Created by InitialiseDataFile; RtLog(string) and the background worker both depend on it
        /// being set first.
        /// </summary>
        private DataFile _dataFile;

        private BackgroundWorker _backgroundWorker;

        /// <summary>
        /// Set by StopBackgroundWorker and tested once per worker loop pass.
        /// </summary>
        private bool _bStopBackgroundWorker;

        /// <summary>
        /// Most recently accepted log record. It is loaded from the data file at start and updated
        /// for each accepted record, so the CanProceedToSw3 check carries over from one request to
        /// the next.
        /// </summary>
        private Record _lastRecord = new Record();

        /// <summary>
        /// Row counts written by QueryData_Count from the device's count uploads and read back by
        /// CheckCommandCount.
        /// </summary>
        internal ZkDeviceCounts Counts { get; set; }

        /// <summary>
        /// Filled from the device's options text; HasOptions, the supported-feature flags,
        /// capacities and the command format in ZKDeviceCommand all read it.
        /// </summary>
        internal ZKDeviceOptions Options { get; set; }

        /// <summary>
        /// Ordered package queue; NextMessage serves from the front, so a package's position sets
        /// when it runs.
        /// </summary>
        private List<ZKDeviceCommands> Commands { get; set; }

        private ZKDeviceConnection Connection { get; set; }


        /// <summary>
        /// Templates collected from device CData uploads between a StartPalmEnrolment request and a
        /// GetPalmTemplates request.
        /// </summary>
        private PalmTemplates PalmTemplates { get; set; }

        /// <summary>
        /// Only creates the helper objects and wires the worker; no options request is queued and
        /// the worker does not start until Connected and InitialiseDataFile are called.
        /// </summary>
        public ZKDevice(string serialNumber)
        {
            this.Options = new ZKDeviceOptions();
            this.Commands = new List<ZKDeviceCommands>();
            this.Counts = new ZkDeviceCounts();
            this.Connection = new ZKDeviceConnection();
            this.PalmTemplates = new PalmTemplates();

            _serialNumber = serialNumber;
            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.DoWork += new DoWorkEventHandler(_backgroundWorker_DoWork);
        }

        /// <summary>
        /// SolnovanRequest treats a non-blank serial number in the options as the sign that the
        /// device's options have been received.
        /// </summary>
        public bool HasOptions
        {
            get { return !string.IsNullOrWhiteSpace(Options.SerialNumber); }
        }

        /// <summary>
        /// With true the whole queue is emptied. With false only packages whose AutoDelete is false
        /// are removed, so an auto-delete options package queued by Connected survives.
        /// </summary>
        private void ClearAllPackages(bool includingAutoDelete)
        {
            if(includingAutoDelete)
            {
                this.Commands.Clear();
            }
            else
            {
                for (int i = 0; i < this.Commands.Count; i++)
                {
                    if (!this.Commands[i].AutoDelete)
                    {
                        // Stepping i back after RemoveAt makes the next pass test the element that
                        // slid into slot i; without it, the second of two adjacent removable
                        // packages would be skipped.
                        this.Commands.RemoveAt(i--);
                    }
                }
            }

            if(this.OnLog != null)
            {
                this.OnLog(string.Format("Device SN: {0}. Packages are deleted", Options.SerialNumber));
            }
        }

        /// <summary>
        /// Delegates to the 16-second freshness test in ZKDeviceConnection.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return Connection.IsConnected;
            }
        }

        /// <summary>
        /// Refreshes the last-contact time that IsConnected and Report read.
        /// </summary>
        public void UpdateDateTime()
        {
            Connection.UpdateDateTime();
        }

        /// <summary>
        /// Puts an options request at the head of the queue so it runs before any other package. If
        /// the head already is such a request nothing is added, so repeated calls do not stack
        /// duplicates at the front.
        /// </summary>
        public void Connected()
        {
            if(this.Commands.Count > 0 && this.Commands[0].IsDeviceOptions)
            {
                return;
            }

            var map = new ZKDeviceMap();
            var package = new ZKDeviceCommands(this.NextPackageId);
            package.AddCommand(this.NextCommandId, string.Format("{0} {1}", Constants.Command_GetOptions, map.DeviceOptions), true);
            package.ExecutionSeconds = 5;
            package.AutoDelete = true;
            this.Commands.Insert(0, package);
        }

        /// <summary>
        /// Wraps a list of command strings into one new package appended at the end of the queue.
        /// Each command gets its own id, and only the last is passed the true flag. A null or empty
        /// list returns false with package number 0, which callers report as InvalidParameter.
        /// Example: with the command counter at 10, three commands get ids 11, 12 and 13, flagged
        /// false, false and true.
        /// </summary>
        public bool AddCommands(List<string> commands, bool autoDelete, out int packageNumber)
        {
            packageNumber = 0;

            if (commands == null || commands.Count < 1)
            {
                return false;
            }

            // The package number is drawn before the commands and returned, so the caller can pass
            // it to later RequestResult or DeletePackage requests.
            packageNumber = this.NextPackageId;
            var package = new ZKDeviceCommands(packageNumber);
            package.AutoDelete = autoDelete;

            for (int i = 0; i < commands.Count; i++)
            {
                package.AddCommand(this.NextCommandId, commands[i], (i == (commands.Count - 1)));
            }

            this.Commands.Add(package);
            return true;
        }

        /// <summary>
        /// Pre-increments and wraps into 1..65534. Starting from 0 the first id is 1; after 65534
        /// the increment to 65535 falls out of range and resets to 1. The &lt; 1 test also resets a
        /// negative value.
        /// </summary>
        private int NextCommandId
        {
            get
            {
                this._commandID++;

                if(this._commandID < 1 || this._commandID > 65534)
                {
                    this._commandID = 1;
                }

                return this._commandID;
            }
        }

        /// <summary>
        /// Same wrapping rule as NextCommandId but with its own counter, so a package and a command
        /// can carry the same number.
        /// </summary>
        private int NextPackageId
        {
            get
            {
                this._packageID++;

                if (this._packageID < 1 || this._packageID > 65534)
                {
                    this._packageID = 1;
                }

                return this._packageID;
            }
        }

        /// <summary>
        /// Walks the packages in queue order and returns the next command text of the first package
        /// that is Ready and not Done, formatted with the current Options. The first package that
        /// is not Ready ends the search, so every later package waits behind it. Null means there
        /// is nothing to send.
        /// </summary>
        public string NextMessage()
        {
            foreach (var item in this.Commands)
            {
                if (!item.Ready)
                {
                    break;
                }

                if (!item.Done)
                {
                    return item.Next(Options);
                }
            }

            return null;
        }

        /// <summary>
        /// Handles a device reply. If the body contains an options reply anywhere, Options is
        /// initialised from it. Then the first two '&amp;' fields are read as the command id and
        /// return code and offered to each package in turn until one claims the id through
        /// CommandDone.
        /// </summary>
        public void Response(string serialNumber, string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return;
            }

            // The key is searched for in an upper-cased copy so the reply's casing does not
            // matter, while the options text itself is cut from the original body so its case is
            // kept.
            string bodyUpper = body.ToUpper();
            string key = string.Format("RETURN=0&CMD={0}", Constants.Command_GetOptions);
            int index = bodyUpper.IndexOf(key);

            if(index > -1)
            {
                string optionsBody = body.Substring(index + key.Length).Trim();
                // A successful options parse also counts as contact from the device.
                if (this.Options.Initialise(serialNumber, optionsBody))
                {
                    this.Connection.UpdateDateTime();
                }
            }

            // The ID and Return fields are expected first and second; a reply in which either does
            // not parse is dropped without touching the queue.
            string[] values = body.Split(new char[] { '&' });
            int id = 0;

            if(!Tool.TryParseIntegerParameter(Constants.ID, values[0], out id))
            {
                return;
            }

            int result = 0;

            if(!Tool.TryParseIntegerParameter(Constants.Return, values[1], out result))
            {
                return;
            }

            string info = string.Empty;

            // The loop breaks right after a possible Remove, so the enumerator is never advanced
            // over the changed list.
            foreach (var item in this.Commands)
            {
                if(item.CommandDone(id, result, out info))
                {
                    // A finished auto-delete package is removed here; packages created with
                    // AutoDelete false stay queued so RequestResult can still read their outcome.
                    if (item.Done && item.AutoDelete)
                    {
                        this.Commands.Remove(item);
                    }

                    if(this.OnLog != null)
                    {
                        this.OnLog(string.Format("Device SN: {0}. {1}", Options.SerialNumber, info));
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Routes a device query upload by its Type, compared ignoring case; a null argument and
        /// any other type are ignored.
        /// </summary>
        public void QueryData(ZKQueryData queryData)
        {
            if (queryData == null)
            {
                return;
            }

            if (queryData.Type.Equals(Constants.QueryType_Options, StringComparison.OrdinalIgnoreCase))
            {
                this.QueryData_Options(queryData);
            }
            else if (queryData.Type.Equals(Constants.QueryType_Count, StringComparison.OrdinalIgnoreCase))
            {
                this.QueryData_Count(queryData);
            }
            else if (queryData.Type.Equals(Constants.QueryType_TableData, StringComparison.OrdinalIgnoreCase))
            {
                this.QueryData_TableName(queryData);
            }
        }

        /// <summary>
        /// A non-blank body is parsed as device options, and a successful parse also refreshes the
        /// last-contact time.
        /// </summary>
        private void QueryData_Options(ZKQueryData queryData)
        {
            if (string.IsNullOrWhiteSpace(queryData.Body))
            {
                return;
            }

            if(this.Options.Initialise(queryData.SerialNumber, queryData.Body))
            {
                this.Connection.UpdateDateTime();
            }
        }

        /// <summary>
        /// Stores the count for the table named in the upload, read from the body under that
        /// table's key, with negative values stored as 0. Table names are compared
        /// case-sensitively. An unknown table leaves Counts unchanged but is still logged, as is
        /// every other upload with a non-blank table name.
        /// </summary>
        private void QueryData_Count(ZKQueryData queryData)
        {
            if(string.IsNullOrWhiteSpace(queryData.TableName))
            {
                return;
            }

            if (queryData.TableName.Equals(Constants.Table_BioPhoto))
            {
                this.Counts.BioPhotos = Tool.GetIntegerParameter(Constants.Table_BioPhoto, queryData.Body);

                // Example: a parsed value of -1 ends up as 0, the same value RequestCounts stored
                // before queuing the query.
                if (this.Counts.BioPhotos < 0)
                {
                    this.Counts.BioPhotos = 0;
                }
            }
            else if (queryData.TableName.Equals(Constants.Table_BioData))
            {
                this.Counts.BioData = Tool.GetIntegerParameter(Constants.Table_BioData, queryData.Body);

                if (this.Counts.BioData < 0)
                {
                    this.Counts.BioData = 0;
                }
            }
            else if (queryData.TableName.Equals(Constants.Table_User))
            {
                this.Counts.Users = Tool.GetIntegerParameter(Constants.Table_User, queryData.Body);

                if (this.Counts.Users < 0)
                {
                    this.Counts.Users = 0;
                }
            }
            else if (queryData.TableName.Equals(Constants.Table_UserPicture))
            {
                this.Counts.UserPictures = Tool.GetIntegerParameter(Constants.Table_UserPicture, queryData.Body);

                if (this.Counts.UserPictures < 0)
                {
                    this.Counts.UserPictures = 0;
                }
            }

            if (this.OnLog != null)
            {
                this.OnLog(string.Format("Device SN: {0}. {1}", Options.SerialNumber, queryData.Body));
            }
        }

        /// <summary>
        /// Turns a table upload into one log message: the device serial number, the table name,
        /// then each body line with its trailing CR removed. Nothing is stored; the text only
        /// reaches OnLog subscribers.
        /// </summary>
        private void QueryData_TableName(ZKQueryData queryData)
        {
            // For bio data, everything after 'tmp=' on a line is replaced by 'YES' so the template
            // is not logged. For example 'Pin=5\ttmp=ABC' becomes 'Pin=5\ttmp=YES', and any fields
            // after the template on that line are dropped too.
            if (queryData.TableName.Equals(Constants.Table_BioData))
            {
                if (this.OnLog != null)
                {
                    string[] lines = queryData.Body.Split(new char[] { '\n' });
                    StringBuilder info = new StringBuilder();
                    info.AppendLine(string.Format("Device SN: {0}", Options.SerialNumber));
                    info.AppendLine("Query table: " + queryData.TableName);

                    foreach (var line in lines)
                    {
                        string newLine = line.TrimEnd(new char[] { '\r' });
                        int index = newLine.IndexOf("tmp=");

                        // The length test leaves a line that ends exactly at 'tmp=', meaning an
                        // empty template, unchanged.
                        if (index > -1 && newLine.Length > (index+4))
                        {
                            info.AppendLine(newLine.Substring(0, index + 4) + "YES");
                        }
                        else
                        {
                            info.AppendLine(newLine);
                        }
                    }

                    this.OnLog(info.ToString());
                }
            }
            else if (queryData.TableName.Equals(Constants.Table_User) || queryData.TableName.Equals(Constants.Table_UserAuthorize))
            {
                if (this.OnLog != null)
                {
                    string[] lines = queryData.Body.Split(new char[] { '\n' });
                    StringBuilder info = new StringBuilder();
                    info.AppendLine(string.Format("Device SN: {0}", Options.SerialNumber));
                    info.AppendLine("Query table: " + queryData.TableName);

                    foreach (var line in lines)
                    {
                        string newLine = line.TrimEnd(new char[] { '\r' });
                        info.AppendLine(newLine);
                    }

                    this.OnLog(info.ToString());
                }
            }
            else if (queryData.TableName.Equals(Constants.Table_Transaction))
            {
                StringBuilder info = new StringBuilder();
                info.AppendLine(string.Format("Device SN: {0}", Options.SerialNumber));
                info.AppendLine("Query table: " + queryData.TableName);

                string[] lines = queryData.Body.Split(new char[] { '\n' });

                foreach (var line in lines)
                {
                    string newLine = line.TrimEnd(new char[] { '\r' });
                    info.AppendLine(newLine);
                }

                this.OnLog?.Invoke(info.ToString());
            }
        }

        /// <summary>
        /// Answers the device's RTDATA request. The result stays 'OK' unless the trimmed type query
        /// parameter equals the time type. In that case it carries the server time and time zone in
        /// device format as two tab-separated key=value pairs. A missing or blank type is logged as
        /// 'unknown'.
        /// </summary>
        public void RtData(Ceen.IHttpRequest request, out string result)
        {
            result = "OK";

            string type = "unknown";

            if (request.QueryString.ContainsKey(Constants.QueryParameter_Type))
            {
                type = request.QueryString[Constants.QueryParameter_Type];
            }

            if (string.IsNullOrWhiteSpace(type))
            {
                type = "unknown";
            }
            else
            {
                type = type.Trim();
            }

            if (type.Equals(Constants.TypeTime))
            {
                result = string.Format("{0}={1}\t{2}={3}", 
                    Constants.QueryParameter_DateTime, Tool.Current_GMT_Time_ToDeviceTime, 
                    Constants.QueryParameter_ServerTZ, Tool.Current_GMT_Time_ToDeviceTZ);
            }

            if (this.OnLog != null)
            {
                StringBuilder info = new StringBuilder();
                info.AppendLine(string.Format("Device SN: {0}", Options.SerialNumber));
                info.AppendLine("Request from device: RTDATA");
                info.AppendLine("Type=" + type);
                this.OnLog(info.ToString());
            }
        }

        /// <summary>
        /// Entry point for client requests; it returns one line of tab-separated key=value pairs
        /// that starts with the result code. The result is NotConnected until the options carry a
        /// serial number, and RequestNotImplemented for any type without a case below.
        /// </summary>
        public void SolnovanRequest(SolnovanType type, string body, out string result)
        {
            result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.NotConnected);

            // some requests are cleared before processing
            this.BeforeRequest(type);

            // sn should be in the Options after request to device
            if(!this.HasOptions)
            {
                // BeforeRequest has already run at this point, so queued packages are cleared even
                // when this branch reports NotConnected.
                return;
            }

            result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.RequestNotImplemented);

            switch(type)
            {
                case SolnovanType.SerialNumber:
                    this.RequestSerialNumber(out result);
                    break;
                case SolnovanType.StartPalmEnrolment:
                    this.RequestStartPalmEnrolment(out result);
                    break;
                case SolnovanType.GetPalmTemplates:
                    this.RequestGetPalmTemplates(out result);
                    break;
                case SolnovanType.DeletePackage:
                    this.RequestDeletePackage(body, out result);
                    break;
                case SolnovanType.Update:
                    this.RequestUpdate(body, out result);
                    break;
                case SolnovanType.Counts:
                    this.RequestCounts(body, out result);
                    break;
                case SolnovanType.DeleteUser:
                    this.RequestDeleteUser(body, out result);
                    break;
                case SolnovanType.Capacity:
                    this.RequestCapacity(body, out result);
                    break;
                case SolnovanType.RequestResult:
                    this.RequestResult(body, out result);
                    break;
                case SolnovanType.SetDateTime:
                    this.RequestSetDateTime(body, out result);
                    break;
            }
        }

        /// <summary>
        /// Counts, Update, DeleteUser and SetDateTime first drop every package not marked
        /// AutoDelete, so pending client work is discarded before the new request is queued; other
        /// types leave the queue alone.
        /// </summary>
        private void BeforeRequest(SolnovanType type)
        {
            switch (type)
            {
                case SolnovanType.Counts:
                case SolnovanType.Update:
                case SolnovanType.DeleteUser:
                case SolnovanType.SetDateTime:
                    this.ClearAllPackages(false);
                    break;
            }
        }

        /// <summary>
        /// Answers Success together with the serial number held in the device options.
        /// </summary>
        private void RequestSerialNumber(out string result)
        {
            result = string.Format("{0}={1}\t{2}={3}", Constants.SolnovanParameter_Result, (int)SolnovanResult.Success, Constants.SolnovanParameter_SN, this.Options.SerialNumber);
        }

        /// <summary>
        /// Expects a body with exactly one comma-separated field holding the table name. A blank
        /// body, extra fields, or a name that fails to parse or is blank all give InvalidParameter.
        /// It zeroes the affected counts, queues a count package and answers InProgess with the
        /// package id; the counts themselves are returned later by RequestResult.
        /// </summary>
        private void RequestCounts(string body, out string result)
        {
            if(string.IsNullOrWhiteSpace(body))
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            var parameters = body.Split(new char[] { ',' });

            if (parameters == null || parameters.Length != 1)
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            string tableName = string.Empty;

            if (!Tool.TryParseStringParameter(Constants.SolnovanParameter_TableName, parameters[0], out tableName))
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            if (string.IsNullOrWhiteSpace(tableName))
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            tableName = tableName.Trim();
            int id = 0;
            ZKDeviceCommands pkg = null;

            // The all-tables case queues the four count queries in one package and flags only the
            // last, so a single RequestResult poll reports all four counts.
            if (tableName.Equals(Constants.SolnovanParameter_TableAll))
            {
                this.Counts.Clear();
                id = this.NextPackageId;
                pkg = new ZKDeviceCommands(id);
                pkg.AddCommand(this.NextCommandId, Constants.CountQuery_Users);
                pkg.AddCommand(this.NextCommandId, Constants.CountQuery_UserPictures);
                pkg.AddCommand(this.NextCommandId, Constants.CountQuery_BioPhoto);
                pkg.AddCommand(this.NextCommandId, Constants.CountQuery_BioData, true);
            }
            else if (tableName.Equals(Constants.SolnovanParameter_TableUser))
            {
                // Because the count is reset first, RequestResult reports 0 rather than an older
                // value if no count upload arrives for this table.
                this.Counts.Users = 0;
                id = this.NextPackageId;
                pkg = new ZKDeviceCommands(id);
                pkg.AddCommand(this.NextCommandId, Constants.CountQuery_Users, true);
            }
            else if (tableName.Equals(Constants.SolnovanParameter_TableBioData))
            {
                this.Counts.BioData = 0;
                id = this.NextPackageId;
                pkg = new ZKDeviceCommands(id);
                pkg.AddCommand(this.NextCommandId, Constants.CountQuery_BioData, true);
            }
            else if (tableName.Equals(Constants.SolnovanParameter_TableBioPhoto))
            {
                this.Counts.BioPhotos = 0;
                id = this.NextPackageId;
                pkg = new ZKDeviceCommands(id);
                pkg.AddCommand(this.NextCommandId, Constants.CountQuery_BioPhoto, true);
            }
            else if (tableName.Equals(Constants.SolnovanParameter_TablePicture))
            {
                this.Counts.UserPictures = 0;
                id = this.NextPackageId;
                pkg = new ZKDeviceCommands(id);
                pkg.AddCommand(this.NextCommandId, Constants.CountQuery_UserPictures, true);
            }
            else
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            // The package goes to the back of the queue, behind any AutoDelete package that
            // BeforeRequest kept.
            this.Commands.Add(pkg);
            result = string.Format("{0}={1}\t{2}={3}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InProgess, Constants.SolnovanParameter_PackageId, id);
        }

        /// <summary>
        /// Removes the queued package with the given id, which must be at least 1. Success is
        /// reported whenever the id parses, whether or not a package with that number was found.
        /// </summary>
        private void RequestDeletePackage(string body, out string result)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            var parameters = body.Split(new char[] { ',' });

            if (parameters == null || parameters.Length != 1)
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            int id = 0;

            if (!Tool.TryParseIntegerParameter(Constants.SolnovanParameter_PackageId, parameters[0], out id) || id < 1)
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.Success);

            // Breaking straight after Remove keeps the foreach from continuing over the changed
            // list.
            foreach(var pkg in this.Commands)
            {
                if(pkg.PackageNumber == id)
                {
                    this.Commands.Remove(pkg);

                    if (this.OnLog != null)
                    {
                        this.OnLog(string.Format("Device SN: {0}. Package {1} deleted", Options.SerialNumber, id));
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Builds one package that writes a user record, plus optional finger, face and palm data,
        /// to the device. The body has one key=value per line; the user id and name are required,
        /// and no checked field may contain a tab, CR or LF. The answer is InProgess with the
        /// package id, which the client then polls through RequestResult.
        /// </summary>
        private void RequestUpdate(string body, out string result)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            char[] lineChars = new char[] { '\r', '\n' };
            // Empty entries are removed, so CRLF line ends and blank lines do not produce empty
            // lines.
            string[] lines = body.Split(lineChars, StringSplitOptions.RemoveEmptyEntries);

            if (lines == null || lines.Length < 1)
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            string userId = string.Empty;
            string name = string.Empty;
            string picture = string.Empty;
            string palmTemplates = string.Empty;
            string template1 = string.Empty;
            string template2 = string.Empty;
            int admin = 0;
            int deleteFirst = 0;

            // Each line is matched to the first key in this chain that it starts with, and other
            // lines are ignored. A key whose text begins with another key's text must therefore be
            // tested above it. A repeated key overwrites the earlier value.
            foreach (var line in lines)
            {
                if (line.StartsWith(Constants.SolnovanParameter_UserId))
                {
                    Tool.TryParseStringParameter(Constants.SolnovanParameter_UserId, line, out userId);
                }
                else if (line.StartsWith(Constants.SolnovanParameter_Picture))
                {
                    Tool.TryParseStringParameter(Constants.SolnovanParameter_Picture, line, out picture);
                }
                else if(line.StartsWith(Constants.SolnovanParameter_PalmTemplates))
                {
                    Tool.TryParseStringParameter(Constants.SolnovanParameter_PalmTemplates, line, out palmTemplates);
                }
                else if (line.StartsWith(Constants.SolnovanParameter_Template1))
                {
                    Tool.TryParseStringParameter(Constants.SolnovanParameter_Template1, line, out template1);
                }
                else if (line.StartsWith(Constants.SolnovanParameter_Template2))
                {
                    Tool.TryParseStringParameter(Constants.SolnovanParameter_Template2, line, out template2);
                }
                else if (line.StartsWith(Constants.SolnovanParameter_Name))
                {
                    Tool.TryParseStringParameter(Constants.SolnovanParameter_Name, line, out name);
                }
                else if (line.StartsWith(Constants.SolnovanParameter_Admin))
                {
                    Tool.TryParseIntegerParameter(Constants.SolnovanParameter_Admin, line, out admin);
                }
                else if (line.StartsWith(Constants.SolnovanParameter_Delete))
                {
                    Tool.TryParseIntegerParameter(Constants.SolnovanParameter_Delete, line, out deleteFirst);
                }
            }

            // Only a non-blank id and name are required; every other field is optional.
            if(string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(name))
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            if(admin == 1)
            {
                // see appendix 8:User privilege:0,normal user;14,Enroller;6, Administrator
                admin = 6;
            }
            else
            {
                // Any value other than 1 maps to privilege 0; for example Admin=2 becomes 0.
                admin = 0;
            }

            userId = userId.Trim();

            // Commands separate fields with tabs and records with newlines, so any of these
            // characters inside a value would split it into extra fields; such values are
            // rejected.
            if (HasFieldSeparator(userId) || HasFieldSeparator(name) || HasFieldSeparator(picture) ||
                HasFieldSeparator(template1) || HasFieldSeparator(template2))
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            List<string> commands = new List<string>();

            // With Delete=1, the user's authorisation, bio data and user rows are deleted, in that
            // order, before being rewritten in the same package.
            if (deleteFirst == 1)
            {
                commands.Add(string.Format("DATA DELETE {0} Pin={1}", Constants.Table_UserAuthorize, userId));
                commands.Add(string.Format("DATA DELETE {0} Pin={1}", Constants.Table_BioData, userId));
                commands.Add(string.Format("DATA DELETE {0} Pin={1}", Constants.Table_User, userId));
            }

            // The user id is written as both CardNo and Pin, with an empty password, group 1 and
            // no time limits; Privilege is the mapped value, 0 or 6.
            var cmd = string.Format("DATA UPDATE {0} CardNo={1}\tPin={1}\tPassword=\tGroup=1\tStartTime=0\tEndTime=0\tName={2}\tPrivilege={3}",
                Constants.Table_User, userId, name, admin);

            commands.Add(cmd);
            cmd = string.Empty;

            // Finger templates are sent only when the options report finger support; template 1
            // becomes finger 0 and template 2 becomes finger 1.
            if(Options.SupportedFingers && !string.IsNullOrWhiteSpace(template1))
            {
                cmd = string.Format("DATA UPDATE {0} Pin={1}\tFingerID=0\tValid=1\tTemplate={2}", Constants.Table_FingerTemplate, userId, template1);
            }

            if (Options.SupportedFingers && !string.IsNullOrWhiteSpace(template2))
            {
                if(string.IsNullOrWhiteSpace(cmd))
                {
                    cmd = string.Format("DATA UPDATE {0} Pin={1}\tFingerID=1\tValid=1\tTemplate={2}", Constants.Table_FingerTemplate, userId, template2);
                }
                else
                {
                    // When both templates are present they share one command: the second record
                    // follows a newline without repeating the command header.
                    cmd += string.Format("\nPin={0}\tFingerID=1\tValid=1\tTemplate={1}", userId, template2);
                }
            }

            if (!string.IsNullOrWhiteSpace(cmd))
            {
                commands.Add(cmd);
            }

            // Every update also grants the user authorisation time zone 1.
            cmd = string.Format("DATA UPDATE {0} Pin={1}\tAuthorizeTimezoneId=1", Constants.Table_UserAuthorize, userId);
            commands.Add(cmd);

            if (Options.SupportedFace && !string.IsNullOrWhiteSpace(picture))
            {
                // Size is the character length of the picture string as received; Type 9 and
                // Format 0 are fixed values.
                cmd = string.Format("DATA UPDATE {0} PIN={1}\tType=9\tFormat=0\tSize={2}\tContent={3}",
                    Constants.Table_BioPhoto, userId, picture.Length, picture);
                commands.Add(cmd);
            }

            if(Options.SupportedPalm && !string.IsNullOrWhiteSpace(palmTemplates))
            {
                // A fresh PalmTemplates object is used here, so the templates stored for enrolment
                // on this device are left untouched.
                var palm = new PalmTemplates();
                palm.FromSolnovanRequest(palmTemplates);

                if(palm.Templates != null)
                {
                    cmd = string.Empty;

                    foreach(var tmplt in palm.Templates)
                    {
                        // The flag is true until the first non-blank line has been added, so only
                        // the first template's line is built as the head of the command; each
                        // following line is joined on with a newline.
                        string line = tmplt.ToUpdateCommand(userId, string.IsNullOrWhiteSpace(cmd));

                        if(!string.IsNullOrWhiteSpace(line))
                        {
                            cmd += string.Format("{0}{1}", string.IsNullOrWhiteSpace(cmd) ? "" : "\n", line);
                        }
                    }

                    if(!string.IsNullOrWhiteSpace(cmd))
                    {
                        commands.Add(cmd);
                    }
                }
            }

            int id = 0;

            // The package is added with AutoDelete false, so it stays queued after it completes
            // until a DeletePackage request or a later clearing request removes it.
            if (!this.AddCommands(commands, false, out id))
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            result = string.Format("{0}={1}\t{2}={3}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InProgess, Constants.SolnovanParameter_PackageId, id);
        }

        /// <summary>
        /// Takes one field holding the user id and queues deletion of that user's authorisation,
        /// bio data and user rows, in that order. An id of '*' deletes every row from the three
        /// tables instead.
        /// </summary>
        private void RequestDeleteUser(string body, out string result)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            string[] parameters = body.Split(new char[] { ',' });

            if(parameters == null || parameters.Length != 1)
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            string userId = string.Empty;

            if(!Tool.TryParseStringParameter(Constants.SolnovanParameter_UserId, parameters[0], out userId) || string.IsNullOrWhiteSpace(userId))
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            userId = userId.Trim();

            if (HasFieldSeparator(userId))
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            List<string> commands = new List<string>();

            if(userId.Equals("*"))
            {
                commands.Add(string.Format("DATA DELETE {0} *", Constants.Table_UserAuthorize));
                commands.Add(string.Format("DATA DELETE {0} *", Constants.Table_BioData));
                commands.Add(string.Format("DATA DELETE {0} *", Constants.Table_User));
            }
            else
            {
                commands.Add(string.Format("DATA DELETE {0} Pin={1}", Constants.Table_UserAuthorize, userId));
                commands.Add(string.Format("DATA DELETE {0} Pin={1}", Constants.Table_BioData, userId));
                commands.Add(string.Format("DATA DELETE {0} Pin={1}", Constants.Table_User, userId));
            }

            int id = 0;

            if (!this.AddCommands(commands, false, out id))
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            result = string.Format("{0}={1}\t{2}={3}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InProgess, Constants.SolnovanParameter_PackageId, id);
        }

        /// <summary>
        /// True when the value contains a tab, CR or LF; null or empty counts as false.
        /// </summary>
        private static bool HasFieldSeparator(string value)
        {
            return !string.IsNullOrEmpty(value) && value.IndexOfAny(new char[] { '\t', '\r', '\n' }) > -1;
        }

        /// <summary>
        /// Reports the maximum bio photo, fingerprint, user and palm counts from the options,
        /// always with Success; the body is not read.
        /// </summary>
        private void RequestCapacity(string body, out string result)
        {
            result = string.Format("{0}={1}\t{2}={3}\t{4}={5}\t{6}={7}\t{8}={9}",
                Constants.SolnovanParameter_Result, (int)SolnovanResult.Success, Constants.SolnovanParameter_CapacityBioPhotos, this.Options.MaxBioPhotoCount,
                Constants.SolnovanParameter_CapacityFingerPrints, this.Options.MaxFingerCount, Constants.SolnovanParameter_CapacityUsers, this.Options.MaxUserCount, 
                Constants.SolnovanParameter_CapacityPalm, this.Options.MaxPalmCount);
        }

        /// <summary>
        /// Reports a package's state by id: PackageNotFound if it is not queued, InProgess until it
        /// is Done, and after that the device result as mapped by Tool.ZkResultToSolnovanResult.
        /// </summary>
        private void RequestResult(string body, out string result)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            string[] parameters = body.Split(new char[] { ',' });

            if (parameters == null || parameters.Length != 1)
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            int packageId = 0;

            if (!Tool.TryParseIntegerParameter(Constants.SolnovanParameter_PackageId, parameters[0], out packageId) || packageId < 1)
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InvalidParameter);
                return;
            }

            var package = this.Commands.FirstOrDefault(r=>r.PackageNumber== packageId);

            if(package == null)
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.PackageNotFound);
                return;
            }

            if(!package.Done)
            { 
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.InProgess);
                return;
            }

            result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)Tool.ZkResultToSolnovanResult(package.ExecutionResult));

            // Counts are appended only for a package that finished with device result 0.
            if(package.ExecutionResult != 0)
            {
                return;
            }

            // Each count query in the package appends its table's current count. An all-tables
            // package therefore yields four extra tab-separated pairs, and a non-count package
            // adds none.
            for (int i = 0; i < package.Count; i++)
            {
                var cmd = package.GetCommandAt(i);

                if(cmd == null)
                {
                    continue;
                }

                this.CheckCommandCount(cmd.Command, ref result);
            }
        }

        /// <summary>
        /// Compares a command text exactly against the four count queries and appends the matching
        /// count as a tab-prefixed key=value pair. The picture count uses the client-side table key
        /// rather than a device table constant.
        /// </summary>
        private void CheckCommandCount(string command, ref string result)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return;
            }

            if (command.Equals(Constants.CountQuery_BioData))
            {
                result += string.Format("\t{0}={1}", Constants.Table_BioData, this.Counts.BioData);
            }
            else if (command.Equals(Constants.CountQuery_BioPhoto))
            {
                result += string.Format("\t{0}={1}", Constants.Table_BioPhoto, this.Counts.BioPhotos);
            }
            else if (command.Equals(Constants.CountQuery_UserPictures))
            {
                result += string.Format("\t{0}={1}", Constants.SolnovanParameter_TablePicture, this.Counts.UserPictures);
            }
            else if (command.Equals(Constants.CountQuery_Users))
            {
                result += string.Format("\t{0}={1}", Constants.Table_User, this.Counts.Users);
            }
        }

        /// <summary>
        /// Always answers NotSupported, and no command is queued.
        /// </summary>
        private void RequestSetDateTime(string body, out string result)
        {
            result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.NotSupported);
        }

        /// <summary>
        /// One comma-separated line: 1 or 0 for connected, then the serial number, the IP address
        /// and the last-contact time. In this custom format, '/' and ':' are replaced by the
        /// current culture's date and time separators.
        /// </summary>
        public string Report
        {
            get
            {
                return string.Format("{0},{1},{2},{3}", 
                    this.IsConnected ? 1 : 0, 
                    this.Options.SerialNumber, 
                    this.Options.IPAddress.ToString(), 
                    this.Connection.LastDeviceRequest.ToString("yyyy/MM/dd HH:mm:ss"));
            }
        }


        /// <summary>
        /// Clears the stored palm templates so that only templates uploaded afterwards through
        /// CData are returned. The clear happens even when palm is unsupported, which is then
        /// reported as NotSupported.
        /// </summary>
        private void RequestStartPalmEnrolment(out string result)
        {
            this.PalmTemplates.Clear();
            result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, this.Options.SupportedPalm ? (int)SolnovanResult.Success : (int)SolnovanResult.NotSupported);
        }

        /// <summary>
        /// Returns the collected templates encoded by ToBase64String; if none have been collected
        /// yet the answer is ReadDataError.
        /// </summary>
        private void RequestGetPalmTemplates(out string result)
        {
            if(!this.Options.SupportedPalm)
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.NotSupported);
                return;
            }

            if (this.PalmTemplates == null || this.PalmTemplates.Templates == null || this.PalmTemplates.Templates.Count < 1)
            {
                result = string.Format("{0}={1}", Constants.SolnovanParameter_Result, (int)SolnovanResult.ReadDataError);
                return;
            }

            result = string.Format("{0}={1}\t{2}={3}", Constants.SolnovanParameter_Result, (int)SolnovanResult.Success, Constants.SolnovanParameter_PalmTemplates, this.PalmTemplates.ToBase64String());
        }


        /// <summary>
        /// Device uploads are parsed into the stored palm templates only when the options report
        /// palm support; otherwise the body is ignored.
        /// </summary>
        public void CData(string requestBody)
        {
            if (this.Options.SupportedPalm)
            {
                this.PalmTemplates.FromDeviceRequest(requestBody);
            }
        }

        /// <summary>
        /// Must be called once before RtLog(string). It opens the data file for this serial number,
        /// loads the last stored record into _lastRecord and starts the worker. RunWorkerAsync
        /// throws if the worker is still busy, so it cannot be restarted while running.
        /// </summary>
        public void InitialiseDataFile()
        {
            _dataFile = new DataFile(_serialNumber);
            _dataFile.InitialiseLastRecord(_lastRecord);
            _backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Polls every 50 ms until StopBackgroundWorker is called. A batch is taken only when the
        /// device serial number is set and both the device and push addresses parse and differ from
        /// Constants.DefaultIP; otherwise the pass only sleeps.
        /// </summary>
        private void _backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            while (!_bStopBackgroundWorker)
            {
                // These values are read again on each pass, so options or a push address that
                // arrive later take effect without restarting the worker.
                string deviceSn = this.Options.SerialNumber;
                string sw3IP = Global.ZKManager.Sw3IP;
                string deviceIP = this.Options.IPAddress;

                IPAddress deviceIPAddress;
                IPAddress sw3IPAddress;

                if (!string.IsNullOrWhiteSpace(deviceSn) &&
                    IPAddress.TryParse(deviceIP, out deviceIPAddress) && !deviceIPAddress.ToString().Equals(Constants.DefaultIP) &&
                    IPAddress.TryParse(sw3IP, out sw3IPAddress) && !sw3IPAddress.ToString().Equals(Constants.DefaultIP))
                {
                    int count = 0;
                    int result = -1;

                    // BeginRecordsToSend and EndRecordsToSend bracket each batch, and the end call
                    // is made even when nothing was pushed.
                    List<Record> records = _dataFile.BeginRecordsToSend(out count);
                    string recordsAsXml = string.Empty;

                    if (Record.RecordsToXml(records, out recordsAsXml) && !string.IsNullOrWhiteSpace(recordsAsXml))
                    {
                        // The push counts as successful only when the library returns 1; if XML
                        // conversion fails, result stays -1 and the batch is ended as not sent.
                        result = LibWrap.Seltalor3_SW5_ZK_PushServer_RtLog(sw3IPAddress.ToString(), deviceIPAddress.ToString(), deviceSn, recordsAsXml);
                    }

                    _dataFile.EndRecordsToSend((result == 1), count);
                }

                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Only sets the flag; the loop exits after its current pass and sleep, so poll
        /// IsBackgroundWorkerStopped to wait for it.
        /// </summary>
        public void StopBackgroundWorker()
        {
            _bStopBackgroundWorker = true;
        }

        /// <summary>
        /// Reports stopped whenever the worker is not busy, which includes before it was ever
        /// started.
        /// </summary>
        public bool IsBackgroundWorkerStopped()
        {
            return !_backgroundWorker.IsBusy;
        }

        /// <summary>
        /// Parses a device real-time log body into records: one separator char splits records and
        /// another splits each record into tag/value pairs. Each pair is tried against the time,
        /// pin, event and temperature tags in that order, and the first non-blank value is used. A
        /// record is kept only if FromReader accepts it and CanProceedToSw3 passes against
        /// lastRecord. Returns null, not an empty list, when no record is kept.
        /// </summary>
        public static List<Record> RtLog(string requestBody, ref Record lastRecord)
        {
            if (string.IsNullOrWhiteSpace(requestBody))
            {
                return null;
            }

            string[] requestRecords = requestBody.Split(new char[] { Constants.RtLog_RecordSeparatorChar });

            if (requestRecords == null || requestRecords.Length < 1)
            {
                return null;
            }

            List<Record> records = null;

            foreach (var record in requestRecords)
            {
                // Blank records, such as the empty piece after a trailing separator, are skipped.
                if (!string.IsNullOrWhiteSpace(record))
                {
                    string[] tagValuePairs = record.Split(new char[] { Constants.RtLog_TagValueSeparatorChar });

                    if (tagValuePairs != null && tagValuePairs.Length >= 1)
                    {
                        string sTime = string.Empty;
                        string sPin = string.Empty;
                        string sEvent = string.Empty;
                        string tempValue = string.Empty;

                        foreach (var item in tagValuePairs)
                        {
                            // A later pair carrying the same tag overwrites the earlier value for
                            // this record.
                            if (!string.IsNullOrWhiteSpace(item))
                            {
                                string pair = item.Trim();

                                string value = Tool.GetTagValue(pair, Constants.RtLog_TimeTag);

                                if (!string.IsNullOrWhiteSpace(value))
                                {
                                    sTime = value;
                                }
                                else
                                {
                                    value = Tool.GetTagValue(pair, Constants.RtLog_PinTag);

                                    if (!string.IsNullOrWhiteSpace(value))
                                    {
                                        sPin = value;
                                    }
                                    else
                                    {
                                        value = Tool.GetTagValue(pair, Constants.RtLog_EventTag);

                                        if (!string.IsNullOrWhiteSpace(value))
                                        {
                                            sEvent = value;
                                        }
                                        else
                                        {
                                            value = Tool.GetTagValue(pair, Constants.RtLog_Temperature);

                                            if(!string.IsNullOrWhiteSpace(value))
                                            {
                                                tempValue = value;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        Record newRecord = new Record();

                        if(newRecord.FromReader(sTime, sPin, sEvent, tempValue))
                        {
                            if(newRecord.CanProceedToSw3(lastRecord))
                            {
                                if (records == null)
                                {
                                    records = new List<Record>();
                                }

                                records.Add(newRecord);
                                // lastRecord is updated in place through FromRecord, so the next
                                // record in this body is checked against the one just accepted;
                                // the reference itself is never reassigned.
                                lastRecord.FromRecord(newRecord);
                            }
                        }
                    }
                }
            }

            return records;
        }

        /// <summary>
        /// Passes _lastRecord so the filter state persists across requests, then appends the
        /// accepted records to the data file for the worker to push.
        /// </summary>
        public void RtLog(string requestBody)
        {
            var records = RtLog(requestBody, ref _lastRecord);

            if (records != null && records.Count > 0)
            {
                _dataFile.AddRecords(records);
                records.Clear();
            }
        }
    }
}
