using System;
using System.IO;

namespace torviria.Util
{
    internal static class AppPaths
    {
        public static string LocalRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "torviria");
        }
    }
}
