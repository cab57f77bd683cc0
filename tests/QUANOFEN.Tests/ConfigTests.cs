/*
 * Checks Config against the shipped Config.xml: loading and schema rejection, choosing among the
 * listed configurations, looking up items and parts, and converting between raw bytes and display
 * names or numbers. Every test except the first starts from V5.40:Standard, which the inherited
 * Configured helper loads and selects. Several tests then switch to V5.50, where TimeClockLocation
 * City widens from 8 to 16 bits.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QUANOFEN.Tests
{
    public class ConfigTests : ProgramFolder
    {
        [Fact]
        public void LoadsTheShippedFileAndRefusesOneTheSchemaRejects()
        {
            string bad = Path.GetTempFileName();
            // Changing one part type from "asc" to "float" produces a file that LoadXML must
            // refuse, while the untouched file must load.
            File.WriteAllText(bad, File.ReadAllText(Path.Combine(Application.StartupPath, "Config.xml")).Replace("type=\"asc\"", "type=\"float\""));
            Config cfg = new Config();

            Assert.False(cfg.LoadXML(bad));
            // The rejected load comes first, so the test also shows that the same Config can still
            // load a valid file afterwards.
            Assert.True(cfg.LoadXML(Path.Combine(Application.StartupPath, "Config.xml")));
            File.Delete(bad);
        }

        [Fact]
        public void ListsChecksAndChoosesConfigurations()
        {
            Config cfg = Configured("V5.40");

            Assert.Equal(new[] { "V1.00:Standard", "V5.40:Standard", "V5.50:Standard" }, cfg.GetAvailableConfigurations());
            Assert.True(cfg.CheckConfiguration("V5.50", "Standard"));
            Assert.False(cfg.CheckConfiguration("V5.50", "Other"));
            Assert.False(cfg.SetConfiguration("V9.99", "Standard"));
            // A version string that carries quote characters and an always-true condition must not
            // match any configuration.
            Assert.False(cfg.SetConfiguration("V5.50' or '1'='1", "Standard"));
            // The failed SetConfiguration calls above leave the earlier choice of V5.40 in place.
            Assert.Equal("V5.40:Standard", cfg.GetConfiguration());
            Assert.Equal("V5.40", cfg.GetVersion());
            Assert.Equal("Standard", cfg.GetDevType());
            Assert.Equal(8, cfg.GetItem("TimeClockLocation").Parts["City"].Size);

            Assert.True(cfg.SetConfiguration("V5.50", "Standard"));
            Assert.Equal(16, cfg.GetItem("TimeClockLocation").Parts["City"].Size);
        }

        [Fact]
        public void LooksUpItemsPartsAndTheValuesOfOneOccurrence()
        {
            Config cfg = Configured("V5.40");

            Assert.Equal(24, cfg.GetAllItems().Count);
            Assert.True(cfg.CheckItemValidity("ZoneInfo"));
            Assert.False(cfg.CheckItemValidity("Zones"));
            Assert.True(cfg.CheckItemPartValidity("ZoneInfo", "LoadType"));
            Assert.False(cfg.CheckItemPartValidity("ZoneInfo", "Level"));
            Assert.Null(cfg.GetItem("Zones"));
            Assert.Null(cfg.GetPart("ZoneInfo", "Level"));

            Item zones = cfg.GetItem("ZoneInfo");
            // Item figures are in bytes: ZoneInfo starts at 16 and has 8 occurrences of 16 bytes,
            // spaced 16 apart.
            Assert.Equal(new[] { 16, 16, 8, 16 }, new[] { zones.Address, zones.Size, zones.Occurances, zones.Separation });
            Part loadType = cfg.GetPart("ZoneInfo", "LoadType");
            // Part figures are in bits. LoadType starts at bit 96, which is byte 12, directly
            // after the 12-byte Label.
            Assert.Equal(new[] { 96, 8 }, new[] { loadType.Offset, loadType.Size });
            Assert.Equal("Incandescent", loadType.DefaultValue);

            // The allowed names depend on the occurrence: "Shade" is offered for zone 4 but not
            // for zone 3.
            Assert.Equal(new[] { "Incandescent", "Fluorescent" }, cfg.GetPartValues("ZoneInfo", "LoadType", 3).Values.Select(v => v.Name));
            Assert.Equal(new[] { "Incandescent", "Fluorescent", "Shade" }, cfg.GetPartValues("ZoneInfo", "LoadType", 4).Values.Select(v => v.Name));
            // An unknown part gives null, not an empty list.
            Assert.Null(cfg.GetPartValues("ZoneInfo", "Level", 0));
        }

        [Fact]
        public void TurnsRawBytesIntoNamesAndNumbersAndBack()
        {
            Config cfg = Configured("V5.40");

            byte[] label = cfg.GetValueFromName("ZoneInfo", "Label", "Lobby");
            // A text part always encodes to the full 12 bytes, whatever the length of the text.
            Assert.Equal(12, label.Length);
            Assert.Equal("Lobby", cfg.GetNameFromValue("ZoneInfo", "Label", label));

            Assert.Equal(new byte[] { 1 }, cfg.GetValueFromName("ZoneInfo", "LoadType", "Fluorescent"));
            Assert.Equal("Fluorescent", cfg.GetNameFromValue("ZoneInfo", "LoadType", new byte[] { 1 }));
            // A raw value with no name, here 9, reads back as the part's default name.
            Assert.Equal("Incandescent", cfg.GetNameFromValue("ZoneInfo", "LoadType", new byte[] { 9 }));

            Assert.Equal(new byte[] { 42 }, cfg.GetValueFromName("BackLight", "Level", "42"));
            Assert.Equal("42", cfg.GetNameFromValue("BackLight", "Level", new byte[] { 42 }));
            // Text that does not parse as a number encodes to 0.
            Assert.Equal(new byte[] { 0 }, cfg.GetValueFromName("BackLight", "Level", "bright"));
            Assert.Equal("", cfg.GetNameFromValue("BackLight", "Colour", new byte[] { 0 }));

            cfg.SetConfiguration("V5.50", "Standard");
            // After the switch to V5.50 the 16-bit City encodes to two bytes.
            Assert.Equal(new byte[] { 0x11, 0x32 }, cfg.GetValueFromName("TimeClockLocation", "City", "London"));
            Assert.Equal("London", cfg.GetNameFromValue("TimeClockLocation", "City", new byte[] { 0x11, 0x32 }));
        }

        [Fact]
        public void ChecksRawValuesAgainstRangesListsAndOccurrences()
        {
            Config cfg = Configured("V5.40");

            // Level accepts 0 through 100, so 101 fails. It also fails when the buffer length does
            // not match the 8-bit part.
            Assert.True(cfg.CheckValue("BackLight", "Level", 0, new byte[] { 100 }));
            Assert.False(cfg.CheckValue("BackLight", "Level", 0, new byte[] { 101 }));
            Assert.False(cfg.CheckValue("BackLight", "Level", 0, new byte[] { 50, 0 }));

            Assert.True(cfg.CheckValue("ZoneInfo", "LoadType", 4, new byte[] { 2 }));
            // Raw 2 ("Shade") is valid for occurrence 4 but not for occurrence 3, following the
            // per-occurrence lists above.
            Assert.False(cfg.CheckValue("ZoneInfo", "LoadType", 3, new byte[] { 2 }));
            Assert.False(cfg.CheckValue("ZoneInfo", "LoadType", 4, new byte[] { 3 }));
            Assert.True(cfg.CheckValue("ZoneInfo", "Label", 0, cfg.GetValueFromName("ZoneInfo", "Label", "Any text")));

            // MinutesFromMidnight occupies the low 12 bits of its two bytes. 0x059F is 1439, the
            // last minute of a day, while 0x05A0, which is 1440, is refused.
            Assert.True(cfg.CheckValue("TimeClockEvents", "MinutesFromMidnight", 0, new byte[] { 0x05, 0x9F }));
            // The high nibble belongs to another part, so setting it to 0xF does not affect the
            // check.
            Assert.True(cfg.CheckValue("TimeClockEvents", "MinutesFromMidnight", 0, new byte[] { 0xF5, 0x9F }));
            Assert.False(cfg.CheckValue("TimeClockEvents", "MinutesFromMidnight", 0, new byte[] { 0x05, 0xA0 }));

            cfg.SetConfiguration("V5.50", "Standard");
            Assert.True(cfg.CheckValue("TimeClockLocation", "City", 0, new byte[] { 0x11, 0x32 }));
        }
    }
}
