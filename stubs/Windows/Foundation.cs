// Stand-in for the WinRT namespace Windows.Foundation (Windows' own runtime, not available under
// Mono): the asynchronous operation and the event handler types that RalnoTec calls.
using System;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        TResult GetResults();
    }

    // An operation running as a Task. Completed is called once the task ends, at once when it is
    // set after that.
    internal sealed class TaskOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> task;
        private AsyncOperationCompletedHandler<TResult> completed;

        internal TaskOperation(Func<TResult> work) { task = Task.Run(work); }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return completed; }
            set
            {
                completed = value;
                task.ContinueWith(done => value?.Invoke(this, Status), TaskContinuationOptions.ExecuteSynchronously);
            }
        }

        private AsyncStatus Status
        {
            get { return !task.IsCompleted ? AsyncStatus.Started : task.IsCanceled ? AsyncStatus.Canceled : task.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed; }
        }

        public TResult GetResults()
        {
            if (!task.IsCompleted) throw new InvalidOperationException("The operation has not completed.");
            return task.GetAwaiter().GetResult();
        }
    }
}
