using System;
using System.Diagnostics;

namespace torviria.Util
{
    internal static class DebugLog
    {
        public static void WriteException(string message, Exception exception)
        {
            Debug.WriteLine(message + ": " + exception);
        }
    }
}
