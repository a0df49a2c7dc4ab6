/*
 * Forwards messages to System.Diagnostics.Debug, whose calls compile only in DEBUG builds.
 */
namespace CtrlCTip
{
    internal static class Logger
    {
        internal static void Debug(string message) { System.Diagnostics.Debug.WriteLine(message); }
    }
}
