/*
 * Runs the Transfer dialog without a person present. It reaches private controls by reflection,
 * unticks one section, clicks Write or Read, and checks the memory file or the database
 * afterwards. The first constructor callback receives the database after a read. The second counts
 * completed writes. Both tests expect the dialog to dispose itself after the transfer.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace QUANOFEN.Tests
{
    public class TransferTests : ProgramFolder
    {
        static T Control<T>(Transfer dialog, string name)
        {
            // The controls are private instance fields of Transfer, so they are fetched by field
            // name.
            return (T)typeof(Transfer).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
        }

        static void Click(Transfer dialog, string button)
        {
            dialog.Show();
            // Events are processed before and after the click so the dialog is shown and the
            // click's work finishes before the assertions run.
            Application.DoEvents();
            Control<Button>(dialog, button).PerformClick();
            Application.DoEvents();
        }

        [Fact]
        public void WritesTheCheckedSectionsToTheDevice()
        {
            Config cfg = Configured("V1.00");
            Database db = new Database();
            db.InitializeDatabase(cfg);
            db.UpdatePart("ZoneInfo", "Label", 7, cfg.GetValueFromName("ZoneInfo", "Label", "Porch"));
            db.UpdatePart("BackLight", "Level", 0, new byte[] { 42 });
            string memory = DeviceTests.Attach(1024);
            int written = 0;
            Transfer dialog = new Transfer(db, new Device(), cfg, delegate(Database newDb) { }, delegate() { written++; });
            Control<CheckBox>(dialog, "chkScenes").Checked = false;

            Click(dialog, "btnWrite");

            byte[] onUnit = File.ReadAllBytes(memory);
            Assert.Equal(1, written);
            Assert.True(dialog.IsDisposed);
            // BackLight Level is at byte 1, and ZoneInfo occurrence 7 starts at 16 + 7 × 16.
            Assert.Equal(42, onUnit[1]);
            Assert.Equal("Porch", System.Text.Encoding.ASCII.GetString(onUnit, 16 + 7 * 16, 5));
            // The TimeClockLocation section, whose Country the read test places at byte 384, was
            // written too.
            Assert.Equal(0x0C, onUnit[384 + 3]);
            // Scenes was unticked, so byte 224 keeps the 0xEE fill.
            Assert.Equal(0xEE, onUnit[224]);
        }

        [Fact]
        public void ReadsTheCheckedSectionsIntoTheDatabase()
        {
            Config cfg = Configured("V5.40");
            Database db = new Database();
            db.InitializeDatabase(cfg);
            string memory = DeviceTests.Attach(1024);
            byte[] onUnit = File.ReadAllBytes(memory);
            onUnit[1] = 33;
            onUnit[384] = 2;
            File.WriteAllBytes(memory, onUnit);
            Database received = null;
            int written = 0;
            Transfer dialog = null;
            dialog = new Transfer(db, new Device(), cfg, delegate(Database newDb)
            {
                received = newDb;
                // Clicking Write from inside the read callback must not start a write, as written
                // stays 0 below.
                Control<Button>(dialog, "btnWrite").PerformClick();
            }, delegate() { written++; });
            Control<CheckBox>(dialog, "chkSensors").Checked = false;

            Click(dialog, "btnRead");

            byte[] level = new byte[1];
            byte[] country = new byte[1];
            byte[] zones = new byte[1];
            // The callback receives the dialog's own database instance, filled in place.
            Assert.Same(db, received);
            Assert.Equal(0, written);
            Assert.True(dialog.IsDisposed);
            Assert.True(received.GetPartValue("BackLight", "Level", 0, ref level));
            Assert.Equal(33, level[0]);
            received.GetPartValue("TimeClockLocation", "Country", 0, ref country);
            // Raw 2 at byte 384 reads as Country "ENGLAND" under V5.40.
            Assert.Equal("ENGLAND", cfg.GetNameFromValue("TimeClockLocation", "Country", country));
            received.GetPartValue("OccupancyAffected", "Zones", 0, ref zones);
            // Sensors was unticked, so OccupancyAffected holds 255 and not the 0xEE from the unit,
            // meaning it was not read.
            Assert.Equal(255, zones[0]);
        }
    }
}
