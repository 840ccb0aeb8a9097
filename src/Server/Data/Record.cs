using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace LanleTor.Server.Data
{
    /// <summary>
    /// One attendance record from a terminal's real-time log.
    /// </summary>
    class Record
    {
        internal const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        internal DateTime Time { get; private set; }

        internal string Pin { get; private set; }

        internal int Event { get; private set; }

        internal string Temperature { get; private set; }

        internal Record()
        {
            this.Pin = string.Empty;
            this.Temperature = string.Empty;
        }

        /// <summary>
        /// False unless the time parses, the pin is not blank and the event is a number. The
        /// temperature may be empty.
        /// </summary>
        internal bool FromReader(string time, string pin, string eventValue, string temperature)
        {
            DateTime dt;
            int iEvent;

            if (!DateTime.TryParseExact(time, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt) ||
                string.IsNullOrWhiteSpace(pin) || !int.TryParse(eventValue, out iEvent))
            {
                return false;
            }

            this.Time = dt;
            this.Pin = pin.Trim();
            this.Event = iEvent;
            this.Temperature = temperature ?? string.Empty;
            return true;
        }

        /// <summary>
        /// Keeps a record from going on twice: true when there is no last record yet, when this one
        /// is later, or at the same time for another pin or event.
        /// </summary>
        internal bool CanProceedToSw3(Record lastRecord)
        {
            if (lastRecord == null || string.IsNullOrWhiteSpace(lastRecord.Pin) || this.Time > lastRecord.Time)
            {
                return true;
            }

            return this.Time == lastRecord.Time && (!this.Pin.Equals(lastRecord.Pin) || this.Event != lastRecord.Event);
        }

        internal void FromRecord(Record record)
        {
            this.Time = record.Time;
            this.Pin = record.Pin;
            this.Event = record.Event;
            this.Temperature = record.Temperature;
        }

        /// <summary>
        /// One XML document with an element per record. False for a null or empty list.
        /// </summary>
        internal static bool RecordsToXml(List<Record> records, out string xml)
        {
            xml = string.Empty;

            if (records == null || records.Count < 1)
            {
                return false;
            }

            XmlDocument xmlDoc = new XmlDocument();
            XmlNode xnRecords = xmlDoc.CreateElement("Records");
            xmlDoc.AppendChild(xnRecords);

            foreach (var record in records)
            {
                XmlNode xnRecord = xmlDoc.CreateElement("Record");
                xnRecords.AppendChild(xnRecord);

                AppendValue(xmlDoc, xnRecord, "Time", record.Time.ToString(TimeFormat, CultureInfo.InvariantCulture));
                AppendValue(xmlDoc, xnRecord, "Pin", record.Pin);
                AppendValue(xmlDoc, xnRecord, "Event", record.Event.ToString());
                AppendValue(xmlDoc, xnRecord, "Temperature", record.Temperature);
            }

            xml = xmlDoc.DocumentElement.OuterXml;
            return true;
        }

        private static void AppendValue(XmlDocument xmlDoc, XmlNode xnParent, string tag, string value)
        {
            XmlNode xn = xmlDoc.CreateElement(tag);
            xn.InnerText = value;
            xnParent.AppendChild(xn);
        }
    }
}
