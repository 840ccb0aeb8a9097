/*
 * Defines two result code sets, one for device results and one for results reported onward;
 * positive codes mark pending or missing work.
 */
namespace LanleTor.Server
{
    /// <summary>
    /// Names shared with SolnovanResult carry other numbers, so values must be mapped by name, not
    /// cast: device DataOverflow -106 cast directly would read as CommandErrorNoCommand.
    /// </summary>
    enum ZKDeviceResult
    {
        Success = 0,
        OutOfSpace = -18,
        UnknownError = -778890,
        Timeout = -778891,
        NoConnection = -778892,
        DataParameterError = -11,
        CommandExecutionError = -12,
        CommandErrorNoCommand = -13,
        WriteDataError = -15,
        ReadDataError = -16,
        DataOverflow = -106
    }
    public enum SolnovanResult
    {
        // positive
        InProgess = 101,
        PackageNotFound = 102,

        // General
        Success = 0,
        DatabaseFull = 4,

        // Negative
        UnknownError = -1,
        InvalidParameter = -2,
        InvalidFingerPrint = -3,
        InvalidUserId = -4,
        InvalidUserData = -5,
        Timeout = -6,
        NotSupported = -7,
        RequestNotImplemented = -99,
        PushServerRequestError = -102,
        InvalidPhoto = -103,
        DataParameterError = -104,
        CommandExecutionError = -105,
        CommandErrorNoCommand = -106,
        WriteDataError = -107,
        ReadDataError = -108,
        DataOverflow = -109,
        NotConnected = -111,
        Duplicate = -20051,
    }
}
