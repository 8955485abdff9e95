namespace MinoNia
{
    /// <summary>
    /// A device's page settings, kept under SemiConstants.ConfigVolatileDirectory, which the
    /// Options window opens and clears. MainPage reads and writes none, so it holds none.
    /// </summary>
    class MainPage_Settings
    {
    }
}
