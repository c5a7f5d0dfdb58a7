/*
 * Records each notification the gateway sends to a debugger as a line of text, so the test thread
 * can poll for an expected line while the service calls in on its own threads. Launcher events
 * become "connected <id>" or "disconnected <id>", and results become their type name and
 * correlation id.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;
    using SoMachineWcfContracts;
    using SoMachineWcfContracts.Models;
    using Xunit;

    /// <summary>
    /// A debugger's callback: keeps each notification as a line of text.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FakeDebugger : ILauncherDebuggerDuplexCallback
    {
        /// <summary>
        /// A concurrent queue, because ConcurrencyMode.Multiple lets the callbacks run on several
        /// threads at once while Expect reads.
        /// </summary>
        private readonly ConcurrentQueue<string> _received = new ConcurrentQueue<string>();

        public void SetNewLauncherApplicationConnected(Guid soMachineId)
        {
            this._received.Enqueue("connected " + soMachineId);
        }

        public void SetLauncherApplicationDisconnected(Guid soMachineId)
        {
            this._received.Enqueue("disconnected " + soMachineId);
        }

        public void SendNotification(OperationResponse response)
        {
            this._received.Enqueue(response.GetType().Name + " " + response.CorrelationId);
        }

        /// <summary>
        /// Waits until the notification has been received.
        /// </summary>
        public void Expect(string notification)
        {
            // Contains scans the whole queue and never dequeues, so a line that has arrived keeps
            // matching later calls. Gives up after 10 s.
            Assert.True(SpinWait.SpinUntil(() => this._received.Contains(notification), 10000), "No debugger notification " + notification);
        }
    }
}
