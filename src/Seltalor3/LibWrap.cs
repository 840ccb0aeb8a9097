/*
 * Declares one native entry point in LanleTorTools.dll, called with stdcall and four strings and
 * returning an int; the DLL must be loadable when it is first called.
 */
using System.Runtime.InteropServices;

namespace LanleTor.Seltalor3
{
    internal sealed class LibWrap
    {
        [DllImport("LanleTorTools.dll", EntryPoint = "Seltalor3_SW5_ZK_PushServer_RtLog", CallingConvention = CallingConvention.StdCall)]
        public static extern int Seltalor3_SW5_ZK_PushServer_RtLog(
            string strCALLAREL_Client_IP,
            string strReaderIP,
            string strReaderSerialNumber,
            string strXml);
    }
}
