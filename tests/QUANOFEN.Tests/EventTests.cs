/*
 * Checks how Event formats its label and how it sorts. The helper At builds events on a fixed
 * date, so only the hour and minute matter, and it names scene "Scene 1" for each one. Unlike the
 * other test classes, this one does not need Config.xml, so it does not derive from ProgramFolder.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace QUANOFEN.Tests
{
    public class EventTests
    {
        static Event At(string type, int hour, int minute, bool enabled = true, bool local = true)
        {
            return new Event(enabled, type, new DateTime(2026, 1, 1, hour, minute, 0), "Scene 1", local);
        }

        [Fact]
        public void LabelsShowTheTimeByTypeWithTheLocalOrRemoteSuffix()
        {
            // The first flag of ToString chooses a 12-hour clock. The second adds ": Local" or ":
            // Remote".
            Assert.Equal("1:05PM", At("Time of Day", 13, 5).ToString(true, false));
            Assert.Equal("13:05: Local", At("Time of Day", 13, 5).ToString(false, true));
            // For sunrise and sunset events, the time is an offset shown after "SR -" or "SS +".
            Assert.Equal("SR -0:45: Remote", At("Before Sunrise", 0, 45, local: false).ToString(true, true));
            Assert.Equal("SS +1:30", At("After Sunset", 1, 30).ToString(true, false));
            // A disabled event has no label and returns null.
            Assert.Null(At("Time of Day", 8, 0, enabled: false).ToString(false, true));
        }

        [Fact]
        public void SortingPutsEnabledEventsFirstByTypeThenTimeWithLargerBeforeOffsetsFirst()
        {
            Event disabled = At("Time of Day", 1, 0, enabled: false);
            Event sunset = At("After Sunset", 0, 10);
            Event early = At("Before Sunrise", 0, 45);
            Event earlier = At("Before Sunrise", 1, 30);
            Event evening = At("Time of Day", 18, 0);
            Event morning = At("Time of Day", 6, 30);
            List<Event> events = new List<Event> { disabled, sunset, early, earlier, evening, morning };

            events.Sort();

            // Enabled events come first, grouped in this order: Time of Day, Before Sunrise, After
            // Sunset. Within Before Sunrise, the 1:30 offset sorts ahead of 0:45.
            Assert.Equal(new[] { morning, evening, earlier, early, sunset, disabled }, events);
            Assert.Equal(0, morning.CompareTo(At("Time of Day", 6, 30)));
            Assert.Equal(0, early.CompareTo(early));
        }
    }
}
