// Stand-in for the outside library Asynchrony (namespaces Asynchrony.Threading and
// Asynchrony.Threading.Actors), which no registry serves: a queue consumer on the thread pool and
// a worker that runs again after the wait that it returns.
using System;
using System.Collections.Generic;
using System.Threading;
using Asynchrony.Workers;

namespace Asynchrony.Threading
{
	/// <summary>
	/// Runs queued tasks on the thread pool, one at a time and in order. On shutdown the queue
	/// drains, then ShutdownProcessing runs, then FinishProcessing once the task count is zero.
	/// </summary>
	public abstract class ThreadPoolConsumer<T> : AsyncWorker
	{
		readonly Queue<T> queue = new Queue<T>();
		bool started;
		bool running;
		bool closing;
		volatile bool stopped;

		protected abstract void ProcessTask(T task);

		protected virtual bool FilterTask(T task)
		{
			return true;
		}

		/// <summary>False stops the consumer: the tasks left go to ProcessMissedTask.</summary>
		protected virtual bool ProcessConsumerException(T task, Exception ex)
		{
			return true;
		}

		protected virtual void ProcessMissedTask(T task)
		{
		}

		protected virtual ThreadPriority GetInitialPriority()
		{
			return ThreadPriority.Normal;
		}

		protected virtual void ShutdownProcessing()
		{
		}

		protected virtual void FinishProcessing()
		{
		}

		public void ProcessAsync(T task)
		{
			lock (queue)
			{
				if (!closing)
				{
					queue.Enqueue(task);
					RunLocked();
					return;
				}
			}
			ProcessMissedTask(task);
		}

		void RunLocked()
		{
			if ((started || closing) && !running)
			{
				running = true;
				ThreadPool.UnsafeQueueUserWorkItem(state => Run(), null);
			}
		}

		void Run()
		{
			Thread.CurrentThread.Priority = GetInitialPriority();
			while (true)
			{
				T task;
				lock (queue)
				{
					if (queue.Count == 0)
					{
						// At shutdown "running" stays set, so nothing runs after ShutdownProcessing.
						running = closing;
						if (closing)
						{
							break;
						}
						Thread.CurrentThread.Priority = ThreadPriority.Normal;
						return;
					}
					task = queue.Dequeue();
				}
				if (stopped)
				{
					ProcessMissedTask(task);
					continue;
				}
				try
				{
					if (FilterTask(task))
					{
						ProcessTask(task);
					}
				}
				catch (Exception ex)
				{
					stopped = !ProcessConsumerException(task, ex);
				}
			}
			Thread.CurrentThread.Priority = ThreadPriority.Normal;
			try
			{
				ShutdownProcessing();
			}
			finally
			{
				InformShutdownCompletion();
			}
		}

		protected override bool PrepareForOperation()
		{
			return true;
		}

		protected override void RollbackPreparation()
		{
		}

		protected override void StartAsyncOperation()
		{
			lock (queue)
			{
				started = true;
				RunLocked();
			}
		}

		protected override bool InitiateShutdown()
		{
			lock (queue)
			{
				closing = true;
				RunLocked();
			}
			return true;
		}

		protected override void CompleteShutdown()
		{
			FinishProcessing();
		}

		protected override void DestroyImmediately()
		{
		}
	}
}

namespace Asynchrony.Threading.Actors
{
	/// <summary>
	/// Runs Maintain once started, then again after the wait that it returns, until it returns
	/// null or the worker shuts down.
	/// </summary>
	public abstract class Maintainer : AsyncWorker.Simple
	{
		readonly Timer timer;

		protected Maintainer()
		{
			timer = new Timer(state => Run());
		}

		protected abstract TimeSpan? Maintain();

		void Run()
		{
			TimeSpan? next = null;
			try
			{
				next = Maintain();
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("{0}: {1}", this, ex);
			}
			lock (timer)
			{
				try
				{
					timer.Change(next ?? Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
				}
				catch (ObjectDisposedException)
				{
				}
			}
		}

		protected override void StartAsyncOperation()
		{
			timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
		}

		protected override bool InitiateShutdown()
		{
			lock (timer)
			{
				timer.Dispose();
			}
			return false;
		}
	}
}
