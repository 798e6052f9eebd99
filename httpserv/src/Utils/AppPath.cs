using System;
using System.IO;
using System.Reflection;

namespace Util
{
    public class AppPath
    {
        /// <summary>
        /// The folder that the running program's files stand in, where res/ is.
        /// </summary>
        public static string getAppPath()
        {
            return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
        }
    }
}
