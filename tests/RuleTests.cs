// The rules and error paths the jobs rest on.
using System;
using System.IO;
using System.Linq;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.Indicators.DorleBex;
using Xunit;
using static Helpers;

public class RuleTests
{
	public RuleTests() => At(9, 31, 0);

	[Fact]
	public void SaberSessionStartAndZeroPeriodValues()
	{
		// Bar 2 starts a new day. With the reset its levels sit 2 either side of its own open of
		// 103; without it they follow bar 1's close of 102, 1 above and 3 below.
		ChartHost reset = Chart(20821, 8, 4).With(14, 100, 101, 101, 102).With(15, 103, 104);
		reset.Bars.IsResetOnNewTradingDay = true;
		Assert.Equal("105 - - 101 - -", Levels(Start(reset), 2)); // from the new session's open
		Assert.Equal("103 - - 99 - -", Levels(Start(Chart(20821, 8, 4).With(14, 100, 101, 101, 102).With(15, 103, 104)), 2));
		Assert.Equal("101.25 - - 100.75 - -", Levels(Start(Chart(20821, 0, 0).With(14, 100, 101, 101, 101.25)), 1)); // one tick each
	}

	[Fact]
	public void UniRenkoSessionStartsAndDirection()
	{
		// The bars span three days, so with the reset, bars 3 and 6 each begin a session.
		ChartHost c = Chart(2018, 4, 8).With(14, 100, 101, 101, 102, 102, 103).With(15, 106, 105, 104, 105, 105, 104).With(16, 104, 105);
		c.Bars.IsResetOnNewTradingDay = true;
		TSBarStatus ind = Start(c);
		Assert.Equal("107.25 - - 104.75 - -", Levels(ind, 3)); // session start: the open, one tick beyond
		Assert.Equal("107.25 - - 103.75 - -", Levels(ind, 4)); // after the day's first bar: its own open / close (down)
		Assert.Equal("107.25 - - 103.75 - -", Levels(ind, 5)); // an equal close counts as down
		Assert.Equal("- - - - - -", Levels(ind, 6)); // previous close not above the one before

		ChartHost early = Chart(2018, 4, 8).With(14, 100, 101, 101, 102).With(15, 102, 103);
		early.Bars.IsResetOnNewTradingDay = true;
		Assert.Equal("- - - - - -", Levels(Start(early), 2)); // none before bar 3
	}

	[Fact]
	public void CountdownWrapsPastTheCloseAndShowsHours()
	{
		ChartHost minute = Chart((int) BarsPeriodType.Minute, 1).With(14, 100, 101, 101, 102);
		Start(minute);
		// The bar closed at 9:32:00, so at 9:32:05 the countdown already targets the next close,
		// 55 seconds away.
		At(9, 32, 5);
		Assert.Equal("0:55", Texts(minute.Render())[0]);

		ChartHost twoHours = Chart((int) BarsPeriodType.Minute, 120).With(14, 100, 101, 101, 102);
		Start(twoHours);
		// From 8:29:55, 1:02:05 remains; past an hour, hours are shown too.
		At(8, 29, 55);
		Assert.Equal("1:02:05", Texts(twoHours.Render())[0]);
	}

	[Fact]
	public void AlertOncePerCycleOnlyInRealtimeAndSilentWithoutTheFile()
	{
		string wav = Path.Combine(Path.GetTempPath(), "tsbarstatus-alert.wav");
		File.WriteAllText(wav, "RIFF");
		ChartHost c = Chart((int) BarsPeriodType.Minute, 1).With(14, 100, 101, 101, 102);
		Start(c, "TimerAudioAlert=true", "TimerAlertSound=" + wav);
		At(9, 31, 45);
		// These 40 seconds from 9:31:45 cross the 10-seconds-left mark at 9:31:50 once. The next
		// 40 cross the following bar's mark at 9:32:50.
		c.Run(TimeSpan.FromSeconds(40), false);
		Assert.Equal(new[] { wav }, c.Sounds); // a rooted path, as it is, once
		c.Run(TimeSpan.FromSeconds(40), false);
		Assert.Equal(2, c.Sounds.Count); // the next cycle's warning

		ChartHost historical = Chart((int) BarsPeriodType.Minute, 1).With(14, 100, 101, 101, 102);
		TSBarStatus ind = ChartHost.Create<TSBarStatus>();
		ind.TimerAudioAlert = true;
		ind.TimerAlertSound = wav;
		// Added with false, the indicator plays nothing though the countdown passes its warning.
		historical.Add(ind, false);
		At(9, 31, 45);
		historical.Run(TimeSpan.FromSeconds(40), false);
		Assert.Empty(historical.Sounds);

		ChartHost missing = Chart((int) BarsPeriodType.Minute, 1).With(14, 100, 101, 101, 102);
		// The missing file makes PlaySound throw FileNotFoundException, yet the frames keep
		// coming.
		Start(missing, "TimerAudioAlert=true", "TimerAlertSound=" + wav + ".missing");
		At(9, 31, 45);
		var frames = new System.Collections.Generic.List<string>();
		missing.Drawn += f => frames.Add(string.Join(" ", Texts(f)) + (f.Any(l => l.Contains("r13 #FF8C00FF")) ? " warning" : ""));
		missing.Run(TimeSpan.FromSeconds(10), false);
		Assert.Empty(missing.Sounds);
		Assert.Contains("0:10 to close warning", frames); // the tick whose sound failed still redraws
	}

	[Fact]
	public void TimerStartsOnceAndNotAfterTerminated()
	{
		ChartHost c = Chart((int) BarsPeriodType.Minute, 1).With(14, 100, 101, 101, 102);
		Start(c);
		c.Run(TimeSpan.Zero, false);
		Assert.Single(c.ChartControl.Dispatcher.Timers); // DataLoaded and Realtime both asked

		ChartHost removed = Chart((int) BarsPeriodType.Minute, 1).With(14, 100, 101, 101, 102);
		Start(removed);
		removed.Remove();
		// Remove leaves no timer on the dispatcher.
		Assert.Empty(removed.ChartControl.Dispatcher.Timers);
	}

	[Fact]
	public void LabelTooCloseToThePreviousOneIsSkipped()
	{
		ChartHost c = Chart(20821, 8, 4).With(14, 100, 101, 101, 101.5);
		// At font size 32, ▲ 2 lies too close to ▲ 1 and is dropped, while ▲ 3 is far enough from
		// ▲ 1 to be drawn.
		Start(c, "LevelCount=3", "LabelFontSize=32");
		string[] texts = Texts(c.Render());
		Assert.Contains("▲ 3", texts);
		Assert.DoesNotContain("▲ 2", texts);
	}

	[Fact]
	public void LevelConverterRefusesAnUnknownString()
	{
		TSBarStatusLevelsConverter converter = new TSBarStatusLevelsConverter();
		Assert.Equal(TSBarStatusLevels.Three, converter.ConvertFromString("3"));
		Assert.Equal("3", converter.ConvertToString(TSBarStatusLevels.Three));
		// Only the digit form converts, so a name such as Three throws FormatException.
		Assert.Throws<FormatException>(() => converter.ConvertFromString("Three"));
	}
}
