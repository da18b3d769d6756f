/*
 * Reads an int bit mask of weekdays in two ways: Checked tests the single bit 2 raised to the
 * DayOfWeek value, and Days lists enum values for the seven low bits, Monday first.
 */
namespace OpenSplash.Common.Enums
{
    using System;
    using System.Collections.Generic;

    public static class DaysOfTheWeekExtensions
    {
        public static bool Checked(this int dayMask, DayOfWeek day)
        {
            return (dayMask & (int)Math.Pow(2, (int)day)) == (int)Math.Pow(2, (int)day);
        }

        public static IEnumerable<DaysOfTheWeek> Days(this int dayMask)
        {
            if ((dayMask & 1) > 0) yield return DaysOfTheWeek.Monday;
            if ((dayMask & 2) > 0) yield return DaysOfTheWeek.Tuesday;
            if ((dayMask & 4) > 0) yield return DaysOfTheWeek.Wednesday;
            if ((dayMask & 8) > 0) yield return DaysOfTheWeek.Thursday;
            if ((dayMask & 16) > 0) yield return DaysOfTheWeek.Friday;
            if ((dayMask & 32) > 0) yield return DaysOfTheWeek.Saturday;
            if ((dayMask & 64) > 0) yield return DaysOfTheWeek.Sunday;
            // All comes after the named days whenever any of the seven low bits is set, so mask 5
            // yields Monday, Wednesday, All, while 0 or 128 yields nothing.
            if ((dayMask & 127) > 0) yield return DaysOfTheWeek.All;
        }
    }
}
