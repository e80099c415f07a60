// Stand-in for the NinjaTrader 8 API an indicator is compiled against: only the members the indicator
// calls, each doing the plain thing. The host's own part, the chart that runs an indicator, is in Host.cs.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript
{
	public enum State { SetDefaults, Configure, DataLoaded, Historical, Realtime, Terminated }
	public enum Calculate { OnBarClose, OnEachTick, OnPriceChange }

	/// <summary>A value per bar, set and read [barsAgo] from the bar being processed.</summary>
	public class Series<T>
	{
		private readonly Indicator owner;
		private readonly Dictionary<int, T> values = new Dictionary<int, T>();

		public Series(Indicator owner) { this.owner = owner; }

		public T this[int barsAgo]
		{
			get => values[owner.CurrentBar - barsAgo];
			set => values[owner.CurrentBar - barsAgo] = value;
		}

		public void Reset() => values.Remove(owner.CurrentBar);
		public bool IsValidDataPointAt(int barIndex) => values.ContainsKey(barIndex);
		public T GetValueAt(int barIndex) => values[barIndex];
	}

	/// <summary>Opens or closes of the bars, read [barsAgo].</summary>
	public class PriceSeries
	{
		private readonly Indicator owner;
		private readonly Func<int, double> get;

		public PriceSeries(Indicator owner, Func<int, double> get) { this.owner = owner; this.get = get; }
		public double this[int barsAgo] => get(owner.CurrentBar - barsAgo);
	}

	/// <summary>The host's converter for indicators: it lists the component's own properties.</summary>
	public class IndicatorBaseConverter : TypeConverter
	{
		public override bool GetPropertiesSupported(ITypeDescriptorContext context) => true;

		public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
			=> TypeDescriptor.GetProperties(value, attributes);
	}
}

namespace NinjaTrader.NinjaScript.Indicators
{
	public abstract class Indicator
	{
		internal ChartHost Host;

		protected Indicator()
		{
			Open = new PriceSeries(this, i => Bars.GetOpen(i));
			Close = new PriceSeries(this, i => Bars.GetClose(i));
		}

		[Browsable(false)] public State State { get; private set; }
		[Browsable(false)] public string Name { get; set; }
		[Browsable(false)] public string Description { get; set; }
		[Browsable(false)] public virtual string DisplayName => Name;
		[Browsable(false)] public Calculate Calculate { get; set; }
		[Browsable(false)] public bool IsOverlay { get; set; }
		[Browsable(false)] public bool DisplayInDataBox { get; set; }
		[Browsable(false)] public bool DrawOnPricePanel { get; set; }
		[Browsable(false)] public bool DrawHorizontalGridLines { get; set; }
		[Browsable(false)] public bool DrawVerticalGridLines { get; set; }
		[Browsable(false)] public bool PaintPriceMarkers { get; set; }
		[Browsable(false)] public ScaleJustification ScaleJustification { get; set; }
		[Browsable(false)] public bool IsSuspendedWhileInactive { get; set; }

		[Browsable(false)] public List<Plot> Plots { get; } = new List<Plot>();
		[Browsable(false)] public List<Series<double>> Values { get; } = new List<Series<double>>();
		[Browsable(false)] public PriceSeries Open { get; }
		[Browsable(false)] public PriceSeries Close { get; }
		[Browsable(false)] public int CurrentBar { get; internal set; }
		[Browsable(false)] public Bars Bars { get; internal set; }
		[Browsable(false)] public BarsPeriod BarsPeriod { get; internal set; }
		[Browsable(false)] public Instrument Instrument { get; internal set; }
		[Browsable(false)] public double TickSize => Instrument.MasterInstrument.TickSize;
		[Browsable(false)] public ChartControl ChartControl { get; internal set; }
		[Browsable(false)] public ChartBars ChartBars { get; internal set; }
		[Browsable(false)] public ChartPanel ChartPanel { get; internal set; }
		[Browsable(false)] public SharpDX.Direct2D1.RenderTarget RenderTarget { get; internal set; }

