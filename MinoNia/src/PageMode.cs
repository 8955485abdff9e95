namespace MinoNia
{
    /// <summary>
    /// A MainPage shows a connected device, or a record file opened with no device.
    /// </summary>
    enum PageMode
    {
        Connected,
        OfflineRecord,
    }
}
