/*
 * Defines a prefix flag for device commands and numbers the request kinds 0 to 10, with Unknown as
 * the zero default.
 */
namespace LanleTor.Server
{
    enum ZKDeviceCommandType
    {
        NoPrefix = 0,
        Prefix = 1,
    }
    public enum SolnovanType
    {
        Unknown = 0,
        SerialNumber = 1,
        Update = 2,
        DeleteUser = 3,
        Counts = 4,
        Capacity = 5,
        SetDateTime = 6,
        RequestResult = 7,
        DeletePackage = 8,
        StartPalmEnrolment = 9,
        GetPalmTemplates = 10
    }
}
