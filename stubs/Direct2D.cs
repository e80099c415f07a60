// Stand-in for the Direct2D / DirectWrite renderer (SharpDX.Direct2D1, SharpDX.DirectWrite) that
// NinjaTrader charts draw with. It draws nothing: the render target records each call as one readable
// line (what, where, colour, opacity, width, dash, text), so a frame can be printed and read. Like
// Direct2D it refuses a brush that is disposed or made on another render target. Text is measured
// from its length and the font's size.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SharpDX.Direct2D1
{
	public class Factory { }

	public class RenderTarget
	{
		public List<string> Calls { get; } = new List<string>();

		public void DrawLine(Vector2 from, Vector2 to, Brush brush, float width = 1f, StrokeStyle style = null)
			=> Record("DrawLine", P(from) + " " + P(to), brush, width, style);
		public void FillRectangle(RectangleF rect, Brush brush) => Record("FillRectangle", R(rect), brush);
		/// <summary>
		/// Only the rectangle is recorded. The corner radii, which Direct2D uses to round the
		/// corners, leave no trace.
		/// </summary>
		public void FillRoundedRectangle(RoundedRectangle rect, Brush brush) => Record("FillRoundedRectangle", R(rect.Rect), brush);
		public void DrawRoundedRectangle(RoundedRectangle rect, Brush brush, float width) => Record("DrawRoundedRectangle", R(rect.Rect), brush, width);
		public void FillEllipse(Ellipse ellipse, Brush brush) => Record("FillEllipse", P(ellipse.Point) + " r" + F(ellipse.RadiusX), brush);
		public void DrawEllipse(Ellipse ellipse, Brush brush, float width) => Record("DrawEllipse", P(ellipse.Point) + " r" + F(ellipse.RadiusX), brush, width);
		public void DrawTextLayout(Vector2 origin, DirectWrite.TextLayout layout, Brush brush)
			=> Record("DrawText", P(origin), brush, null, null, layout.Text);

		private void Record(string what, string where, Brush brush, float? width = null, StrokeStyle style = null, string text = null)
		{
			if (brush.IsDisposed)
				throw new ObjectDisposedException("brush");
			if (brush.Target != this)
				throw new InvalidOperationException("the brush was made on another render target");
			Color c = ((SolidColorBrush) brush).Color;
			string line = string.Format("{0} {1} #{2:X2}{3:X2}{4:X2}{5:X2} op{6}", what, where, c.R, c.G, c.B, c.A, F(brush.Opacity));
			if (width != null)
				line += " w" + F(width.Value);
			if (style != null)
				line += " " + style.Properties.DashStyle.ToString().ToLowerInvariant();
			if (text != null)
				line += " \"" + text + "\"";
			Calls.Add(line);
		}

		private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
		private static string P(Vector2 p) => F(p.X) + "," + F(p.Y);
		private static string R(RectangleF r) => "[" + F(r.X) + "," + F(r.Y) + " " + F(r.Width) + "x" + F(r.Height) + "]";
	}

	public abstract class Brush : IDisposable
	{
		protected Brush(RenderTarget target) { Target = target; }
		public RenderTarget Target { get; }
		public float Opacity { get; set; } = 1f;
		public bool IsDisposed { get; private set; }
		/// <summary>
		/// Dispose only sets the flag here, whereas SharpDX's Dispose releases the native brush.
		/// </summary>
		public void Dispose() => IsDisposed = true;
	}

	public class SolidColorBrush : Brush
	{
		public SolidColorBrush(RenderTarget target, Color color) : base(target) { Color = color; }
		public Color Color { get; }
	}

	/// <summary>
	/// Direct2D's dash styles also include DashDot, DashDotDot and Custom, which this stub lacks.
	/// </summary>
	public enum DashStyle { Solid, Dash, Dot }
	public enum CapStyle { Flat, Square, Round }

	public struct StrokeStyleProperties
	{
		public DashStyle DashStyle { get; set; }
		public CapStyle DashCap { get; set; }
	}

	public class StrokeStyle : IDisposable
	{
		public StrokeStyle(Factory factory, StrokeStyleProperties properties) { Properties = properties; }
		public StrokeStyleProperties Properties { get; }
		public void Dispose() { }
	}

	public struct RoundedRectangle
	{
		public RectangleF Rect { get; set; }
		public float RadiusX { get; set; }
		public float RadiusY { get; set; }
	}

	public struct Ellipse
	{
		public Ellipse(Vector2 point, float radiusX, float radiusY) { Point = point; RadiusX = radiusX; RadiusY = radiusY; }
		public Vector2 Point { get; }
		public float RadiusX { get; }
		public float RadiusY { get; }
	}
}

namespace SharpDX.DirectWrite
{
	public class Factory { }

	public enum FontWeight { Normal = 400, SemiBold = 600, Bold = 700 }
	public enum FontStyle { Normal, Italic }

	public class TextFormat : IDisposable
	{
		/// <summary>
		/// Only the size is kept. DirectWrite's TextFormat also applies the family, weight and
		/// style, which this stub ignores.
		/// </summary>
		public TextFormat(Factory factory, string family, FontWeight weight, FontStyle style, float size) { FontSize = size; }
		public float FontSize { get; }
		public void Dispose() { }
	}

	public struct TextMetrics
	{
		public float Width { get; set; }
		public float Height { get; set; }
	}

	public class TextLayout : IDisposable
	{
		public TextLayout(Factory factory, string text, TextFormat format, float maxWidth, float maxHeight)
		{
			Text = text;
			Metrics = new TextMetrics { Width = Math.Min(maxWidth, text.Length * format.FontSize * 0.5f), Height = format.FontSize * 1.33f };
		}

		public string Text { get; }
		public TextMetrics Metrics { get; }
		public void Dispose() { }
	}
}
