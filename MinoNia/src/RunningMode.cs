namespace MinoNia
{
    /// <summary>
    /// What the device runs, as its MODE register reports it.
    /// </summary>
    enum RunningMode : uint
    {
        Application = 0,
        Bootloader = 1,
    }
}
