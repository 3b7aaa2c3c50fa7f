// Device stand-in: the phone's main (UI) thread, Android's main looper. One dedicated thread runs a
// queue of work items and is the SynchronizationContext of everything it runs, so awaits in UI code
// come back to it. Not part of Mono.Android's public surface.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Threading;

namespace Midafen.Device
{
	public sealed class MainLoop : SynchronizationContext
	{
		static MainLoop s_current;
		static readonly object s_gate = new object();

		/// <summary>The running loop (started on first use).</summary>
		/// <summary>The loop (started on first use). After Stop it stays the stopped loop, which drops what is
		/// posted to it, until the next StartNew: stray work of a stopped app does not run in the next one.</summary>
		public static new MainLoop Current
		{
			get
			{
				lock (s_gate)
				{
					if (s_current == null) s_current = new MainLoop();
					return s_current;
				}
			}
		}

		/// <summary>The running loop, or a new one when there is none or it was stopped.</summary>
		public static MainLoop StartNew()
		{
			lock (s_gate)
			{
				if (s_current == null || s_current._stopped) s_current = new MainLoop();
				return s_current;
			}
		}

		internal static MainLoop CurrentOrNull { get { lock (s_gate) return s_current; } }

		readonly Thread _thread;
		readonly Queue<(SendOrPostCallback cb, object state)> _queue = new Queue<(SendOrPostCallback, object)>();
		readonly object _qlock = new object();
		readonly List<PendingTimer> _timers = new List<PendingTimer>();
		volatile bool _stopped;
		int _running;
		long _lastActivityTicks = Stopwatch.GetTimestamp();

		/// <summary>Runs after every work item (the platform's catch-all pass: pages appearing, web views loading).</summary>
		internal Action AfterEachItem;

		/// <summary>Exceptions thrown by work items (on a phone they would crash the app; here they are logged).</summary>
		public List<Exception> Errors { get; } = new List<Exception>();

		MainLoop()
		{
			_thread = new Thread(Run) { IsBackground = true, Name = "main" };
			_thread.Start();
		}

		public bool IsMainThread => Thread.CurrentThread == _thread;
		public int ManagedThreadId => _thread.ManagedThreadId;

		public override SynchronizationContext CreateCopy() => this;

		public override void Post(SendOrPostCallback d, object state)
		{
			lock (_qlock)
			{
				if (_stopped) return;
				_queue.Enqueue((d, state));
				Touch();
				Monitor.PulseAll(_qlock);
			}
		}

		public void Post(Action action) => Post(_ => action(), null);

		public override void Send(SendOrPostCallback d, object state)
		{
			if (IsMainThread) { d(state); return; }
			Invoke(() => d(state));
		}

		/// <summary>Runs the function on the main thread and waits for it (inline when already there).</summary>
		public T Invoke<T>(Func<T> func, int timeoutMs = 60000)
		{
			if (IsMainThread) return func();
			if (_stopped) throw new InvalidOperationException("The main loop is stopped (Phone.Stop).");
			T result = default;
			Exception error = null;
			using (var done = new ManualResetEventSlim())
			{
				Post(_ =>
				{
					try { result = func(); }
					catch (Exception e) { error = e; }
					finally { done.Set(); }
				}, null);
				if (!done.Wait(timeoutMs)) throw new TimeoutException("The main thread did not run the call within " + timeoutMs + " ms (is it blocked?)");
			}
			if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
			return result;
		}

		public void Invoke(Action action, int timeoutMs = 60000) => Invoke<object>(() => { action(); return null; }, timeoutMs);

		sealed class PendingTimer
		{
			public long DueTicks;
			public TimeSpan Interval;
			public Func<bool> Callback;
			public bool FiredOnce;
		}

		/// <summary>Device.StartTimer: runs the callback on the main thread after each interval while it returns true.</summary>
		public void StartTimer(TimeSpan interval, Func<bool> callback)
		{
			lock (_qlock)
			{
				if (_stopped) return;
				_timers.Add(new PendingTimer { DueTicks = Stopwatch.GetTimestamp() + ToTicks(interval), Interval = interval, Callback = callback });
				Touch();
				Monitor.PulseAll(_qlock);
			}
		}

		static long ToTicks(TimeSpan t) => (long)(Math.Max(0, t.TotalSeconds) * Stopwatch.Frequency);

		internal void Touch() => Interlocked.Exchange(ref _lastActivityTicks, Stopwatch.GetTimestamp());

