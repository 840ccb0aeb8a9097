/*
 * Appends lines, each prefixed with a yyyy/MM/dd HH:mm:ss timestamp, to one file per day named
 * name_yyyy-MM-dd.log in a folder beside the executable; write errors are swallowed.
 */
using System;
using System.IO;
using System.Reflection;

namespace LanleTor
{
    class Log
    {
        string _strFolder = string.Empty;
        string _strFileName = string.Empty;

        public Log(string strFolder, string strFileName)
        {
            _strFileName = strFileName;
            _strFolder = Assembly.GetExecutingAssembly().Location;
            _strFolder = Path.GetDirectoryName(_strFolder);
            _strFolder = _strFolder + "\\" + strFolder;
        }

        public void Write(string strLog)
        {
            if (string.IsNullOrWhiteSpace(strLog))
            {
                return;
            }
            
            DateTime dt = DateTime.Now;
            string strFilePath = _strFolder + "\\" + _strFileName + "_" + dt.Year.ToString("0000") + "-" + dt.Month.ToString("00") + "-" + dt.Day.ToString("00") + ".log";
            strLog = dt.ToString("yyyy/MM/dd HH:mm:ss") + " " + strLog;

            // The lock serialises appends on this instance, and the directory is created on each
            // write, so a deleted folder is recreated by the next line.
            lock (this)
            {
                try
                {
                    Directory.CreateDirectory(_strFolder);
                    StreamWriter sw = new StreamWriter(strFilePath, true);
                    sw.WriteLine(strLog);
                    sw.Close();
                }
                catch
                {
                }
            }
        }
    }
}