		/// <summary>Sets the state and lets the indicator act on it, as the host does.</summary>
		public void SetState(State state)
		{
			State = state;
			OnStateChange();
		}

		protected virtual void OnStateChange() { }
		protected virtual void OnBarUpdate() { }
		protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale) { }
		public virtual void OnRenderTargetChanged() { }

		internal void Update() => OnBarUpdate();
		internal void Render(ChartControl chartControl, ChartScale chartScale) => OnRender(chartControl, chartScale);

		protected void AddPlot(Stroke stroke, PlotStyle style, string name)
		{
			Plots.Add(new Plot(stroke, style, name));
			Values.Add(new Series<double>(this));
		}

		/// <summary>
		/// NinjaTrader's Print writes to the NinjaScript Output window. This one writes to the
		/// console and adds the text to the host's Printed list.
		/// </summary>
		public void Print(string text)
		{
			Console.WriteLine(text);
			Host?.Printed.Add(text);
		}

		/// <summary>The sound device: a file that is not there fails to play.</summary>
		public void PlaySound(string path)
		{
			if (!File.Exists(path))
				throw new FileNotFoundException("no sound file", path);
			Host?.PlayedSound(path);
		}

		/// <summary>Has the chart draw a new frame.</summary>
		public void ForceRefresh() => Host?.Render();
	}
}

namespace NinjaTrader.Data
{
	/// <summary>
	/// Only six bar types are named here, while NinjaTrader's enum names more, such as Week, Month
	/// and Year.
	/// </summary>
	public enum BarsPeriodType { Tick = 0, Volume = 1, Range = 2, Second = 3, Minute = 4, Day = 5 }

	public class BarsPeriod
	{
		public BarsPeriodType BarsPeriodType { get; set; }
		public int Value { get; set; }
		public int Value2 { get; set; }
		public override string ToString() => Value + " " + BarsPeriodType;
	}

	public class Bars
	{
		private readonly List<DateTime> times = new List<DateTime>();
		private readonly List<double> opens = new List<double>();
		private readonly List<double> closes = new List<double>();

		/// <summary>The bar being processed, kept by the host.</summary>
		internal int CurrentBar;

		public int Count => times.Count;
		public bool IsResetOnNewTradingDay { get; set; }
		/// <summary>
		/// Session starts here come from calendar dates, whereas NinjaTrader takes them from the
		/// instrument's trading hours.
		/// </summary>
		public bool IsFirstBarOfSession => IsFirstBarOfSessionByIndex(CurrentBar);

		public void Add(DateTime time, double open, double close)
		{
			times.Add(time);
			opens.Add(open);
			closes.Add(close);
		}

		public DateTime GetTime(int index) => times[index];
		public double GetOpen(int index) => opens[index];
		public double GetClose(int index) => closes[index];

		/// <summary>Bar 0 starts a session, and so does a bar whose trading day differs from the bar before.</summary>
		public bool IsFirstBarOfSessionByIndex(int index) => index == 0 || times[index].Date != times[index - 1].Date;
	}
}

namespace NinjaTrader.Cbi
{
	public class MasterInstrument
	{
		/// <summary>
		/// The tick size is fixed at 0.25 unless set, whereas NinjaTrader takes it from the
		/// instrument's settings.
		/// </summary>
		public double TickSize { get; set; } = 0.25;

		private int Decimals
		{
			get
			{
				string s = ((decimal) TickSize).ToString(CultureInfo.InvariantCulture);
				return s.Contains(".") ? s.Length - s.IndexOf('.') - 1 : 0;
			}
		}

		public double RoundToTickSize(double price) => Math.Round(Math.Round(price / TickSize) * TickSize, Decimals);

		public string FormatPrice(double price, bool useTickRounding) =>
			(useTickRounding ? RoundToTickSize(price) : price).ToString("F" + Decimals, CultureInfo.InvariantCulture);
	}

