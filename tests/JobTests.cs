// One test a job of shared/JOBS.md, through the stand-in chart as NinjaTrader joins the indicator.
using System;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators.DorleBex;
using Xunit;
using static Helpers;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
	// Every test runs on the playback clock, so none depends on the wall clock unless it says so.
	public JobTests() => At(9, 31, 0);

	/// <summary>
	/// Both bar type IDs must give the same levels. At bar 1, after the up bar that closed at 101,
	/// level 1 sits 1 above that close (102) and 3 below it (98), and each further level steps 1
	/// on.
	/// </summary>
	[Theory]
	[InlineData(20821)]
	[InlineData(20822)]
	public void SaberAndRsrLevelsFollowThePreviousBar(int type)
	{
		TSBarStatus ind = Start(Chart(type, 8, 4).With(14, 100.13, 101, 101, 102, 102, 101, 101, 100), "LevelCount=3");
		Assert.Equal("102.25 103.25 104.25 98.25 97.25 96.25", Levels(ind, 0)); // session start: the open, to the tick
		Assert.Equal("102 103 104 98 97 96", Levels(ind, 1));
		Assert.Equal("103 104 105 99 98 97", Levels(ind, 2));
		Assert.Equal("104 105 106 100 99 98", Levels(ind, 3)); // after a down bar
	}

	[Fact]
	public void NinZaRenkoStepsByValue2()
	{
		// With LevelCount=2, the third slot on each side stays empty, shown as -.
		TSBarStatus ind = Start(Chart(12345, 8, 4).With(14, 100, 101, 101, 102), "LevelCount=2");
		Assert.Equal("102 103 - 98 97 -", Levels(ind, 1));
	}

	[Fact]
	public void UniRenkoContinuesByValueAndReversesByValue2()
	{
		// Bar 0 gets no levels. At bar 1 they sit 1.25 beyond bar 0's close of 101 and its open of
		// 100, and level 2 steps 1 further.
		TSBarStatus ind = Start(Chart(2018, 4, 8).With(14, 100, 101, 101, 102, 102, 100.5, 101, 100), "LevelCount=2");
		Assert.Equal("- - - - - -", Levels(ind, 0));
		Assert.Equal("102.25 103.25 - 98.75 97.75 -", Levels(ind, 1)); // bar 0's own open / close
		Assert.Equal("103.25 104.25 - 99.75 98.75 -", Levels(ind, 2)); // closes rising
		Assert.Equal("102.75 103.75 - 99.25 98.25 -", Levels(ind, 3)); // closes falling
	}

	[Fact]
	public void NumberOfBarsResetsAndSkipsTheOtherSlots()
	{
		ChartHost c = Chart(20821, 8, 4).With(14, 100, 101, 101, 102);
		TSBarStatus ind = Start(c, "LevelCount=2");
		Assert.Equal("102 103 - 98 97 -", Levels(ind, 1));
		// Tick distances are measured from the forming bar's close of 102. At 0.25 a tick, 103 is
		// 4t away and 98 is 16t.
		Assert.Equal(new[] { "▲", "102.00", "0t", "▲ 2", "103.00", "4t", "▼", "98.00", "16t", "▼ 2", "97.00", "20t" }, Texts(c.Render()));
		Assert.Equal(2, c.Render().Count(l => l.EndsWith(" dash")));
	}

	[Fact]
	public void OtherChartsGetANoticeOrTheAttachedCountdown()
	{
		ChartHost range = Chart((int) BarsPeriodType.Range, 4).With(14, 100, 101, 101, 102);
		// A bar type without levels gets empty series and a notice naming its period.
		TSBarStatus ind = Start(range);
		Assert.Equal("- - - - - -", Levels(ind, 1));
		Assert.Contains("This chart is using: 4 Range", Texts(range.Render()));

		ChartHost minute = Chart((int) BarsPeriodType.Minute, 5).With(14, 100, 101, 101, 102);
		Start(minute);
		// At 9:31:00 the 5-minute bar has 1:00 left.
		Assert.Equal(new[] { "1:00", "to close" }, Texts(minute.Render()));
	}

	[Fact]
	public void LevelLinesRunFromTheFormingBarToTheRightEdge()
	{
		ChartHost c = Chart(20821, 8, 4).With(14, 100, 101, 101, 102);
		Start(c, "LevelCount=3", "ShowZones=false", "ShowLabels=false");
		// From the forming bar at x 695 to the edge at 800: two glow lines plus the six level
		// lines of LevelCount=3.
		var lines = c.Render().Where(l => l.StartsWith("DrawLine 695,")).ToList();
		Assert.Equal(8, lines.Count);
		Assert.All(lines, l => Assert.Contains(" 800,", l));
		Assert.Equal(2, lines.Count(l => l.EndsWith("op0.18 w7"))); // glow under level 1
		Assert.Equal(2, lines.Count(l => l.EndsWith("op1 w2")));
		Assert.Equal(2, lines.Count(l => l.EndsWith("op0.75 w1 dash")));
		Assert.Equal(2, lines.Count(l => l.EndsWith("op0.5 w1 dash")));

		// On a fixed scale from 99.5 to 104.5, only the three up levels and the glow under level 1
		// remain.
		c.AutoScale = false;
		c.ChartScale.MinValue = 99.5;
		c.ChartScale.MaxValue = 104.5;
		Assert.Equal(4, c.Render().Count(l => l.StartsWith("DrawLine"))); // the down levels are off the panel

		// Moving ToIndex back 11 bars shifts the forming bar 110 pixels right at the default
		// BarDistance of 10, to 805. That is past the 800 edge, so nothing is drawn.
		c.ChartBars.ToIndex -= 11;
		Assert.Empty(c.Render());
	}

	[Fact]
	public void ZonesFillFromTheCloseToLevelOne()
	{
		ChartHost c = Chart(20821, 8, 4).With(14, 100, 101, 101, 101.5);
		TSBarStatus ind = Start(c, "ZoneOpacity=50");
		var frame = c.Render();
		int up = c.ChartScale.GetYByValue(102), close = c.ChartScale.GetYByValue(101.5), down = c.ChartScale.GetYByValue(98);
		// ZoneOpacity=50 shows as op0.5. Each rectangle is 105 wide, from 695 to 800, and the two
		// meet at the close of 101.5.
		Assert.Contains($"FillRectangle [695,{up} 105x{close - up}] #4682B4FF op0.5", frame);
		Assert.Contains($"FillRectangle [695,{close} 105x{down - close}] #FF8C00FF op0.5", frame);
		ind.ShowZones = false;
		Assert.DoesNotContain(c.Render(), l => l.StartsWith("FillRectangle"));
	}

	[Fact]
	public void TrailStepsThroughPastLevelOneValues()
	{
		ChartHost c = Chart(20821, 8, 4).With(14, 100, 101, 101, 102, 102, 103);
		TSBarStatus ind = Start(c, "ShowTrail=true");
		var frame = c.Render();
		int y102 = c.ChartScale.GetYByValue(102), y103 = c.ChartScale.GetYByValue(103);
		Assert.Equal(4, frame.Count(l => l.EndsWith("op0.35 w1 dash")));
		// Bar 1's level 1 of 102 runs one BarDistance, from 685 to 695. A vertical step at 695
		// then joins it to the forming bar's 103.
		Assert.Contains($"DrawLine 685,{y102} 695,{y102} #4682B4FF op0.35 w1 dash", frame);
		Assert.Contains($"DrawLine 695,{y102} 695,{y103} #4682B4FF op0.35 w1 dash", frame);
		ind.ShowTrail = false;
		Assert.DoesNotContain(c.Render(), l => l.Contains("op0.35"));
	}

	[Fact]
	public void LabelsNameThePriceAndTheTickDistance()
	{
		ChartHost c = Chart(20821, 8, 4).With(14, 100, 101, 101, 101.5);
		TSBarStatus ind = Start(c, "LevelCount=2");
		var frame = c.Render();
		// With the close at 101.5, 102 is 2 ticks away and 97 is 18.
		Assert.Equal(new[] { "▲", "102.00", "2t", "▲ 2", "103.00", "6t", "▼", "98.00", "14t", "▼ 2", "97.00", "18t" }, Texts(frame));
		Assert.Contains(frame, l => l.StartsWith("FillEllipse") && l.EndsWith($",{c.ChartScale.GetYByValue(97)} r3 #FF8C00FF op0.8")); // dot
		ind.ShowTickDistance = false;
		Assert.Equal(new[] { "▲", "102.00", "▲ 2", "103.00", "▼", "98.00", "▼ 2", "97.00" }, Texts(c.Render()));
	}

	[Fact]
	public void BarTimerCountsDownOnTheFormingBarOrInACorner()
	{
		ChartHost c = Chart((int) BarsPeriodType.Minute, 5).With(14, 100, 101, 101, 102);
		TSBarStatus ind = Start(c);
		// At 9:29:55 there are 2:05 left, beyond the warning, so the chip keeps its normal colour.
		At(9, 29, 55);
		var frame = c.Render();
		Assert.Equal(new[] { "2:05", "to close" }, Texts(frame));
		Assert.Contains(frame, l => l.StartsWith("FillEllipse") && l.Contains("r13 #4682B4FF")); // chip
		Assert.Contains(frame, l => l.EndsWith("op0.18 w7")); // tether
		Assert.Contains(frame, l => l.EndsWith("#4682B4FF op0.9 w2")); // progress sweep

		// At 9:31:52 only 8 seconds are left, within the default 10-second warning, so the chip
		// takes the warning colour.
		At(9, 31, 52);
		frame = c.Render();
		Assert.Equal(new[] { "0:08", "to close" }, Texts(frame));
		Assert.Contains(frame, l => l.StartsWith("FillEllipse") && l.Contains("r13 #FF8C00FF")); // warning colour

		ind.TimerPosition = TSBarTimerPosition.TopLeft;
		frame = c.Render();
		// In the top-left corner the card is the first call, at 12,42, and the tether to the bar
		// is gone.
		Assert.StartsWith("FillRoundedRectangle [12,42 ", frame[0]);
		Assert.DoesNotContain(frame, l => l.EndsWith("op0.18 w7"));

		ChartHost waiting = Chart((int) BarsPeriodType.Minute, 5).With(14, 100, 101, 101, 102);
		// An indicator added with false shows this placeholder instead of a countdown.
		waiting.Add(ChartHost.Create<TSBarStatus>(), false);
		Assert.Equal(new[] { "--:--", "waiting for data" }, Texts(waiting.Render()));
	}

	[Fact]
	public void AudioAlertPlaysABareNameFromTheSoundsFolderOnce()
	{
		string dir = Path.Combine(Path.GetTempPath(), "tsbarstatus-install");
		Directory.CreateDirectory(Path.Combine(dir, "sounds"));
		File.WriteAllText(Path.Combine(dir, "sounds", "ding.wav"), "RIFF");
		NinjaTrader.Core.Globals.InstallDir = dir;
		ChartHost c = Chart((int) BarsPeriodType.Minute, 1).With(14, 100, 101, 101, 102);
		Start(c, "TimerAudioAlert=true", "TimerAlertSound=ding.wav");
		At(9, 31, 45);
		// From 9:31:45 the 1-minute bar has 15 seconds left. After 4 seconds 11 remain, still
		// above the 10-second warning; the next 4 seconds cross it.
		c.Run(TimeSpan.FromSeconds(4), false);
		Assert.Empty(c.Sounds);
		c.Run(TimeSpan.FromSeconds(4), false);
		// The bare name is found under InstallDir's sounds folder.
		Assert.Equal(new[] { Path.Combine(dir, "sounds", "ding.wav") }, c.Sounds);
	}

	[Fact]
	public void ClockShowsTheTimeInACornerAndSharesTheTimersCard()
	{
		ChartHost range = Chart((int) BarsPeriodType.Range, 4).With(14, 100, 101, 101, 102);
		TSBarStatus ind = Start(range, "ShowClock=true");
		At(21, 5, 9);
		Assert.Contains("9:05:09 PM", Texts(range.Render()));
		ind.Clock24Hour = true;
		Assert.Contains("21:05:09", Texts(range.Render()));

		ChartHost minute = Chart((int) BarsPeriodType.Minute, 5).With(14, 100, 101, 101, 102);
		Start(minute, "ShowClock=true", "TimerPosition=TopRight", "ClockPosition=TopRight");
		At(9, 30, 0);
		var frame = minute.Render();
		Assert.Equal(new[] { "9:30:00 AM", "2:00", "to close" }, Texts(frame));
		// With timer and clock in one corner, both share a single card, so only one shadow is
		// drawn.
		Assert.Single(frame, l => l.EndsWith("#000000FF op0.5")); // one card's shadow
	}

	[Fact]
	public void LiveRefreshRedrawsEachSecondUntilTerminated()
	{
		Connection.PlaybackConnection = null; // the wall clock, for about a second
		ChartHost c = Chart((int) BarsPeriodType.Minute, 1).With(14, 100, 101, 101, 102);
		Start(c);
		int frames = 0;
		c.Drawn += f => frames++;
		c.Run(TimeSpan.FromSeconds(1.3));
		// At one redraw a second, 1.3 seconds of wall clock give two or three frames, depending on
		// timing.
		Assert.InRange(frames, 2, 3);
		Assert.Single(c.ChartControl.Dispatcher.Timers);
		c.Remove();
		Assert.Empty(c.ChartControl.Dispatcher.Timers);
	}

	[Fact]
	public void PropertiesDialogListsGroupsAndHidesTheSwitchedOffOnes()
	{
		TSBarStatus ind = ChartHost.Create<TSBarStatus>();
		var rows = PropertiesDialog.Rows(ind);
		Assert.Equal("00. Indicator Info / Version = V1.0.0 | November 2026 (read-only)", rows[0]);
		Assert.Equal("00. Indicator Info / Author = Example Studio (Dev) (read-only)", rows[1]);
		Assert.Equal("1. Levels / Number of bars = 1 [1|2|3]", rows[2]);
		Assert.Contains("1. Levels / Zone opacity (%) = 8 (0..100)", rows);
		Assert.Equal("4. Clock / 24-hour format = False", rows.Last());
		Assert.Contains("3. Bar Timer / Warning (seconds) = 10 (1..3600)", rows);
		Assert.DoesNotContain(rows, r => r.Contains("Alert sound"));

		PropertiesDialog.Set(ind, "LevelCount", "2");
		Assert.Equal(TSBarStatusLevels.Two, ind.LevelCount);
		Assert.Throws<ArgumentOutOfRangeException>(() => PropertiesDialog.Set(ind, "ZoneOpacity", "101"));
		ind.TimerAudioAlert = true;
		Assert.Contains(PropertiesDialog.Rows(ind), r => r.Contains("Alert sound"));
		// Turning TimerWarning off also hides the rows that depend on it.
		ind.TimerWarning = false;
		Assert.DoesNotContain(PropertiesDialog.Rows(ind), r => r.Contains("Warning (seconds)") || r.Contains("Audio alert") || r.Contains("Alert sound"));
	}

	[Fact]
	public void SeriesHoldThePlottedLevelsAndBarCloseIsSwitched()
	{
		TSBarStatus ind = Start(Chart(20821, 8, 4).With(14, 100, 101, 101, 102), "LevelCount=3", "Calculate=OnBarClose");
		// The indicator replaces the OnBarClose setting with OnPriceChange.
		Assert.Equal(Calculate.OnPriceChange, ind.Calculate);
		Assert.Equal(new double[] { 102, 103, 104, 98, 97, 96 },
			new[] { ind.UpBar1, ind.UpBar2, ind.UpBar3, ind.DownBar1, ind.DownBar2, ind.DownBar3 }.Select(s => s.GetValueAt(1)));
	}

	[Fact]
	public void DrawingSurvivesANewRenderTargetAndPrintsAnErrorOnce()
	{
		ChartHost c = Chart(20821, 8, 4).With(14, 100, 101, 101, 102);
		Start(c);
		var good = c.Render();
		// The frame matches, so the brushes were rebuilt for the announced target.
		c.NewRenderTarget();
		Assert.Equal(good, c.Render());

		c.NewRenderTarget(false); // brushes of the old target fail once, then are rebuilt
		c.Render();
		Assert.Equal(good, c.Render());
		c.NewRenderTarget(false);
		c.Render();
		// On each unannounced target the first render fails in RenderTarget.Record's check for a
		// brush made on another target. The message is printed only the first time.
		Assert.Equal(new[] { "TSBarStatus render error: the brush was made on another render target" }, c.Printed);
	}
}
