// Stand-in for the outside library Asynchrony (namespace Asynchrony.Workers), which no registry
// serves: the worker lifecycle that the P2P provider builds on, with the members that it calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Asynchrony.Workers
{
	/// <summary>
	/// A worker that is prepared, started and shut down asynchronously. It finishes once its own end
	/// is reported, its task count is zero and its inner workers have finished.
	/// </summary>
	public abstract class AsyncWorker
	{
		readonly object sync = new object();
		readonly List<AsyncWorker> innerWorkers = new List<AsyncWorker>();
		int taskCount;
		bool shutdownAsked;
		bool endReported;
		bool finished;

		public string WorkerName { get; set; }

		public event Action<AsyncWorker> ShutdownCompleted;

		protected abstract bool PrepareForOperation();
		protected abstract void RollbackPreparation();
		protected abstract void StartAsyncOperation();
		/// <summary>True when the worker reports its end later with InformShutdownCompletion.</summary>
		protected abstract bool InitiateShutdown();
		protected abstract void CompleteShutdown();
		protected abstract void DestroyImmediately();

		public override string ToString()
		{
			return WorkerName ?? base.ToString();
		}

		protected void RegisterInnerWorker(AsyncWorker worker)
		{
			lock (sync)
			{
				innerWorkers.Add(worker);
			}
			worker.ShutdownCompleted += sender => TryFinish();
		}

		public bool PrepareOrDestroy()
		{
			var prepared = new List<AsyncWorker>();
			try
			{
				if (PrepareForOperation())
				{
					foreach (var worker in innerWorkers.ToArray())
					{
						if (!worker.PrepareOrDestroy())
						{
							break;
						}
						prepared.Add(worker);
					}
					if (prepared.Count == innerWorkers.Count)
					{
						return true;
					}
				}
			}
			catch (Exception)
			{
			}
			foreach (var worker in prepared)
			{
				worker.Destroy();
			}
			Destroy();
			return false;
		}

		void Destroy()
		{
			try
			{
				RollbackPreparation();
			}
			catch (Exception)
			{
			}
			try
			{
				DestroyImmediately();
			}
			catch (Exception)
			{
			}
		}

		public bool StartOrDestroy()
		{
			try
			{
				StartAsyncOperation();
				if (innerWorkers.ToArray().All(worker => worker.StartOrDestroy()))
				{
					return true;
				}
			}
			catch (Exception)
			{
			}
			ShutdownAsync();
			return false;
		}

		public void ShutdownAsync()
		{
			lock (sync)
			{
				if (shutdownAsked || endReported)
				{
					return;
				}
				shutdownAsked = true;
			}
			foreach (var worker in innerWorkers.ToArray())
			{
				worker.ShutdownAsync();
			}
			var later = false;
			try
			{
				later = InitiateShutdown();
			}
			catch (Exception)
			{
			}
			if (!later)
			{
				InformShutdownCompletion();
			}
		}

		protected void InformShutdownCompletion()
		{
			lock (sync)
			{
				endReported = true;
			}
			TryFinish();
		}

		protected void IncrementTaskCount()
		{
			Interlocked.Increment(ref taskCount);
		}

		protected void DecrementTaskCount()
		{
			if (Interlocked.Decrement(ref taskCount) == 0)
			{
				TryFinish();
			}
		}

		void TryFinish()
		{
			lock (sync)
			{
				if (finished || !endReported || Volatile.Read(ref taskCount) != 0 || innerWorkers.Any(worker => !worker.finished))
				{
					return;
				}
				finished = true;
			}
			try
			{
				CompleteShutdown();
			}
			catch (Exception)
			{
			}
			try
			{
				DestroyImmediately();
			}
			catch (Exception)
			{
			}
			var completed = ShutdownCompleted;
			if (completed != null)
			{
				completed(this);
			}
		}

		/// <summary>
		/// A worker with nothing to prepare, start or wait for unless it overrides those steps;
		/// OnFinished runs when it has finished.
		/// </summary>
		public abstract class Simple : AsyncWorker
		{
			protected Simple()
			{
				ShutdownCompleted += sender => OnFinished();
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
			}

			protected override bool InitiateShutdown()
			{
				return false;
			}

			protected override void CompleteShutdown()
			{
			}

			protected override void DestroyImmediately()
			{
			}

			protected virtual void OnFinished()
			{
			}
		}
	}

	/// <summary>
	/// A worker that manages the inner workers that it registers.
	/// </summary>
	public abstract class AsyncManager : AsyncWorker.Simple
	{
	}

	/// <summary>
	/// Prepares, starts and holds items; an item that finishes leaves the collection. The collection
	/// finishes when its items have.
	/// </summary>
	public class AsyncCollection<T> : AsyncWorker.Simple where T : AsyncWorker
	{
		readonly List<T> items = new List<T>();

		protected virtual void OnItemRegistered(T item)
		{
		}

		protected virtual void OnItemUnregistered(T item)
		{
		}

		public T[] GetCollection()
		{
			lock (items)
			{
				return items.ToArray();
			}
		}

		protected bool PrepareAndAddItem(T item)
		{
			if (!item.PrepareOrDestroy())
			{
				return false;
			}
			IncrementTaskCount();
			lock (items)
			{
				items.Add(item);
			}
			item.ShutdownCompleted += sender =>
			{
				lock (items)
				{
					items.Remove(item);
				}
				OnItemUnregistered(item);
				DecrementTaskCount();
			};
			if (!item.StartOrDestroy())
			{
				return false;
			}
			OnItemRegistered(item);
			return true;
		}

		protected bool RemoveAndShutdownItem(T item)
		{
			bool removed;
			lock (items)
			{
				removed = items.Remove(item);
			}
			item.ShutdownAsync();
			return removed;
		}

		protected override bool InitiateShutdown()
		{
			foreach (var item in GetCollection())
			{
				item.ShutdownAsync();
			}
			return false;
		}
	}
}
