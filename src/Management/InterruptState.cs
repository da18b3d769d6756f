namespace OpenSplash.Management
{
    /// <summary>
    /// Playback mode. The numbers are explicit, so changing one changes the value stored or sent
    /// for that state.
    /// </summary>
    public enum InterruptState
    {
        Regular = 0,
        Override = 1,
        Blank = 2,
        Diagnostics = 112,

        // The names the zones use for the same states: back to the loop, the named bundle, the
        // default content.
        HideOutput = Regular,
        InterruptOutput = Override,
        DefaultOutput = Blank
    }
}
