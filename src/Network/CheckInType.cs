/*
 * Three check-in levels, numbered from Minimal at zero to Full at two.
 */
namespace OpenSplash.Network
{
    public enum CheckInType
    {
        Minimal = 0,
        Core = 1,
        Full = 2
    }
}
