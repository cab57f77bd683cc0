using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace QUANOFEN
{
    /// <summary>
    /// This enum holds the result from comminucating with the device.
    /// </summary>
    public enum DeviceResult
    {
        /// <summary>
        /// The values are the raw status bytes returned by the native DLL. Success is 0xFF, not 0,
        /// so a zeroed result never means success.
        /// </summary>
        TimedOut = 0x02,
        Success = 0xFF,
        CouldNotConnect = 0x01,
        RequestedSizeTooLarge = 0x3,
        AddressOutOfRange = 0x04,
        ConectionLost = 0xC7,
        DllLogFileError = 0xC6,
        DllMutlithreadError = 0xC5,
        DllThreadLockup = 0xC4
    }

    /// <summary>
    /// This class provides an easy way to communicate to the device. It is just a warper class for the DLL using to 
    /// mask off a lot of extranous details.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Every import uses default marshalling. Each one returns one status byte, which callers
        /// cast to DeviceResult.
        /// </summary>
        [DllImport("QSG_PC_App_DLL.dll")]
        static extern byte USB_DLL_GetDllVersion();

        [DllImport("QSG_PC_App_DLL.dll")]
        static extern byte USB_DLL_TestConnection(ref Int32 sSerial);

        [DllImport("QSG_PC_App_DLL.dll")]
        static extern byte USB_DLL_ReadFromEEPROM(Int32 sEEaddress, int nBytes, [MarshalAs(UnmanagedType.LPArray)] byte[] saveHere);

        [DllImport("QSG_PC_App_DLL.dll")]
        static extern byte USB_DLL_WriteToEEPROM(Int32 sEEaddress, int nBytes, [MarshalAs(UnmanagedType.LPArray)] byte[] copyFromHere);

        [DllImport("QSG_PC_App_DLL.dll")]
        static extern byte USB_DLL_SoftRestart();

        [DllImport("QSG_PC_App_DLL.dll")]
        static extern byte USB_DLL_AssignDateAndTime(char c24Hr);

        [DllImport("QSG_PC_App_DLL.dll")]
        static extern byte USB_DLL_GetGrafikEyeCodeVer(byte[] copyFromHere);

        /// <summary>
        /// This is only filled in by Connect, which passes it by reference. Until Connect runs it
        /// stays 0.
        /// </summary>
        Int32 serialNumber = 0;

        /// <summary>
        /// The constructor.
        /// </summary>
        public Device()
        {
        }        

        /// <summary>
        /// This function checks to see if there is a device attached to the USB port.
        /// </summary>
        /// <returns>Success if there is a device attached, otherwise one of the device's error codes.</returns>
        public DeviceResult Connect()
        {
            return (DeviceResult)USB_DLL_TestConnection(ref serialNumber);
        }

        /// <summary>
        /// This function reads one occurance of the specified item from the device.
        /// </summary>
        /// <param name="item">The item to read.</param>
        /// <param name="occurance">The occurance of the item to read.</param>
        /// <param name="data">Where to copy the data after is has been read.</param>
        /// <returns>Success if things went all right, otherwise one of the device's error codes.</returns>
        public DeviceResult ReadItemOccurance(Item item, int occurance, ref byte[] data)
        {
            // Occurrences are laid out Separation bytes apart, starting at Address. For example,
            // Address 100, Separation 8 and occurrence 3 read from address 124. Only Size bytes
            // are read at each one, so Separation may be larger than Size.
            int addr = item.Address + (occurance * item.Separation);
            // The data array must already hold at least item.Size bytes, because the DLL writes
            // into it directly.
            return (DeviceResult)USB_DLL_ReadFromEEPROM(addr, item.Size, data);
        }

        /// <summary>
        /// This function writes one occurance of the specified item to the device.
        /// </summary>
        /// <param name="item">The item to write.</param>
        /// <param name="occurance">The occurance of the item to write.</param>
        /// <param name="data">The data to write.</param>
        /// <param name="oneByteAtATime">True writes one byte at at time, Flase writes the entire item at one time.</param>
        /// <returns>Success if things went all right, otherwise one of the device's error codes.</returns>
        public DeviceResult WriteItemOccurance(Item item, int occurance, byte[] data, bool oneByteAtATime)
        {
            DeviceResult retVal = DeviceResult.Success;
            
            // This uses the same address formula as the read path, so a write lands where the
            // matching read came from.
            int addr = item.Address + (occurance * item.Separation);
            if (oneByteAtATime == false)
            {
                retVal = (DeviceResult)USB_DLL_WriteToEEPROM(addr, item.Size, data);
            }
            else
            {
                //One occurance can be more than one byte. Loop for the number it takes to make one occurance.
                for (int i = 0; i < item.Size; i++)
                {
                    // Each byte is written to its own address with a length of 1. If Size is 3
                    // starting at 124, that means three calls, to addresses 124, 125 and 126.
                    byte[] oneByte = new byte[1];
           
                    oneByte[0] = data[i];

                    retVal = (DeviceResult)USB_DLL_WriteToEEPROM(addr + i, 1, oneByte);
                    if (retVal != DeviceResult.Success)
                    {
                        // Bytes already written before the failure stay on the device. The failing
                        // status is returned.
                        break;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the serial number of the device.
        /// </summary>
        /// <returns>The serial number of the device.</returns>
        public int GetSerial()
        {
            return serialNumber;
        }

        /// <summary>
        /// Gets the code rev of the device.
        /// </summary>
        /// <param name="version">A place to copy the string to.</param>
        /// <returns>Success if things went all right, otherwise one of the device's error codes.</returns>
        public DeviceResult GetCodeRev(ref string version)
        {
            // A fixed 5-byte buffer receives the revision. The result is decoded as ASCII even
            // when the call fails, so the version string may hold zeros.
            byte[] data = new byte[5];

            DeviceResult retVal = (DeviceResult)USB_DLL_GetGrafikEyeCodeVer(data);

            version = System.Text.Encoding.ASCII.GetString(data);

            return retVal;
        }        

        /// <summary>
        /// This function restarts the device.
        /// </summary>
        /// <returns>Success if things went all right, otherwise one of the device's error codes.</returns>
        public DeviceResult ResetDevice()
        {
            return (DeviceResult)USB_DLL_SoftRestart();
        }        

        /// <summary>
        /// A warper function to convert an error from a USB function/method into a proper error string.
        /// </summary>
        /// <param name="error">The error to convert.</param>
        /// <returns>The resulting error string.</returns>
        public static string GetErrorString(DeviceResult error)
        {
            string retVal = "";

            // Any status byte not named in the enum falls through to "Unknown Error".
            switch (error)
            {
                case DeviceResult.CouldNotConnect: retVal = "No device attached to USB"; break;
                case DeviceResult.TimedOut: retVal = "Timed Out"; break;
                case DeviceResult.RequestedSizeTooLarge: retVal = "Requested Size Too Large"; break;
                case DeviceResult.AddressOutOfRange: retVal = "Requested Address Out of Range"; break;

                case DeviceResult.DllThreadLockup: retVal = "DLL Thread Lockup"; break;
                case DeviceResult.DllMutlithreadError: retVal = "DLL Multi-Threading Error"; break;
                case DeviceResult.DllLogFileError: retVal = "DLL Log File Error"; break;
                case DeviceResult.ConectionLost: retVal = "USB Connection Lost"; break;

                case DeviceResult.Success: retVal = "Success"; break;

                default: retVal = "Unknown Error"; break;
            }

            return retVal;
        }
    }
}
