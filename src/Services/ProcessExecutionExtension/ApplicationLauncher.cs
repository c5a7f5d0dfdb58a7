namespace JaldeMex.Automation.SoMachineBasic.Services.ProcessExecutionExtension
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Starts an application in a user session through the RunAsHelper program.
    /// </summary>
    public class ApplicationLauncher
    {
        /// <summary>
        /// Raised when RunAsHelper exits, with its exit code, which is the application's.
        /// </summary>
        public event EventHandler<ExitProcessEventArgs> RunasHelperExit;

        /// <summary>
        /// Runs RunAsHelper, which starts the application in the given session and waits for it.
        /// RunAsHelper is called as: sessionId "exePath" "workingDirectory" "arguments".
        /// </summary>
        /// <param name="sessionId">The session to start the application in.</param>
        /// <param name="runAsHelperPath">The RunAsHelper program.</param>
        /// <param name="exePath">The application.</param>
        /// <param name="workingDirectory">The working directory of the application.</param>
        /// <param name="arguments">The arguments of the application.</param>
        /// <param name="notificationArguments">Passed to RunasHelperExit, with the exit code set.</param>
        public void StartApplication(int sessionId, string runAsHelperPath, string exePath, string workingDirectory, string arguments, ExitProcessEventArgs notificationArguments)
        {
            var helper = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = Path.GetFullPath(runAsHelperPath),
                    Arguments = string.Format("{0} {1} {2} {3}", sessionId, Quote(Path.GetFullPath(exePath)), Quote(Path.GetFullPath(workingDirectory)), Quote(arguments)),
                    UseShellExecute = false
                },
                EnableRaisingEvents = true
            };
            helper.Exited += (sender, e) =>
            {
                notificationArguments.ExitCode = helper.ExitCode;
                helper.Dispose();
                var handler = this.RunasHelperExit;
                if (handler != null)
                {
                    handler(this, notificationArguments);
                }
            };
            helper.Start();
        }

        /// <summary>
        /// Makes one command line argument of a text, which may hold quotes.
        /// </summary>
        private static string Quote(string text)
        {
            return "\"" + text.Replace("\"", "\\\"") + "\"";
        }
    }
}
