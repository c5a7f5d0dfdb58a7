namespace JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log
{
    using System.Collections.Concurrent;

    /// <summary>
    /// Gives the logger of a name, one instance per name.
    /// </summary>
    public static class LoggerManager
    {
        private static readonly ConcurrentDictionary<string, ILogger> Loggers = new ConcurrentDictionary<string, ILogger>();

        /// <summary>
        /// Gets the logger of a name.
        /// </summary>
        /// <param name="name">The name written with every entry.</param>
        /// <returns>The logger</returns>
        public static ILogger Get(string name)
        {
            return Loggers.GetOrAdd(name, key => new ConsoleLogger(key));
        }
    }
}
