using System.IO;
using System.Reflection;

namespace RALMENEX.Shared
{
    public static class PortablePaths
    {
        // The directory holding the running exe. Does not depend on the working
        // directory.
        public static string GetExeDirectory()
        {
            // The entry executable's folder, not this library's.
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }

        // Where the game keeps its data:
        //   portable.txt present -> <exe dir>\user
        //   otherwise            -> <exe dir>
        public static string GetDataDirectory()
        {
            string exeDir = GetExeDirectory();
            // Only whether portable.txt exists matters, not what it contains.
            if (File.Exists(Path.Combine(exeDir, "portable.txt")))
            {
                string dir = Path.Combine(exeDir, "user");
                // Created on first use, so callers can assume it exists.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
            return exeDir;
        }
    }
}
