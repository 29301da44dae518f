// Stand-in for the Windows Runtime's Windows.Foundation types that the library calls
// (an awaitable IAsyncOperation<T>, its AsTask and TypedEventHandler), so that it builds and runs off Windows.
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
	public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

	public interface IAsyncOperation<TResult>
	{
		TaskAwaiter<TResult> GetAwaiter();
	}

	/// <summary>An operation that the stand-in has already completed.</summary>
	internal class AsyncOperation<TResult> : IAsyncOperation<TResult>
	{
		readonly Task<TResult> task;

		public AsyncOperation(TResult result)
		{
			task = Task.FromResult(result);
		}

		public TaskAwaiter<TResult> GetAwaiter()
		{
			return task.GetAwaiter();
		}
	}
}

namespace System
{
	public static class WindowsRuntimeSystemExtensions
	{
		/// <summary>The operation as a task that the token cancels if the operation has not completed by then.</summary>
		public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
		{
			Func<Task<TResult>> wait = async () => await source;
			return wait().WaitAsync(cancellationToken);
		}
	}
}
