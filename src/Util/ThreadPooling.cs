using System;
using System.Threading;

namespace VelreNor.Util
{
	/// <summary>
	/// Runs actions and passes their unhandled exceptions to an event.
	/// </summary>
	public class ThreadPooling
	{
		/// <summary>
		/// Event raised when an unhandled exception happens In a threadpool method
		/// </summary>
		public static event Action<Exception> UnhandledThreadPoolException;

		/// <summary>
		/// Just calls this object's event to handle an exception and never throw anything.
		/// </summary>
		/// <param name="exc"></param>
		public static void HandleExceptionOnBehalf(Exception exc)
		{
			// With no subscriber, the exception is dropped silently.
			if (UnhandledThreadPoolException != null)
			{
				UnhandledThreadPoolException(exc);
			}
		}

		/// <summary>
		/// Execute synchronously with exceptions passed to this objects event.
		/// </summary>
		/// <param name="a"></param>
		public static void ExecuteSynchronously(Action a)
		{
			try
			{
				a();
			}
			catch(Exception exc)
			{
				if (UnhandledThreadPoolException != null)
				{
					UnhandledThreadPoolException(exc);
				}
			}
		}

		/// <summary>
		/// Execute a method with exceptions passed to this objects event.
		/// </summary>
		/// <param name="a"></param>
		public static void QueueUserWorkItem(Action a)
		{
			// On .NET 4 an exception escaping a pool thread ends the process. The catch below
			// routes it to the event instead.
			ThreadPool.QueueUserWorkItem(delegate
				{
					try
					{
						a();
					}
					catch(Exception exc)
					{
						if (UnhandledThreadPoolException != null)
						{
							UnhandledThreadPoolException(exc);
						}
					}
				});
		}
	}
}
