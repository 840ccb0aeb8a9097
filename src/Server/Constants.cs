/*
 * Collects the literal strings the server exchanges with terminals and command clients: device
 * option names, table names, query-string keys, query types, reply field names, real-time log
 * separators and tags, and the parameter names of command requests. Nothing here is computed
 * except the four count-query strings, which are formatted once when the class is first used.
 * Changing a value changes what is sent or matched on the wire.
 */
namespace LanleTor.Server
{
    class Constants
    {
        /// <summary>
        /// Same text as Config's default Seltalor3_IP, but the two are declared separately, so
        /// changing one does not change the other.
        /// </summary>
        internal const string DefaultIP = "0.0.0.0";

        /// <summary>
        /// Option names are kept exactly as written, leading tilde included.
        /// </summary>
        internal const string Option_SerialNumber = "~SerialNumber";
        internal const string Option_IPAddress = "IPAddress";
        internal const string Option_DeviceType = "DeviceType";
        internal const string Option_DeviceName = "~DeviceName";

        internal const string Option_FirmwareVersion = "FirmVer";

        internal const string Option_PushVersion = "PushVersion";

        internal const string Option_ReaderCount = "ReaderCount";

        internal const string Option_SupportedFace = "FaceFunOn";
        internal const string Option_SupportedFingers = "FingerFunOn";

        internal const string Option_MaxPackageSize = "MaxPackageSize";
        internal const string Option_MaxUserCount = "~MaxUserCount";
        internal const string Option_MaxFingerCount = "~MaxFingerCount";
        internal const string Option_MaxBioPhotoCount = "~MaxBioPhotoCount";

        internal const string Option_MaxMultiBioDataCount = "MaxMultiBioDataCount";
        internal const string Option_MultiBioDataSupport = "MultiBioDataSupport";

        /// <summary>
        /// Table names are used both as query values and inside DATA commands, as in
        /// PalmTemplate.ToUpdateCommand and the count queries below.
        /// </summary>
        internal const string Table_BioPhoto = "biophoto";
        internal const string Table_BioData = "biodata";
        internal const string Table_FingerTemplate = "templatev10";
        internal const string Table_UserPicture = "userpic";
        internal const string Table_User = "user";
        internal const string Table_ExtUser = "extuser";
        internal const string Table_UserAuthorize = "userauthorize";
        internal const string Table_Transaction = "transaction";

        /// <summary>
        /// Spelling and case differ between keys, SN upper case and cmdid lower case, so keep each
        /// one as written.
        /// </summary>
        internal const string QueryParameter_SN = "SN";
        internal const string QueryParameter_Table = "table";
        internal const string QueryParameter_Type = "type";
        internal const string QueryParameter_TableName = "tablename";
        internal const string QueryParameter_CommandId = "cmdid";
        internal const string QueryParameter_Count = "count";
        internal const string QueryParameter_DateTime = "DateTime";
        internal const string QueryParameter_ServerTZ = "ServerTZ";

        internal const string TypeTime = "time";

        internal const string QueryType_Options = "options";
        internal const string QueryType_Count = "count";
        internal const string QueryType_TableData = "tabledata";
        internal const string QueryType_RtState = "rtstate";
        internal const string QueryType_RtLog = "rtlog";

        internal const string Command_GetOptions = "GET OPTIONS";

        // The server's settings, answered to a terminal's first contact and push request
        internal const string PushSettings = "ErrorDelay=30\nRequestDelay=2\nTransTimes=00:00\nTransInterval=1\nTransTables=User Transaction\nRealtime=1\nTimeoutSec=10";

        // Fields of a device's command reply: ID=..&Return=..&CMD=..
        internal const string ID = "ID";
        internal const string Return = "Return";

        // Real-time attendance records (rtlog)
        internal const char RtLog_RecordSeparatorChar = '\n';
        /// <summary>
        /// A rtlog body is split into records on newline and each record into fields on tab; time,
        /// pin, event and temperature name fields within a record.
        /// </summary>
        internal const char RtLog_TagValueSeparatorChar = '\t';
        internal const string RtLog_TimeTag = "time";
        internal const string RtLog_PinTag = "pin";
        internal const string RtLog_EventTag = "event";
        internal const string RtLog_Temperature = "temperature";

        /// <summary>
        /// Parameter and value names for command requests, separate from the device query keys
        /// above even where the text matches, as with tablename.
        /// </summary>
        internal const string SolnovanParameter_SN = "sn";
        internal const string SolnovanParameter_IP = "ip";
        internal const string SolnovanParameter_Type = "t";
        internal const string SolnovanParameter_Result = "Result";
        internal const string SolnovanParameter_PackageId = "PackageId";
        internal const string SolnovanParameter_TableName = "tablename";
        internal const string SolnovanParameter_TableAll = "all";
        internal const string SolnovanParameter_TableUser = "user";
        internal const string SolnovanParameter_TableBioPhoto = "biophoto";
        internal const string SolnovanParameter_TablePicture = "userpicture";
        internal const string SolnovanParameter_TableBioData = "biodata";
        internal const string SolnovanParameter_TableAuthorize = "userauthorize";
        internal const string SolnovanParameter_Delete = "Delete";
        internal const string SolnovanParameter_UserId = "UserId";
        internal const string SolnovanParameter_Name = "Name";
        internal const string SolnovanParameter_Admin = "Admin";
        internal const string SolnovanParameter_Picture = "Picture";
        internal const string SolnovanParameter_Template1 = "Template1";
        internal const string SolnovanParameter_Template2 = "Template2";
        internal const string SolnovanParameter_PalmTemplates = "PalmTemplates";
        internal const string SolnovanParameter_CapacityUsers = "users";
        internal const string SolnovanParameter_CapacityBioPhotos = "photos";
        internal const string SolnovanParameter_CapacityFingerPrints = "fp";
        internal const string SolnovanParameter_CapacityPalm = "palm";

        // Count query commands
        internal static string CountQuery_Users = string.Format("DATA COUNT {0} *", Constants.Table_User);      
        /// <summary>
        /// Each count query follows one pattern, so CountQuery_UserPictures becomes DATA COUNT
        /// userpic *; these are static fields rather than constants because string.Format builds
        /// them at type initialisation.
        /// </summary>
        internal static string CountQuery_UserPictures = string.Format("DATA COUNT {0} *", Constants.Table_UserPicture);       
        internal static string CountQuery_BioPhoto = string.Format("DATA COUNT {0} *", Constants.Table_BioPhoto);
        internal static string CountQuery_BioData = string.Format("DATA COUNT {0} *", Constants.Table_BioData);
    }
}
