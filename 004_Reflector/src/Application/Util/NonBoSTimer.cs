/*
 * Raises a periodic tick from a dedicated background thread that the constructor starts. The loop
 * and the setters share their state under lockObject, and Enabled and Dispose pulse that lock so a
 * waiting loop reacts at once. Ticks are raised on the timer thread, outside the lock.
 */
namespace Reflector.Application.Util
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Threading;

	using Reflector.EventSupport;

	internal class NonBoSTimer : IDisposable
	{
		#region Class Methods

		public NonBoSTimer()
		{
			this.thread = new Thread(this.Run);
			this.thread.Name = string.Format("Half decent timer that doesn't deadlock: {0}", Guid.NewGuid());
			this.thread.Priority = ThreadPriority.AboveNormal;
			this.thread.IsBackground = true;
			this.thread.Start();
		}

		public void Dispose()
		{
			lock (this.lockObject)
			{
				// Clearing hit means that a wait this pulse cuts short ends without a final tick.
				this.stopping = true;
				this.hit = false;
				Monitor.PulseAll(this.lockObject);
			}
		}

		public void Start()
		{
			this.Enabled = true;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void AddTickHandler(EventHandler<TimestampedEventArgs> handler)
		{
			this.Elapsed += handler;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void RemoveTickHandler(EventHandler<TimestampedEventArgs> handler)
		{
			this.Elapsed -= handler;
		}

		protected virtual void OnTick()
		{
			// Reads the handler once, so a concurrent RemoveTickHandler cannot set it to null
			// between the test and the call.
			EventHandler<TimestampedEventArgs> elapsedHandler = this.Elapsed;

			if (elapsedHandler != null)
				elapsedHandler(this, new TimestampedEventArgs());
		}

		public void SetInterval(int delay)
		{
			// No pulse is sent here, so a new interval applies from the next wait onward.
			lock (this.lockObject)
				this.delay = delay;
		}

		public void SetAutoReset(bool autoReset)
		{
			lock (this.lockObject)
				this.autoReset = autoReset;
		}

		private void Run()
		{
			while (!this.stopping)
			{
				lock (this.lockObject)
				{
					if (this.enabled)
					{
						// Set before waiting, so the tick fires when the wait ends, whether by
						// timeout or by a pulse that leaves hit true.
						this.hit = true;
						Monitor.Wait(this.lockObject, this.delay);
						if (!this.autoReset)
							this.enabled = false;
					}
					else
					{
						this.hit = false;
						Monitor.Wait(this.lockObject);
					}
				}
				if (this.hit)
					this.OnTick();
			}
		}

		#endregion

		#region Class Variables

		private readonly object lockObject = new object();
		private readonly Thread thread;
		private int delay;
		private bool autoReset;
		private bool enabled;
		private bool stopping;
		private bool hit;
		private EventHandler<TimestampedEventArgs> Elapsed;

		#endregion

		#region Properties

		public bool Enabled
		{
			set
			{
				lock (this.lockObject)
				{
					if (this.enabled != value)
					{
						this.enabled = value;
						if (!value)
							this.hit = false;
						Monitor.PulseAll(this.lockObject);
					}
				}
			}
		}

		#endregion
	}
}
