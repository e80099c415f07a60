// Stand-in for the WPF pieces NinjaTrader hands an indicator: System.Windows.Media brushes and the
// System.Windows.Threading dispatcher and timer. The dispatcher runs queued work and due timers on the
// thread of whoever runs it (the stand-in chart's loop), against its own clock.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace System.Windows.Media
{
	public class Brush
	{
		public Brush(byte r, byte g, byte b) { R = r; G = g; B = b; }
		public byte R { get; }
		public byte G { get; }
		public byte B { get; }
	}

	public static class Brushes
	{
		public static readonly Brush SteelBlue = new Brush(70, 130, 180);
		public static readonly Brush DarkOrange = new Brush(255, 140, 0);
	}
}

namespace System.Windows.Threading
{
	public enum DispatcherPriority { Background = 4, Normal = 9 }

	public class Dispatcher
	{
		private readonly Queue<Action> queue = new Queue<Action>();
		internal readonly List<DispatcherTimer> timers = new List<DispatcherTimer>();

		/// <summary>The loop's clock: the time it has run for.</summary>
		public TimeSpan Elapsed { get; private set; }
		public IReadOnlyList<DispatcherTimer> Timers => timers;

		public void InvokeAsync(Action action) => queue.Enqueue(action);

		/// <summary>Runs queued work and due timers for the given span, in real time or at once;
		/// advanced hears each step the clock makes.</summary>
		public void Run(TimeSpan span, bool realTime, Action<TimeSpan> advanced = null)
		{
			TimeSpan end = Elapsed + span;
			Stopwatch watch = Stopwatch.StartNew();
			TimeSpan start = Elapsed;
			for (;;)
			{
				while (queue.Count > 0)
					queue.Dequeue()();
				DispatcherTimer next = timers.Where(t => t.Due <= end).OrderBy(t => t.Due).FirstOrDefault();
				TimeSpan to = next == null ? end : next.Due;
				TimeSpan wait = to - start - watch.Elapsed;
				if (realTime && wait > TimeSpan.Zero)
					global::System.Threading.Thread.Sleep(wait);
				advanced?.Invoke(to - Elapsed);
				Elapsed = to;
				if (next == null)
					return;
				next.Due = Elapsed + next.Interval;
				next.RaiseTick();
			}
		}
	}

	public class DispatcherTimer
	{
		private TimeSpan interval;
		internal TimeSpan Due;

		public DispatcherTimer(DispatcherPriority priority, Dispatcher dispatcher) { Dispatcher = dispatcher; }

		public Dispatcher Dispatcher { get; }
		public event EventHandler Tick;

		/// <summary>Setting it on a running timer restarts the wait from now.</summary>
		public TimeSpan Interval
		{
			get => interval;
			set { interval = value; Due = Dispatcher.Elapsed + value; }
		}

		public void Start()
		{
			Due = Dispatcher.Elapsed + interval;
			if (!Dispatcher.timers.Contains(this))
				Dispatcher.timers.Add(this);
		}

		public void Stop() => Dispatcher.timers.Remove(this);

		internal void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
	}
}
