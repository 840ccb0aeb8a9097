// Stand-in for the companion program (a Windows program) that writes the service's settings into
// the registry and asks the service's status on its named pipe.
//   settings PORT LOG SELTALOR3_IP   writes the Settings value that Config reads
//   status                           asks "Solnovan Service" and prints the reply
//   devices                          asks "Solnovan ZK Devices" and prints the reply
using System;
using System.IO.Pipes;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace Companion
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "settings")
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlNode xnGeneral = xmlDoc.AppendChild(xmlDoc.CreateElement("ConfigData")).AppendChild(xmlDoc.CreateElement("General"));
                xnGeneral.AppendChild(xmlDoc.CreateElement("ListenerPort")).InnerText = args[1];
                xnGeneral.AppendChild(xmlDoc.CreateElement("LogActivated")).InnerText = args[2];
                xnGeneral.AppendChild(xmlDoc.CreateElement("Seltalor3_IP")).InnerText = args[3];

                RegistryKey rk = Registry.LocalMachine.CreateSubKey("Software\\\\LanleTor");
                rk.SetValue("Settings", Encoding.ASCII.GetBytes(xmlDoc.DocumentElement.OuterXml));
                rk.Close();
                return 0;
            }

            if (args.Length == 1 && (args[0] == "status" || args[0] == "devices"))
            {
                using (var pipe = new NamedPipeClientStream(".", "A974A4E7-18CE-4B15-8174-FA48667F498B", PipeDirection.InOut))
                {
                    pipe.Connect(5000);
                    byte[] request = Encoding.ASCII.GetBytes(args[0] == "status" ? "Solnovan Service" : "Solnovan ZK Devices");
                    pipe.Write(request, 0, request.Length);
                    pipe.Flush();

                    byte[] buffer = new byte[4096];
                    int read = pipe.Read(buffer, 0, buffer.Length);
                    Console.WriteLine(Encoding.ASCII.GetString(buffer, 0, read));
                }
                return 0;
            }

            Console.Error.WriteLine("usage: Companion.exe settings PORT LOG SELTALOR3_IP | status | devices");
            return 2;
        }
    }
}
