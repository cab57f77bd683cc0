/*
 * Checks that Database keeps every entry as a grid of occurrences by bytes for one configuration.
 * Writing one part must change only its own bits, whole entries can be replaced or cleared, files
 * round-trip with their configuration, and ConvertDatabase carries values between configurations.
 * Read and Location turn raw part bytes into names through Config, so each assertion compares
 * readable values. ClosingMessageBoxes lets conversions that show message boxes run without a
 * person present.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QUANOFEN.Tests
{
    public class DatabaseTests : ProgramFolder
    {
        static string Read(Database db, Config cfg, string item, string part, int occurance)
        {
            // Part sizes are in bits, so the buffer is rounded up to whole bytes. For example, a
            // 12-bit part gets (12 + 7) / 8 = 2 bytes, and GetPartValue refuses a buffer of any
            // other length.
            byte[] data = new byte[(cfg.GetPart(item, part).Size + 7) / 8];
            Assert.True(db.GetPartValue(item, part, occurance, ref data));
            return cfg.GetNameFromValue(item, part, data);
        }

        static Database Filled(Config cfg)
        {
            Database db = new Database();
            db.InitializeDatabase(cfg);
            return db;
        }

        internal static void SetLocation(Database db, Config cfg, string country, string state, string city)
        {
            // Country, State and City are written one by one, each encoded through the same
            // configuration that will later read it.
            db.UpdatePart("TimeClockLocation", "Country", 0, cfg.GetValueFromName("TimeClockLocation", "Country", country));
            db.UpdatePart("TimeClockLocation", "State", 0, cfg.GetValueFromName("TimeClockLocation", "State", state));
            db.UpdatePart("TimeClockLocation", "City", 0, cfg.GetValueFromName("TimeClockLocation", "City", city));
        }

        internal static string Location(Database db, Config cfg)
        {
            return Read(db, cfg, "TimeClockLocation", "Country", 0) + "/" + Read(db, cfg, "TimeClockLocation", "State", 0) + "/" + Read(db, cfg, "TimeClockLocation", "City", 0);
        }

        /// <summary>Runs the action, closing each message box it shows as a user clicking OK would.</summary>
        static void ClosingMessageBoxes(System.Action action)
        {
            // A Windows Forms timer ticks on the message loop that MessageBox.Show runs, so it can
            // close the box while the action is still blocked inside Show.
            Timer timer = new Timer { Interval = 200 };
            // The open forms are copied to a list first, because closing a form changes
            // Application.OpenForms during the loop.
            timer.Tick += delegate { foreach (Form box in Application.OpenForms.Cast<Form>().ToList()) box.Close(); };
            timer.Start();
            // The timer is disposed even when the action throws, so it cannot close forms in a
            // later test.
            try { action(); } finally { timer.Dispose(); }
        }

        [Fact]
        public void FillsEveryPartWithItsDefault()
        {
            Config cfg = Configured("V5.50");
            Database db = Filled(cfg);

            Assert.Equal("80", Read(db, cfg, "BackLight", "Level", 0));
            Assert.Equal("Zone", Read(db, cfg, "ZoneInfo", "Label", 7));
            Assert.Equal("10", Read(db, cfg, "SecurityLockout", "Timeout", 0));
            Assert.Equal("USA/New York/Buffalo", Location(db, cfg));
            byte[,] location = null;
            Assert.True(db.GetDataFromEntry("TimeClockLocation", ref location));
            // The raw bytes at offsets 4 and 5 of the single TimeClockLocation occurrence are
            // checked directly, not through names.
            Assert.Equal(new byte[] { 0x03, 0xE9 }, new[] { location[0, 4], location[0, 5] });
        }

        [Fact]
        public void WritesOnePartsBitsAndLeavesItsNeighbours()
        {
            Config cfg = Configured("V5.40");
            Database db = Filled(cfg);
            byte[,] data = null;

            Assert.True(db.UpdatePart("SecurityLockout", "Lockout", 0, cfg.GetValueFromName("SecurityLockout", "Lockout", "On")));
            db.GetDataFromEntry("SecurityLockout", ref data);
            // The byte keeps 0x0A in its low bits, which is the default Timeout of 10, so setting
            // Lockout changed only the high bit.
            Assert.Equal(0x8A, data[0, 0]);
            Assert.True(db.UpdatePart("SecurityLockout", "Timeout", 0, new byte[] { 0 }));
            // Writing Timeout afterwards must leave the Lockout value in the same byte unchanged.
            Assert.Equal("On", Read(db, cfg, "SecurityLockout", "Lockout", 0));

            db.UpdatePart("TimeClockEvents", "EventType", 2, new byte[] { 3 });
            Assert.True(db.UpdatePart("TimeClockEvents", "MinutesFromMidnight", 2, new byte[] { 0x05, 0x9F }));
            db.GetDataFromEntry("TimeClockEvents", ref data);
            // EventType 3 sits in the high nibble of byte 0 and the minutes fill the low nibble
            // and byte 1: 3 and 0x59F give 0x35, 0x9F. Byte 2 is not touched.
            Assert.Equal(new byte[] { 0x35, 0x9F, 0x00 }, new[] { data[2, 0], data[2, 1], data[2, 2] });
            byte[] minutes = new byte[2];
            db.GetPartValue("TimeClockEvents", "MinutesFromMidnight", 2, ref minutes);
            Assert.Equal(new byte[] { 0x05, 0x9F }, minutes);
            Assert.True(cfg.CheckValue("TimeClockEvents", "MinutesFromMidnight", 2, minutes));

            byte[] wrongLength = new byte[2];
            // An 8-bit part cannot be read into a 2-byte buffer.
            Assert.False(db.GetPartValue("BackLight", "Level", 0, ref wrongLength));
            Assert.False(db.UpdatePart("Unknown", "Level", 0, new byte[] { 1 }));
            Assert.False(db.UpdatePart("BackLight", "Unknown", 0, new byte[] { 1 }));
            // Occurrence 5 lies beyond what BackLight has.
            Assert.False(db.UpdatePart("BackLight", "Level", 5, new byte[] { 1 }));
        }

        [Fact]
        public void ReplacesAndClearsAWholeEntry()
        {
            Config cfg = Configured("V5.40");
            Database db = Filled(cfg);
            byte[,] data = null;

            // The array is 4 occurrences by 2 bytes, and Timeout is read from the first byte of
            // each row, so row 3 gives "7".
            Assert.True(db.UpdateEntry("OccupancyInfo", new byte[,] { { 1, 2 }, { 3, 4 }, { 5, 6 }, { 7, 8 } }));
            Assert.Equal("7", Read(db, cfg, "OccupancyInfo", "Timeout", 3));
            // A grid whose byte width differs from the item's is refused and leaves the entry as
            // it was.
            Assert.False(db.UpdateEntry("OccupancyInfo", new byte[4, 3]));
            Assert.False(db.UpdateEntry("Unknown", new byte[1, 1]));
            Assert.True(db.ClearEntry("OccupancyInfo"));
            db.GetDataFromEntry("OccupancyInfo", ref data);
            // After ClearEntry, every byte of the entry is zero while its shape is kept.
            Assert.Equal(new byte[4, 2], data);
            Assert.False(db.ClearEntry("Unknown"));
            Assert.False(db.GetDataFromEntry("Unknown", ref data));
        }

        [Fact]
        public void SavesLoadsAndTellsTheSavedConfiguration()
        {
            Config cfg = Configured("V5.50");
            Database db = Filled(cfg);
            string file = Path.GetTempFileName();
            db.UpdatePart("ZoneInfo", "Label", 3, cfg.GetValueFromName("ZoneInfo", "Label", "Hall"));
            SetLocation(db, cfg, "UK", "London", "London");

            Assert.True(db.SaveFile(file, cfg));
            Assert.Equal(new KeyValuePair<string, string>("V5.50", "Standard"), db.GetSavedConfig(file));
            // The database that LoadFile fills is first laid out for the same configuration.
            Database loaded = Filled(cfg);
            Assert.True(loaded.LoadFile(file));

            Assert.Equal("Hall", Read(loaded, cfg, "ZoneInfo", "Label", 3));
            Assert.Equal("UK/London/London", Location(loaded, cfg));
            File.Delete(file);
        }

        [Fact]
        public void ConvertsAcross5401KeepingTheLocationAndWhatStillFits()
        {
            Config v540 = Configured("V5.40");
            Config v550 = Configured("V5.50");
            Database db = Filled(v540);
            // V5.40 stores uppercase names with its own country naming, and conversion to V5.50
            // maps them to "UK/London/London".
            SetLocation(db, v540, "ENGLAND", "LONDON", "LONDON");
            db.UpdatePart("BackLight", "Level", 0, new byte[] { 42 });
            db.UpdatePart("TimeClockLocation", "Latitude", 0, new byte[] { 141 });

            CultureInfo culture = CultureInfo.CurrentCulture;
            // Conversion runs under de-DE so the test fails if it depends on the rules of the
            // current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { db.ConvertDatabase(v540, v550); } finally { CultureInfo.CurrentCulture = culture; }
            Assert.Equal("UK/London/London", Location(db, v550));
            Assert.Equal("42", Read(db, v550, "BackLight", "Level", 0));
            Assert.Equal("141", Read(db, v550, "TimeClockLocation", "Latitude", 0));

            SetLocation(db, v550, "USA", "Pennsylvania", "Philadelphia");
            db.ConvertDatabase(v550, v540);
            // Converting back gives the uppercase V5.40 spellings.
            Assert.Equal("USA/PENNSYLVANIA/PHILADELPHIA", Location(db, v540));
            Assert.Equal("42", Read(db, v540, "BackLight", "Level", 0));

            string file = Path.GetTempFileName();
            // This edited copy of Config.xml widens Longitude from 8 to 16 bits, so a part changes
            // size between the two layouts.
            File.WriteAllText(file, File.ReadAllText(Path.Combine(Application.StartupPath, "Config.xml")).Replace("\"Longitude\" offset=\"64\" size=\"8\"", "\"Longitude\" offset=\"64\" size=\"16\""));
            Config wide = new Config();
            Assert.True(wide.LoadXML(file) && wide.SetConfiguration("V5.50", "Standard"));
            SetLocation(db, v540, "ENGLAND", "NEW YORK", "BUFFALO");
            db.UpdatePart("TimeClockLocation", "Longitude", 0, new byte[] { 141 });
            // Conversions to and from the widened layout show message boxes, which the helper
            // dismisses.
            ClosingMessageBoxes(delegate { db.ConvertDatabase(v540, wide); });
            Assert.Equal("UK/New York/Buffalo", Location(db, wide));
            // The value 141 survives the widening and, below, the narrowing back to 8 bits.
            Assert.Equal("141", Read(db, wide, "TimeClockLocation", "Longitude", 0));
            ClosingMessageBoxes(delegate { db.ConvertDatabase(wide, v540); });
            Assert.Equal("141", Read(db, v540, "TimeClockLocation", "Longitude", 0));
            File.Delete(file);
        }

        [Fact]
        public void ConvertsOnOneSideOf5401KeepingTheLocationAndDefaultingNewOccurrences()
        {
            Config v100 = Configured("V1.00");
            Config v540 = Configured("V5.40");
            Database db = Filled(v100);
            SetLocation(db, v100, "RUSSIA", "MOSCOW", "MOSCOW");
            // Occurrence 7 exists in both layouts, so its value of 60 is kept.
            db.UpdatePart("SceneInfo", "Level", 7, new byte[] { 60 });
            db.UpdatePart("MinimumLevel", "Level", 1, new byte[] { 200 });

            db.ConvertDatabase(v100, v540);

            Assert.Equal("RUSSIA/MOSCOW/MOSCOW", Location(db, v540));
            Assert.Equal("60", Read(db, v540, "SceneInfo", "Level", 7));
            // Occurrence 15 exists only in V5.40, so it gets that layout's default of 100.
            Assert.Equal("100", Read(db, v540, "SceneInfo", "Level", 15));
            // The 200 written under V1.00 is not carried over and reads 5 under V5.40.
            Assert.Equal("5", Read(db, v540, "MinimumLevel", "Level", 1));
        }
    }
}
