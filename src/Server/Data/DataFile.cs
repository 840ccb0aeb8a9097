using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace LanleTor.Server.Data
{
    /// <summary>
    /// A terminal's records waiting to be forwarded, and the last record accepted, kept in a file
    /// in the Data folder beside the exe so that a restart neither loses nor repeats a record.
    /// The file holds one record a line (time, pin, event, temperature, tab-separated): the last
    /// record accepted first, then the waiting records, oldest first.
    /// </summary>
    class DataFile
    {
        string _strFilePath;
        Record _lastRecord;
        List<Record> _records = new List<Record>();

        public DataFile(string serialNumber)
        {
            string strFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data");
            Directory.CreateDirectory(strFolder);
            _strFilePath = Path.Combine(strFolder, serialNumber + ".txt");

            if (!File.Exists(_strFilePath))
            {
                return;
            }

            foreach (string line in File.ReadAllLines(_strFilePath))
            {
                string[] values = line.Split('\t');
                Record record = new Record();

                if (values.Length == 4 && record.FromReader(values[0], values[1], values[2], values[3]))
                {
                    if (_lastRecord == null)
                    {
                        _lastRecord = record;
                    }
                    else
                    {
                        _records.Add(record);
                    }
                }
            }
        }

        /// <summary>
        /// Fills the given record with the last one accepted for this terminal, if any.
        /// </summary>
        public void InitialiseLastRecord(Record record)
        {
            lock (this)
            {
                if (_lastRecord != null)
                {
                    record.FromRecord(_lastRecord);
                }
            }
        }

        /// <summary>
        /// Appends accepted records; the last of them becomes the last record accepted.
        /// </summary>
        public void AddRecords(List<Record> records)
        {
            lock (this)
            {
                _records.AddRange(records);
                _lastRecord = records[records.Count - 1];
                Save();
            }
        }

        /// <summary>
        /// The waiting records, oldest first, and their count.
        /// </summary>
        public List<Record> BeginRecordsToSend(out int count)
        {
            lock (this)
            {
                count = _records.Count;
                return new List<Record>(_records);
            }
        }

        /// <summary>
        /// Takes the first count records off the file when they were sent; keeps them otherwise.
        /// </summary>
        public void EndRecordsToSend(bool sent, int count)
        {
            if (!sent || count < 1)
            {
                return;
            }

            lock (this)
            {
                _records.RemoveRange(0, count);
                Save();
            }
        }

        private void Save()
        {
            List<string> lines = new List<string>();

            foreach (Record record in (new Record[] { _lastRecord }).Concat(_records))
            {
                lines.Add(string.Format("{0}\t{1}\t{2}\t{3}", record.Time.ToString(Record.TimeFormat, CultureInfo.InvariantCulture), record.Pin, record.Event, record.Temperature));
            }

            File.WriteAllLines(_strFilePath, lines);
        }
    }
}
