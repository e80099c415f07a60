// Stand-in for NinjaTrader's own part: a chart that holds bars, an instrument and a period and runs an
// indicator on them as NinjaTrader does (SetDefaults at creation, then Configure, DataLoaded, Historical
// with one OnBarUpdate a bar, Realtime; frames; its dispatcher's loop; Terminated), and the properties
// dialog that lists and sets an indicator's properties through their converters.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using SharpDX.Direct2D1;

namespace NinjaTrader.Gui.Chart
{
	public class ChartHost
	{
		public ChartHost(BarsPeriod period, double tickSize = 0.25)
		{
			BarsPeriod = period;
			Instrument.MasterInstrument.TickSize = tickSize;
			ChartControl.Panel = ChartScale.Panel = ChartPanel;
			ChartBars.Bars = Bars;
		}

		public Bars Bars { get; } = new Bars();
		public BarsPeriod BarsPeriod { get; }
		public Instrument Instrument { get; } = new Instrument();
		public ChartControl ChartControl { get; } = new ChartControl();
		public ChartBars ChartBars { get; } = new ChartBars();
		public ChartPanel ChartPanel { get; } = new ChartPanel();
		public ChartScale ChartScale { get; } = new ChartScale();
		public RenderTarget RenderTarget { get; private set; } = new RenderTarget();
		public Indicator Indicator { get; private set; }
		/// <summary>When on, each frame fits the scale to the bars in view and the levels on them.</summary>
		public bool AutoScale { get; set; } = true;
		public List<string> Printed { get; } = new List<string>();
		public List<string> Sounds { get; } = new List<string>();
		public event Action<List<string>> Drawn;
		public event Action<string> SoundPlayed;

		/// <summary>Creates an indicator as NinjaTrader does, which sets its defaults.</summary>
		public static T Create<T>() where T : Indicator, new()
		{
			T indicator = new T();
			indicator.SetState(State.SetDefaults);
			return indicator;
		}

		/// <summary>Puts the indicator on the chart and runs it through its states and the bars; a chart
		/// whose data has not gone live stays in Historical.</summary>
		public void Add(Indicator indicator, bool goRealtime = true)
		{
			Indicator = indicator;
			indicator.Host = this;
			indicator.Bars = Bars;
			indicator.BarsPeriod = BarsPeriod;
			indicator.Instrument = Instrument;
			indicator.ChartControl = ChartControl;
			indicator.ChartBars = ChartBars;
			indicator.ChartPanel = ChartPanel;
			ChartBars.ToIndex = Bars.Count - 1;
			indicator.SetState(State.Configure);
			indicator.SetState(State.DataLoaded);
			indicator.SetState(State.Historical);
			for (int i = 0; i < Bars.Count; i++)
			{
				indicator.CurrentBar = Bars.CurrentBar = i;
				indicator.Update();
			}
			if (goRealtime)
				indicator.SetState(State.Realtime);
		}

		/// <summary>Draws one frame and returns its recorded draw calls.</summary>
		public List<string> Render()
		{
			int visible = (int) (ChartPanel.W / ChartControl.Properties.BarDistance);
			ChartBars.FromIndex = Math.Max(0, ChartBars.ToIndex - visible + 1);
			if (AutoScale)
				FitScale();
			RenderTarget.Calls.Clear();
			Indicator.RenderTarget = RenderTarget;
			Indicator.Render(ChartControl, ChartScale);
			List<string> frame = new List<string>(RenderTarget.Calls);
			Drawn?.Invoke(frame);
			return frame;
		}

		private void FitScale()
		{
			List<double> prices = new List<double>();
			for (int i = ChartBars.FromIndex; i <= Math.Min(ChartBars.ToIndex, Bars.Count - 1); i++)
			{
				prices.Add(Bars.GetOpen(i));
				prices.Add(Bars.GetClose(i));
				prices.AddRange(Indicator.Values.Where(v => v.IsValidDataPointAt(i)).Select(v => v.GetValueAt(i)));
			}
			if (prices.Count == 0)
				return;
			double min = prices.Min(), max = prices.Max();
			double pad = Math.Max((max - min) * 0.1, Instrument.MasterInstrument.TickSize * 4);
			ChartScale.MinValue = min - pad;
			ChartScale.MaxValue = max + pad;
		}

