namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;
    using Common.CommonCore.Log;
    using SoMachineWcfContracts.Models;
    using ILogger = JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log.ILogger;

    /// <summary>
    /// An operation for the OperationManager
    /// </summary>
    public class Operation
    {
        #region Fields

        private readonly Guid _correlationId;
        private readonly Func<OperationResponse> _function;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Operation"/> class.
        /// </summary>
        /// <param name="correlationId">The correlation id.</param>
        /// <param name="function">The function.</param>
        /// <exception cref="System.ArgumentNullException">
        /// Argument can't be empty or null.
        /// </exception>
        public Operation(Guid correlationId, Func<OperationResponse> function)
        {
            // An empty correlation id is refused because the queue uses it to detect duplicate
            // requests.
            if (correlationId.Equals(Guid.Empty))
            {
                throw new ArgumentNullException("correlationId");
            }

            if (function == null)
            {
                throw new ArgumentNullException("function");
            }

            this._correlationId = correlationId;
            this._function = function;
        }

        #endregion

        #region Properties
        /// <summary>
        /// Gets the correlation id.
        /// </summary>
        /// <value>
        /// The correlation id.
        /// </value>
        public Guid CorrelationId
        {
            get { return this._correlationId; }
        }

        /// <summary>
        /// Gets the function.
        /// </summary>
        /// <value>
        /// The function.
        /// </value>
        public Func<OperationResponse> Function
        {
            get { return this._function; }
        }
        #endregion
    }

    /// <summary>
    /// Work in asynchronism for OpenProject or CreateProject
    /// </summary>
    public class OperationManager : BackgroundWorker
    {
        private readonly Guid _smbId;
        /// <summary>
        /// Every access to the queue goes through _locker, which is also the monitor that
        /// EnqueueItem and OnDoWork wait on and pulse.
        /// </summary>
        private readonly Queue<Operation> _operationQueue = new Queue<Operation>();
        private readonly object _locker = new object();
        private readonly ILogger _logger = LoggerManager.Get("Gateway");

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationManager"/> class.
        /// </summary>
        /// <param name="smbId">The smb id.</param>
        /// <param name="soMachineId">The so machine id.</param>
        public OperationManager(Guid smbId, Guid soMachineId)
        {
            this._smbId = smbId;

            this.SoMachineId = soMachineId;
        }

        #region Properties
        /// <summary>
        /// Gets or sets the so machine id.
        /// </summary>
        /// <value>
        /// The so machine id.
        /// </value>
        public Guid SoMachineId
        {
            get;
            set;
        }
        #endregion

        #region OnDoWork
        /// <summary>
        /// Enqueues the item.
        /// </summary>
        /// <param name="operation">The operation.</param>
        /// <returns><c>true</c> if successful; otherwise, <c>false</c>.</returns>
        public bool EnqueueItem(Operation operation)
        {
            var result = false;
            lock (this._locker)
            {
                // A correlation id already waiting is rejected with false; one already dequeued
                // and running can be queued again.
                if (this._operationQueue.Any(op => op.CorrelationId == operation.CorrelationId))
                {
                    Console.WriteLine("EnqueueItem: Operation already in queue for: \n - SMB={0} \n - correlation id={1}", this._smbId, operation.CorrelationId);
                    result = false;
                }
                else
                {
                    this._operationQueue.Enqueue(operation);
                    Console.WriteLine("EnqueueItem: Operation for: \n - SMB={0} \n - correlation id={1}", this._smbId, operation.CorrelationId);
                    // Wakes the worker blocked in Monitor.Wait inside OnDoWork.
                    Monitor.Pulse(this._locker);
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        ///  Raises the <see cref="E:System.ComponentModel.BackgroundWorker.DoWork" /> event.
        /// </summary>
        /// <param name="e">The <see cref="DoWorkEventArgs"/> instance containing the event data.</param>
        protected override void OnDoWork(DoWorkEventArgs e)
        {
            // Cancellation is checked only between operations; the worker can stay blocked in Wait
            // on an empty queue even after cancellation is requested.
            while (!this.CancellationPending)
            {
                Operation op;
                lock (this._locker)
                {
                    // The loop rechecks the count after each wake-up, so a pulse that finds the
                    // queue still empty does not lead to Dequeue on an empty queue.
                    while (this._operationQueue.Count == 0)
                    {
                        Monitor.Wait(this._locker);
                    }

                    op = this._operationQueue.Dequeue();
                    // Passes the pulse on to any other thread waiting on the same lock.
                    Monitor.Pulse(this._locker);
                }

                // A null operation or function ends the worker for good, and the operations still
                // queued are never run.
                if (op == null || op.Function == null)
                {
                    return;
                }

                this._logger.LogInfo("SMB={0} - correlation id={1}", this._smbId, op.CorrelationId);
                // The function runs outside the lock, so new items can be queued while it runs.
                // Operations still run one at a time, in the order they were queued.
                var result = op.Function.Invoke();

                // Completion is raised directly on the worker thread once per operation, not once
                // at the end, and the response is passed as the Result.
                this.OnRunWorkerCompleted(new RunWorkerCompletedEventArgs(result, null, false));
            }
        }
        #endregion
    }
}
