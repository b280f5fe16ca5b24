// Stand-in for the Windows Runtime's Windows.Foundation asynchronous operation and typed event
// handler, as the Bluetooth stand-ins in this folder use them. The AsTask conversion, an extension
// method (System.WindowsRuntimeSystemExtensions) on Windows, is a member of the operation here.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation;

/// <summary>An operation that runs in the background and yields one result.</summary>
public interface IAsyncOperation<TResult>
{
    /// <summary>
    /// A task that completes with the operation's result, or is cancelled when the token is
    /// cancelled first.
    /// </summary>
    Task<TResult> AsTask(CancellationToken cancellationToken);
}

/// <summary>Handles an event raised by <typeparamref name="TSender"/> with its arguments.</summary>
public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

/// <summary>Runs its work on the thread pool as soon as it is created.</summary>
internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
{
    private readonly Task<TResult> _task;

    public AsyncOperation(Func<TResult> work) => _task = Task.Run(work);

    public Task<TResult> AsTask(CancellationToken cancellationToken) => _task.WaitAsync(cancellationToken);
}
