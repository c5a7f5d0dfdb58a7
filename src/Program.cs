namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.Threading;

    /// <summary>
    /// Start of the gateway: hosts its four WCF services until it is stopped.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Opens the services, runs until Ctrl+C, then closes them.
        /// </summary>
        public static void Main()
        {
            // Mono holds a pool thread for each net.tcp listener and channel and for each editor's operation
            // queue, and starts with one worker per core: 50 covers 4 listeners, the clients and 10 editors.
            ThreadPool.SetMinThreads(50, 50);

            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };

            var hosts = OpenHosts();
            Console.WriteLine("Gateway running:");
            foreach (var host in hosts)
            {
                foreach (var endpoint in host.Description.Endpoints)
                {
                    Console.WriteLine("  {0}", endpoint.Address);
                }
            }

            stopped.WaitOne();
            foreach (var host in hosts)
            {
                host.Close();
            }
        }

        /// <summary>
        /// Opens a host for each service, configured by the system.serviceModel section.
        /// </summary>
        /// <returns>The opened hosts</returns>
        internal static List<ServiceHost> OpenHosts()
        {
            var hosts = new List<ServiceHost>();
            foreach (var service in new[] { typeof(LauncherService), typeof(LauncherServiceDuplex), typeof(SmbServiceDuplex), typeof(LauncherDebuggerDuplex) })
            {
                var host = new ServiceHost(service);
                host.Open();
                hosts.Add(host);
            }

            return hosts;
        }
    }
}
