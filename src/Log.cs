using System;
using System.IO;
using System.Windows.Forms;

namespace QUANOFEN
{
    /// <summary>
    /// Appends one line per call to Log.txt in the application folder.
    /// </summary>
    public static class Log
    {
        public static void WriteToLog(string source, string message)
        {
            File.AppendAllText(Path.Combine(Application.StartupPath, "Log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + source + ": " + message + Environment.NewLine);
        }
    }
}
