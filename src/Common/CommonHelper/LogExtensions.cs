namespace JaldeMex.Automation.SoMachineBasic.Common.CommonHelper
{
    using CommonCore.Log;

    /// <summary>
    /// Logging from any object, under the name of its type.
    /// </summary>
    public static class LogExtensions
    {
        /// <summary>
        /// Logs a warning under the name of the source's type.
        /// </summary>
        /// <param name="source">The object that logs.</param>
        /// <param name="format">The text, formatted only when arguments are given.</param>
        /// <param name="args">The arguments.</param>
        public static void LogWarn(this object source, string format, params object[] args)
        {
            LoggerManager.Get(source.GetType().Name).LogWarn(format, args);
        }
    }
}
