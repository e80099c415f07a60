using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript.Indicators.DorleBex;

static class Helpers
{
	public static ChartHost Chart(int type, int value, int value2 = 0, double tick = 0.25) =>
		new ChartHost(new BarsPeriod { BarsPeriodType = (BarsPeriodType) type, Value = value, Value2 = value2 }, tick);

	/// <summary>Adds bars (open, close pairs) one minute apart on a day of December 2026.</summary>
	public static ChartHost With(this ChartHost chart, int day, params double[] openClose)
	{
		for (int i = 0; i < openClose.Length; i += 2)
			chart.Bars.Add(new DateTime(2026, 12, day, 9, 31, 0).AddMinutes(i / 2), openClose[i], openClose[i + 1]);
		return chart;
	}

	/// <summary>Creates the indicator, sets properties as the dialog does, and puts it on the chart.</summary>
	public static TSBarStatus Start(ChartHost chart, params string[] settings)
	{
		TSBarStatus indicator = ChartHost.Create<TSBarStatus>();
		foreach (string[] setting in settings.Select(s => s.Split(new[] { '=' }, 2)))
			PropertiesDialog.Set(indicator, setting[0], setting[1]);
		chart.Add(indicator);
		return indicator;
	}

	/// <summary>UpBar1..3 and DownBar1..3 of a bar, "-" where a slot is not valid.</summary>
	public static string Levels(TSBarStatus indicator, int bar) =>
		string.Join(" ", indicator.Values.Select(v => v.IsValidDataPointAt(bar) ? v.GetValueAt(bar).ToString(CultureInfo.InvariantCulture) : "-"));

	public static string[] Texts(List<string> frame) =>
		frame.Where(l => l.StartsWith("DrawText")).Select(l => l.Substring(l.IndexOf('"') + 1).TrimEnd('"')).ToArray();

	/// <summary>Replays as of this time on 14 December 2026.</summary>
	public static void At(int hour, int minute, int second) =>
		Connection.PlaybackConnection = new Connection { Now = new DateTime(2026, 12, 14, hour, minute, second) };
}
