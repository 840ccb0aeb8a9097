/*
 * Exercises the helpers directly, without starting the service. The first facts call static Tool
 * methods. The last three drive ZKDeviceCommands, ZKDevice.RtLog and DataFile. A Record passed by
 * ref carries the last accepted record from one RtLog call to the next, and DataFile stores the
 * waiting records and that last one under the serial number.
 */
using System;
using System.Collections.Generic;
using LanleTor.Server;
using LanleTor.Server.Data;
using Xunit;
using Record = LanleTor.Server.Data.Record;

namespace LanleTor.Tests
{
    /// <summary>
    /// The rules the jobs rest on: parsing, command packages, the time encoding, the result
    /// mapping and the attendance records with their data file.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Fields_are_parsed_by_name()
        {
            // The tag name matches regardless of case, and the value is everything after the first
            // '=', so trailing '=' characters stay in it.
            Assert.Equal("QUJD==", Tool.GetTagValue("Tmp=QUJD==", "tmp"));
            // A tag only matches as a whole name: asking for event does not pick up eventaddr.
            Assert.Equal(string.Empty, Tool.GetTagValue("eventaddr=1", "event"));
            Assert.Equal(string.Empty, Tool.GetTagValue("pin", "pin"));
            // ToBool accepts True and 1, the latter even with a leading space; any other word, yes
            // included, is false.
            Assert.True(Tool.ToBool("True") && Tool.ToBool(" 1") && !Tool.ToBool("False") && !Tool.ToBool("yes"));

            int value;
            Assert.True(Tool.TryParseIntegerParameter("PackageId", "PackageId=12", out value) && value == 12);
            Assert.False(Tool.TryParseIntegerParameter("PackageId", "PackageId=x", out value));
            // The name must be followed directly by '=', so ID does not match IDX=3.
            Assert.False(Tool.TryParseIntegerParameter("ID", "IDX=3", out value));
            // Parameters may sit on separate lines, and user is found on the second. When the name
            // is missing, or only a longer name such as userpic starts with it, the result is -1.
            Assert.Equal(5, Tool.GetIntegerParameter("user", "biodata=3\nuser=5"));
            Assert.Equal(-1, Tool.GetIntegerParameter("user", "userpic=5"));
        }

        [Fact]
        public void Device_time_is_encoded_in_months_of_31_days()
        {
            DateTime now = DateTime.UtcNow;
            // Every month counts as 31 days and every year as 12 such months, so one month adds
            // 31*86400 = 2678400 seconds and one year 372*86400 = 32140800, whatever a month's
            // real length.
            long expected = (((now.Year - 2000) * 12 * 31 + (now.Month - 1) * 31 + now.Day - 1) * 86400L) + now.Hour * 3600 + now.Minute * 60 + now.Second;
            // The range allows up to two seconds between reading the clock here and the property
            // reading it again.
            Assert.InRange(Tool.Current_GMT_Time_ToDeviceTime, expected, expected + 2);
        }

        [Fact]
        public void Device_results_map_to_the_results_of_the_same_name()
        {
            Assert.Equal(SolnovanResult.WriteDataError, Tool.ZkResultToSolnovanResult(-15));
            Assert.Equal(SolnovanResult.NotConnected, Tool.ZkResultToSolnovanResult(-778892));
            Assert.Equal(SolnovanResult.DatabaseFull, Tool.ZkResultToSolnovanResult(-18));
            Assert.Equal(SolnovanResult.UnknownError, Tool.ZkResultToSolnovanResult(-3));
        }

        [Fact]
        public void Options_give_the_palm_from_its_place_in_the_lists()
        {
            var options = new ZKDeviceOptions();
            Assert.False(options.Initialise("SN1", "nothing here"));
            // Newline-separated pairs are accepted. Palm support and palm count come from the
            // ninth entry of the colon lists, 1 and 300 here.
            Assert.True(options.Initialise("SN1", "IPAddress=10.0.0.9\r\nMultiBioDataSupport=0:1:1:0:0:0:0:0:1\r\nMaxMultiBioDataCount=0:1:1:0:0:0:0:0:300"));
            Assert.Equal("SN1", options.SerialNumber);
            Assert.True(options.SupportedPalm);
            Assert.Equal(300, options.MaxPalmCount);

            // Comma-separated pairs with ~ prefixes are accepted too, and ~SerialNumber replaces
            // the argument. The ninth support entry is 0, and the tenth being 1 does not count. A
            // count list of only two entries gives a palm count of 0.
            Assert.True(options.Initialise("SN1", "~SerialNumber=SN2,MultiBioDataSupport=0:1:1:0:0:0:0:0:0:1,MaxMultiBioDataCount=0:1"));
            Assert.Equal("SN2", options.SerialNumber);
            Assert.False(options.SupportedPalm);
            Assert.Equal(0, options.MaxPalmCount);
        }

