// Stand-in for RunAsHelper, the helper program that starts the editor in the launcher's user
// session. This one has no sessions to switch to: it starts the program in its own session.
namespace RunAsHelper
{
    using System.Diagnostics;

    /// <summary>
    /// RunAsHelper sessionId "exePath" "workingDirectory" "arguments": starts the exe with the
    /// arguments in the working directory, waits for it and exits with its exit code.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var startInfo = new ProcessStartInfo(args[1], args[3])
            {
                WorkingDirectory = args[2],
                UseShellExecute = false
            };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
