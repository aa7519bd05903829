namespace QuikLauncher
{
    /// <summary>
    /// Log levels in rising order; the windows compare layers by this order.
    /// </summary>
    public enum LogLayer
    {
        Debug,
        User,
        SettingsForm_Extended,
        Critical,
        CriticalExpand,
        Error
    }
}