        [Fact]
        public void Package_waits_for_each_reply_and_hands_out_again_after_its_time()
        {
            var options = new ZKDeviceOptions();
            // ExecutionSeconds is how long a handed-out command waits for its reply before the
            // package hands it out again.
            var package = new ZKDeviceCommands(4);
            package.AddCommand(10, "DATA COUNT user *");
            package.AddCommand(11, "Picture=secret", true);
            package.ExecutionSeconds = 1;

            string info;
            Assert.False(package.CommandDone(12, 0, out info));
            Assert.Equal("C:10:DATA COUNT user *", package.Next(options));
            // Once a command is out, the package is not Ready until its time has passed. 1100 ms
            // exceeds the one second, so the same unanswered command comes back.
            Assert.False(package.Ready);
            System.Threading.Thread.Sleep(1100);
            Assert.True(package.Ready);
            Assert.Equal("C:10:DATA COUNT user *", package.Next(options));

            Assert.True(package.CommandDone(10, 0, out info));
            Assert.False(package.Done);
            Assert.Equal("C:11:Picture=secret", package.Next(options));
            Assert.True(package.CommandDone(11, 0, out info));
            // After the last reply the package is Done and Ready with result 0, and info does not
            // carry the second command's text.
            Assert.True(package.Done && package.Ready);
            Assert.Equal(0, package.ExecutionResult);
            Assert.DoesNotContain("secret", info);

            var failing = new ZKDeviceCommands(5);
            failing.AddCommand(20, "A");
            failing.AddCommand(21, "B", true);
            failing.Next(options);
            // A failing reply ends the package at once and returns true. The raw device code -13
            // becomes the result unmapped, and the remaining command is never handed out.
            Assert.True(failing.CommandDone(20, -13, out info));
            Assert.True(failing.Done);
            Assert.Equal(-13, failing.ExecutionResult);
            Assert.Null(failing.Next(options));
        }

        [Fact]
        public void Records_go_on_once_in_order()
        {
            var last = new Record();
            string body = "time=2026-12-14 08:00:00\tpin=7\tevent=0\n" +
                "time=2026-12-14 08:00:00\tpin=7\tevent=0\n" +   // the same again
                "time=2026-12-14 08:00:00\tpin=8\tevent=0\n" +   // same time, other pin
                "time=2026-12-14 08:00:00\tpin=8\tevent=1\n" +   // same time, other event
                "time=2026-12-14 07:59:59\tpin=9\tevent=0\n" +   // earlier
                "time=2026-12-14 08:00:01\tpin= \tevent=0\n" +   // no pin
                "time=2026-12-14 08:00:01\tpin=9\tevent=x\n" +   // event not a number
                "time=2026-12-14T08:00:01\tpin=9\tevent=0\n";    // time in another format
            // Of the eight lines only three survive. The exact repeat, the earlier time, the blank
            // pin, the non-numeric event and the time written with T are dropped. The same time
            // with another pin or event is kept.
            List<Record> records = ZKDevice.RtLog(body, ref last);

            Assert.Equal(new string[] { "7/0", "8/0", "8/1" }, records.ConvertAll(r => r.Pin + "/" + r.Event));
            Assert.Equal("8", last.Pin);

            string xml;
            Assert.False(Record.RecordsToXml(new List<Record>(), out xml));
        }

        [Fact]
        public void Data_file_keeps_unsent_records_and_the_last_one_across_a_restart()
        {
            string sn = "F" + Guid.NewGuid().ToString("N");
            var last = new Record();
            var file = new DataFile(sn);
            file.AddRecords(ZKDevice.RtLog("time=2026-12-14 08:00:00\tpin=1\tevent=0\ntime=2026-12-14 08:00:01\tpin=2\tevent=0", ref last));

            int count;
            Assert.Equal(2, file.BeginRecordsToSend(out count).Count);
            file.AddRecords(ZKDevice.RtLog("time=2026-12-14 08:00:02\tpin=3\tevent=0\ttemperature=36.6", ref last));
            // A failed send keeps the handed-out records, so the record added meanwhile joins
            // them, making three.
            file.EndRecordsToSend(false, count);
            Assert.Equal(3, file.BeginRecordsToSend(out count).Count);
            // A successful send removes only the first two, leaving pin 3 waiting.
            file.EndRecordsToSend(true, 2);

            var restarted = new DataFile(sn);
            var lastAfterRestart = new Record();
            restarted.InitialiseLastRecord(lastAfterRestart);
            List<Record> waiting = restarted.BeginRecordsToSend(out count);
            Assert.Equal(1, count);
            Assert.Equal("3", waiting[0].Pin);
            Assert.Equal("36.6", waiting[0].Temperature);
            // Because the restored last record equals this line, RtLog keeps nothing and returns
            // null.
            Assert.Null(ZKDevice.RtLog("time=2026-12-14 08:00:02\tpin=3\tevent=0", ref lastAfterRestart));
        }
    }
}
