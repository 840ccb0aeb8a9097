using Ceen;
using System;
using System.Threading.Tasks;

namespace LanleTor.Server
{
    /// <summary>
    /// Conversions and parsers shared by the settings, the device model and the request handlers.
    /// </summary>
    static class Tool
    {
        /// <summary>
        /// 0 when the text is not a number.
        /// </summary>
        public static int ToInt(string value)
        {
            int result;
            return int.TryParse(value, out result) ? result : 0;
        }

        public static byte ToByte(string value)
        {
            byte result;
            return byte.TryParse(value, out result) ? result : (byte)0;
        }

        /// <summary>
        /// "1" and "true" in any case are true; anything else is false.
        /// </summary>
        public static bool ToBool(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            value = value.Trim();
            return value.Equals("1") || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The value of a "tag=value" field whose name is the tag, compared without regard to case.
        /// Only the first '=' splits, as base64 data ends in '='. Empty for another name.
        /// </summary>
        public static string GetTagValue(string pair, string tag)
        {
            string value;
            return TryParseStringParameter(tag, pair, out value) ? value.Trim() : string.Empty;
        }

        /// <summary>
        /// Reads one "name=value" field. False when the field has another name.
        /// </summary>
        public static bool TryParseStringParameter(string name, string text, out string value)
        {
            value = string.Empty;

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            int index = text.IndexOf('=');

            if (index < 0 || !text.Substring(0, index).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            value = text.Substring(index + 1);
            return true;
        }

        /// <summary>
        /// Reads one "name=value" field. False when the field has another name or the value is not
        /// a number.
        /// </summary>
        public static bool TryParseIntegerParameter(string name, string text, out int value)
        {
            value = 0;
            string strValue;
            return TryParseStringParameter(name, text, out strValue) && int.TryParse(strValue, out value);
        }

        /// <summary>
        /// Finds "name=value" among the fields of a body (separated by '&amp;', ',', tabs or line
        /// breaks). -1 when it is missing or not a number.
        /// </summary>
        public static int GetIntegerParameter(string name, string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return -1;
            }

            foreach (var field in body.Split(new char[] { '&', ',', '\t', '\r', '\n' }))
            {
                int value;

                if (TryParseIntegerParameter(name, field, out value))
                {
                    return value;
                }
            }

            return -1;
        }

        // Little-endian, as in the palm template packages.
        public static byte[] ShortToByteArray(short value)
        {
            return new byte[] { (byte)value, (byte)(value >> 8) };
        }

        public static short ByteArrayToShort(byte[] data)
        {
            return (short)(data[0] | (data[1] << 8));
        }

        public static byte[] IntToByteArray(int value)
        {
            return new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
        }

        public static int ByteArrayToInt(byte[] data)
        {
            return data[0] | (data[1] << 8) | (data[2] << 16) | (data[3] << 24);
        }

        /// <summary>
        /// The current UTC time as the terminals encode it: months of 31 days and years of 12 such
        /// months, counted in seconds from 2000-01-01.
        /// </summary>
        public static long Current_GMT_Time_ToDeviceTime
        {
            get
            {
                DateTime now = DateTime.UtcNow;
                long days = (now.Year - 2000) * 12 * 31 + (now.Month - 1) * 31 + (now.Day - 1);
                return days * 86400 + now.Hour * 3600 + now.Minute * 60 + now.Second;
            }
        }

        /// <summary>
        /// The server's offset from UTC as +HHMM or -HHMM.
        /// </summary>
        public static string Current_GMT_Time_ToDeviceTZ
        {
            get
            {
                TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
                return string.Format("{0}{1:hhmm}", offset < TimeSpan.Zero ? "-" : "+", offset);
            }
        }

        /// <summary>
        /// A query parameter's value, or empty when the request has none.
        /// </summary>
        public static string GetQueryValue(IHttpRequest request, string name)
        {
            string value;
            return request.QueryString.TryGetValue(name, out value) && value != null ? value : string.Empty;
        }

        /// <summary>
        /// The request's raw body; empty without one (reading a body that was never sent waits
        /// for the request's time-out).
        /// </summary>
        public static async Task<string> GetBodyAsync(IHttpRequest request)
        {
            return request.ContentLength > 0 ? await request.Body.ReadAllAsStringAsync() : string.Empty;
        }

        /// <summary>
        /// False when the serial number is blank or the type is not a known request type.
        /// </summary>
        public static bool ToSolnovanRequestParameters(IHttpRequest request, out string serialNumber, out SolnovanType type)
        {
            serialNumber = GetQueryValue(request, Constants.SolnovanParameter_SN).Trim();
            type = (SolnovanType)ToInt(GetQueryValue(request, Constants.SolnovanParameter_Type));

            return !string.IsNullOrWhiteSpace(serialNumber) && type != SolnovanType.Unknown && Enum.IsDefined(typeof(SolnovanType), type);
        }

        /// <summary>
        /// Maps a device's result code to the result of the same name. Unknown codes are UnknownError.
        /// </summary>
        public static SolnovanResult ZkResultToSolnovanResult(int result)
        {
            SolnovanResult solnovanResult;

            switch ((ZKDeviceResult)result)
            {
                case ZKDeviceResult.NoConnection:
                    return SolnovanResult.NotConnected;
                case ZKDeviceResult.OutOfSpace:
                    return SolnovanResult.DatabaseFull;
            }

            if (Enum.IsDefined(typeof(ZKDeviceResult), result) && Enum.TryParse(((ZKDeviceResult)result).ToString(), out solnovanResult))
            {
                return solnovanResult;
            }

            return SolnovanResult.UnknownError;
        }
    }
}
