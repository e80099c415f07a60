// The start: plays NinjaTrader's part through the stand-in chart of stubs/. It reads a bars file, makes
// the indicator, applies the settings as the properties dialog does, lists the dialog, runs the indicator
// on the chart, prints each bar's levels and one drawn frame, optionally stays in Realtime for a while,
// and removes the indicator.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.Indicators.DorleBex;

static class Program
{
	/// <summary>
	/// The bracketed flags are optional and may come in any order. Each Property=Value is passed as
	/// it stands to PropertiesDialog.Set once the indicator exists.
	/// </summary>
	const string Usage = "usage: BARS.csv [--period TYPE|ID] [--value N] [--value2 N] [--tick X] [--reset] "
		+ "[--live SECONDS] [--replay \"yyyy-MM-dd HH:mm:ss\"] [Property=Value ...]";
	/// <summary>
	/// Numbers and times are parsed and printed with the invariant culture, so 100.25 reads the
	/// same on any locale.
	/// </summary>
	static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	static int Main(string[] args)
	{
		try
		{
			Run(args);
			return 0;
		}
		catch (Exception e)
		{
			// Every failure ends here, from a bad flag to a malformed bars line: the innermost
			// exception's message goes to stderr and the exit code is 1.
			Console.Error.WriteLine("error: " + e.GetBaseException().Message);
			return 1;
		}
	}

	static void Run(string[] args)
	{
		BarsPeriod period = new BarsPeriod { BarsPeriodType = BarsPeriodType.Minute, Value = 1 };
		double tick = 0.25;
		bool reset = false;
		int live = 0;
		DateTime? replay = null;
		string file = null;
		List<string[]> settings = new List<string[]>();
		for (int i = 0; i < args.Length; i++)
		{
			string arg = args[i];
			// Next consumes the following argument by advancing the shared loop index, so a flag's
			// value is never taken again as a file or setting. A flag given last throws.
			string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("missing value after " + arg);
			switch (arg)
			{
				// Enum.Parse accepts a name, case-insensitively, or a number, so an ID such as
				// 20821 yields a bar type the enum does not name.
				case "--period": period.BarsPeriodType = (BarsPeriodType) Enum.Parse(typeof(BarsPeriodType), Next(), true); break;
				case "--value": period.Value = int.Parse(Next(), Inv); break;
				case "--value2": period.Value2 = int.Parse(Next(), Inv); break;
				case "--tick": tick = double.Parse(Next(), Inv); break;
				case "--reset": reset = true; break;
				case "--live": live = int.Parse(Next(), Inv); break;
				case "--replay": replay = DateTime.ParseExact(Next(), "yyyy-MM-dd HH:mm:ss", Inv); break;
				default:
					// An unknown --flag always fails. A second bare argument fails once the file
					// is known, while Property=Value settings may come before or after it.
					if (arg.StartsWith("--") || (file != null && !arg.Contains("=")))
						throw new ArgumentException("unknown argument " + arg + "\n" + Usage);
					if (arg.Contains("="))
						settings.Add(arg.Split(new[] { '=' }, 2));
					else
						file = arg;
					break;
			}
		}
		if (file == null)
			throw new ArgumentException(Usage);

		ChartHost chart = new ChartHost(period, tick);
		chart.Bars.IsResetOnNewTradingDay = reset;
		int lineNo = 0;
		foreach (string line in File.ReadAllLines(file))
		{
			lineNo++;
			// Blank lines are skipped but still counted, so the line number in an error matches
			// the file.
			if (line.Trim().Length == 0)
				continue;
			string[] f = line.Split(',');
			// A line needs exactly three fields, with the time in the same pattern as --replay.
			if (f.Length != 3 || !DateTime.TryParseExact(f[0].Trim(), "yyyy-MM-dd HH:mm:ss", Inv, DateTimeStyles.None, out DateTime time)
				|| !double.TryParse(f[1], NumberStyles.Float, Inv, out double open) || !double.TryParse(f[2], NumberStyles.Float, Inv, out double close))
				throw new FormatException(file + " line " + lineNo + ": expected time,open,close: " + line);
			chart.Bars.Add(time, open, close);
		}
		// With --replay, the playback connection's fixed Now replaces the wall clock, and the
		// Drawn handler below prints that time as well.
		if (replay != null)
			Connection.PlaybackConnection = new Connection { Now = replay.Value };

		TSBarStatus indicator = ChartHost.Create<TSBarStatus>();
		foreach (string[] setting in settings)
			PropertiesDialog.Set(indicator, setting[0].Trim(), setting[1]);
		Console.WriteLine("Properties:");
		foreach (string row in PropertiesDialog.Rows(indicator))
			Console.WriteLine("  " + row);

		chart.Add(indicator);
		MasterInstrument mi = chart.Instrument.MasterInstrument;
		Console.WriteLine("Bars (" + period + "): time, open, close, UpBar1..3, DownBar1..3");
		// A level the indicator left unset for bar i prints as a blank column instead of failing
		// in GetValueAt.
		for (int i = 0; i < chart.Bars.Count; i++)
			Console.WriteLine("  " + chart.Bars.GetTime(i).ToString("yyyy-MM-dd HH:mm:ss", Inv) + "  "
				+ string.Join(" ", new[] { chart.Bars.GetOpen(i), chart.Bars.GetClose(i) }.Select(v => mi.FormatPrice(v, true).PadLeft(9))) + "  "
				+ string.Join(" ", indicator.Values.Select(v => (v.IsValidDataPointAt(i) ? mi.FormatPrice(v.GetValueAt(i), true) : "").PadLeft(9))));

		Console.WriteLine("Frame:");
		foreach (string call in chart.Render())
			Console.WriteLine("  " + call);

		if (live > 0)
		{
			Console.WriteLine("Realtime for " + live + " s:");
			// Only the DrawText calls of a frame are printed, each cut at its first quote so that
			// just the quoted text shows.
			chart.Drawn += frame => Console.WriteLine("  " + (replay != null ? Connection.PlaybackConnection.Now : DateTime.Now).ToString("HH:mm:ss", Inv) + "  "
				+ string.Join(" | ", frame.Where(c => c.StartsWith("DrawText")).Select(c => c.Substring(c.IndexOf('"')))));
			chart.SoundPlayed += path => Console.WriteLine("  sound: " + path);
			chart.Run(TimeSpan.FromSeconds(live));
		}
		chart.Remove();
		Console.WriteLine("Removed.");
	}
}
