/*
 * Loads a schema-checked XML file of device configurations and builds, for one chosen version and
 * device type, a dictionary of items. Each item holds named parts, and each part may carry a value
 * table, a numeric range and a default. LoadXML must succeed first. SetConfiguration then selects
 * a configuration and calls ReadSettings to fill the items dictionary, which every lookup method
 * reads. GetNameFromValue and GetValueFromName convert between raw field bytes and display
 * strings, and CheckValue tests raw bytes against a part's range or value table. For six named
 * parts, byte order depends on the selected version string through IsBigEndian.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Windows.Forms;

namespace QUANOFEN
{
    /// <summary>
    /// One entry of the selected configuration as ReadSettings builds it: base address, byte size,
    /// repeat count and separation, with its parts keyed by name.
    /// </summary>
    public class Item
    {
        private int address;
        private int size;
        private int occurances;
        private int separation;
        /// <summary>
        /// False when the XML gave BaseAddress as "NA"; ReadSettings then sets both address and
        /// separation to zero.
        /// </summary>
        private bool uploadable;
        private Dictionary<string, Part> parts;

        public int Address { get { return address; } set { address = value; } }
        public int Size { get { return size; } set { size = value; } }
        public int Occurances { get { return occurances; } set { occurances = value; } }
        public int Separation { get { return separation; } set { separation = value; } }
        /// <summary>
        /// Has no setter, so only the constructor fixes it.
        /// </summary>
        public bool Uploadable { get { return uploadable; } }
        public Dictionary<string, Part> Parts { get { return parts; } }

        public Item(int address, int size, int occurances, int separation, bool uploadable)
        {
            this.address = address;
            this.size = size;
            this.occurances = occurances;
            this.separation = separation;
            this.uploadable = uploadable;
            this.parts = new Dictionary<string, Part>();
        }

        /// <summary>
        /// Uses Dictionary.Add, so a second part with the same name throws ArgumentException.
        /// </summary>
        public void AddPart(string name, Part newPart)
        {
            this.parts.Add(name, newPart);
        }
    }

    /// <summary>
    /// One field inside an item. Size is treated as a bit count: callers derive the byte length as
    /// (Size + 7) / 8, so 12 bits take 2 bytes. Type "asc" or "int" selects the conversion in
    /// GetNameFromValue and GetValueFromName.
    /// </summary>
    public class Part
    {
        private int offset;
        private int size;
        private string defVal;
        private string type;
        /// <summary>
        /// Maps a raw integer to its named value; an empty table means the field holds a plain
        /// number.
        /// </summary>
        private Dictionary<int, Value> values;
        private int min;
        private int max;

        public int Offset { get { return offset; } set { offset = value; } }
        public int Size { get { return size; } set { size = value; } }
        public string Type { get { return type; } set { type = value; } }
        public Dictionary<int, Value> Values { get { return values; } }
        public int Minimum { get { return min; } }
        public int Maximum { get { return max; } }
        public string DefaultValue { get { return defVal; } }

        public Part(int offset, int size, string type)
        {
            this.offset = offset;
            this.size = size;
            this.type = type;
            // A minimum and maximum of -1 mean no range. CheckValue applies the range only when
            // neither bound is -1.
            this.min = -1;
            this.max = -1;
            this.defVal = "";
            this.values = new Dictionary<int, Value>();
        }

        /// <summary>
        /// Duplicate raw keys throw ArgumentException from Dictionary.Add.
        /// </summary>
        public void AddValue(int raw, Value value)
        {
            this.values.Add(raw, value);
        }

        public void AddRange(int minimum, int maximum)
        {
            this.min = minimum;
            this.max = maximum;
        }

        public void AddDefaultValue(string def)
        {
            this.defVal = def;
        }
    }

    /// <summary>
    /// A named raw value. The occurrence bounds limit which repeats of the item it applies to; -1
    /// for both means every occurrence.
    /// </summary>
    public class Value
    {
        private string name;
        private int minOcc;
        private int maxOcc;

        public string Name { get { return name; } }
        public int MinimumOccurance { get { return minOcc; } }
        public int MaximumOccurance { get { return maxOcc; } }

        public Value(string name)
        {
            this.name = name;
            this.minOcc = -1;
            this.maxOcc = -1;
        }

        public void AddOccRange(int minOccurance, int maxOccurance)
        {
            this.minOcc = minOccurance;
            this.maxOcc = maxOccurance;
        }
    }

    /// <summary>
    /// Keeps the parsed document and the currently selected configuration. Lookup methods use items
    /// directly and assume SetConfiguration has already filled it.
    /// </summary>
    public class Config
    {
        private XmlDocument configSettings = null;
        private XmlNamespaceManager nsManager = null;
        /// <summary>
        /// Stays null until ReadSettings runs, so ContainsKey calls in the lookup methods throw
        /// NullReferenceException before that.
        /// </summary>
        private Dictionary<string, Item> items = null;
        /// <summary>
        /// Set only by SetConfiguration and spliced into the XPath that ReadSettings evaluates.
        /// </summary>
        private string cfgVersion = "";
        private string cfgDeviceType = "";

        /// <summary>
        /// Returns false and logs when the file, the schema or validation fails. Validation errors
        /// are raised during Load and handled by the same catch.
        /// </summary>
        public bool LoadXML(string filename)
        {
            XmlReader reader = null;
            XmlReaderSettings readerSettings;
            
            try
            {
                readerSettings = new XmlReaderSettings();
                // The schema is read from Config.xsd beside the executable and registered under
                // the target namespace "Config".
                readerSettings.Schemas.Add("Config", Application.StartupPath + @"\Config.xsd");
                readerSettings.ValidationType = ValidationType.Schema;
                reader = XmlReader.Create(filename, readerSettings);

                configSettings = new XmlDocument();
                configSettings.Load(reader);
                nsManager = new XmlNamespaceManager(configSettings.NameTable);
                // Every XPath query in this class uses the "ns" prefix bound here; without it
                // SelectSingleNode cannot resolve "ns:".
                nsManager.AddNamespace("ns", "Config");
            }
            catch (Exception e)
            {
                Log.WriteToLog("Config", "Error: Issues loading XML doc: " + e.Message);
                return false;
            }
            finally
            {
                // Runs on success and failure alike, so the reader is closed either way.
                if (reader != null)
                {
                    reader.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// The strings are placed inside single-quoted XPath literals, and an apostrophe would end
        /// the literal early. Null counts as quotable.
        /// </summary>
        private static bool IsQuotable(string text)
        {
            return text == null || text.IndexOf('\'') < 0;
        }

        /// <summary>
        /// Walks the selected configuration. Each non-comment child is an item, each non-comment
        /// child of an item is a part, and each non-comment child of a part is either a Range
        /// element or a value element. A missing attribute or non-numeric text throws here, and
        /// nothing in this method catches it.
        /// </summary>
        private bool ReadSettings()
        {
            string xpath;
            XmlNode configuration;
            bool uploadable;

            Item newItem;
            Part newPart;
            string itemName, baseAddr;
            string partName, type;
            string rangeMin, rangeMax, defValue;
            int address, size, occurance, partSeparation, offset;

            string valueName, raw, occ;
            string[] occsep;

            if (configSettings == null)
            {
                Log.WriteToLog("Config", "Error: No configuration file loaded.");
                return false;
            }

            xpath = @"/ns:Configurations/ns:Configuration[@version='" + cfgVersion + "' and @devType='" + cfgDeviceType + "']";
            configuration = configSettings.SelectSingleNode(xpath, nsManager); //grab configuration
            if (configuration == null)
            {
                Log.WriteToLog("Config", "Error: Could not find appropriate configuration.");
                return false;
            }
            
            // A fresh dictionary replaces the previous selection before parsing. An exception part
            // way through leaves it only partly filled.
            items = new Dictionary<string, Item>();
            foreach (XmlNode node in configuration.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Comment)
                {
                    continue;
                }

                uploadable = true;

                itemName = node.Attributes["name"].Value;
                baseAddr = node.Attributes["BaseAddress"].Value;
                // "NA" marks an item without a base address; it is stored at address 0 and flagged
                // as not uploadable.
                if (baseAddr.CompareTo("NA") != 0)
                    address = int.Parse(baseAddr);
                else
                {
                    address = 0;
                    uploadable = false;
                }
                // The size variable is reused for each part below; the item has already copied its
                // own size into newItem.
                size = int.Parse(node.Attributes["ByteSize"].Value);
                occurance = int.Parse(node.Attributes["Occurances"].Value);
                // When the base address is "NA", the Separation attribute is not read at all.
                if (baseAddr.CompareTo("NA") != 0)
                    partSeparation = int.Parse(node.Attributes["Separation"].Value);
                else
                {
                    partSeparation = 0;
                    uploadable = false;
                }

                newItem = new Item(address, size, occurance, partSeparation, uploadable);

                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Comment)
                    {
                        continue;
                    }

                    partName = child.Attributes["name"].Value;
                    offset = int.Parse(child.Attributes["offset"].Value);
                    size = int.Parse(child.Attributes["size"].Value);
                    type = child.Attributes["type"].Value;

                    newPart = new Part(offset, size, type);

                    // The cast to XmlElement gives access to HasAttribute. Parts without the
                    // attribute keep the empty default set by the Part constructor.
                    if (((XmlElement)child).HasAttribute("default"))
                    {
                        defValue = child.Attributes["default"].Value;
                        newPart.AddDefaultValue(defValue);
                    }

                    foreach (XmlNode subnode in child.ChildNodes)
                    {
                        if (subnode.NodeType == XmlNodeType.Comment)
                            continue;

                        XmlElement valueInfo = (XmlElement)subnode;
                        // A Range element sets the bounds and stops the loop, so any value
                        // elements after it in the same part are not read.
                        if (valueInfo.Name == "Range")
                        {
                            rangeMin = valueInfo.Attributes["min"].Value;
                            rangeMax = valueInfo.Attributes["max"].Value;

                            newPart.AddRange(int.Parse(rangeMin), int.Parse(rangeMax));
                            break;
                        }

                        raw = valueInfo.Attributes["raw"].Value;
                        valueName = valueInfo.Attributes["name"].Value;

                        Value newValue = new Value(valueName);

                        if (valueInfo.HasAttribute("occurance"))
                        {
                            occ = valueInfo.Attributes["occurance"].Value;

                            // The attribute is expected as "min-max": "1-4" gives 1 and 4. Text
                            // without a hyphen leaves occsep with one element, and occsep[1]
                            // throws.
                            occsep = occ.Split('-');

                            rangeMin = occsep[0];
                            rangeMax = occsep[1];

                            newValue.AddOccRange(int.Parse(rangeMin), int.Parse(rangeMax));
                        }

                        // Raw keys are parsed as decimal integers.
                        newPart.AddValue(int.Parse(raw), newValue);
                    }

                    newItem.AddPart(partName, newPart);
                }

                items.Add(itemName, newItem);
            }

            return true;
        }

        /// <summary>
        /// Checks that a file is loaded, rejects strings that cannot be quoted, and confirms the
        /// configuration exists. Only then does it store the pair and rebuild items.
        /// </summary>
        public bool SetConfiguration(string version, string devType)
        {
            string xpath;
            XmlNode configuration;

            if (configSettings == null)
            {
                Log.WriteToLog("Config", "Error: No configuration file loaded.");
                return false;
            }

            if (!IsQuotable(version) || !IsQuotable(devType))
            {
                Log.WriteToLog("Config", "Error: Configuration " + version + ":" + devType + " not found.");
                return false;
            }

            xpath = @"/ns:Configurations/ns:Configuration[@version='" + version + "' and @devType='" + devType + "']";
            configuration = configSettings.SelectSingleNode(xpath, nsManager);
            if (configuration != null)
            {
                cfgVersion = version;
                cfgDeviceType = devType;
                // ReadSettings repeats the same lookup with the stored strings, so its not-found
                // branch cannot be reached from here.
                ReadSettings();
                return true;
            }
            else
            {
                Log.WriteToLog("Config", "Error: Configuration " + version + ":" + devType + " not found.");
                return false;
            }
        }

        /// <summary>
        /// Returns "version:devType", the same form that GetAvailableConfigurations lists; null
        /// when no file is loaded.
        /// </summary>
        public string GetConfiguration()
        {
            if (configSettings == null)
            {
                Log.WriteToLog("Config", "Error: No configuration file loaded.");
                return null;
            }

            return this.cfgVersion + ":" + this.cfgDeviceType;
        }

        public string GetVersion()
        {
            return this.cfgVersion;
        }

        public string GetDevType()
        {
            return this.cfgDeviceType;
        }


        /// <summary>
        /// From 5.50 and up, the location, time zone and position fields hold their bytes big endian.
        /// The check reads single characters at positions 1 and 3 of the selected version string,
        /// so it needs a version of at least four characters. A shorter one throws
        /// IndexOutOfRangeException.
        /// </summary>
        public bool IsBigEndian(string partName)
        {
            // Compares character codes, so any character above '5' at position 1 passes. Only the
            // six listed part names can return true, whichever item they belong to.
            return (((cfgVersion[1] == '5') && (cfgVersion[3] >= '5')) || (cfgVersion[1] > '5')) && ((partName == "Country") || (partName == "State") || (partName == "City") || (partName == "TimeZone") || (partName == "Latitude") || (partName == "Longitude"));
        }

        /// <summary>
        /// Tests the pair without changing the selection. It logs nothing when the pair is not
        /// found.
        /// </summary>
        public bool CheckConfiguration(string version, string devType)
        {
            string xpath;
            XmlNode configuration;

            if (configSettings == null)
            {
                Log.WriteToLog("Config", "Error: No configuration file loaded.");
                return false;
            }

            if (!IsQuotable(version) || !IsQuotable(devType))
            {
                return false;
            }

            // The leading "//" finds Configurations at any depth, while SetConfiguration and
            // ReadSettings anchor at the document root.
            xpath = @"//ns:Configurations/ns:Configuration[@version='" + version + "' and @devType='" + devType + "']";
            configuration = configSettings.SelectSingleNode(xpath, nsManager);
            if (configuration != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Lists every configuration in document order as "version:devType". The list is empty when
        /// no file is loaded.
        /// </summary>
        public List<string> GetAvailableConfigurations()
        {
            List<string> availableConfig = new List<string>();
            string xpath;
            XmlNodeList configurations;

            if (configSettings == null)
            {
                Log.WriteToLog("Config", "Error: No configuration file loaded.");
                return availableConfig;
            }

            xpath = @"/ns:Configurations/ns:Configuration";
            configurations = configSettings.SelectNodes(xpath, nsManager);

            foreach (XmlNode conf in configurations)
            {
                string ver, dev;

                // A configuration element without either attribute throws NullReferenceException
                // here.
                ver = conf.Attributes["version"].Value;
                dev = conf.Attributes["devType"].Value;
                availableConfig.Add(ver + ":" + dev);
            }

            return availableConfig;
        }

        /// <summary>
        /// Requires items to be built by SetConfiguration.
        /// </summary>
        public bool CheckItemValidity(string item)
        {
            if (items.ContainsKey(item))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only true when both the item and the part inside it exist.
        /// </summary>
        public bool CheckItemPartValidity(string item, string part)
        {
            if (items.ContainsKey(item) == true)
            {
                if (items[item].Parts.ContainsKey(part) == true)
                {
                    return true;
                }
            }
            return false;
        }

        public Dictionary<string, Item> GetAllItems()
        {
            // Returns the live dictionary rather than a copy, so a caller's changes alter what
            // every other method sees.
            return items;
        }

        /// <summary>
        /// Returns null for an unknown name instead of throwing.
        /// </summary>
        public Item GetItem(string itemName)
        {
            if (this.items.ContainsKey(itemName))
            {
                return items[itemName];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when either the item or the part is unknown.
        /// </summary>
        public Part GetPart(string itemName, string partName)
        {
            if (this.items.ContainsKey(itemName) && this.items[itemName].Parts.ContainsKey(partName))
            {
                return items[itemName].Parts[partName];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a new dictionary of the values allowed at the given occurrence. Values without
        /// bounds are always included, and bounded values are included when the occurrence lies in
        /// the inclusive range. For bounds 1-4, occurrence 3 is kept and 5 is dropped. Returns null
        /// for an unknown item or part.
        /// </summary>
        public Dictionary<int, Value> GetPartValues(string itemName, string partName, int occurance)
        {
            Dictionary<int, Value> value;

            if (this.items.ContainsKey(itemName) && this.items[itemName].Parts.ContainsKey(partName))
            {
                value = new Dictionary<int, Value>();
                Part part = this.items[itemName].Parts[partName];
                foreach (KeyValuePair<int, Value> element in part.Values)
                {
                    if (element.Value.MinimumOccurance < 0 && element.Value.MaximumOccurance < 0)
                    {
                        value.Add(element.Key, element.Value);
                    }
                    else if ((occurance >= element.Value.MinimumOccurance) && (occurance <= element.Value.MaximumOccurance))
                    {
                        value.Add(element.Key, element.Value);
                    }
                }

                return value;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns "" for an unknown item or part, and for any type other than "asc" or "int".
        /// </summary>
        public string GetNameFromValue(string itemName, string partName, Byte[] data)
        {
            string value = "";
            Part part;

            if (CheckItemPartValidity(itemName, partName) != true)
            {
                Log.WriteToLog("Config", "Error: Invalid Item/part combo requested");
                return "";
            }

            part = this.items[itemName].Parts[partName];

            if (part.Type == "asc")
            {
                // Text stops at the first NUL: bytes 41 42 00 43 give "AB".
                value = Encoding.ASCII.GetString(data);
                int ind = value.IndexOf('\0');
                if (ind != -1) value = value.Substring(0, ind);
            }
            else if (part.Type == "int")
            {
                Byte[] buffer = new Byte[4];
                int intValue;

                if (IsBigEndian(partName))
                {
                    // Reverses the caller's array in place, so the caller's copy is reversed after
                    // this call.
                    Array.Reverse(data);
                }

                // Copies into a zero-filled four-byte buffer, so shorter input is padded; input
                // longer than four bytes throws ArgumentException.
                data.CopyTo(buffer, 0);

                if (part.Size == 16)
                {
                    // A 16-bit part is read as signed, so bytes FF FF give -1, while a one-byte FF
                    // read by ToInt32 gives 255. BitConverter uses the machine's byte order.
                    intValue = BitConverter.ToInt16(buffer, 0);
                }
                else
                {
                    intValue = BitConverter.ToInt32(buffer, 0);
                }

                if (part.Values.Count > 0)
                {
                    if (part.Values.ContainsKey(intValue) == true)
                    {
                        value = part.Values[intValue].Name;
                    }
                    else
                    {
                        // An unknown raw number falls back to the name of the smallest key: with
                        // keys 0, 1 and 5, raw 3 returns the name for 0.
                        int smallestKey = int.MaxValue;
                        foreach (int key in part.Values.Keys)
                        {
                            if (key < smallestKey)
                            {
                                smallestKey = key;
                            }
                        }
                        value = part.Values[smallestKey].Name;
                    }
                }
                else
                {
                    value = intValue.ToString();
                }
            }

            return value;
        }

        /// <summary>
        /// Does no validity check, so an unknown item or part throws KeyNotFoundException. The
        /// result always has (Size + 7) / 8 bytes, and for other types it stays all zero.
        /// </summary>
        public Byte[] GetValueFromName(string itemName, string partName, string value)
        {
            Part part = items[itemName].Parts[partName];
            Byte[] intConv = new Byte[(part.Size + 7) / 8];

            if (part.Type == "asc")
            {
                ASCIIEncoding encoder = new ASCIIEncoding();

                intConv = encoder.GetBytes(value);
                // Truncates or zero-pads the ASCII bytes to the field length. With Size 64, "ABC"
                // becomes 41 42 43 followed by five zero bytes. ASCIIEncoding turns characters
                // outside ASCII into '?'.
                Array.Resize(ref intConv, ((part.Size + 7) / 8));
            }
            else if (part.Type == "int")
            {
                int intValue;
                if (part.Values.Count > 0)
                {
                    // A name that matches no entry in the value table is encoded as 0, without a
                    // log entry.
                    intValue = 0;
                    foreach (KeyValuePair<int, Value> pair in part.Values)
                    {
                        if (pair.Value.Name == value)
                        {
                            intValue = pair.Key;
                            break;
                        }
                    }
                }
                else
                {
                    if (int.TryParse(value, out intValue) == false)
                    {
                        Log.WriteToLog("Config", "Error: Value string formatted incorrectly: " + itemName + ", " + partName + ": " + value);
                        intValue = 0;
                    }
                }

                // GetBytes uses the machine's byte order before truncation. On a little-endian
                // machine 300 with Size 16 gives 2C 01, which becomes 01 2C for a big-endian part.
                intConv = BitConverter.GetBytes(intValue);
                Array.Resize(ref intConv, ((part.Size + 7) / 8));

                if (IsBigEndian(partName))
                {
                    Array.Reverse(intConv);
                }
            }

            return intConv;
        }

        /// <summary>
        /// Expects a valid item and part; GetPart returns null otherwise, and part.Size then
        /// throws. A part with no range and no value table accepts any data of the right length.
        /// </summary>
        public bool CheckValue(string itemName, string partName, int occurance, Byte[] data)
        {
            Part part = GetPart(itemName, partName);
            int intValue;
            bool valid;

            // Data must be exactly the part's byte length: 2 bytes for Size 12 or 16.
            if (data.Length != ((part.Size + 7) / 8))
            {
                return false;
            }

            // A big-endian field is read below from a reversed copy, so the caller's array is left
            // unchanged.
            if (IsBigEndian(partName))
            {
                data = data.Reverse().ToArray();
            }

            if ((itemName == "TimeClockEvents") && (partName == "MinutesFromMidnight"))
            {
                // This field packs a 12-bit count: the low nibble of byte 0 forms the high bits
                // and byte 1 the low bits. So 05 A0 gives 0x5A0, which is 1440. The range check is
                // inclusive.
                intValue = ((data[0] & 0xF) << 8) | (data[1]);
                if ((intValue > part.Maximum) || (intValue < part.Minimum))
                {
                    return false;
                }

                return true;
            }
            else if ((part.Minimum != -1) && (part.Maximum != -1))
            {
                // Zero-pads to four bytes so that ToInt32 can read it. With a range of 0-59, the
                // single byte 3C (60) fails.
                Array.Resize(ref data, 4);
                intValue = BitConverter.ToInt32(data, 0);
                if ((intValue > part.Maximum) || (intValue < part.Minimum))
                {
                    return false;
                }

                return true;
            }
            else if (part.Values.Count > 0)
            {
                Array.Resize(ref data, 4);
                intValue = BitConverter.ToInt32(data, 0);
                valid = false;
                foreach (KeyValuePair<int, Value> pair in part.Values)
                {
                    // An entry with occurrence bounds matches only when the occurrence lies in its
                    // inclusive range. An entry without bounds matches on the raw value alone.
                    if ((pair.Value.MinimumOccurance != -1) && (pair.Value.MaximumOccurance != -1))
                    {
                        if ((occurance >= pair.Value.MinimumOccurance) && (occurance <= pair.Value.MaximumOccurance) && (pair.Key == intValue))
                        {
                            valid = true;
                            break;
                        }
                    }
                    else
                    {
                        if (pair.Key == intValue)
                        {
                            valid = true;
                            break;
                        }
                    }
                }

                if (valid == false)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
