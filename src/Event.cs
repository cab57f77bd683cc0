/*
 * Holds one scheduled event as a read-only value: enabled flag, timing type, time, action and a
 * local/remote flag. It renders a short label for display and orders events for sorting. The
 * timing is either a clock time or an offset before or after sunrise or sunset.
 */
using System;
using System.Collections.Generic;

namespace QUANOFEN
{
    public class Event : IComparable
    {
        private bool enabled;
        private string type;
        private DateTime time;
        private string action;
        private bool local;

        /// <summary>
        /// Defaults to a disabled "Time of Day" event at midnight today with the action "Scene
        /// Off".
        /// </summary>
        public Event()
        {
            enabled = false;
            type = "Time of Day";
            time = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
            action = "Scene Off";
            local = true;
        }

        public Event(bool enabled, string type, DateTime time, string action, bool local)
        {
            this.enabled = enabled;
            this.type = type;
            this.time = time;
            this.action = action;
            this.local = local;
        }

        /// <summary>
        /// Returns null for a disabled event. Offset types use the 24-hour offset, so 1 h 30 min
        /// before sunrise shows as "SR -1:30". An unrecognised type falls back to the plain 24-hour
        /// time. The ": Local" or ": Remote" suffix is added only when enableLocal is true.
        /// </summary>
        public string ToString(bool time12Hr, bool enableLocal)
        {
            string str = "";
            if (!enabled) return null;

            if (type == "Time of Day")
            {
                if (time12Hr) str = time.ToString("h:mmtt");
                else str = time.ToString("H:mm");
            }
            else if (type == "Before Sunrise") str = "SR -" + time.ToString("H:mm");
            else if (type == "After Sunrise") str = "SR +" + time.ToString("H:mm");
            else if (type == "Before Sunset") str = "SS -" + time.ToString("H:mm");
            else if (type == "After Sunset") str = "SS +" + time.ToString("H:mm");
            else str = time.ToString("H:mm");

            if (enableLocal && local) str = str + ": Local";
            if (enableLocal && !local) str = str + ": Remote";
            return str;
        }

        /// <summary>
        /// Enabled events sort before disabled ones, and any two disabled events compare equal.
        /// Enabled events are ordered by type rank, then by hour, then by minute. A non-Event
        /// argument throws InvalidCastException, and a type missing from typeOrder throws
        /// KeyNotFoundException.
        /// </summary>
        public int CompareTo(object obj)
        {
            Event event2 = (Event)obj;
            Dictionary<string, int> typeOrder = new Dictionary<string, int>();
            typeOrder.Add("Time of Day", 0);
            typeOrder.Add("Before Sunrise", 1);
            typeOrder.Add("After Sunrise", 2);
            typeOrder.Add("Before Sunset", 3);
            typeOrder.Add("After Sunset", 4);

            int mul = 1;
            if (enabled && !event2.enabled) return -1;
            if (!enabled && event2.enabled) return 1;
            if (!enabled && !event2.enabled) return 0;
            if (typeOrder[type] < typeOrder[event2.type]) return -1;
            if (typeOrder[type] > typeOrder[event2.type]) return 1;
            // For "Before" types, a larger offset falls earlier in the day, so the comparison is
            // reversed: SR -2:00 sorts ahead of SR -1:00.
            if (type.Contains("Before")) mul = -1;
            if (time.Hour > event2.time.Hour) return mul * 1;
            if (time.Hour < event2.time.Hour) return mul * -1;
            if (time.Minute > event2.time.Minute) return mul * 1;
            if (time.Minute < event2.time.Minute) return mul * -1;
            return 0;
        }
    
        public bool Enabled
        {
            get { return enabled; }
        }

        public string Type
        {
            get { return type; }
        }

        public DateTime Time
        {
            get { return time; }
        }

        public string Action
        {
            get { return action; }
        }

        public bool Local
        {
            get { return local; }
        }
    }
}
