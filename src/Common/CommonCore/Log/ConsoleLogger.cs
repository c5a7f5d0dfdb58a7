namespace JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Logger writing its entries to the console.
    /// </summary>
    internal class ConsoleLogger : ILogger
    {
        private readonly string _name;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleLogger"/> class.
        /// </summary>
        /// <param name="name">The name written with every entry.</param>
        internal ConsoleLogger(string name)
        {
            this._name = name;
        }

        public void LogInfo(string format, params object[] args)
        {
            this.Write("INFO", format, args);
        }

        public void LogWarn(string format, params object[] args)
        {
            this.Write("WARN", format, args);
        }

        public void LogError(string format, params object[] args)
        {
            this.Write("ERROR", format, args);
        }

        private void Write(string level, string format, object[] args)
        {
            var text = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            Console.WriteLine("{0:HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, level, this._name, text);
        }
    }
}
