#region Using declarations
using System;
using System.ComponentModel;
using System.Globalization;
using NinjaTrader.NinjaScript;
#endregion

// This namespace holds Indicators in this folder and is required. Do not change it.
namespace NinjaTrader.NinjaScript.Indicators.DorleBex
{
	// How many upcoming bars get levels on each side. NumberOfBars casts it to 1..3.
	public enum TSBarStatusLevels
	{
		One = 1,
		Two = 2,
		Three = 3
	}

	// Where the bar timer is drawn: on the forming bar, or as a card in a chart corner.
	public enum TSBarTimerPosition
	{
		AttachedToBar,
		TopLeft,
		TopRight,
		BottomLeft,
		BottomRight
	}

	// The clock always sits in a corner.
	public enum TSClockPosition
	{
		TopLeft,
		TopRight,
		BottomLeft,
		BottomRight
	}

	/// <summary>
	/// Shows Number of bars as a dropdown of strings, one per level count, and converts a picked
	/// string back to the level.
	/// </summary>
	public class TSBarStatusLevelsConverter : TypeConverter
	{
		private static readonly string[] names = { "1", "2", "3" };

		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{ return true; }

		// Only the listed counts can be picked.
		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{ return true; }

		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{ return new StandardValuesCollection(names); }

		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{ return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType); }

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{ return destinationType == typeof(string) || base.CanConvertTo(context, destinationType); }

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			string text = value as string;
			if (text == null)
				return base.ConvertFrom(context, culture, value);

			// A string that is not in the list is refused rather than guessed at.
			int index = Array.IndexOf(names, text.Trim());
			if (index < 0)
				throw new FormatException("Number of bars must be one of " + string.Join(", ", names) + ": " + text);
			return (TSBarStatusLevels) (index + 1);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string) && value is TSBarStatusLevels)
				return names[Math.Max(1, Math.Min(3, (int) value)) - 1];
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}

	/// <summary>
	/// Lists the indicator's properties for the properties dialog, leaving out the ones whose switch
	/// is off: Warning (seconds), Audio alert and Alert sound while "Warning before close" is off,
	/// and Alert sound while "Audio alert" is off. TimerWarning and TimerAudioAlert carry
	/// RefreshProperties.All, so the dialog asks again when either changes.
	/// </summary>
	public class TSBarStatusPropertyConverter : IndicatorBaseConverter
	{
		public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object component, Attribute[] attrs)
		{
			PropertyDescriptorCollection properties = base.GetProperties(context, component, attrs);
			TSBarStatus indicator = component as TSBarStatus;
			if (indicator == null)
				return properties;

			// The collection handed back may be read-only, so the shown ones are copied out.
			PropertyDescriptorCollection shown = new PropertyDescriptorCollection(null);
			foreach (PropertyDescriptor property in properties)
			{
				bool hidden = (!indicator.TimerWarning && (property.Name == "TimerWarningSeconds" || property.Name == "TimerAudioAlert"))
					|| ((!indicator.TimerWarning || !indicator.TimerAudioAlert) && property.Name == "TimerAlertSound");
				if (!hidden)
					shown.Add(property);
			}
			return shown;
		}

		public override bool GetPropertiesSupported(ITypeDescriptorContext context)
		{ return true; }
	}
}
