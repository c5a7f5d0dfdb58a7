namespace JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log
{
    /// <summary>
    /// A named logger. The text is formatted only when arguments are given, so a text holding
    /// braces can be logged as it is.
    /// </summary>
    public interface ILogger
    {
        void LogInfo(string format, params object[] args);

        void LogWarn(string format, params object[] args);

        void LogError(string format, params object[] args);
    }
}