	public class Instrument
	{
		public MasterInstrument MasterInstrument { get; } = new MasterInstrument();
	}

	public class Connection
	{
		/// <summary>The playback connection while replaying, else null.</summary>
		public static Connection PlaybackConnection { get; set; }
		public DateTime Now { get; set; }
	}
}

namespace NinjaTrader.Core
{
	public static class Globals
	{
		public static string InstallDir { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
		public static DateTime Now => DateTime.Now;
		public static SharpDX.DirectWrite.Factory DirectWriteFactory { get; } = new SharpDX.DirectWrite.Factory();
		public static SharpDX.Direct2D1.Factory D2DFactory { get; } = new SharpDX.Direct2D1.Factory();
	}
}

namespace NinjaTrader.Core.FloatingPoint
{
	public static class Extensions
	{
		/// <summary>-1, 0 or 1, equal within a small tolerance.</summary>
		public static int ApproxCompare(this double a, double b) => Math.Abs(a - b) < 1e-10 ? 0 : a < b ? -1 : 1;
	}
}

namespace NinjaTrader.Gui
{
	public enum PlotStyle { Line, Dot, Bar }

	public class Stroke
	{
		public Stroke(System.Windows.Media.Brush brush, float width) { Brush = brush; Width = width; }
		public System.Windows.Media.Brush Brush { get; set; }
		public float Width { get; set; }
	}

	public class Plot : Stroke
	{
		public Plot(Stroke stroke, PlotStyle style, string name) : base(stroke.Brush, stroke.Width) { PlotStyle = style; Name = name; }
		public PlotStyle PlotStyle { get; }
		public string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class PropertyEditorAttribute : Attribute
	{
		public PropertyEditorAttribute(string editorKey) { EditorKey = editorKey; }
		public string EditorKey { get; }
		public string Filter { get; set; }
	}

	public static class DxExtensions
	{
		public static SharpDX.Direct2D1.Brush ToDxBrush(this System.Windows.Media.Brush brush, SharpDX.Direct2D1.RenderTarget target) =>
			new SharpDX.Direct2D1.SolidColorBrush(target, new SharpDX.Color(brush.R, brush.G, brush.B, (byte) 255));
	}
}

namespace NinjaTrader.Gui.Chart
{
	public enum ScaleJustification { Right, Left, Overlay }

	public class ChartControlProperties
	{
		public float BarDistance { get; set; } = 10;
		public float BarMarginRight { get; set; } = 100;
	}

	public class ChartControl
	{
		public System.Windows.Threading.Dispatcher Dispatcher { get; } = new System.Windows.Threading.Dispatcher();
		public ChartControlProperties Properties { get; } = new ChartControlProperties();
		internal ChartPanel Panel;

		/// <summary>ToIndex stands the right margin left of the panel's right edge; bars after it lie further right.</summary>
		public int GetXByBarIndex(ChartBars chartBars, int barIndex) =>
			(int) Math.Round(Panel.X + Panel.W - Properties.BarMarginRight - (chartBars.ToIndex - barIndex) * Properties.BarDistance);
	}

	public class ChartPanel
	{
		public float X { get; set; }
		public float Y { get; set; }
		/// <summary>
		/// The panel is a fixed 800 by 400 here, while NinjaTrader sizes it from the chart window.
		/// The tests' x of 800 is this right edge.
		/// </summary>
		public float W { get; set; } = 800;
		public float H { get; set; } = 400;
	}

	public class ChartScale
	{
		internal ChartPanel Panel;
		public double MinValue { get; set; }
		public double MaxValue { get; set; }

		/// <summary>Price to y, linear over the panel: MaxValue at its top, MinValue at its bottom.</summary>
		public int GetYByValue(double value) =>
			(int) Math.Round(Panel.Y + (MaxValue - value) / (MaxValue - MinValue) * Panel.H);
	}

	public class ChartBars
	{
		public Bars Bars { get; internal set; }
		public int FromIndex { get; set; }
		public int ToIndex { get; set; }
	}
}
