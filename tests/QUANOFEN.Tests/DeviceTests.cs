/*
 * Drives Device against a memory file that Attach creates and names in the DEVICE_EEPROM
 * environment variable. The tests check connection details, writes and reads of one item
 * occurrence at its computed address, and the error codes and strings for out-of-range addresses
 * and a missing memory file. The 0xEE fill marks bytes that no call has touched.
 */
using System;
using System.IO;
using Xunit;

namespace QUANOFEN.Tests
{
    public class DeviceTests : ProgramFolder
    {
        /// <summary>Attaches the stand-in unit with a memory of the given size, filled with 0xEE.</summary>
        public static string Attach(int size)
        {
            string memory = Path.GetTempFileName();
            byte[] fill = new byte[size];
            for (int i = 0; i < size; i++) fill[i] = 0xEE;
            File.WriteAllBytes(memory, fill);
            // The variable is read after the Device is constructed, since the tests call Attach
            // after new Device().
            Environment.SetEnvironmentVariable("DEVICE_EEPROM", memory);
            return memory;
        }

        [Fact]
        public void ConnectsAndGivesTheSerialNumberCodeRevisionAndRestarts()
        {
            Device dev = new Device();
            string version = "";
            Attach(64);

            Assert.Equal(DeviceResult.Success, dev.Connect());
            Assert.Equal(1234567, dev.GetSerial());
            Assert.Equal(DeviceResult.Success, dev.GetCodeRev(ref version));
            Assert.Equal("1.00A", version);
            Assert.Equal(DeviceResult.Success, dev.ResetDevice());
            // GetErrorString turns a result code into its display text.
            Assert.Equal("Success", Device.GetErrorString(dev.ResetDevice()));
        }

        [Fact]
        public void WritesAndReadsOneOccurrenceAtTheAddressTheItemMaps()
        {
            Item scenes = Configured("V5.40").GetItem("SceneInfo");
            Device dev = new Device();
            string memory = Attach(512);
            byte[] scene3 = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            byte[] scene4 = { 11, 12, 13, 14, 15, 16, 17, 18, 19, 20 };

            // The last flag differs between the two writes, yet the assertions below expect both
            // occurrences to land in memory.
            Assert.Equal(DeviceResult.Success, dev.WriteItemOccurance(scenes, 3, scene3, false));
            Assert.Equal(DeviceResult.Success, dev.WriteItemOccurance(scenes, 4, scene4, true));

            byte[] onUnit = File.ReadAllBytes(memory);
            // SceneInfo occurrences are 10 bytes apart, so occurrence 3 starts at 254 and
            // occurrence 4 at 264, which puts the item at 224. Bytes 253 and 274 just outside the
            // writes keep 0xEE.
            Assert.Equal(0xEE, onUnit[253]);
            Assert.Equal(scene3, new ArraySegment<byte>(onUnit, 254, 10));
            Assert.Equal(scene4, new ArraySegment<byte>(onUnit, 264, 10));
            Assert.Equal(0xEE, onUnit[274]);
            byte[] read = new byte[10];
            Assert.Equal(DeviceResult.Success, dev.ReadItemOccurance(scenes, 4, ref read));
            Assert.Equal(scene4, read);
        }

        [Fact]
        public void RefusesAnAddressPastTheEndAndAMissingUnit()
        {
            Item scenes = Configured("V5.40").GetItem("SceneInfo");
            Device dev = new Device();
            string memory = Attach(270);
            byte[] data = new byte[10];

            // With 270 bytes, occurrence 4 needs bytes 264 to 273 and runs past the end.
            Assert.Equal(DeviceResult.AddressOutOfRange, dev.ReadItemOccurance(scenes, 4, ref data));
            Assert.Equal(DeviceResult.AddressOutOfRange, dev.WriteItemOccurance(scenes, 4, data, false));
            // The refused unflagged write leaves the memory unchanged.
            Assert.Equal(0xEE, File.ReadAllBytes(memory)[264]);
            Assert.Equal(DeviceResult.AddressOutOfRange, dev.WriteItemOccurance(scenes, 4, data, true));
            // For the flagged write, the test expects the last byte inside the memory, 269, to
            // hold the zero from data.
            Assert.Equal(0, File.ReadAllBytes(memory)[269]);
            Assert.Equal("Requested Address Out of Range", Device.GetErrorString(DeviceResult.AddressOutOfRange));

            File.Delete(memory);
            // Once the memory file is deleted, Connect and every transfer report CouldNotConnect.
            Assert.Equal(DeviceResult.CouldNotConnect, dev.Connect());
            Assert.Equal(DeviceResult.CouldNotConnect, dev.ReadItemOccurance(scenes, 0, ref data));
            Assert.Equal("No device attached to USB", Device.GetErrorString(dev.Connect()));
            // A code with no known meaning maps to "Unknown Error".
            Assert.Equal("Unknown Error", Device.GetErrorString((DeviceResult)0x42));
        }
    }
}
