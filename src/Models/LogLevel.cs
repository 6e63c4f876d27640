namespace CydeTec.Models
{
    /// <summary>
    /// Severity of a message for the log console and the status bar.
    /// </summary>
    public enum LogLevel
    {
        Info,
        Success,
        Warning,
        Error,
        Audio
    }
}
