namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.ServiceModel;
    using SoMachineWcfContracts;
    using SoMachineWcfContracts.Models;
    using Xunit;

    /// <summary>
    /// The launcher's notification callback: keeps what it is sent, and sends its heart beat
    /// while a test waits.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FakeLauncher : ILauncherServiceDuplexCallback
    {
        private readonly BlockingCollection<OperationResponse> _received = new BlockingCollection<OperationResponse>();

        public Action Heartbeat { get; set; }

        public void SendNotification(OperationResponse response)
        {
            this._received.Add(response);
        }

        /// <summary>
        /// Waits for the next notification of type T that matches, skipping the others.
        /// </summary>
        public T Next<T>(Func<T, bool> match = null) where T : OperationResponse
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline)
            {
                OperationResponse response;
                if (this._received.TryTake(out response, 500))
                {
                    var typed = response as T;
                    if (typed != null && response.GetType() == typeof(T) && (match == null || match(typed)))
                    {
                        return typed;
                    }
                }
                else if (this.Heartbeat != null)
                {
                    this.Heartbeat();
                }
            }

            Assert.Fail("No " + typeof(T).Name + " notification");
            return null;
        }
    }
}
