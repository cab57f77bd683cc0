/*
 * Keeps a device's settings as one byte block per configuration item. Each block has one row per
 * occurrence, and each named part of an item is packed as a bit field inside every row. A Config
 * supplies the item layouts. InitializeDatabase builds default entries from it, and LoadFile then
 * refills existing entries from the hex-encoded XML that SaveFile writes. ConvertDatabase rebuilds
 * every entry for a different Config, carries old part values across and re-encodes the time clock
 * location through names and the country XML files. Part values travel as right-aligned big-endian
 * byte arrays of (Size + 7) / 8 bytes, which Entry reads and writes bit by bit.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace QUANOFEN
{
    /// <summary>
    /// Owns one item's data as a two-dimensional array with one row per occurrence, each row
    /// Item.Size bytes long. Each Part is a run of Part.Size bits that starts Part.Offset bits from
    /// the most significant bit of the row's byte 0.
    /// </summary>
    public class Entry
    {
        Item item;
        /// <summary>
        /// Indexed [occurrence, byte]. UpdateData and ClearData replace it wholesale, while
        /// UpdatePartValue edits bits in place.
        /// </summary>
        byte[,] bytes;

        /// <summary>
        /// Leaves item null, so only GetData and GetItem work on such an entry, because every other
        /// member reads the item's layout.
        /// </summary>
        public Entry()
        {
            item = null;
            bytes = new byte[0, 0];
        }

        public Entry(Item i)
        {
            item = i;
            // Starts every occurrence zeroed, so each part of a fresh entry reads as 0 until it is
            // written.
            bytes = new byte[i.Occurances, i.Size];
        }

        /// <summary>
        /// Hands out the live array, not a copy, so a caller that writes into it changes the entry.
        /// </summary>
        public byte[,] GetData()
        {
            return bytes;
        }

        public Item GetItem()
        {
            return item;
        }

        /// <summary>
        /// Accepts only an array of exactly Occurances by Size. The array itself is kept, so later
        /// changes the caller makes to it show up here.
        /// </summary>
        public bool UpdateData(byte[,] newData)
        {
            if (newData.GetLength(0) != item.Occurances || newData.GetLength(1) != item.Size)
            {
                return false;
            }

            bytes = newData;

            return true;
        }

        public void ClearData()
        {
            // A fresh zeroed array of the item's dimensions replaces the rows.
            bytes = new byte[item.Occurances, item.Size];
        }

        /// <summary>
        /// Copies a part's value from data into occurrence occ one bit per pass and leaves every
        /// other bit of the shared bytes as it was. An unknown part name returns false. occ and
        /// data are not checked, so an occurrence outside the array, or data shorter than (Size +
        /// 7) / 8 bytes, throws IndexOutOfRangeException, which Database.UpdatePart catches. A
        /// longer array is read from its first bytes.
        /// </summary>
        public bool UpdatePartValue(String name, int occ, byte[] data)
        {
            if (item.Parts.ContainsKey(name))
            {
                Part p = item.Parts[name];
                int i;
                int offset;
                int shift;
                int dataByteIndex;
                int dataShiftPos;
                int psudeoPos;
                int value;

                for (i = 0; i < p.Size; i++)
                {
                    // Bit i of the value (i = 0 least significant) goes to record bit Offset +
                    // Size - 1 - i and comes from bit i % 8 of data byte (psudeoPos - i - 1) / 8.
                    // Example: Size 12 and Offset 4 give psudeoPos 16. i = 0 sets bit 0 of row
                    // byte 1 from bit 0 of data[1], and i = 11 sets bit 3 of row byte 0 from bit 3
                    // of data[0]. The value therefore fills the low nibble of byte 0 and all of
                    // byte 1, and bits 4 to 7 of data[0] are never read.
                    psudeoPos = ((p.Size + 7) / 8) * 8;
                    offset = (p.Size + p.Offset - i - 1) / 8;
                    shift = (p.Size + p.Offset - i - 1) % 8;
                    dataByteIndex = ((byte)(psudeoPos - i - 1) / 8);
                    dataShiftPos = i % 8;
                    value = ((data[dataByteIndex] >> dataShiftPos) & 0x01);
                    // The target bit is cleared first so that the OR below can write a 0 as well
                    // as a 1.
                    bytes[occ, offset] &= (byte)~(1 << (7 - shift));
                    bytes[occ, offset] |= (byte)(value << (7 - shift));
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads a part of occurrence occ into data using the same bit mapping as UpdatePartValue,
        /// run in reverse. It returns false and touches nothing when the part is unknown, when occ
        /// is not below Occurances, or when data is not exactly (Size + 7) / 8 bytes long.
        /// </summary>
        public bool GetPartValue(String name, int occ, ref byte[] data)
        {
            if (item.Parts.ContainsKey(name) && occ < item.Occurances && ((item.Parts[name].Size + 7) / 8) == data.Length)
            {
                Part p = item.Parts[name];
                int i;
                int offset;
                int shift;
                int temp;
                int dataByteIndex;
                int dataShiftPos;
                int psudeoPos;

                psudeoPos = ((p.Size + 7) / 8) * 8;

                for (i = 0; i < p.Size; i++)
                {
                    offset = (p.Size + p.Offset - i - 1) / 8;
                    shift = (p.Size + p.Offset - i - 1) % 8;
                    dataByteIndex = (psudeoPos - i - 1) / 8;
                    dataShiftPos = i % 8;

                    temp = ((bytes[occ, offset] >> (7 - shift)) & 0x1);

                    // Bits are only ever set here, never cleared, so callers pass a zeroed array;
                    // any leftover 1s would come back merged into the value.
                    data[dataByteIndex] |= (byte)(temp << dataShiftPos);  // do |= instead of = because array could have initial data
                }

                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Maps each item name from the Config to its Entry. The same names become the element names
    /// that SaveFile writes and LoadFile matches.
    /// </summary>
    public class Database
    {
        /// <summary>
        /// Item and part names of the time clock location. ConvertDatabase skips these parts in its
        /// general copy and translates them by name instead.
        /// </summary>
        const String TIME_CLOCK = "TimeClockLocation";
        const String COUNTRY = "Country";
        const String STATE = "State";
        const String CITY = "City";

        // A dictionary contains the list of all items in the database
        Dictionary<String, Entry> entries;

        public Database()
        {
            entries = new Dictionary<string, Entry>();
        }

        /// <summary>
        /// From the Config object creates a bunch of entries with default data
        /// </summary>
        /// <param name="cfg">The config that contains the items</param>
        public void InitializeDatabase(Config cfg)
        {
            // Existing entries are dropped, so any data loaded earlier is lost. Each part of each
            // occurrence is then written with its default from cfg, or left zero when the part's
            // DefaultValue is null or empty.
            Dictionary<String, Item> items = cfg.GetAllItems();
            entries.Clear();

            foreach (KeyValuePair<String, Item> item in items)
            {
                CreateEntry(item.Key, item.Value);

                for (int i = 0; i < item.Value.Occurances; i++)
                {
                    foreach (KeyValuePair<String, Part> part in item.Value.Parts)
                    {
                        // Zero array of the part's width. It is written unchanged when there is no
                        // default, which leaves the already zeroed bits as they were.
                        byte[] bytes = new byte[(part.Value.Size + 7) / 8];

                        String val;
                        if ((val = part.Value.DefaultValue) != null && val != "")
                        {
                            // GetValueFromName turns the default's name into its byte value. If
                            // the result is too short for the part, UpdatePart logs the failure
                            // and returns false instead of throwing.
                            bytes = cfg.GetValueFromName(item.Key, part.Key, val);
                        }
                        UpdatePart(item.Key, part.Key, i, bytes);
                    }
                }
            }
        }

        /// <summary>
        /// This method will convert an existing database with items differing from the standard.
        /// If the items in the database do not exist in the config then new entries will be filled
        /// with default data.  If existing data can be used it will be copied (any data that 
        /// exceeds the maximum size will be truncated)
        /// </summary>
        /// <param name="oldCfg">The config the database was generated by</param>
        /// <param name="newCfg">The config to be used</param>
        public void ConvertDatabase(Config oldCfg, Config newCfg)
        {
            // Builds a fresh set of entries for every item in newCfg and swaps it in only at the
            // end, so entries keeps the old data while values are read from it. Items that exist
            // only in the old config are dropped.
            Dictionary<String, Item> items = newCfg.GetAllItems();
            Dictionary<String, Entry> newEntries = new Dictionary<string, Entry>();
            // Versions are read by dropping the first character and parsing the rest as a float,
            // for example "V5.5" gives 5.5, with a decimal point whatever the current culture.
            float oldConfigVersion = float.Parse(oldCfg.GetVersion().Substring(1), System.Globalization.CultureInfo.InvariantCulture);
            float newConfigVersion = float.Parse(newCfg.GetVersion().Substring(1), System.Globalization.CultureInfo.InvariantCulture);

            byte[] bytes;

            foreach (KeyValuePair<String, Item> item in items)
            {
                // The new entry starts zeroed at the new item's dimensions.
                Entry newE = new Entry(item.Value);

                for (int i = 0; i < item.Value.Occurances; i++)
                {
                    foreach (KeyValuePair<String, Part> part in item.Value.Parts)
                    {
                        // A value is carried over only when the old config also has this item and
                        // part; otherwise the part takes the new default.
                        if (oldCfg.CheckItemPartValidity(item.Key, part.Key))
                        {
                            Item oldItem = oldCfg.GetItem(item.Key);
                            Part oldPart = oldCfg.GetPart(item.Key, part.Key);
                            Part newPart = newCfg.GetPart(item.Key, part.Key);

                            // The three location parts stay zero in every occurrence here. The
                            // version-dependent block after the loop writes them for occurrence 0.
                            if (item.Key == TIME_CLOCK && (part.Key == COUNTRY || part.Key == STATE || part.Key == CITY))
                            {
                                continue;
                            }

                            // Occurrences the old item also had keep their stored bits.
                            if (i < oldItem.Occurances)
                            {
                                // copy the existing value and resize it to the new part size
                                bytes = new byte[(oldPart.Size + 7) / 8];

                                // When the old database has no entry for the item, the new default
                                // stands in for the old value.
                                if (entries.ContainsKey(item.Key))
                                {
                                    entries[item.Key].GetPartValue(part.Key, i, ref bytes);
                                }
                                else
                                {
                                    bytes = newCfg.GetValueFromName(item.Key, part.Key, part.Value.DefaultValue);
                                }

                                // Array.Resize pads or cuts at the end, where a little-endian value
                                // has its high-order bytes. A big-endian value is reversed around
                                // it, so that going from 1 to 2 bytes keeps 0x05 as 0x0005.
                                bool bigEndian = oldCfg.IsBigEndian(part.Key) || newCfg.IsBigEndian(part.Key);
                                if (bigEndian)
                                {
                                    Array.Reverse(bytes);
                                }
                                // When the part narrows, the trailing bytes are cut after any
                                // reversal. A big-endian value therefore keeps its low-order
                                // bytes: {0x01, 0x02} cut to one byte gives {0x02}.
                                Array.Resize(ref bytes, (newPart.Size + 7) / 8);
                                if (bigEndian)
                                {
                                    Array.Reverse(bytes);
                                }
                            }
                            else
                            {
                                // a new occurance gets the default value
                                bytes = newCfg.GetValueFromName(item.Key, part.Key, part.Value.DefaultValue);
                            }

                            // newCfg decides whether the carried-over value is allowed for the new
                            // part. A rejected value is replaced by the default and the conversion
                            // goes on.
                            if (!newCfg.CheckValue(item.Key, part.Key, i, bytes))
                            {
                                // fill with default value
                                bytes = newCfg.GetValueFromName(item.Key, part.Key, part.Value.DefaultValue);
                            }

                            newE.UpdatePartValue(part.Key, i, bytes);
                        }
                        else
                        {
                            // if this item doesn't exist just fill with the default value
                            bytes = newCfg.GetValueFromName(item.Key, part.Key, part.Value.DefaultValue);

                            newE.UpdatePartValue(part.Key, i, bytes);
                        }
                    }
                }

                newEntries.Add(item.Key, newE);
            }

            // Location parts change width at version 5.401, so crossing that version in either
            // direction re-encodes them. The old bytes become a name through oldCfg, the name is
            // renamed and checked against the country XML, and it then becomes bytes again through
            // newCfg. Example: old 5.4 and new 5.5 take this branch. Both dictionaries must hold
            // TimeClockLocation, or the lookups throw KeyNotFoundException.
            if (oldConfigVersion <= 5.401 && newConfigVersion > 5.401)
            {
                // convert byte location entry
                bytes = new byte[1];
                // One byte matches the 8-bit location parts of configs at or below 5.401. If the
                // old part needs another array length, GetPartValue returns false and the array
                // stays zero.
                entries[TIME_CLOCK].GetPartValue(COUNTRY, 0, ref bytes);
                String country = oldCfg.GetNameFromValue(TIME_CLOCK, COUNTRY, bytes);

                bytes = new byte[1];
                entries[TIME_CLOCK].GetPartValue(STATE, 0, ref bytes);
                String state = oldCfg.GetNameFromValue(TIME_CLOCK, STATE, bytes);

                bytes = new byte[1];
                entries[TIME_CLOCK].GetPartValue(CITY, 0, ref bytes);
                String city = oldCfg.GetNameFromValue(TIME_CLOCK, CITY, bytes);

                // forward is true here, so names go from upper case to the mixed-case spelling
                // checked against country_new.xml.
                String[] newVal = convertLocation(true, country, state, city);
                // Only the first missing level is reported. It and every level below it take the
                // new config's default.
                if (newVal[0].Length == 0)
                {
                    MessageBox.Show("Couldn't find '" + country + "' while converting database, using the default location");

                    Part p = newCfg.GetPart(TIME_CLOCK, COUNTRY);
                    newVal[0] = p.DefaultValue;
                    newVal[1] = newCfg.GetPart(TIME_CLOCK, STATE).DefaultValue;
                    newVal[2] = newCfg.GetPart(TIME_CLOCK, CITY).DefaultValue;
                }
                else if (newVal[0].Length > 0 && newVal[1].Length == 0)
                {
                    // Reached only when the country was found. convertLocation blanks the city
                    // whenever it blanks the state, so both take defaults.
                    MessageBox.Show("Couldn't find '" + state + "' while converting database, using the default state/city");

                    Part p = newCfg.GetPart(TIME_CLOCK, STATE);
                    newVal[1] = p.DefaultValue;
                    newVal[2] = newCfg.GetPart(TIME_CLOCK, CITY).DefaultValue;
                }
                else if (newVal[0].Length > 0 && newVal[2].Length == 0)
                {
                    // Reached only when the country and state were found but no city matched.
                    MessageBox.Show("Couldn't find '" + city + "' while converting database, using the default city");

                    Part p = newCfg.GetPart(TIME_CLOCK, CITY);
                    newVal[2] = p.DefaultValue;
                }

                // update entries
                bytes = newCfg.GetValueFromName(TIME_CLOCK, COUNTRY, newVal[0]);
                // Only occurrence 0 receives a converted location.
                newEntries[TIME_CLOCK].UpdatePartValue(COUNTRY, 0, bytes);

                bytes = newCfg.GetValueFromName(TIME_CLOCK, STATE, newVal[1]);
                newEntries[TIME_CLOCK].UpdatePartValue(STATE, 0, bytes);

                bytes = newCfg.GetValueFromName(TIME_CLOCK, CITY, newVal[2]);
                newEntries[TIME_CLOCK].UpdatePartValue(CITY, 0, bytes);
            }
            else if (oldConfigVersion > 5.401 && newConfigVersion <= 5.401)
            {
                bytes = new byte[2];
                // Two bytes match the 16-bit location parts used after 5.401.
                entries[TIME_CLOCK].GetPartValue(COUNTRY, 0, ref bytes);
                String country = oldCfg.GetNameFromValue(TIME_CLOCK, COUNTRY, bytes);

                bytes = new byte[2];
                entries[TIME_CLOCK].GetPartValue(STATE, 0, ref bytes);
                String state = oldCfg.GetNameFromValue(TIME_CLOCK, STATE, bytes);

                bytes = new byte[2];
                entries[TIME_CLOCK].GetPartValue(CITY, 0, ref bytes);
                String city = oldCfg.GetNameFromValue(TIME_CLOCK, CITY, bytes);

                // Going backward, names return to upper case and are checked against country.xml.
                String[] newVal = convertLocation(false, country, state, city);
                if (newVal[0].Length == 0)
                {
                    MessageBox.Show("Couldn't find '" + country + "' while converting database, using the default location");

                    Part p = newCfg.GetPart(TIME_CLOCK, COUNTRY);
                    newVal[0] = p.DefaultValue;
                    newVal[1] = newCfg.GetPart(TIME_CLOCK, STATE).DefaultValue;
                    newVal[2] = newCfg.GetPart(TIME_CLOCK, CITY).DefaultValue;
                }
                else if (newVal[0].Length > 0 && newVal[1].Length == 0)
                {
                    MessageBox.Show("Couldn't find '" + state + "' while converting database, using the default state/city");

                    Part p = newCfg.GetPart(TIME_CLOCK, STATE);
                    newVal[1] = p.DefaultValue;
                    newVal[2] = newCfg.GetPart(TIME_CLOCK, CITY).DefaultValue;
                }
                else if (newVal[0].Length > 0 && newVal[2].Length == 0)
                {
                    MessageBox.Show("Couldn't find '" + city + "' while converting database, using the default city");

                    Part p = newCfg.GetPart(TIME_CLOCK, CITY);
                    newVal[2] = p.DefaultValue;
                }

                // update entries
                bytes = newCfg.GetValueFromName(TIME_CLOCK, COUNTRY, newVal[0]);
                newEntries[TIME_CLOCK].UpdatePartValue(COUNTRY, 0, bytes);

                bytes = newCfg.GetValueFromName(TIME_CLOCK, STATE, newVal[1]);
                newEntries[TIME_CLOCK].UpdatePartValue(STATE, 0, bytes);

                bytes = newCfg.GetValueFromName(TIME_CLOCK, CITY, newVal[2]);
                newEntries[TIME_CLOCK].UpdatePartValue(CITY, 0, bytes);
            }
            else
            {
                // Same side of 5.401: the raw location bits are copied unchanged, read at the old
                // part's width (8 bits up to 5.401, 16 bits after it).
                bytes = new byte[(oldCfg.GetPart(TIME_CLOCK, COUNTRY).Size + 7) / 8];
                entries[TIME_CLOCK].GetPartValue(COUNTRY, 0, ref bytes);
                newEntries[TIME_CLOCK].UpdatePartValue(COUNTRY, 0, bytes);

                bytes = new byte[(oldCfg.GetPart(TIME_CLOCK, STATE).Size + 7) / 8];
                entries[TIME_CLOCK].GetPartValue(STATE, 0, ref bytes);
                newEntries[TIME_CLOCK].UpdatePartValue(STATE, 0, bytes);

                bytes = new byte[(oldCfg.GetPart(TIME_CLOCK, CITY).Size + 7) / 8];
                entries[TIME_CLOCK].GetPartValue(CITY, 0, ref bytes);
                newEntries[TIME_CLOCK].UpdatePartValue(CITY, 0, bytes);
            }

            // entries is replaced only after every item has converted, so an exception partway
            // through leaves the old entries in place.
            entries = newEntries;
        }

        /// <summary>
        /// Renames the three location names for the target format and then checks them against the
        /// country list. The level that fails to match, and every level under it, comes back blank.
        /// A city matched by prefix takes the list's spelling, and a city found under another state
        /// takes that state's name.
        /// </summary>
        private String[] convertLocation(bool forward, String country, String state, String city)
        {
            String[] s = new String[3];

            s[0] = convertCountryCity(country, forward);
            s[1] = convertState(state, forward);
            s[2] = convertCountryCity(city, forward);

            // Any failure opening or parsing the file is swallowed and leaves xDoc empty. No
            // country is then found, all three results come back blank, and the caller falls back
            // to the default location.
            XmlReader xmlReader = null;
            XmlDocument xDoc = new XmlDocument();

            if (forward)
            {
                try
                {
                    // The file is read from the executable's folder: country_new.xml going
                    // forward, country.xml going backward.
                    xmlReader = XmlReader.Create(Application.StartupPath + "\\country_new.xml");

                    xDoc = new XmlDocument();
                    xDoc.Load(xmlReader);
                }
                catch
                {
                }
                finally
                {
                    if (xmlReader != null)
                    {
                        xmlReader.Close();
                    }
                }
            }
            else
            {
                try
                {
                    xmlReader = XmlReader.Create(Application.StartupPath + "\\country.xml");

                    xDoc = new XmlDocument();
                    xDoc.Load(xmlReader);
                }
                catch
                {
                }
                finally
                {
                    if (xmlReader != null)
                    {
                        xmlReader.Close();
                    }
                }
            }

            String xPath;
            XmlNode countryNode;
            XmlNode stateNode;

            // Check that this value exists
            xPath = @"/countries/country[@CountryName='" + s[0] + "']";
            // The expected layout is a countries root with country elements carrying CountryName,
            // state children carrying StateName, and city children carrying CityName.
            countryNode = xDoc.SelectSingleNode(xPath);

            // Country was found first
            if (countryNode != null)
            {
                xPath = @"/countries/country[@CountryName='" + s[0] + "']/state[@StateName='" + s[1] + "']";
                stateNode = xDoc.SelectSingleNode(xPath);

                if (stateNode != null)
                {
                    // Check city
                    foreach (XmlNode n in stateNode.ChildNodes)
                    {
                        // A city matches when either name starts with the other, so a shortened
                        // stored name such as 'Los ang' takes 'Los angeles' from the list. An
                        // empty city matches the first child. The first match in document order
                        // wins.
                        if (n.Attributes["CityName"].Value.StartsWith(s[2]) || s[2].StartsWith(n.Attributes["CityName"].Value))
                        {
                            s[2] = n.Attributes["CityName"].Value;
                            return s;
                        }
                    }

                    // The state was found but no city matched, so only the city is blanked.
                    s[2] = "";
                }
                // Country matches but state doesn't
                else
                {
                    // The state was not found, so every state of the country is searched for an
                    // exact city name. On a hit, the state is replaced with the one that holds
                    // that city.
                    foreach (XmlNode n in countryNode.ChildNodes)
                    {
                        // Comment nodes carry no StateName or cities, so they are passed over.
                        if (n.NodeType == XmlNodeType.Comment)
                        {
                            continue;
                        }

                        foreach (XmlNode c in n.ChildNodes)
                        {
                            if (c.Attributes["CityName"].Value == s[2])
                            {
                                s[1] = n.Attributes["StateName"].Value;
                                return s;
                            }
                        }
                    }

                    s[1] = "";
                    s[2] = "";
                }
            }
            else
            {
                s[0] = "";
                s[1] = "";
                s[2] = "";
            }

            return s;
        }

        /// <summary>
        /// Going forward, an upper-case name keeps only its first letter capitalised, so 'NEW
        /// ZEALAND' becomes 'New zealand'. Going backward, the name is upper-cased. USA and USER
        /// DEFINED pass through unchanged, and RUSSIA and ENGLAND have fixed counterparts in each
        /// direction. A forward call needs a non-empty name, since name[0] is read.
        /// </summary>
        private String convertCountryCity(String name, bool forward)
        {
            if (name == "USA" || name == "USER DEFINED")
            {
                return name;
            }

            if (name == "RUSSIA" && forward)
            {
                return "Russian federation";
            }
            else if (name == "Russian federation" && !forward)
            {
                return "RUSSIA";
            }

            if (name == "ENGLAND" && forward)
            {
                return "UK";
            }
            else if (name == "UK" && !forward)
            {
                return "ENGLAND";
            }

            if (forward)
            {
                return name[0].ToString().ToUpper() + name.Substring(1).ToLower();
            }
            else
            {
                return name.ToUpper();
            }
        }

        /// <summary>
        /// Going forward, the first letter of each space-separated word is capitalised and the rest
        /// lower-cased, so 'NEW SOUTH WALES' becomes 'New South Wales'; an empty name returns
        /// empty. Going backward, the name is upper-cased.
        /// </summary>
        private String convertState(String name, bool forward)
        {
            String s = "";

            if (name == "USER DEFINED")
            {
                return name;
            }

            if (forward)
            {
                bool first = true;

                foreach (Char c in name)
                {
                    if (first)
                    {
                        s += c.ToString().ToUpper();
                        first = false;
                    }
                    else
                    {
                        s += c.ToString().ToLower();
                    }

                    // A space arms capitalisation for the character that follows it.
                    if (c == ' ')
                    {
                        first = true;
                    }
                }
            }
            else
            {
                return name.ToUpper();
            }

            return s;
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated name. InitializeDatabase clears entries first, so
        /// each item is added once.
        /// </summary>
        private void CreateEntry(String name, Item i)
        {
            Entry entry = new Entry(i);

            entries.Add(name, entry);
        }

        /// <summary>
        /// Replaces an item's whole block. A wrong shape or an unknown name is logged and returned
        /// as false, and the entry is left unchanged.
        /// </summary>
        public bool UpdateEntry(String name, byte[,] data)
        {
            if (entries.ContainsKey(name))
            {
                if (!entries[name].UpdateData(data))
                {
                    Log.WriteToLog(GetType().ToString(), "Error: Failed to update entry '" + name + "'. Data was not in the correct format.");
                    return false;
                }
            }
            else
            {
                Log.WriteToLog(GetType().ToString(), "Error: Failed to update entry '" + name + "'. Entry does not exist.");
                return false;
            }

            return true;
        }

        public bool ClearEntry(String name)
        {
            if (entries.ContainsKey(name))
            {
                entries[name].ClearData();
            }
            else
            {
                Log.WriteToLog(GetType().ToString(), "Error: Failed to update entry '" + name + "'. Entry does not exist.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// data receives the entry's own array, not a copy. When the name is missing, data is left
        /// as it was passed in.
        /// </summary>
        public bool GetDataFromEntry(String name, ref byte[,] data)
        {
            if (entries.ContainsKey(name))
            {
                data = entries[name].GetData();
            }
            else
            {
                Log.WriteToLog(GetType().ToString(), "Error: Failed to update entry '" + name + "'. Entry does not exist.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Update that part with the given data value
        /// </summary>
        /// <param name="item">The name of the item to update</param>
        /// <param name="part">The name of the part to update</param>
        /// <param name="occurance">The occurance of the part</param>
        /// <param name="data">The value to place in the item</param>
        /// <returns></returns>
        public bool UpdatePart(String item, String part, int occurance, byte[] data)
        {
            // Exceptions from the bit copy, such as an occurrence outside the entry or data that
            // is too short, are logged and turned into false. An unknown item or part also gives
            // false, without a log line.
            try
            {
                if (entries.ContainsKey(item))
                {
                    return entries[item].UpdatePartValue(part, occurance, data);
                }
            }
            catch (Exception e)
            {
                Log.WriteToLog(GetType().ToString(), "Error: Could not update part: " + e.Message);
                return false;
            }
            return false;
        }

        /// <summary>
        /// data must be zeroed and exactly (Size + 7) / 8 bytes long, as Entry.GetPartValue
        /// requires.
        /// </summary>
        public bool GetPartValue(String item, String part, int occ, ref byte[] data)
        {
            if (entries.ContainsKey(item))
            {
                return entries[item].GetPartValue(part, occ, ref data);
            }

            return false;
        }

        /// <summary>
        /// Save the database to an XML file
        /// </summary>
        /// <param name="filename">The name of the file to save to</param>
        /// <returns></returns>
        public bool SaveFile(String filename, Config cfg)
        {
            // The XML text is built by hand. It has a Database root carrying the config's version
            // and device type, then one element per entry that holds its bytes as uppercase hex,
            // two digits per byte, occurrence by occurrence. Example: an item of 2 occurrences of
            // 3 bytes gives 12 digits, occurrence 0 first.
            try
            {
                // false overwrites any existing file rather than appending to it.
                StreamWriter sw = new StreamWriter(filename, false);

                sw.Write("<Database version=\"" + cfg.GetVersion() + "\" devType=\"" + cfg.GetDevType() + "\" >" + Environment.NewLine);

                foreach (KeyValuePair<String, Entry> e in entries)
                {
                    sw.Write("  <" + e.Key + ">");

                    byte[,] data = e.Value.GetData();

                    for (int i = data.GetLowerBound(0); i <= data.GetUpperBound(0); i++)
                    {
                        for (int j = data.GetLowerBound(1); j <= data.GetUpperBound(1); j++)
                        {
                            byte b = data[i, j];

                            sw.Write(b.ToString("X2"));
                        }
                    }

                    sw.Write("</" + e.Key + ">" + Environment.NewLine);
                }

                sw.Write("</Database>");
                sw.Close();
            }
            catch (Exception e)
            {
                Log.WriteToLog(GetType().ToString(), "Error: Could not update part: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads an XMLdatabase from file
        /// </summary>
        /// <param name="filename">The name of the file to load from</param>
        /// <returns></returns>
        public bool LoadFile(String filename)
        {
            // Entries must already exist with the layout the file was saved with, because each
            // element's hex text is sliced by the current item's Occurances and Size. Elements
            // with unknown names are skipped, and entries absent from the file keep their data.
            // Load errors and hex text shorter than the layout throw to the caller, while extra
            // text is ignored.
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(filename);

            XmlNode root = xDoc.SelectSingleNode("/*");

            foreach (XmlNode item in root.ChildNodes)
            {
                if (entries.ContainsKey(item.Name))
                {
                    Item i = entries[item.Name].GetItem();
                    byte[,] bytes = new byte[i.Occurances, i.Size];
                    String data = item.InnerText;
                    String temp;

                    for (int j = 0; j < i.Occurances; j++)
                    {
                        for (int k = 0; k < i.Size; k++)
                        {
                            // Byte (j, k) starts at character (j * Size + k) * 2. With Size 3, for
                            // example, occurrence 1 byte 0 starts at character 6.
                            temp = data.Substring((j * i.Size + k) * 2, 2);

                            bytes[j, k] = byte.Parse(temp, System.Globalization.NumberStyles.HexNumber);
                        }
                    }

                    if (!entries[item.Name].UpdateData(bytes))
                    {
                        Log.WriteToLog(GetType().ToString(), "Error: Failed to update entry '" + item.Name + "'. Data was not in the correct format.");
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads back the version and devType attributes that SaveFile puts on the root, returning
        /// them as Key and Value so that a file can be matched to a config before loading or
        /// converting it. A missing attribute throws NullReferenceException.
        /// </summary>
        public KeyValuePair<string, string> GetSavedConfig(String filename)
        {
            KeyValuePair<string, string> data = new KeyValuePair<string, string>();
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(filename);

            XmlNode root = xDoc.SelectSingleNode("/*");

            if (root != null)
            {
                data = new KeyValuePair<string, string>(root.Attributes["version"].Value, root.Attributes["devType"].Value);
            }

            return data;
        }
    }
}
