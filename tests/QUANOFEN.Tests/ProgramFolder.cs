using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace QUANOFEN.Tests
{
    /// <summary>
    /// The program opens its files in Application.StartupPath, which Mono takes from the process's
    /// first argument: under the test host, the host's own folder. Test classes derive from this one so
    /// that the process is seen as started from QUANOFEN.exe, beside which the build puts those files.
    /// </summary>
    public abstract class ProgramFolder
    {
        [DllImport("__Internal")]
        static extern void mono_runtime_set_main_args(int argc, string[] argv);

        static ProgramFolder()
        {
            mono_runtime_set_main_args(1, new[] { typeof(Config).Assembly.Location });
        }

        /// <summary>The shipped Config.xml with one of its configurations chosen.</summary>
        protected static Config Configured(string version)
        {
            Config cfg = new Config();
            Assert.True(cfg.LoadXML(Path.Combine(Application.StartupPath, "Config.xml")));
            Assert.True(cfg.SetConfiguration(version, "Standard"));
            return cfg;
        }
    }
}
