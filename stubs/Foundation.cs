// Stand-in for the Windows Runtime's Windows.Foundation types that the library calls
// (an awaitable IAsyncOperation<T> and TypedEventHandler), so that it builds and runs off Windows.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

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