		/// <summary>Runs the chart's dispatcher for a while; a replay's clock runs on with it.</summary>
		public void Run(TimeSpan span, bool realTime = true) =>
			ChartControl.Dispatcher.Run(span, realTime, step =>
			{
				if (Connection.PlaybackConnection != null)
					Connection.PlaybackConnection.Now += step;
			});

		/// <summary>The render target is made anew (a device change); NinjaTrader then tells the indicator.</summary>
		public void NewRenderTarget(bool tellIndicator = true)
		{
			RenderTarget = new RenderTarget();
			if (tellIndicator)
				Indicator.OnRenderTargetChanged();
		}

		/// <summary>Removes the indicator, then lets the dispatcher finish what it queued.</summary>
		public void Remove()
		{
			Indicator.SetState(State.Terminated);
			Run(TimeSpan.Zero, false);
		}

		internal void PlayedSound(string path)
		{
			Sounds.Add(path);
			SoundPlayed?.Invoke(path);
		}
	}
}

namespace NinjaTrader.Gui
{
	/// <summary>The properties dialog: what it lists, and how it sets a value typed into it.</summary>
	public static class PropertiesDialog
	{
		/// <summary>One line a property: "group / name = value", with "(read-only)", a range or the
		/// dropdown's choices; sorted by group, then by order.</summary>
		public static List<string> Rows(object component)
		{
			TypeConverter converter = TypeDescriptor.GetConverter(component);
			Attribute[] browsable = { BrowsableAttribute.Yes };
			PropertyDescriptorCollection properties = converter.GetPropertiesSupported()
				? converter.GetProperties(null, component, browsable)
				: TypeDescriptor.GetProperties(component, browsable);
			return properties.Cast<PropertyDescriptor>()
				.Select(p => new { p, display = (DisplayAttribute) p.Attributes[typeof(DisplayAttribute)] })
				.OrderBy(x => x.display?.GroupName, StringComparer.Ordinal).ThenBy(x => x.display?.Order ?? 0)
				.Select(x => Row(x.p, x.display, component)).ToList();
		}

		private static string Row(PropertyDescriptor p, DisplayAttribute display, object component)
		{
			string row = display?.GroupName + " / " + (display?.Name ?? p.Name) + " = " + p.Converter.ConvertToString(null, CultureInfo.InvariantCulture, p.GetValue(component));
			RangeAttribute range = (RangeAttribute) p.Attributes[typeof(RangeAttribute)];
			if (p.IsReadOnly)
				row += " (read-only)";
			if (range != null)
				row += " (" + range.Minimum + ".." + range.Maximum + ")";
			if (p.PropertyType != typeof(bool) && p.Converter.GetStandardValuesSupported())
				row += " [" + string.Join("|", p.Converter.GetStandardValues().Cast<object>().Select(v => p.Converter.ConvertToString(null, CultureInfo.InvariantCulture, v))) + "]";
			return row;
		}

		/// <summary>Sets a property by its name from text, through the property's converter, within its range.</summary>
		public static void Set(object component, string name, string text)
		{
			PropertyDescriptor p = TypeDescriptor.GetProperties(component)[name];
			if (p == null || p.IsReadOnly)
				throw new ArgumentException("no property to set: " + name);
			object value = p.Converter.ConvertFromString(null, CultureInfo.InvariantCulture, text);
			RangeAttribute range = (RangeAttribute) p.Attributes[typeof(RangeAttribute)];
			if (range != null && !range.IsValid(value))
				throw new ArgumentOutOfRangeException(name, text, "outside " + range.Minimum + ".." + range.Maximum);
			p.SetValue(component, value);
		}
	}
}
