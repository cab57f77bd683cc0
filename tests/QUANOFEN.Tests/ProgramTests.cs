/*
 * Runs the built program as a separate mono process on a saved V5.40 file and asks for V5.50
 * Standard. It then checks that the file was converted and saved before the dialog opened, and
 * that the dialog is still running. SavedVersion polls the file while the other process may be
 * writing it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace QUANOFEN.Tests
{
    public class ProgramTests : ProgramFolder
    {
        static string SavedVersion(string file)
        {
            try
            {
                // An exception while the file is being rewritten is treated as "not saved yet"
                // instead of failing the test.
                return new Database().GetSavedConfig(file).Key;
            }
            catch (Exception)
            {
                return null;
            }
        }

        [Fact]
        public void StartConvertsTheFileToTheAskedConfigurationAndOpensTheDialog()
        {
            Config v540 = Configured("V5.40");
            Config v550 = Configured("V5.50");
            Database db = new Database();
            db.InitializeDatabase(v540);
            DatabaseTests.SetLocation(db, v540, "GERMANY", "BAVARIA", "MUNICH");
            string file = Path.GetTempFileName();
            db.SaveFile(file, v540);

            Process start = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Config).Assembly.Location + "\" \"" + file + "\" V5.50 Standard") { UseShellExecute = false });
            // The loop polls every 200 ms for up to 100 tries, about 20 seconds, until the file
            // reports V5.50.
            for (int i = 0; i < 100 && SavedVersion(file) != "V5.50"; i++)
            {
                Thread.Sleep(200);
            }
            // After the save, the process should be waiting in the Transfer dialog, so it must
            // still be alive a second later. It is then killed, because no one will close the
            // dialog.
            Thread.Sleep(1000);
            bool dialogOpen = !start.HasExited;
            if (dialogOpen) start.Kill();

            Assert.True(dialogOpen);
            Database converted = new Database();
            converted.InitializeDatabase(v550);
            Assert.True(converted.LoadFile(file));
            // The uppercase V5.40 names come back in V5.50 spelling, which shows the program
            // converted the data and did not just relabel it.
            Assert.Equal("Germany/Bavaria/Munich", DatabaseTests.Location(converted, v550));
            File.Delete(file);
        }
    }
}
