/*
 * Checks that an OperationManager refuses a correlation id that is already waiting and runs the
 * queued operations one at a time, in the order they were queued.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Threading;
    using Xunit;

    public class OperationManagerTests
    {
        [Fact]
        public void RefusesACorrelationIdAlreadyWaitingAndRunsOperationsInOrder()
        {
            var manager = new OperationManager(Guid.NewGuid(), Guid.NewGuid());
            var release = new ManualResetEventSlim();
            var ran = new BlockingCollection<Guid>();
            // Each operation blocks on release before recording its id, so none can finish before
            // all three are queued, and ran shows the order they ended in.
            Func<Guid, Operation> operation = id => new Operation(id, () =>
            {
                release.Wait();
                ran.Add(id);
                return null;
            });
            var ids = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };

            Assert.True(manager.EnqueueItem(operation(ids[0])));
            // Started away from the test's thread (see TestGateway.Call).
            var starter = new Thread(() => manager.RunWorkerAsync());
            starter.Start();
            // Join waits only for RunWorkerAsync to return, not for the work: the first operation
            // is still held by release.
            starter.Join();
            Assert.True(manager.EnqueueItem(operation(ids[1])));
            Assert.False(manager.EnqueueItem(operation(ids[1])));
            Assert.True(manager.EnqueueItem(operation(ids[2])));
            release.Set();

            // Takes three ids from ran, each with its own 10 s timeout, and expects them in queue
            // order with the refused duplicate absent.
            Assert.Equal(ids, ids.Select(id => ran.Take(new CancellationTokenSource(10000).Token)).ToArray());
        }
    }
}
