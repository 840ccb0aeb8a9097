/*
 * Holds one shared ZKManager in a static field, null until assigned.
 */
namespace LanleTor.Server
{
    static class Global
    {
        public static ZKManager ZKManager;
    }
}