		void Run()
		{
			SetSynchronizationContext(this);
			while (true)
			{
				(SendOrPostCallback cb, object state) item = default;
				PendingTimer timer = null;
				lock (_qlock)
				{
					while (true)
					{
						if (_stopped) return;
						if (_queue.Count > 0) { item = _queue.Dequeue(); break; }
						long now = Stopwatch.GetTimestamp();
						PendingTimer next = null;
						foreach (var t in _timers) if (next == null || t.DueTicks < next.DueTicks) next = t;
						if (next != null && next.DueTicks <= now) { timer = next; _timers.Remove(next); break; }
						int wait = next == null ? Timeout.Infinite : (int)Math.Max(1, Math.Min(int.MaxValue, (next.DueTicks - now) * 1000 / Stopwatch.Frequency));
						Monitor.Wait(_qlock, wait);
					}
					_running = 1;
				}
				try
				{
					if (timer != null)
					{
						bool again = timer.Callback();
						if (again)
						{
							lock (_qlock)
							{
								timer.FiredOnce = true;
								timer.DueTicks = Stopwatch.GetTimestamp() + ToTicks(timer.Interval);
								if (!_stopped) _timers.Add(timer);
							}
						}
					}
					else item.cb(item.state);
				}
				catch (Exception e) { Report(e); }
				try { AfterEachItem?.Invoke(); }
				catch (Exception e) { Report(e); }
				lock (_qlock) { _running = 0; }
				Touch();
			}
		}

		internal void Report(Exception e)
		{
			lock (Errors) Errors.Add(e);
			Android.Util.Log.Error("AndroidRuntime", "Unhandled exception on the main thread: " + e);
		}

		/// <summary>No queued or running item, no one-shot timer due within its first interval
		/// (repeating timers count only until their first tick), no HTTP request in flight.</summary>
		public bool IsBusy
		{
			get
			{
				lock (_qlock)
				{
					if (_queue.Count > 0 || _running != 0) return true;
					foreach (var t in _timers) if (!t.FiredOnce && t.Interval <= TimeSpan.FromSeconds(3)) return true;
				}
				return HttpActivity.Active > 0 || Interlocked.Read(ref s_background) > 0;
			}
		}

		public TimeSpan SinceLastActivity
		{
			get
			{
				long last = Math.Max(Interlocked.Read(ref _lastActivityTicks), HttpActivity.LastChangeTicks);
				return TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - last) / (double)Stopwatch.Frequency);
			}
		}

		/// <summary>Waits until the loop has been idle for the quiet period (or the timeout passes). True when idle.</summary>
		public bool WaitIdle(TimeSpan quiet, TimeSpan timeout)
		{
			if (IsMainThread) return false;
			var sw = Stopwatch.StartNew();
			// Work queued on the thread pool (downloads, unzip, database) counts as activity too; completions
			// alone do not, since a test host's own timers complete pool items all the time.
			var lastPool = TimeSpan.Zero;
			while (sw.Elapsed < timeout)
			{
				if (ThreadPool.PendingWorkItemCount > 0) lastPool = sw.Elapsed;
				if (!IsBusy && SinceLastActivity >= quiet && sw.Elapsed - lastPool >= quiet) return true;
				Thread.Sleep(15);
			}
			return false;
		}

		static long s_background;

		/// <summary>Runs work on a worker thread; the loop counts as busy until it returns.</summary>
		public static System.Threading.Tasks.Task RunInBackground(Action work)
		{
			Interlocked.Increment(ref s_background);
			return System.Threading.Tasks.Task.Run(() =>
			{
				try { work(); }
				catch (Exception e) { CurrentOrNull?.Report(e); }
				finally { Interlocked.Decrement(ref s_background); CurrentOrNull?.Touch(); }
			});
		}

		/// <summary>Ends the loop: queued items and timers are dropped.</summary>
		public void Stop()
		{
			lock (_qlock)
			{
				_stopped = true;
				_queue.Clear();
				_timers.Clear();
				Monitor.PulseAll(_qlock);
			}
			if (!IsMainThread) _thread.Join(5000);
		}

		public bool IsStopped => _stopped;
	}

	/// <summary>Counts HTTP requests in flight in this process (System.Net.Http metrics).</summary>
	internal static class HttpActivity
	{
		static long s_active;
		static long s_lastChange = Stopwatch.GetTimestamp();
		static MeterListener s_listener;
		static readonly object Gate = new object();

		public static long Active => Interlocked.Read(ref s_active);
		public static long LastChangeTicks => Interlocked.Read(ref s_lastChange);

		public static void EnsureStarted()
		{
			lock (Gate)
			{
				if (s_listener != null) return;
				s_listener = new MeterListener();
				s_listener.InstrumentPublished = (instrument, listener) =>
				{
					if (instrument.Meter.Name == "System.Net.Http" && instrument.Name == "http.client.active_requests")
						listener.EnableMeasurementEvents(instrument);
				};
				s_listener.SetMeasurementEventCallback<long>((inst, value, tags, state) =>
				{
					Interlocked.Add(ref s_active, value);
					Interlocked.Exchange(ref s_lastChange, Stopwatch.GetTimestamp());
				});
				s_listener.Start();
			}
		}
	}
}
