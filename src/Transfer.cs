using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace QUANOFEN
{
    public delegate void ReadFromDeviceCallback(Database newDb);
    public delegate void WriteToDeviceCallback();

    public partial class Transfer : Form
    {
        private Database db;
        private Device dev;
        private Config cfg;
        private ReadFromDeviceCallback readCallback;
        private WriteToDeviceCallback writeCallback;

        /// <summary>
        /// Do not use. This function is required by Windows Forms designer.
        /// </summary>
        public Transfer()
        {
            db = null;
            dev = null;
            cfg = null;
            InitializeComponent();
        }

        /// <summary>
        /// The only correct constructor.
        /// </summary>
        /// <param name="newDb">The Database class in use.</param>
        /// <param name="newDev">The Device class in use.</param>
        /// <param name="newReadCallback">The function to call when reading form the device. When reading, the device data is stored in the Database, and the Database is
        /// sent to this function.</param>
        /// <param name="newWriteCallback">The function to call when writing from the database ot the device.</param>
        public Transfer(Database newDb, Device newDev, Config newCfg, ReadFromDeviceCallback newReadCallback, WriteToDeviceCallback newWriteCallback)
        {
            db = newDb;
            dev = newDev;
            cfg = newCfg;
            readCallback = newReadCallback;
            writeCallback = newWriteCallback;
            InitializeComponent();
        }

        /// <summary>
        /// This function reads data from the device.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Not used.</param>
        private void btnRead_Click(object sender, EventArgs e)
        {
            //This function does the following:
            //Check how much data is to be read, then update and show the progress bar.
            //Loop through each occurance and:
            //--Read one occurance at a time from the device
            //--Update the progress bar
            //--Save the data into the Database
            int totalBytes = 0;
            // Items are visited in the order GetAllItems returns them, so the device sees reads
            // and writes in that order. The keys returned by GetItemsToTransfer must match these
            // dictionary keys exactly, or a section is silently skipped.
            Dictionary<string, Item> items = cfg.GetAllItems();

            //Get a list of all the items they have chosen to transfer.
            List<string> itemsToTransfer = GetItemsToTransfer();

            //Loop through each entry and get the total number of bytes from the device.
            //This is used to show the progress bar.
            foreach (KeyValuePair<string, Item> i in items)
            {
                // Items not flagged Uploadable never move in either direction, even when their
                // section is checked. The same filter is used in both loops, so the Maximum set
                // below equals the sum of the increments.
                if (itemsToTransfer.Contains(i.Key) && i.Value.Uploadable == true)
                {
                    //Update the progressBar.
                    totalBytes += (i.Value.Size * i.Value.Occurances);
                }
            }

            //Show the progress bar.
            progressBar.Maximum = totalBytes;
            // The buttons stay disabled while the transfer runs, so that no other transfer starts
            // inside it.
            btnRead.Enabled = btnWrite.Enabled = false;
            // If nothing is selected, Maximum and Value are both 0, the loops do nothing, and the
            // callback still runs with the unchanged database.
            progressBar.Value = 0;

            //Read the data from the device
            foreach (KeyValuePair<string, Item> i in items)
            {
                // Rows are occurrences and columns are bytes. An item with Occurances 4 and Size 3
                // gives a 4 by 3 buffer, which is 12 bytes of progress.
                byte[,] data = new byte[i.Value.Occurances, i.Value.Size];                

                //See if we need to transfer this one or not
                if (itemsToTransfer.Contains(i.Key) && i.Value.Uploadable == true)
                {
                    //Loop through one occurance at a time
                    for (int j = 0; j < i.Value.Occurances; j++)
                    {
                        // A fresh buffer is used for each occurrence so that a short read cannot
                        // leave bytes from the previous occurrence behind.
                        byte[] oneOccurance = new byte[i.Value.Size];

                        // The first failed occurrence stops the whole read. Items already passed
                        // to UpdateEntry stay in the database, but readCallback is never called
                        // and the dialog stays open.
                        if (dev.ReadItemOccurance(i.Value, j, ref oneOccurance) != DeviceResult.Success)
                        {
                            MessageBox.Show("Error reading from device. Could not read " + i.Key + "(" + j.ToString() + ")");
                            Log.WriteToLog(this.GetType().ToString(), "Error: Could not read " + i.Key + "(" + j.ToString() + ")" + Environment.NewLine);
                            btnRead.Enabled = btnWrite.Enabled = true;
                            return;
                        }

                        //Copy the data to our temp buffer
                        for (int k = 0; k < i.Value.Size; k++)
                        {
                            data[j, k] = oneOccurance[k];
                        }

                        //Update the progress bar with the number of bytes we just read
                        progressBar.Value += i.Value.Size;
                        // This lets the progress bar repaint during the blocking USB calls. It
                        // also processes other input, which is why the buttons are disabled.
                        Application.DoEvents();
                    }

                    //Now save the data into the database
                    db.UpdateEntry(i.Key, data);
                }
            }

            //Update the GUI
            readCallback(db);
            btnRead.Enabled = btnWrite.Enabled = true;

            // This closes the dialog only after a full successful read. Every failure path returns
            // before this line.
            Close();
        }

        /// <summary>
        /// This function writes the data to the device.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Not used.</param>
        private void btnWrite_Click(object sender, EventArgs e)
        {
            int totalBytes = 0;
            // This must use the same item set and order as the read path, so that addresses and
            // progress match.
            Dictionary<string, Item> items = cfg.GetAllItems();

            //Get a list of all the items they have chosen to transfer.
            List<string> itemsToTransfer = GetItemsToTransfer();

            //See how many bytes will be transfered
            foreach (KeyValuePair<string, Item> i in items)
            {
                if (itemsToTransfer.Contains(i.Key) && i.Value.Uploadable == true)
                {
                    //Update the progressBar.
                    totalBytes += (i.Value.Size * i.Value.Occurances);
                }
            }

            //Show the progress bar
            progressBar.Maximum = totalBytes;
            btnRead.Enabled = btnWrite.Enabled = false;
            // The progress bar is reset so that a second transfer in the same dialog starts from
            // zero.
            progressBar.Value = 0;

            //See if we should write one byte at at time to device
            string version = cfg.GetVersion();
            bool oneAtATime = false;
            // The second character of the config version chooses the write mode. The string must
            // have at least two characters, or this indexing throws.
            if (version[1] == '1')
            {
                oneAtATime = true;
            }            

            //Write the data to the device
            foreach (KeyValuePair<string, Item> i in items)
            {
                // Database data is fetched for every item, even unselected ones, before the
                // selection check. A lookup failure is logged and an unselected item is skipped;
                // a selected one fails the write as a device error does.
                byte[,] data = new byte[i.Value.Occurances, i.Value.Size];
                
                //Read the data from the database
                if (db.GetDataFromEntry(i.Key, ref data) == false)
                {
                    Log.WriteToLog(this.GetType().ToString(), "Error: Could not read database for " + i.Key);
                    if (itemsToTransfer.Contains(i.Key) && i.Value.Uploadable == true)
                    {
                        MessageBox.Show("Error Writing to device. Could not read database for " + i.Key);
                        writeCallback();
                        btnRead.Enabled = btnWrite.Enabled = true;
                        return;
                    }
                    continue;
                }

                //See if we need to transfer this one or not
                if (itemsToTransfer.Contains(i.Key) && i.Value.Uploadable == true)
                {
                    //Loop through one occurance at a time
                    for (int j = 0; j < i.Value.Occurances; j++)
                    {
                        //Copy the data to our temp buffer
                        byte[] oneOccurance = new byte[i.Value.Size];
                        for (int k = 0; k < i.Value.Size; k++)
                        {
                            oneOccurance[k] = data[j, k];                            
                        }

                        //Write the data we just copied to the device
                        if(dev.WriteItemOccurance(i.Value, j, oneOccurance, oneAtATime) != DeviceResult.Success)
                        {
                            MessageBox.Show("Error Writing to device. Could not write " + i.Key + "(" + j.ToString() + ")");
                            Log.WriteToLog(this.GetType().ToString(), "Error: Could not write " + i.Key + "(" + j.ToString() + ")" + Environment.NewLine);
                            // Unlike a read failure, a write failure still calls writeCallback,
                            // because earlier occurrences may already be on the device. The dialog
                            // is left open.
                            writeCallback();
                            btnRead.Enabled = btnWrite.Enabled = true;
                            return;
                        }

                        //Update the progress bar with the number of bytes we just wrote
                        progressBar.Value += i.Value.Size;
                        Application.DoEvents();                        
                    }
                }
            }

            //Update the GUI
            writeCallback();            
            btnRead.Enabled = btnWrite.Enabled = true;

            // Success path only. Every occurrence of every selected item was written.
            Close();
        }

        /// <summary>
        /// This function checks all the check boxes to see which sections of memory they selected for transfer. It compiles a
        /// list of all the chosen keys, an returns it.
        /// </summary>
        /// <returns>A list of all the users chosen items to transfer.</returns>
        private List<string> GetItemsToTransfer()
        {
            // Section keys are added as fixed groups of strings. A key that occurs in no config
            // item has no effect.
            List<string> retVal = new List<string>();

            if (chkSetup.Checked)
            {
                retVal.Add("SaveMode");
                retVal.Add("BackLight");
                retVal.Add("Infrared");
                retVal.Add("WirelessMode");
                retVal.Add("CCIMode");
                retVal.Add("SecurityLockout");
            }

            if (chkZones.Checked)
            {
                retVal.Add("ZoneInfo");
                retVal.Add("Switchleg");
                retVal.Add("MinimumLevel");
                retVal.Add("ShadeLabels");
                retVal.Add("DMXMasterRLEffect");
            }

            if (chkScenes.Checked)
            {
                retVal.Add("SceneInfo");
            }

            if (chkTimeclock.Checked)
            {
                retVal.Add("TimeClockLocation");
                retVal.Add("TimeClockDayLightSaving");
                retVal.Add("TimeClockEvents");
                retVal.Add("TimeClockHolidayDate");
                retVal.Add("TimeClockSetting");
                retVal.Add("AfterHours");
            }

            if (chkSensors.Checked)
            {
                retVal.Add("OccupancyMode");
                retVal.Add("OccupancyInfo");
                retVal.Add("OccupancyAffected");
                retVal.Add("OccupancyLevels");
                retVal.Add("DaylightMode");
                retVal.Add("DaylightEnabled");
            }

            return retVal;
        }        
    }
}
