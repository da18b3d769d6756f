namespace OpenSplash.Common.Enums
{
    using System;

    /// <summary>
    /// Weekdays as bits, Monday the lowest.
    /// </summary>
    [Flags]
    public enum DaysOfTheWeek
    {
        Monday = 1,
        Tuesday = 2,
        Wednesday = 4,
        Thursday = 8,
        Friday = 16,
        Saturday = 32,
        Sunday = 64,
        All = 127
    }

    /// <summary>
    /// How a design fills its zone.
    /// </summary>
    public enum Stretch
    {
        None = 0,
        Fill = 1,
        Uniform = 2,
        UniformToFill = 3
    }
}
