#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectWrite;
using DxColor = SharpDX.Color;
using DxTextFormat = SharpDX.DirectWrite.TextFormat;
#endregion

// This namespace holds Indicators in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.Indicators.DorleBex
{
	/// <summary>
	/// Bar Status for supported Renko bar types (RSR, SaberRenko, ninZaRenko and UniRenko).
	/// Marks the exact prices where the next up / down bar prints, for the current bar and
	/// up to the next 3 bars, and keeps those levels in plots so order-entry tools can
	/// attach to them. Optionally shows a live countdown to the bar close and a clock.
	/// </summary>
	[TypeConverter("NinjaTrader.NinjaScript.Indicators.DorleBex.TSBarStatusPropertyConverter")]
	public class TSBarStatus : Indicator
	{
		// Custom bar period type ids.
		private const int SaberRenkoTypeId = 20821;
		private const int RsrTypeId = 20822;
		private const int NinZaRenkoTypeId = 12345;
		private const int UniRenkoTypeId = 2018;

		private const int KindNone  = 0;
		private const int KindSaber = 1; // 4 plots (Open ± size), points advance by step
		private const int KindUni   = 2; // 6 plots (continuation / reversal), UniRenko engine math

		// Version and Author string constants
		private const string VERSION_STRING = "V1.0.0 | November 2026";
		private const string AUTHOR_STRING = "Example Studio (Dev)";

		/// <summary>
		/// The default 0 is KindNone until DataLoaded sets it, so nothing is computed or drawn as
		/// levels before then.
		/// </summary>
		private int    barKind;
		private double barSizePrice;  // actual RevBarSize * tick
		private double stepPrice;     // advance amount per bar, in price
		private double reversalPrice; // opposite-direction growth, Uni only
		private bool   renderErrorPrinted;

		private bool      isTimeBased;
		private TimeSpan  barSpan;
		private DispatcherTimer barTimer;
		/// <summary>
		/// Written in StopBarTimer and read inside dispatcher callbacks, hence volatile.
		/// </summary>
		private volatile bool timerTerminated;
		/// <summary>
		/// MinValue matches no real cycle, so the first warning always plays.
		/// </summary>
		private DateTime  lastAlertBoundary = DateTime.MinValue; // bar boundary already alerted this cycle

		private bool isSupported
		{ get { return barKind != KindNone; } }

		public override string DisplayName
		{ get { return State == State.SetDefaults ? "TSBarStatus" : base.Name; } }

		// Dashboard / clock widget
		private DxTextFormat     cornerMainFormat;
		private DxTextFormat     cornerSubFormat;
		private SharpDX.Direct2D1.SolidColorBrush dxText;
		private SharpDX.Direct2D1.SolidColorBrush dxPillBg;
		private SharpDX.Direct2D1.SolidColorBrush dxShadow;
		private SharpDX.Direct2D1.SolidColorBrush dxClockAccent;
		private SharpDX.Direct2D1.SolidColorBrush dxMsgBg;
		private SharpDX.Direct2D1.SolidColorBrush dxMsgAccent;
		private StrokeStyle      dxDash;

		// One device brush per level plot, rebuilt after a render target change.
		private SharpDX.Direct2D1.Brush[] dxPlot = new SharpDX.Direct2D1.Brush[6];

		private class WidgetRow
		{
			public string        Main;
			public string        Sub;
			public SharpDX.Direct2D1.Brush Accent;
			public bool          IsClock;
			public float         Progress;
			public DateTime      Time;
		}

		// Level-label pill: the level name (▲ 1 / ▼ 2 / ▼ 3) inside a solid accent chip,
		// the price next to it, and the tick distance beneath - one element instead of
		// three overlapping texts.
		private DxTextFormat labelFormat;
		private DxTextFormat tagFormat;
		private DxTextFormat subFormat;
		private DxTextFormat msgFormat;
		private DxTextFormat msgSubFormat;

		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Description					= @"Bar Status for RSR, SaberRenko, ninZaRenko and UniRenko bars: marks the exact prices where the next up / down bar prints (up to the next 3 bars). Levels are plots, so order-entry tools can attach to them.
⚡ NinjaTraders Best Automation tool: https://vendor.example/
🎁 Giveaways + Free Indicators:   https://giveaways.example/";
				Name						= "TSBarStatus";
				Calculate					= Calculate.OnPriceChange;
				IsOverlay					= true;
				DisplayInDataBox			= true;
				DrawOnPricePanel			= true;
				DrawHorizontalGridLines		= true;
				DrawVerticalGridLines		= true;
				PaintPriceMarkers			= true;
				ScaleJustification			= ScaleJustification.Right;
				IsSuspendedWhileInactive	= true;

				LevelCount			= TSBarStatusLevels.One;
				ShowZones			= true;
				ZoneOpacity			= 8;   // % - very light fill
				ShowTrail			= false;
				ShowLabels			= true;
				ShowTickDistance	= true;
				LabelFontSize		= 16;
				ShowBarTimer		= true;
				TimerWarning		= true;
				TimerWarningSeconds	= 10;
				TimerPosition		= TSBarTimerPosition.AttachedToBar;
				ShowClock			= false;
				ClockPosition		= TSClockPosition.TopRight;
				Clock24Hour			= false;
				TimerAudioAlert		= false;
				TimerAlertSound		= Path.Combine(Globals.InstallDir, "sounds", "Alert2.wav");

				// Bar 1 heavier; Bar 2/3 are drawn progressively lighter & dashed
				AddPlot(new Stroke(Brushes.SteelBlue, 2), PlotStyle.Line,  "UpBar1");
				// Plot order fixes the Values indices: 0-2 are up, 3-5 are down. OnBarUpdate, the
				// render groups {0, 3} and the series accessors all rely on this layout.
				AddPlot(new Stroke(Brushes.SteelBlue, 1), PlotStyle.Line,  "UpBar2");
				AddPlot(new Stroke(Brushes.SteelBlue, 1), PlotStyle.Line,  "UpBar3");
				AddPlot(new Stroke(Brushes.DarkOrange, 2), PlotStyle.Line,  "DownBar1");
				AddPlot(new Stroke(Brushes.DarkOrange, 1), PlotStyle.Line,  "DownBar2");
				AddPlot(new Stroke(Brushes.DarkOrange, 1), PlotStyle.Line,  "DownBar3");
			}
			else if (State == State.Configure)
			{
				// OnPriceChange lets a forming bar refresh its levels live;
				// a chart configured for the close-only mode is switched over.
				if (Calculate == Calculate.OnBarClose)
					Calculate = Calculate.OnPriceChange;
			}
			else if (State == State.DataLoaded)
			{
				// Custom bar types are identified by their numeric period type id.
				int typeId = (int) BarsPeriod.BarsPeriodType;

				if (typeId == SaberRenkoTypeId || typeId == RsrTypeId)
				{
					// Both carry the revBarSize * tick product in Value and the size in Value2,
					// and share the advance formula (Open ± size, points advance by size).
					barKind       = KindSaber;
					// Math.Max keeps every size and step at least one tick, even for a zero period
					// value.
					barSizePrice  = Math.Max(1, BarsPeriod.Value) * TickSize;
					stepPrice     = Math.Max(1, BarsPeriod.Value2) * TickSize;
				}
				else if (typeId == NinZaRenkoTypeId)
				{
					// ninZa: Value = reversalTicks (revBarSize * tick), Value2 = barSizeTicks.
					// It shares the Saber advance formula (Open ± size, points advance by size).
					barKind      = KindSaber;
					barSizePrice = Math.Max(1, BarsPeriod.Value) * TickSize;
					stepPrice    = Math.Max(1, BarsPeriod.Value2) * TickSize;
				}
				else if (typeId == UniRenkoTypeId)
				{
					barKind       = KindUni;
					stepPrice     = Math.Max(1, BarsPeriod.Value)  * TickSize;
					reversalPrice = Math.Max(1, BarsPeriod.Value2) * TickSize;
				}
				else
					barKind = KindNone;

				// Time-based series (Minute / Second) get a dispatcher timer so the
				// countdown runs between ticks.
				BarsPeriodType pt = BarsPeriod.BarsPeriodType;
				// barSpan is filled for every series but read only when isTimeBased is true.
				isTimeBased = pt == BarsPeriodType.Minute || pt == BarsPeriodType.Second;
				barSpan = pt == BarsPeriodType.Minute
					? TimeSpan.FromMinutes(Math.Max(1, BarsPeriod.Value))
					: TimeSpan.FromSeconds(Math.Max(1, BarsPeriod.Value));
				// First attempt to start the timer. State.Realtime calls it again.
				StartBarTimer();
			}
			else if (State == State.Realtime)
			{
				StartBarTimer();
			}
			else if (State == State.Terminated)
			{
				// The timer stops first, so its ticks stop asking for refreshes while brushes and
				// formats are disposed.
				StopBarTimer();
				ReleaseDeviceResources();
				DisposeTextFormats();
			}
		}

		protected override void OnBarUpdate()
		{
			if (!isSupported)
				return;

			double upStart, dnStart;
			// Bar 0 always counts as a session start, so neither branch reads Close[1] before it
			// exists.
			bool sessionStart = CurrentBar == 0 || (Bars.IsResetOnNewTradingDay && Bars.IsFirstBarOfSession);

			if (barKind == KindUni)
			{
				// UniRenko continuation vs reversal needs two bars of direction history,
				// which resets at each trading-day boundary.
				if (!UniLevels(sessionStart, out upStart, out dnStart))
				{
					ResetLevels();
					return;
				}
			}
			else
			{
				// Anchored on the previous bar's close (or this bar's open at a session start),
				// so the levels stay stable while the current bar forms.
				double anchor = sessionStart ? Open[0] : Close[1].ApproxCompare(Open[1]) >= 0
					? Close[1] + stepPrice - barSizePrice
					: Close[1] - stepPrice + barSizePrice;

				// The nested conditional groups to the right, so a session start takes Open[0]
				// outright and Close[1] / Open[1] are never read on bar 0. Example: with tick
				// 0.25, barSizePrice 2.0, stepPrice 1.0 and a previous up bar closing at 100,
				// anchor = 100 + 1 - 2 = 99, so up = 101 and down = 97.
				upStart = anchor + barSizePrice;
				dnStart = anchor - barSizePrice;
			}

			for (int i = 0; i < 3; i++)
			{
				// Slots beyond NumberOfBars are reset, not left holding a stale value.
				// IsValidDataPointAt then reports false, which RenderLevels uses to skip them.
				if (i < NumberOfBars)
				{
					// Later levels step by stepPrice beyond the first. With up1 = 101 and step 1.0
					// this gives 102 and 103. Each value is rounded to the tick so order tools get
					// valid prices.
					Values[i][0]     = Instrument.MasterInstrument.RoundToTickSize(upStart + i * stepPrice);
					Values[3 + i][0] = Instrument.MasterInstrument.RoundToTickSize(dnStart - i * stepPrice);
				}
				else
				{
					Values[i].Reset();
					Values[3 + i].Reset();
				}
			}
		}

		// UniRenko continuation/reversal levels, anchored on the previous bar's close and
		// that bar's direction.
		private bool UniLevels(bool sessionStart, out double up1, out double dn1)
		{
			up1 = dn1 = 0;

			if (sessionStart)
			{
				// At a session start, levels exist only from bar 3 on and only when the previous
				// close is above the one before it. Otherwise the caller resets all six plots for
				// this bar. CurrentBar is checked first, so Close[2] is never read too early.
				if (CurrentBar < 3 || Close[1].ApproxCompare(Close[2]) <= 0)
					return false;

				// At a session start both sides use stepPrice from this bar's open, plus one tick.
				// With Open 100, step 1.0 and tick 0.25 this gives 101.25 and 98.75.
				up1 = Open[0] + stepPrice + TickSize;
				dn1 = Open[0] - stepPrice - TickSize;
				return true;
			}

			// This is only true when bars reset on a new trading day, so a continuous series
			// always compares closes.
			bool prevBarIsFirstOfDay = Bars.IsResetOnNewTradingDay && Bars.IsFirstBarOfSessionByIndex(CurrentBar - 1);

			bool up;
			// The bar direction comes from that bar's own open and close when there is no earlier
			// bar in the same day to compare with. Otherwise it comes from consecutive closes, and
			// an equal close counts as down.
			if (CurrentBar < 2 || prevBarIsFirstOfDay)
				up = Close[1].ApproxCompare(Open[1]) >= 0;
			else
				up = Close[1].ApproxCompare(Close[2]) > 0;

			double anchor = Close[1];

			// Continuation moves by stepPrice and reversal by reversalPrice, one tick beyond.
			// Example: with tick 0.25, stepPrice 1.0, reversalPrice 2.0 and a previous up bar
			// closing at 100, up1 = 101.25 and dn1 = 100 - 2 - 0.25 = 97.75.
			up1 = anchor + (up ? stepPrice : reversalPrice) + TickSize;
			dn1 = anchor - (up ? reversalPrice : stepPrice) - TickSize;
			return true;
		}

		private void ResetLevels()
		{
			for (int i = 0; i < 6; i++)
				Values[i].Reset();
		}

		protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
			if (RenderTarget == null || ChartBars == null || ChartPanel == null)
				return;

			try
			{
				EnsureResources();

				if (!isSupported)
				{
					// On unsupported time-based charts the attached countdown takes the place of
					// the notice. Corner positions are drawn by RenderCorners below.
					if (isTimeBased && ShowBarTimer)
					{
						if (TimerPosition == TSBarTimerPosition.AttachedToBar)
							RenderAttachedTimer(chartControl, chartScale); // no warning outside supported bar types
					}
					else
						RenderUnsupported();
				}
				else
					RenderLevels(chartControl, chartScale);

				RenderCorners();
			}
			catch (Exception ex)
			{
				// Dropping the device resources makes the next frame rebuild them in
				// EnsureResources. The message prints only once per instance, not on every failing
				// frame.
				ReleaseDeviceResources();
				if (!renderErrorPrinted)
				{
					renderErrorPrinted = true;
					Print("TSBarStatus render error: " + ex.Message);
				}
			}
		}

		private void RenderLevels(ChartControl chartControl, ChartScale chartScale)
		{
			int last = ChartBars.Bars.Count - 1;
			// At least two bars are needed.
			if (last < 1)
				return;

			float barHalf  = chartControl.Properties.BarDistance / 2f;
			float panelX   = ChartPanel.X;
			float panelR   = ChartPanel.X + ChartPanel.W;
			float panelTop = ChartPanel.Y;
			float panelBot = ChartPanel.Y + ChartPanel.H;

			// ---- History trail: light dashed levels through past bars ---------
			if (ShowTrail)
			{
				// The trail starts at bar 1 so the step check below can read bar i - 1.
				int trailFrom = Math.Max(ChartBars.FromIndex, 1);
				int trailTo   = Math.Min(ChartBars.ToIndex, last);

				int[] trailGroups = { 0, 3 };
				foreach (int g in trailGroups)
				{
					// One opacity per level group, set before any drawing.
					SharpDX.Direct2D1.Brush pb = dxPlot[g];
					// Brushes are shared across draws, so each draw sets its own opacity. The loop
					// at the end restores 1.
					pb.Opacity = 0.35f;

					for (int i = trailFrom; i <= trailTo; i++)
					{
						if (!Values[g].IsValidDataPointAt(i))
							continue;

						float x = chartControl.GetXByBarIndex(ChartBars, i);
						float y = chartScale.GetYByValue(Values[g].GetValueAt(i));

						// The forming bar's own segment is skipped here. Its level is drawn below,
						// from x0 to the panel edge.
						if (i < last) // segments joining are drawn with the next bar's step
							RenderTarget.DrawLine(new SharpDX.Vector2(x - barHalf, y), new SharpDX.Vector2(x + barHalf, y), pb, 1, dxDash);

						if (Values[g].IsValidDataPointAt(i - 1))
						{
							float prevY = chartScale.GetYByValue(Values[g].GetValueAt(i - 1));
							// A vertical step is drawn only when the level moved by more than half
							// a pixel.
							if (Math.Abs(prevY - y) > 0.5f)
								RenderTarget.DrawLine(new SharpDX.Vector2(x - barHalf, prevY), new SharpDX.Vector2(x - barHalf, y), pb, 1, dxDash);
						}
					}
				}

			}

			// Right edge = the forming bar.
			float curBarX = chartControl.GetXByBarIndex(ChartBars, last);
			float x0      = Math.Max(panelX, curBarX - barHalf);

			// Scrolled back in history the forming bar is off-screen right; anchoring the
			// levels there would strand them over empty panel space.
			if (x0 >= panelR - 4)
				return;

			double close = ChartBars.Bars.GetClose(last);
			float  closeY = chartScale.GetYByValue(close);

			// ---- Zones between current price and each group's nearest level
			if (ShowZones)
			{
				// Clamped to 0..100 and scaled, so 8 % gives an alpha of 0.08.
				float zOpacity = Math.Max(0, Math.Min(100, ZoneOpacity)) / 100f;
				int[] zoneGroups = { 0, 3 };
				foreach (int g in zoneGroups)
				{
					if (!Values[g].IsValidDataPointAt(last))
						continue;

					float lvY = chartScale.GetYByValue(Values[g].GetValueAt(last));
					float zt  = Math.Min(lvY, closeY);
					float zh  = Math.Abs(lvY - closeY);

					// plain fill
					dxPlot[g].Opacity = zOpacity;
					RenderTarget.FillRectangle(new SharpDX.RectangleF(x0, zt, panelR - x0, zh), dxPlot[g]);
				}
			}

			// ---- Level lines + chips from the forming bar ---------------------
			int[] bases = { 0, 3 };
			for (int b = 0; b < 2; b++)
			{
				int  group  = bases[b];
				bool isUp   = b == 0;
				float lastLabelY = float.NaN; // y of the last drawn pill, this group
				for (int lvl = 0; lvl < NumberOfBars; lvl++)
				{
					int idx = group + lvl;
					if (!Values[idx].IsValidDataPointAt(last))
						continue;

					double val = Values[idx].GetValueAt(last);
					float  y   = chartScale.GetYByValue(val);

					// Off-panel levels get neither a line nor a label.
					if (y < panelTop || y > panelBot)
						continue;

					SharpDX.Direct2D1.Brush accent = dxPlot[idx];
					float lineW = Math.Max(1, Plots[idx].Width);

					// The level extends from the active bar to the panel edge. Current (lvl 0)
					// is solid with a soft underglow; next bars are progressively lighter and
					// dashed, so they cannot be mistaken for current.
					SharpDX.Vector2 from = new SharpDX.Vector2(x0, y);
					SharpDX.Vector2 to   = new SharpDX.Vector2(panelR, y);
					if (lvl == 0)
					{
						// A wide translucent stroke is drawn first as the glow, then the solid
						// line on top at the plot's width.
						accent.Opacity = 0.18f;
						RenderTarget.DrawLine(from, to, accent, lineW + 5f);
						accent.Opacity = 1f;
						RenderTarget.DrawLine(from, to, accent, lineW);
					}
					else
					{
						accent.Opacity = lvl == 1 ? 0.75f : 0.5f;
						RenderTarget.DrawLine(from, to, accent, lineW, dxDash);
					}

					if (ShowLabels)
						RenderLabel(accent, isUp, lvl, val, close, y, panelR, ref lastLabelY);
				}
			}

			// Every draw above leaves its brush at a reduced opacity. The corner cards and the
			// next frame reuse these brushes.
			for (int i = 0; i < dxPlot.Length; i++)
				if (dxPlot[i] != null)
					dxPlot[i].Opacity = 1f;
			dxText.Opacity = 1f;
		}

		// Pill label tied to a level: name chip + price (+ ticks) in one rounded element,
		// level-colored, with a drop shadow so it reads over candles. Skips the pill when
		// it would overlap the previous one.
		private void RenderLabel(SharpDX.Direct2D1.Brush accent, bool isUp, int lvl, double price, double close, float y, float panelRight, ref float lastLabelY)
		{
			// Examples: "▲" for the current bar, "▼ 2" for the next one down.
			string name    = (isUp ? "▲" : "▼") + (lvl > 0 ? " " + (lvl + 1).ToString() : "");
			string priceTx = Instrument.MasterInstrument.FormatPrice(price, true);
			// Example: price 101.25, close 100.50 and tick 0.25 give 3, shown as "3t".
			int    ticks   = (int) Math.Round(Math.Abs(price - close) / TickSize);
			string dist    = ShowTickDistance ? ticks.ToString() + "t" : null;

			float levelAlpha = lvl == 0 ? 1f : lvl == 1 ? 0.8f : 0.62f;

			using (TextLayout nameLayout  = new TextLayout(Globals.DirectWriteFactory, name, tagFormat, 400, 100))
			using (TextLayout priceLayout = new TextLayout(Globals.DirectWriteFactory, priceTx, labelFormat, 400, 100))
			using (TextLayout distLayout  = dist == null ? null : new TextLayout(Globals.DirectWriteFactory, dist, subFormat, 400, 100))
			{
				float labelFont = LabelFontSize;
				// The minimums keep small fonts readable. At size 16: padY 4.48, chipHPad 8, gap
				// 8.8, padR 12.
				float padY  = Math.Max(3, labelFont * 0.28f);
				float chipX = 3;
				float chipHPad = Math.Max(6, labelFont * 0.5f);
				float gap      = Math.Max(7, labelFont * 0.55f);
				float padR     = Math.Max(9, labelFont * 0.75f);
				float h     = Math.Max(nameLayout.Metrics.Height, priceLayout.Metrics.Height) + padY * 2;
				float chipD = nameLayout.Metrics.Width + chipHPad * 2;
				float w     = chipX + chipD + gap + priceLayout.Metrics.Width
				            + (distLayout == null ? 0 : gap * 0.8f + distLayout.Metrics.Width) + padR;

				// Stack check against the previous label, not the level spacing: near-equal
				// upper and lower levels would otherwise collapse onto each other.
				if (!float.IsNaN(lastLabelY) && Math.Abs(y - lastLabelY) < h + 3)
					return;
				// Only a drawn pill updates lastLabelY, so a skipped one does not push the next
				// one further out.
				lastLabelY = y;

				// Pixel-snapped: half-pixel rects go blurry, especially on high-DPI displays.
				// Width is a whole number; the pill stays fully left of the y axis.
				w = (float) Math.Ceiling(w);
				h = (float) Math.Round(h);
				// The right edge of the pill stays 12 px clear of the panel edge.
				float x = (float) Math.Round(panelRight - w - 12);

				float labelTop = (float) Math.Round(y - h / 2);

				// Drop shadow under the pill, then the body inset so its border stays crisp.
				float cornerRadius = h / 2;
				dxShadow.Opacity = 0.5f * levelAlpha;
				RenderTarget.FillRoundedRectangle(new RoundedRectangle { Rect = new RectangleF(x, labelTop + 2, w, h), RadiusX = cornerRadius, RadiusY = cornerRadius }, dxShadow);
				RoundedRectangle pill = new RoundedRectangle { Rect = new RectangleF(x + 0.5f, labelTop + 0.5f, w - 1, h - 1), RadiusX = cornerRadius, RadiusY = cornerRadius };
				dxPillBg.Opacity = 0.97f;    RenderTarget.FillRoundedRectangle(pill, dxPillBg);
				accent.Opacity   = 0.07f * levelAlpha; RenderTarget.FillRoundedRectangle(pill, accent);
				accent.Opacity   = 0.75f * levelAlpha; RenderTarget.DrawRoundedRectangle(pill, accent, 1f);

				// Name chip: solid level-colored chip with the level glyph inside.
				float chipH = h - chipX * 2;
				SharpDX.Direct2D1.RoundedRectangle chip = new SharpDX.Direct2D1.RoundedRectangle
				{
					Rect = new RectangleF(x + chipX, labelTop + chipX, chipD, chipH), RadiusX = chipH / 2, RadiusY = chipH / 2
				};
				accent.Opacity = levelAlpha; RenderTarget.FillRoundedRectangle(chip, accent);

				dxText.Opacity = 1f;
				RenderTarget.DrawTextLayout(Snap(x + chipX + chipHPad, labelTop + (h - nameLayout.Metrics.Height) / 2), nameLayout, dxText);

				float cx = x + chipX + chipD + gap;
				RenderTarget.DrawTextLayout(Snap(cx, labelTop + (h - priceLayout.Metrics.Height) / 2), priceLayout, dxText);
				if (distLayout != null)
				{
					cx += priceLayout.Metrics.Width + gap * 0.8f;
					dxText.Opacity = 0.82f;
					RenderTarget.DrawTextLayout(Snap(cx, labelTop + (h - distLayout.Metrics.Height) / 2), distLayout, dxText);
				}

				accent.Opacity = levelAlpha;
				// The dot marks the exact level y, 5 px left of the pill.
				RenderTarget.FillEllipse(new SharpDX.Direct2D1.Ellipse(new SharpDX.Vector2(x - 5, y), 3, 3), accent);
				dxText.Opacity = 1f;
			}
		}

		// Current time for the countdown and clock: playback time when replaying,
		// otherwise wall-clock time.
		private DateTime TimerNow()
		{
			return Cbi.Connection.PlaybackConnection != null
				? Cbi.Connection.PlaybackConnection.Now
				: Globals.Now;
		}

		private void StartBarTimer()
		{
			// When ChartControl is null here, the call from State.Realtime gets another chance.
			if (!((isTimeBased && ShowBarTimer) || ShowClock) || barTimer != null || ChartControl == null)
				return;

			Dispatcher disp = ChartControl.Dispatcher;
			// barTimer is only assigned inside the queued delegate, so the DataLoaded and Realtime
			// calls can both queue one. The re-check inside keeps a single timer.
			disp.InvokeAsync(delegate
			{
				if (timerTerminated || barTimer != null)
					return;
				barTimer = new DispatcherTimer(DispatcherPriority.Background, disp);
				barTimer.Interval = TimeSpan.FromMilliseconds(250);
				barTimer.Tick += OnBarTimerTick;
				barTimer.Start();
			});
		}

		private void StopBarTimer()
		{
			// The flag is set first so a start still queued on the dispatcher bails out instead of
			// creating a timer after termination.
			timerTerminated = true;
			DispatcherTimer t = barTimer;
			barTimer = null;
			if (t != null)
			{
				// Stop and unsubscribe run on the timer's own dispatcher, the thread that created
				// it.
				t.Dispatcher.InvokeAsync(delegate
				{
					t.Stop();
					t.Tick -= OnBarTimerTick;
				});
			}
		}

		private void OnBarTimerTick(object sender, EventArgs e)
		{
			if (timerTerminated)
				return;
			try
			{
				// Snap to just past the next whole second so the display ticks on real
				// second boundaries instead of drifting with the timer cadence.
				DispatcherTimer dt = sender as DispatcherTimer;
				if (dt != null)
					dt.Interval = TimeSpan.FromMilliseconds(1000 - TimerNow().Millisecond + 15);

				CheckTimerAlert();
				ForceRefresh(); // re-runs OnRender, which extends to the forming bar
			}
			catch
			{
				// Connection/data may tear down while the timer is mid-flight; never let it throw.
			}
		}

		private bool GetRemaining(out TimeSpan rem)
		{
			rem = TimeSpan.Zero;
			if (ChartBars == null || ChartBars.Bars == null || ChartBars.Bars.Count == 0)
				return false;

			// The last bar's time stamp is taken as the time it closes.
			rem = ChartBars.Bars.GetTime(ChartBars.Bars.Count - 1) - TimerNow();
			// Bars that close after their nominal period expires: after the close keep
			// counting down to the NEXT close (wrap), never a misleading static 0.
			if (rem.Ticks < 0)
			{
				// Wrap past the close. With a 60 s barSpan, a rem of -5 s gives -5 % 60 = -5, then
				// +60 = 55 s left in the next cycle. barSpan is at least one second because its
				// period is clamped to 1 or more, so this modulo never divides by zero.
				long ticks = rem.Ticks % barSpan.Ticks;
				rem = TimeSpan.FromTicks(ticks < 0 ? ticks + barSpan.Ticks : ticks);
			}
			if (rem > barSpan)
				rem = barSpan; // clamp if the close time jumped (new/replayed bar)
			return true;
		}

		// Audio alert when the warning window opens, once per bar cycle. Runs on the
		// dispatcher tick so it works even with the optional countdown display hidden.
		private void CheckTimerAlert()
		{
			if (!TimerWarning || !TimerAudioAlert || !isTimeBased || !ShowBarTimer || State != State.Realtime)
				return;

			TimeSpan rem;
			if (!GetRemaining(out rem))
				return;

			// Ceiling makes 9.2 s remaining read as 10, matching what the countdown shows. A
			// warning of 10 s therefore starts the moment the display reads 0:10.
			int secs = (int) Math.Ceiling(rem.TotalSeconds);
			if (secs <= 0 || secs > TimerWarningSeconds)
				return;

			// Dedup per bar cycle: the current warning stretch's close time, rounded to
			// the second against sub-ms jitter, is the cycle id.
			long tick = TimeSpan.TicksPerSecond;
			DateTime baseClose = TimerNow() + rem;
			// Rounding to the nearest second: a close of 10:00:00.0004 and one of 09:59:59.9996
			// both become 10:00:00, so sub-ms jitter between ticks is not seen as a new cycle.
			DateTime cycle = new DateTime(((baseClose.Ticks + tick / 2) / tick) * tick);
			if (cycle == lastAlertBoundary)
				return;
			lastAlertBoundary = cycle;

			string sound = TimerAlertSound;
			if (string.IsNullOrWhiteSpace(sound))
				return;
			// A rooted path is used as is. A bare name is looked up in the install's sounds
			// folder, matching the default set in SetDefaults.
			string fullPath = Path.IsPathRooted(sound)
				? sound
				: Path.Combine(Globals.InstallDir, "sounds", sound);
			try { PlaySound(fullPath); }
			catch { /* missing/invalid sound file: visual warning only */ }
		}

		private WidgetRow BuildTimerRow()
		{
			bool enabled = State == State.Realtime;
			TimeSpan rem;
			GetRemaining(out rem);
			int secs = (int) Math.Ceiling(rem.TotalSeconds);

			string time = !enabled
				? "--:--"
				: secs >= 3600
					? string.Format("{0}:{1:00}:{2:00}", secs / 3600, (secs / 60) % 60, secs % 60)
					: string.Format("{0}:{1:00}", secs / 60, secs % 60);

			return new WidgetRow
			{
				Main     = time,
				Sub      = enabled ? "to close" : "waiting for data",
				Accent   = enabled && TimerWarning && secs <= TimerWarningSeconds ? dxPlot[3] : dxPlot[0],
				IsClock  = false,
				Progress = enabled ? (float) Math.Max(0, Math.Min(1, 1 - rem.TotalSeconds / barSpan.TotalSeconds)) : 0f
			};
		}

		private WidgetRow BuildClockRow()
		{
			DateTime now = TimerNow();
			return new WidgetRow
			{
				Main    = now.ToString(Clock24Hour ? "HH:mm:ss" : "h:mm:ss tt", CultureInfo.InvariantCulture),
				Sub     = null,
				Accent  = dxClockAccent,
				IsClock = true,
				Time    = now
			};
		}

		private TSBarTimerPosition ClockCorner()
		{
			switch (ClockPosition)
			{
				case TSClockPosition.TopLeft:	 return TSBarTimerPosition.TopLeft;
				case TSClockPosition.BottomLeft:  return TSBarTimerPosition.BottomLeft;
				case TSClockPosition.BottomRight: return TSBarTimerPosition.BottomRight;
				default:								  return TSBarTimerPosition.TopRight;
			}
		}

		private void RenderCorners()
		{
			bool timerOn = isTimeBased && ShowBarTimer;
			bool clockOn = ShowClock;
			if (!timerOn && !clockOn)
				return;

			foreach (TSBarTimerPosition corner in new[] { TSBarTimerPosition.TopLeft, TSBarTimerPosition.TopRight, TSBarTimerPosition.BottomLeft, TSBarTimerPosition.BottomRight })
			{
				List<WidgetRow> rows = new List<WidgetRow>();
				// In a shared corner the clock row comes first. The timer row is then last, and
				// its accent colours the card border.
				if (clockOn && ClockCorner() == corner)
					rows.Add(BuildClockRow());
				if (timerOn && TimerPosition == corner)
					rows.Add(BuildTimerRow());
				if (rows.Count > 0)
					DrawCornerCard(corner, rows);
			}
		}

		private void DrawCornerCard(TSBarTimerPosition corner, List<WidgetRow> rows)
		{
			const float marginX = 12, marginY = 40, marginBottom = 34;

			List<TextLayout> mains = new List<TextLayout>();
			List<TextLayout> subs  = new List<TextLayout>();
			try
			{
				float rowH, w;
				MeasureRows(rows, cornerMainFormat, cornerSubFormat, 1.4f, mains, subs, out rowH, out w);

				float total = rowH * rows.Count;
				float panelX = ChartPanel.X, panelR = ChartPanel.X + ChartPanel.W;
				float panelT = ChartPanel.Y, panelB = ChartPanel.Y + ChartPanel.H;

				float cx, cy;
				switch (corner)
				{
					case TSBarTimerPosition.TopLeft:	  cx = panelX + marginX;       cy = panelT + marginY;              break;
					case TSBarTimerPosition.TopRight:	  cx = panelR - w - marginX;   cy = panelT + marginY;              break;
					case TSBarTimerPosition.BottomLeft:	  cx = panelX + marginX;       cy = panelB - total - marginBottom; break;
					default:								  cx = panelR - w - marginX;   cy = panelB - total - marginBottom; break;
				}

				// Keeps a card wider than the panel from starting left of the panel edge.
				if (cx < panelX + 4)
					cx = panelX + 4;

				DrawCard((float) Math.Round(cx), (float) Math.Round(cy), w, rowH, rows, mains, subs, 1.4f);
			}
			finally
			{
				foreach (TextLayout l in mains) if (l != null) l.Dispose();
				foreach (TextLayout l in subs)  if (l != null) l.Dispose();
			}
		}

		// Countdown pill at the panel's right edge, level with the forming bar's close,
		// coloured up / orange inside the early warning window.
		private void RenderAttachedTimer(ChartControl chartControl, ChartScale chartScale)
		{
			int last = ChartBars.Bars.Count - 1;
			if (last < 0)
				return;

			float panelX   = ChartPanel.X;
			float panelR   = ChartPanel.X + ChartPanel.W;
			float panelTop = ChartPanel.Y;
			float panelBot = ChartPanel.Y + ChartPanel.H;
			float barHalf  = chartControl.Properties.BarDistance / 2f;
			float curBarX  = chartControl.GetXByBarIndex(ChartBars, last);

			// The countdown lives on the forming bar, so it is skipped while that bar is off-screen.
			if (ChartBars.ToIndex < last || curBarX - barHalf >= panelR - 4)
				return;

			List<WidgetRow> rows = new List<WidgetRow> { BuildTimerRow() };
			List<TextLayout> mains = new List<TextLayout>();
			List<TextLayout> subs  = new List<TextLayout>();
			try
			{
				float rowH, w;
				MeasureRows(rows, labelFormat, subFormat, 1f, mains, subs, out rowH, out w);

				const float marginX = 12;
				float drawX = (float) Math.Round(Math.Max(panelX + 4, panelR - w - marginX));
				// Centred on the forming bar's close, but kept at least 2 px inside the panel top
				// and bottom.
				float drawY = (float) Math.Round(Math.Max(panelTop + 2, Math.Min(panelBot - rowH - 2, chartScale.GetYByValue(ChartBars.Bars.GetClose(last)) - rowH / 2)));

				//  tether from the forming bar to the timer at the current close (in the timer's
				//  accent color) + a dot on the end of it
				float closeY  = chartScale.GetYByValue(ChartBars.Bars.GetClose(last));
				SharpDX.Direct2D1.Brush line = rows[0].Accent;
				// The tether and dot appear only while the close is on screen. The card is still
				// drawn.
				bool tetherOnScreen = closeY >= panelTop && closeY <= panelBot;

				if (tetherOnScreen)
				{
					float tw = Math.Max(1, Plots[0].Width);
					float ry = (float) Math.Round(closeY);
					SharpDX.Vector2 a = new SharpDX.Vector2(Math.Max(panelX, curBarX - barHalf), ry), b = new SharpDX.Vector2(drawX - 5, ry);
					line.Opacity = 0.18f; RenderTarget.DrawLine(a, b, line, tw + 5f);
					line.Opacity = 1f;    RenderTarget.DrawLine(a, b, line, tw);
				}
				DrawCard(drawX, drawY, w, rowH, rows, mains, subs, 1f);
				if (tetherOnScreen)
				{
					line.Opacity = 1f;
					RenderTarget.FillEllipse(new SharpDX.Direct2D1.Ellipse(new SharpDX.Vector2(drawX - 5, (float) Math.Round(closeY)), 3, 3), line);
				}
			}
			finally
			{
				foreach (TextLayout l in mains) if (l != null) l.Dispose();
				foreach (TextLayout l in subs)  if (l != null) l.Dispose();
			}
		}

		// Pill geometry, sized relative to the label font.
		private float RowPadY(float fs)  { return Math.Max(4, fs * 0.32f); }	// ~26 -> 8
		private float RowGap(float fs)  	{ return Math.Max(7, fs * 0.55f); }	// ~36 -> 20
		private float RowPadR(float fs)  { return Math.Max(10, fs * 0.8f); }	// ~26 -> 20

		private void MeasureRows(List<WidgetRow> rows, DxTextFormat fMain, DxTextFormat fSub, float scale, List<TextLayout> mains, List<TextLayout> subs, out float rowH, out float w)
		{
			float fs = LabelFontSize * scale;
			// scale is 1.4 for corner cards and 1 for the attached timer. It must match the value
			// passed to DrawCard.
			float chipX = 3 * scale;
			float maxMainH = 0, maxTextW = 0;
			foreach (WidgetRow r in rows)
			{
				TextLayout ml = new TextLayout(Globals.DirectWriteFactory, r.Main, fMain, 800, 200);
				TextLayout sl = r.Sub == null ? null : new TextLayout(Globals.DirectWriteFactory, r.Sub, fSub, 800, 200);
				// mains and subs stay index-aligned with rows, holding null where a row has no
				// Sub. DrawCard reads them by the same index.
				mains.Add(ml); subs.Add(sl);
				maxMainH = Math.Max(maxMainH, ml.Metrics.Height);
				maxTextW = Math.Max(maxTextW, ml.Metrics.Width + (sl == null ? 0 : RowGap(fs) * 0.8f + sl.Metrics.Width));
			}

			rowH = (float) Math.Round(maxMainH + RowPadY(fs) * 2);
			// The chip is a circle inset chipX on every side of the row.
			float chipD = rowH - chipX * 2;
			w = (float) Math.Ceiling(chipX + chipD + RowGap(fs) + maxTextW + RowPadR(fs));
		}

		private void DrawCard(float x, float top, float w, float rowH, List<WidgetRow> rows, List<TextLayout> mains, List<TextLayout> subs, float scale)
		{
			float fs = LabelFontSize * scale;
			float chipX = 3 * scale;
			float gap   = RowGap(fs);
			float cardH = rowH * rows.Count;
			float cornerRadius  = rowH / 2;
			float chipD = rowH - chipX * 2;
			float iconStroke = 1.5f * scale;

			SharpDX.Direct2D1.Brush outline = rows[rows.Count - 1].Accent; // last row's accent colours the card border

			// Drop shadow under the solid card.
			dxShadow.Opacity = 0.5f;
			RenderTarget.FillRoundedRectangle(new SharpDX.Direct2D1.RoundedRectangle { Rect = new RectangleF(x, top + 2, w, cardH), RadiusX = cornerRadius, RadiusY = cornerRadius }, dxShadow);
			RoundedRectangle card = new RoundedRectangle { Rect = new RectangleF(x + 0.5f, top + 0.5f, w - 1, cardH - 1), RadiusX = cornerRadius, RadiusY = cornerRadius };
			dxPillBg.Opacity = 0.97f; RenderTarget.FillRoundedRectangle(card, dxPillBg);
			outline.Opacity = 0.07f; RenderTarget.FillRoundedRectangle(card, outline);
			outline.Opacity = 0.75f; RenderTarget.DrawRoundedRectangle(card, outline, 1f);

			for (int r = 0; r < rows.Count; r++)
			{
				WidgetRow row = rows[r];
				float rowTop = top + rowH * r;
				if (r > 0) // divider
				{
					dxText.Opacity = 0.10f;
					RenderTarget.DrawLine(new SharpDX.Vector2(x + cornerRadius * 0.7f, rowTop), new SharpDX.Vector2(x + w - cornerRadius * 0.7f, rowTop), dxText, 1f);
				}

				// solid level chip with a drawn icon inside
				float chipCX = x + chipX + chipD / 2;
				float chipCY = rowTop + rowH / 2;
				row.Accent.Opacity = 1f;
				RenderTarget.FillEllipse(new SharpDX.Direct2D1.Ellipse(new SharpDX.Vector2(chipCX, chipCY), chipD / 2, chipD / 2), row.Accent);
				DrawChipIcon(chipCX, chipCY, chipD, iconStroke, row);

				TextLayout ml = mains[r];
				TextLayout sl = subs[r];
				float tx = x + chipX + chipD + gap;
				dxText.Opacity = 1f;
				RenderTarget.DrawTextLayout(Snap(tx, rowTop + (rowH - ml.Metrics.Height) / 2), ml, dxText);
				if (sl != null)
				{
					tx += ml.Metrics.Width + gap * 0.8f;
					dxText.Opacity = 0.7f;
					RenderTarget.DrawTextLayout(Snap(tx, rowTop + (rowH - sl.Metrics.Height) / 2), sl, dxText);
					dxText.Opacity = 1f;
				}

				// elapsed-time sweep: grows along the bottom of the row as the close approaches
				if (!row.IsClock && row.Progress > 0)
				{
					float barInsetX = x + cornerRadius;
					float barRightX = x + w - cornerRadius;
					float barY = rowTop + rowH - 2 * scale;
					row.Accent.Opacity = 0.9f;
					RenderTarget.DrawLine(new SharpDX.Vector2(barInsetX, barY), new SharpDX.Vector2(barInsetX + (barRightX - barInsetX) * row.Progress, barY), row.Accent, 2 * scale);
				}

				row.Accent.Opacity = 1f;
			}

			dxText.Opacity = 1f;
		}

		// Small vector icon drawn inside each chip: stopwatch for the timer row,
		// analog clock hands for the clock row.
		private void DrawChipIcon(float cx, float cy, float chipD, float stroke, WidgetRow row)
		{
			float r = chipD * 0.28f;
			dxText.Opacity = 1f;

			// ring
			RenderTarget.DrawEllipse(new SharpDX.Direct2D1.Ellipse(new SharpDX.Vector2(cx, cy), r, r), dxText, stroke);

			if (row.IsClock)
			{
				// clock face: minute hand + hour hand
				double mn = row.Time.Minute + row.Time.Second / 60d;
				// Example: 3:30 gives hr = 3.5, which is 0.29 of a turn for the hour hand.
				double hr = (row.Time.Hour % 12) + mn / 60d;
				DrawHand(cx, cy, hr / 12.0, r * 0.5f, stroke);
				DrawHand(cx, cy, mn / 60.0, r * 0.78f, stroke);
			}
			else
			{
				// stopwatch: stem + hand showing the elapsed part of the bar
				float stemTop = cy - r - r * 0.38f;
				RenderTarget.DrawLine(new SharpDX.Vector2(cx, cy - r), new SharpDX.Vector2(cx, stemTop), dxText, stroke);
				RenderTarget.DrawLine(new SharpDX.Vector2(cx - r * 0.3f, stemTop), new SharpDX.Vector2(cx + r * 0.3f, stemTop), dxText, stroke);
				DrawHand(cx, cy, row.Progress, r * 0.75f, stroke);
			}

			// hub
			RenderTarget.FillEllipse(new SharpDX.Direct2D1.Ellipse(new SharpDX.Vector2(cx, cy), stroke * 0.8f, stroke * 0.8f), dxText);
		}

		private void DrawHand(float cx, float cy, double fraction, float len, float stroke)
		{
			// fraction of a full turn, 0 = 12 o'clock, clockwise
			double a = fraction * 2 * Math.PI;
			// Screen y grows downward, so cos is subtracted. A fraction of 0.25 points to 3
			// o'clock.
			float px = cx + (float) (Math.Sin(a) * len);
			float py = cy - (float) (Math.Cos(a) * len);
			RenderTarget.DrawLine(new SharpDX.Vector2(cx, cy), new SharpDX.Vector2(px, py), dxText, stroke);
		}

		// Snap a text origin to whole pixels so glyph runs are not antialiased.
		private static SharpDX.Vector2 Snap(float x, float y)
		{
			return new SharpDX.Vector2((float) Math.Round(x), (float) Math.Round(y));
		}

		private void RenderUnsupported()
		{
			// Centered floating notice shown outside the supported bar types
			string line1 = "TSBarStatus only works with RSR, SaberRenko, ninZaRenko or UniRenko bars";
			string line2 = "This chart is using: " + BarsPeriod.ToString();

			using (TextLayout l1 = new TextLayout(Globals.DirectWriteFactory, line1, msgFormat, 1200, 100))
			using (TextLayout l2 = new TextLayout(Globals.DirectWriteFactory, line2, msgSubFormat, 1200, 100))
			{
				float padX = 24, padY = 14, gap = 6;
				float w = Math.Max(l1.Metrics.Width, l2.Metrics.Width) + padX * 2;
				float h = l1.Metrics.Height + gap + l2.Metrics.Height + padY * 2;
				float x = (float) Math.Round(ChartPanel.X + (ChartPanel.W - w) / 2);
				float top = (float) Math.Round(ChartPanel.Y + 24);

				RoundedRectangle box = new RoundedRectangle { Rect = new RectangleF(x, top, w, h), RadiusX = 10, RadiusY = 10 };
				RenderTarget.FillRoundedRectangle(box, dxMsgBg);
				RenderTarget.DrawRoundedRectangle(box, dxMsgAccent, 1.5f);

				// Orange top accent strip
				RenderTarget.FillRectangle(new RectangleF(x + 10, top, w - 20, 3), dxMsgAccent);

				RenderTarget.DrawTextLayout(Snap(x + (w - l1.Metrics.Width) / 2, top + padY), l1, dxText);
				dxText.Opacity = 0.85f;
				RenderTarget.DrawTextLayout(Snap(x + (w - l2.Metrics.Width) / 2, top + padY + l1.Metrics.Height + gap), l2, dxText);
				dxText.Opacity = 1f;
			}
		}

		private void EnsureResources()
		{
			// A floor of 7 matches the lower bound of LabelFontSize's range.
			float labelSize = Math.Max(7, LabelFontSize);

			// Text formats do not depend on the render target. They survive OnRenderTargetChanged,
			// are disposed only at Terminated, and keep the font size read on first render.
			if (labelFormat == null)
				labelFormat = new TextFormat(Globals.DirectWriteFactory, "Segoe UI", SharpDX.DirectWrite.FontWeight.Bold, SharpDX.DirectWrite.FontStyle.Normal, labelSize);
			if (tagFormat == null)
				tagFormat = new TextFormat(Globals.DirectWriteFactory, "Segoe UI", SharpDX.DirectWrite.FontWeight.Bold, SharpDX.DirectWrite.FontStyle.Normal, labelSize * 0.86f);
			if (subFormat == null)
				subFormat = new TextFormat(Globals.DirectWriteFactory, "Segoe UI", SharpDX.DirectWrite.FontWeight.SemiBold, SharpDX.DirectWrite.FontStyle.Normal, labelSize * 0.9f);
			if (cornerMainFormat == null)
				cornerMainFormat = new TextFormat(Globals.DirectWriteFactory, "Segoe UI", SharpDX.DirectWrite.FontWeight.Bold, SharpDX.DirectWrite.FontStyle.Normal, labelSize * 1.4f);
			if (cornerSubFormat == null)
				cornerSubFormat = new TextFormat(Globals.DirectWriteFactory, "Segoe UI", SharpDX.DirectWrite.FontWeight.SemiBold, SharpDX.DirectWrite.FontStyle.Normal, labelSize * 1.0f);
			if (msgFormat == null)
				msgFormat = new TextFormat(Globals.DirectWriteFactory, "Segoe UI", SharpDX.DirectWrite.FontWeight.Bold, SharpDX.DirectWrite.FontStyle.Normal, 18);
			if (msgSubFormat == null)
				msgSubFormat = new TextFormat(Globals.DirectWriteFactory, "Segoe UI", SharpDX.DirectWrite.FontWeight.SemiBold, SharpDX.DirectWrite.FontStyle.Normal, 15);

			// Dashboard colours - created once per target, never per frame.
			if (dxText == null)
				dxText = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new DxColor(255, 255, 255, 255));
			if (dxPillBg == null)
				dxPillBg = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new DxColor(17, 20, 26, 255));
			if (dxClockAccent == null)
				dxClockAccent = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new DxColor(96, 110, 130, 255));
			if (dxShadow == null)
				dxShadow = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new DxColor(0, 0, 0, 255));
			if (dxMsgBg == null)
				dxMsgBg = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new DxColor(17, 20, 26, 248));
			if (dxMsgAccent == null)
				dxMsgAccent = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new DxColor(255, 140, 0, 255)); // DarkOrange notice accent
			if (dxDash == null)
				dxDash = new StrokeStyle(Globals.D2DFactory, new StrokeStyleProperties { DashStyle = SharpDX.Direct2D1.DashStyle.Dash, DashCap = CapStyle.Round });

			for (int i = 0; i < dxPlot.Length; i++)
				if (dxPlot[i] == null)
					dxPlot[i] = Plots[i].Brush.ToDxBrush(RenderTarget);
		}

		public override void OnRenderTargetChanged()
		{
			// Brushes bound to the old target are dropped here and rebuilt on the next render.
			ReleaseDeviceResources();
		}

		private void ReleaseDeviceResources()
		{
			for (int i = 0; i < dxPlot.Length; i++)
				if (dxPlot[i] != null)
				{
					dxPlot[i].Dispose();
					dxPlot[i] = null;
				}

			if (dxText != null)			{ dxText.Dispose();		 dxText = null; }
			if (dxPillBg != null)		{ dxPillBg.Dispose();		 dxPillBg = null; }
			if (dxShadow != null)		{ dxShadow.Dispose();		 dxShadow = null; }
			if (dxClockAccent != null)	{ dxClockAccent.Dispose();	 dxClockAccent = null; }
			if (dxMsgBg != null)		{ dxMsgBg.Dispose();		 dxMsgBg = null; }
			if (dxMsgAccent != null)	{ dxMsgAccent.Dispose();	 dxMsgAccent = null; }
			if (dxDash != null)		{ dxDash.Dispose();		 dxDash = null; }
		}

		private void DisposeTextFormats()
		{
			if (labelFormat != null)		{ labelFormat.Dispose();	 labelFormat = null; }
			if (tagFormat != null)			{ tagFormat.Dispose();		 tagFormat = null; }
			if (subFormat != null)			{ subFormat.Dispose();		 subFormat = null; }
			if (msgFormat != null)			{ msgFormat.Dispose();		 msgFormat = null; }
			if (msgSubFormat != null)		{ msgSubFormat.Dispose();	 msgSubFormat = null; }
			if (cornerMainFormat != null)	{ cornerMainFormat.Dispose(); cornerMainFormat = null; }
			if (cornerSubFormat != null)	{ cornerSubFormat.Dispose();  cornerSubFormat = null; }
		}

		#region Properties

		[Display(Name="Version", Order=1, GroupName="00. Indicator Info")]
		[ReadOnly(true)]
		[XmlIgnore()]
		public string IndicatorVersion
		{
			get { return VERSION_STRING; }
			// Writes are ignored. The value always comes from the constant.
			set { }
		}

		[Display(Name="Author", Order=2, GroupName="00. Indicator Info")]
		[ReadOnly(true)]
		[XmlIgnore()]
		public string IndicatorAuthor
		{
			get { return AUTHOR_STRING; }
			set { }
		}

		[Display(Name = "Number of bars", Description = "How many upcoming bars to mark in each direction.", Order = 1, GroupName="1. Levels")]
		[TypeConverter(typeof(TSBarStatusLevelsConverter))]
		[PropertyEditor("NinjaTrader.Gui.Tools.StringStandardValuesEditorKey")]
		public TSBarStatusLevels LevelCount { get; set; }

		private int NumberOfBars
		{ get { return Math.Max(1, Math.Min(3, (int) LevelCount)); } }

		[Display(Name = "Show zones", Description = "Soft fill between current price and the next up / down trigger.", Order = 2, GroupName="1. Levels")]
		public bool ShowZones { get; set; }

		[Range(0, 100)]
		[Display(Name = "Zone opacity (%)", Order = 3, GroupName="1. Levels")]
		public int ZoneOpacity { get; set; }

		[Display(Name = "Show history trail", Description = "Faint step line of where each past bar's triggers were.", Order = 4, GroupName="1. Levels")]
		public bool ShowTrail { get; set; }

		[Display(Name = "Show labels", Order = 1, GroupName="2. Labels")]
		public bool ShowLabels { get; set; }

		[Display(Name = "Show tick distance", Description = "Ticks from the current price to each level.", Order = 2, GroupName="2. Labels")]
		public bool ShowTickDistance { get; set; }

		[Range(7, 32)]
		[Display(Name = "Label font size", Order = 3, GroupName="2. Labels")]
		public int LabelFontSize { get; set; }

		[Display(Name = "Show bar timer", Description = "On Minute / Second charts: countdown to the bar close next to the forming bar.", Order = 1, GroupName="3. Bar Timer")]
		public bool ShowBarTimer { get; set; }

		[Display(Name = "Position", Description = "Attached to the forming bar, or pinned to a chart corner (shown larger in a corner).", Order = 2, GroupName="3. Bar Timer")]
		public TSBarTimerPosition TimerPosition { get; set; }

		[RefreshProperties(RefreshProperties.All)]
		[Display(Name = "Warning before close", Description = "Warn during the last seconds of the bar: the timer turns orange, with an optional audio alert.", Order = 3, GroupName="3. Bar Timer")]
		public bool TimerWarning { get; set; }

		[Range(1, 3600)]
		[Display(Name = "Warning (seconds)", Description = "How many seconds before the close the warning starts.", Order = 4, GroupName="3. Bar Timer")]
		public int TimerWarningSeconds { get; set; }

		[RefreshProperties(RefreshProperties.All)]
		[Display(Name = "Audio alert", Description = "Play the alert sound once per bar when the warning starts.", Order = 5, GroupName="3. Bar Timer")]
		public bool TimerAudioAlert { get; set; }

		[PropertyEditor("NinjaTrader.Gui.Tools.FilePathPicker", Filter="Sound Files (*.wav)|*.wav")]
		[Display(Name = "Alert sound", Description = "Click ... to pick a .wav (opens in NinjaTrader's sounds folder). A bare file name is also looked up there.", Order = 6, GroupName="3. Bar Timer")]
		public string TimerAlertSound { get; set; }

		[Display(Name = "Show clock", Description = "Live clock to the second, pinned to a chart corner. Works on any chart. If the bar timer is in the same corner, both merge into one card.", Order = 1, GroupName="4. Clock")]
		public bool ShowClock { get; set; }

		[Display(Name = "Position", Order = 2, GroupName="4. Clock")]
		public TSClockPosition ClockPosition { get; set; }

		[Display(Name = "24-hour format", Description = "On = 14:05:09.  Off = 2:05:09 PM.", Order = 3, GroupName="4. Clock")]
		public bool Clock24Hour { get; set; }

		// The 6 level plots - other NinjaScript indicators and order-entry tools can
		// read/plot them as named level lines.
		[Browsable(false), XmlIgnore()] public Series<double> UpBar1   { get { return Values[0]; } }
		[Browsable(false), XmlIgnore()] public Series<double> UpBar2   { get { return Values[1]; } }
		[Browsable(false), XmlIgnore()] public Series<double> UpBar3   { get { return Values[2]; } }
		[Browsable(false), XmlIgnore()] public Series<double> DownBar1 { get { return Values[3]; } }
		[Browsable(false), XmlIgnore()] public Series<double> DownBar2 { get { return Values[4]; } }
		[Browsable(false), XmlIgnore()] public Series<double> DownBar3 { get { return Values[5]; } }
		#endregion
	}
}
