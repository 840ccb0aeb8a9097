/*
 * Runs terminal and management conversations against the one Service fixture shared by the class,
 * each test under its own fresh serial number so terminals do not meet. Connect registers a
 * terminal and answers its GET OPTIONS command with the Options text. Reply takes the next queued
 * command and posts its result, and Solnovan posts a management request of a numeric type. Package
 * results are read back through type 7. Effects also show in the pipe device list and in a text
 * file in the working folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using LanleTor.Server;
using Xunit;

namespace LanleTor.Tests
{
    /// <summary>
    /// Terminals played over the running service's /iclock/ routes, and the management software's
    /// requests on /solnovan_command.
    /// </summary>
    public class TerminalTests : IClassFixture<Service>
    {
        /// <summary>
        /// Template for a terminal's options reply. The ninth entries of the two multi-bio lists
        /// give palm support and a palm count of 800, and the ~Max values give the counts that type
        /// 5 reports.
        /// </summary>
        const string Options = "~SerialNumber={0},IPAddress=127.0.0.5,FaceFunOn=1,FingerFunOn=1,~MaxUserCount=3000,~MaxFingerCount=5000," +
            "~MaxBioPhotoCount=1000,MultiBioDataSupport=0:1:1:0:0:0:0:0:1:1,MaxMultiBioDataCount=0:5000:3000:0:0:0:0:0:800:800";

        static string NewSerialNumber()
        {
            return "T" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        static string Solnovan(string sn, int type, string body)
        {
            return Service.Post(string.Format("solnovan_command?sn={0}&t={1}", sn, type), body);
        }

        /// <summary>
        /// The terminal takes its next command and replies with the result; returns the command.
        /// </summary>
        static string Reply(string sn, int result)
        {
            // Commands arrive as C:id:text, so the second ':' field is the id the reply must
            // carry.
            string command = Service.Get("iclock/getrequest?SN=" + sn);
            string id = command.Split(':')[1];
            Assert.Equal("OK", Service.Post("iclock/devicecmd?SN=" + sn, string.Format("ID={0}&Return={1}&CMD=DATA", id, result)));
            return command;
        }

        /// <summary>
        /// First contact, then the options request answered.
        /// </summary>
        static string Connect()
        {
            string sn = NewSerialNumber();
            // First contact is answered with registry=ok. The first queued command is the options
            // request, answered with the Options text after a newline.
            Assert.StartsWith("registry=ok", Service.Get("iclock/cdata?options=all&SN=" + sn));
            string command = Service.Get("iclock/getrequest?SN=" + sn);
            Service.Post("iclock/devicecmd?SN=" + sn, "ID=" + command.Split(':')[1] + "&Return=0&CMD=GET OPTIONS\n" + string.Format(Options, sn));
            return sn;
        }

        [Fact]
        public void New_terminal_is_asked_for_its_options_first()
        {
            string sn = NewSerialNumber();
            Service.Get("iclock/cdata?options=all&SN=" + sn);
            // Until the options reply arrives, the terminal counts as unknown: -111.
            Assert.Equal("Result=-111", Solnovan(sn, 1, ""));

            string command = Service.Get("iclock/getrequest?SN=" + sn);
            Assert.Matches(@"^C:\d+:GET OPTIONS ~SerialNumber,IPAddress,.*MultiBioDataSupport$", command);
            // No second options request while the first waits for its reply.
            Assert.Equal("OK", Service.Get("iclock/getrequest?SN=" + sn));

            Service.Post("iclock/devicecmd?SN=" + sn, "ID=" + command.Split(':')[1] + "&Return=0&CMD=GET OPTIONS\n" + string.Format(Options, sn));
            // With the options in, nothing is queued and type 1 returns the serial number.
            Assert.Equal("OK", Service.Get("iclock/getrequest?SN=" + sn));
            Assert.Equal("Result=0\tsn=" + sn, Solnovan(sn, 1, ""));
            // Type 5 reports the ~Max counts and the palm count from the options.
            Assert.Equal("Result=0\tphotos=1000\tfp=5000\tusers=3000\tpalm=800", Solnovan(sn, 5, ""));
            Assert.Contains("1," + sn + ",127.0.0.5,", Service.Pipe("Solnovan ZK Devices"));
        }

        [Fact]
        public void Options_sent_as_query_data_are_taken()
        {
            string sn = NewSerialNumber();
            Service.Post("iclock/querydata?type=options&SN=" + sn, string.Format(Options, sn));
            Assert.Equal("Result=0\tsn=" + sn, Solnovan(sn, 1, ""));
        }

        [Fact]
        public void Bad_management_requests_get_their_codes()
        {
            string sn = Connect();
            // No type and the unknown type 99 both give -99.
            Assert.Equal("Result=-99", Service.Get("solnovan_command?sn=" + sn));
            Assert.Equal("Result=-99", Service.Get("solnovan_command?sn=" + sn + "&t=99"));
            // Type 4 needs a known tablename. Type 2 with only UserId is refused with -2, while
            // the update below that adds Name is accepted.
            Assert.Equal("Result=-2", Solnovan(sn, 4, ""));
            Assert.Equal("Result=-2", Solnovan(sn, 4, "tablename=nothing"));
            Assert.Equal("Result=-2", Solnovan(sn, 2, "UserId=1"));
            Assert.Equal("Result=-111", Solnovan(NewSerialNumber(), 1, ""));
            Assert.Equal("Result=-7", Solnovan(sn, 6, ""));
        }

        [Fact]
        public void Update_package_goes_out_command_by_command_and_reports_its_result()
        {
            string sn = Connect();
            // 101 is also what type 7 returns while this package is still running.
            Assert.Equal("Result=101\tPackageId=2", Solnovan(sn, 2, "UserId=7\nName=Ann\nAdmin=1"));

            // Admin=1 turns into Privilege=6, and UserId fills both CardNo and Pin.
            Assert.Matches(@"^C:\d+:DATA UPDATE user CardNo=7\tPin=7\t.*Name=Ann\tPrivilege=6$", Service.Get("iclock/getrequest?SN=" + sn));
            // The next command waits until this one is answered.
            Assert.Equal("OK", Service.Get("iclock/getrequest?SN=" + sn));
            Assert.Equal("Result=101", Solnovan(sn, 7, "PackageId=2"));

            // Answering command 2 directly lets Reply fetch and answer command 3, the last of the
            // package.
            Service.Post("iclock/devicecmd?SN=" + sn, "ID=2&Return=0&CMD=DATA");
            Assert.Matches(@"^C:3:DATA UPDATE userauthorize Pin=7\tAuthorizeTimezoneId=1$", Reply(sn, 0));
            Assert.Equal("OK", Service.Get("iclock/getrequest?SN=" + sn));
            Assert.Equal("Result=0", Solnovan(sn, 7, "PackageId=2"));

            // A failing command ends the package with the mapped code; the rest is not sent.
            Assert.Equal("Result=101\tPackageId=3", Solnovan(sn, 3, "UserId=7"));
            // Reply answers -12, no further command is handed out, and the package result becomes
            // -105.
            Assert.Matches(@"^C:\d+:DATA DELETE userauthorize Pin=7$", Reply(sn, -12));
            Assert.Equal("OK", Service.Get("iclock/getrequest?SN=" + sn));
            Assert.Equal("Result=-105", Solnovan(sn, 7, "PackageId=3"));

            Assert.Equal("Result=0", Solnovan(sn, 8, "PackageId=3"));
            // Once type 8 for package 3 returns 0, type 7 for it gives 102 instead of -105.
            Assert.Equal("Result=102", Solnovan(sn, 7, "PackageId=3"));
        }

        [Fact]
        public void Counts_come_back_as_the_terminal_reported_them()
        {
            string sn = Connect();
            // The package id is the value after the last '='.
            string package = Solnovan(sn, 4, "tablename=all").Split('=').Last();

            foreach (string table in new string[] { "user", "userpic", "biophoto", "biodata" })
            {
                string command = Service.Get("iclock/getrequest?SN=" + sn);
                Assert.EndsWith("DATA COUNT " + table + " *", command);
                // Each count is posted as the length of the table name, so user=4, userpic=7,
                // biophoto=8 and biodata=7. The userpic count is reported as userpicture.
                Service.Post(string.Format("iclock/querydata?SN={0}&type=count&tablename={1}", sn, table), table + "=" + table.Length);
                Service.Post("iclock/devicecmd?SN=" + sn, string.Format("ID={0}&Return=0&CMD=DATA", command.Split(':')[1]));
            }

            Assert.Equal("Result=0\tuser=4\tuserpicture=7\tbiophoto=8\tbiodata=7", Solnovan(sn, 7, "PackageId=" + package));
        }

        [Fact]
        public void Palm_templates_enrolled_on_the_terminal_go_back_with_an_update()
        {
            string sn = Connect();
            // A 300-byte template holding 0 to 255 and then 0 to 43, in Base64.
            string template = Convert.ToBase64String(Enumerable.Range(0, 300).Select(i => (byte)i).ToArray());

            // Type 10 without a prior type 9 gives -108. After type 9, a biodata upload from the
            // terminal is returned in PalmTemplates.
            Assert.Equal("Result=-108", Solnovan(sn, 10, ""));
            Assert.Equal("Result=0", Solnovan(sn, 9, ""));
            Service.Post("iclock/cdata?table=tabledata&tablename=biodata&count=1&SN=" + sn,
                "biodata pin=7\tno=0\tindex=2\tvalid=1\tduress=0\ttype=8\tmajorver=5\tminorver=8\tformat=0\ttmp=" + template);
            string answer = Solnovan(sn, 10, "");
            Assert.StartsWith("Result=0\tPalmTemplates=", answer);

            // The PalmTemplates field, the second tab-separated part of the answer, goes into the
            // update as it came.
            Solnovan(sn, 2, "UserId=7\nName=Ann\n" + answer.Split('\t')[1]);
            // The first two commands are answered unchecked. The third sends the template back
            // unchanged, with the upload's other fields.
            Reply(sn, 0);
            Reply(sn, 0);
            Assert.EndsWith("DATA UPDATE biodata Pin=7\tNo=0\tIndex=2\tValid=1\tDuress=0\tType=8\tMajorVer=5\tMinorVer=8\tFormat=0\tTmp=" + template, Reply(sn, 0));
        }

        [Fact]
        public void Real_time_requests_ping_and_files_are_answered()
        {
            string sn = Connect();
            long before = Tool.Current_GMT_Time_ToDeviceTime;
            string[] answer = Service.Get("iclock/rtdata?type=time&SN=" + sn).Split('\t');
            // DateTime is the device time from Tool; five seconds allow for the request.
            Assert.InRange(long.Parse(answer[0].Substring("DateTime=".Length)), before, before + 5);
            Assert.Matches(@"^ServerTZ=[+-]\d{4}$", answer[1]);
            Assert.Equal("OK", Service.Get("iclock/rtdata?type=other&SN=" + sn));
            Assert.Equal("OK", Service.Get("iclock/ping?SN=" + sn));
            Assert.Equal("RegistryCode=" + sn, Service.Post("iclock/registry?SN=" + sn, "DeviceType=acc"));
            Assert.Contains("Realtime=1", Service.Post("iclock/push?SN=" + sn, ""));

            // Files are served from Files beside LanleTor.exe, not from the working folder.
            File.WriteAllText(sn + ".txt", sn);
            Assert.Throws<System.Net.WebException>(() => Service.Get(sn + ".txt"));
            string folder = Path.Combine(Path.GetDirectoryName(typeof(TaskMain).Assembly.Location), "Files");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, sn + ".txt"), sn);
            Assert.Equal(sn, Service.Get(sn + ".txt"));
        }

        [Fact]
        public void Attendance_records_are_forwarded_once()
        {
            string sn = Connect();
            // Forwarded records are appended as lines to this file in the working folder.
            string output = "LanleTorTools_RtLog.txt";
            Service.Post("iclock/cdata?table=rtlog&SN=" + sn,
                "time=2026-12-14 08:00:00\tpin=7\teventaddr=1\tevent=0\ttemperature=36.5\ntime=2026-12-14 08:00:05\tpin=8\tevent=27\n");
            // The line appears after the post returns, hence the wait.
            Service.WaitFor(() => File.Exists(output) && File.ReadAllText(output).Contains(sn));

            // Again the second one, then one without pin and one whose time does not parse.
            Service.Post("iclock/cdata?table=rtlog&SN=" + sn,
                "time=2026-12-14 08:00:05\tpin=8\tevent=27\ntime=2026-12-14 08:00:06\tpin=\tevent=0\ntime=14.12.2026 08:00:07\tpin=9\tevent=0\n");
            // Gives any forwarding of the second post time to land, so the check below sees
            // whether it added a line.
            System.Threading.Thread.Sleep(500);

            // Exactly one line for this terminal. It holds the Seltalor3_IP from the settings, the
            // IPAddress from the options, the serial number and the records as XML. The XML leaves
            // out eventaddr and writes a missing temperature as an empty element.
            Assert.Equal(new string[] { "127.0.0.1\t127.0.0.5\t" + sn + "\t<Records>" +
                "<Record><Time>2026-12-14 08:00:00</Time><Pin>7</Pin><Event>0</Event><Temperature>36.5</Temperature></Record>" +
                "<Record><Time>2026-12-14 08:00:05</Time><Pin>8</Pin><Event>27</Event><Temperature></Temperature></Record></Records>" },
                File.ReadAllLines(output).Where(r => r.Contains(sn)).ToArray());
        }

        [Fact]
        public void Manager_asks_a_terminal_for_its_options_on_first_contact_and_reconnection()
        {
            string sn = Connect();
            ZKDevice device = Global.ZKManager.DeviceRequest(sn);
            // DeviceRequest returns the same object for the same serial number and null for a
            // blank one. With the options done, no message is waiting.
            Assert.Same(device, Global.ZKManager.DeviceRequest(sn));
            Assert.Null(device.NextMessage());
            Assert.Null(Global.ZKManager.DeviceRequest(" "));

            // Last request 20 seconds ago: not connected any more.
            object connection = typeof(ZKDevice).GetProperty("Connection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device);
            connection.GetType().GetProperty("LastDeviceRequest").SetValue(connection, DateTime.Now.AddSeconds(-20));
            Assert.Matches(@"^C:\d+:GET OPTIONS ", Service.Get("iclock/getrequest?SN=" + sn));
        }
    }
}
