using System.Diagnostics;

namespace Sierra2
{
    public static class AppHelper
    {
        /// <summary>
        /// Returns true when another process has this name, because the caller's own process is
        /// always in the list.
        /// </summary>
        internal static bool getPrevInstance(string currPrsName)
        {
            Process[] processCollection = Process.GetProcessesByName(currPrsName);

            // if more than one process with same name return true
            // as current instance is also present in this collection
            if (processCollection.Length > 1)
                return true;
            return false;
        }
    }
}
