// Plain stand-in for the Android framework (Mono.Android): Android.Graphics (+ Drawables),
// Android.Text (+ Style, Method, Util), so the app compiles and runs on machines without Android.
// Nothing is rendered: drawables, paints and layouts only keep the values given to them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Content.Res;
using Android.Graphics;
using Android.Runtime;
using Java.Lang;

namespace Android.Graphics
{
	public struct Color : IEquatable<Color>
	{
		public byte A;
		public byte R;
		public byte G;
		public byte B;

		public Color(int r, int g, int b) : this(r, g, b, 255) { }
		public Color(int r, int g, int b, int a) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
		public Color(int argb) { A = (byte)(argb >> 24); R = (byte)(argb >> 16); G = (byte)(argb >> 8); B = (byte)argb; }

		public static Color Transparent => new Color(0);
		public static Color Black => new Color(0, 0, 0);
		public static Color White => new Color(255, 255, 255);
		public static Color Gray => new Color(0x88, 0x88, 0x88);
		public static Color Red => new Color(255, 0, 0);

		public static Color Argb(int alpha, int red, int green, int blue) => new Color(red, green, blue, alpha);
		public static Color Rgb(int red, int green, int blue) => new Color(red, green, blue);

		// #RGB, #ARGB, #RRGGBB or #AARRGGBB.
		public static Color ParseColor(string text)
		{
			// This stub accepts 3- and 4-digit forms and makes the '#' optional, so "#F80" doubles
			// each digit to FF8800 and gets full alpha. It throws a .NET FormatException for other
			// text. Android takes only #RRGGBB, #AARRGGBB or a colour name, and throws
			// IllegalArgumentException for anything else.
			var hex = text.Trim().TrimStart('#');
			if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
			var value = Convert.ToUInt32(hex, 16);
			if (hex.Length == 6) value |= 0xFF000000;
			return new Color(unchecked((int)value));
		}

		public int ToArgb() => (A << 24) | (R << 16) | (G << 8) | B;
		public static implicit operator int(Color c) => c.ToArgb();
		public bool Equals(Color other) => ToArgb() == other.ToArgb();
		public override bool Equals(object obj) => obj is Color c && Equals(c);
		public override int GetHashCode() => ToArgb();
		public static bool operator ==(Color a, Color b) => a.Equals(b);
		public static bool operator !=(Color a, Color b) => !a.Equals(b);
		public override string ToString() => "#" + ToArgb().ToString("X8");
	}

	public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }

	public class Typeface : Java.Lang.Object
	{
		internal Typeface(string name, TypefaceStyle style) { Name = name; Style = style; }
		internal string Name { get; }
		public TypefaceStyle Style { get; }
		public bool IsBold => (Style & TypefaceStyle.Bold) != 0;
		public bool IsItalic => (Style & TypefaceStyle.Italic) != 0;

		public static readonly Typeface Default = new Typeface("sans-serif", TypefaceStyle.Normal);
		public static readonly Typeface DefaultBold = new Typeface("sans-serif", TypefaceStyle.Bold);

		// Keeps the asset path as the face's name; the font file is not read.
		public static Typeface CreateFromAsset(AssetManager mgr, string path) => new Typeface(path, TypefaceStyle.Normal);
		public static Typeface Create(Typeface family, TypefaceStyle style) => new Typeface(family?.Name ?? "sans-serif", style);
		public static Typeface Create(string familyName, TypefaceStyle style) => new Typeface(familyName ?? "sans-serif", style);
		public override string ToString() => Name;
	}

	public class Xfermode : Java.Lang.Object { }

	public class PorterDuff : Java.Lang.Object
	{
		public enum Mode { Clear, Src, Dst, SrcOver, DstOver, SrcIn, DstIn, SrcOut, DstOut, SrcAtop, DstAtop, Xor, Darken, Lighten, Multiply, Screen, Add, Overlay }
	}

	public class PorterDuffXfermode : Xfermode
	{
		public PorterDuffXfermode(PorterDuff.Mode mode) { Mode = mode; }
		internal PorterDuff.Mode Mode { get; }
	}

	public class Paint : Java.Lang.Object
	{
		public class FontMetricsInt : Java.Lang.Object
		{
			public int Ascent { get; set; }
			public int Bottom { get; set; }
			public int Descent { get; set; }
			public int Leading { get; set; }
			public int Top { get; set; }
		}

		Typeface _typeface;
		Xfermode _xfermode;

		public Paint() { }

		public bool FakeBoldText { get; set; }
		public float TextSkewX { get; set; }
		public float TextSize { get; set; } = 28f;
		public Color Color { get; set; } = Color.Black;
		public Typeface Typeface => _typeface;

		public Typeface SetTypeface(Typeface typeface) { _typeface = typeface; return typeface; }
		public Xfermode SetXfermode(Xfermode xfermode) { _xfermode = xfermode; return xfermode; }

		// A plain estimate: half the text size per character.
		public float MeasureText(string text) => (text ?? "").Length * TextSize * 0.5f;

		public int GetFontMetricsInt(FontMetricsInt metrics)
		{
			var size = (int)TextSize;
			if (metrics != null)
			{
				// These values are fixed fractions of the text size and do not depend on the
				// typeface. Android reads the metrics from the font.
				metrics.Top = -(int)(size * 1.06f); metrics.Ascent = -(int)(size * 0.93f);
				metrics.Descent = (int)(size * 0.24f); metrics.Bottom = (int)(size * 0.27f); metrics.Leading = 0;
			}
			return (int)(size * 1.17f);
		}
	}

	public class Bitmap : Java.Lang.Object
	{
		public enum Config { Alpha8, Rgb565, Argb4444, Argb8888 }

		Bitmap(int width, int height, Config config) { Width = width; Height = height; BitmapConfig = config; }
		public int Width { get; }
		public int Height { get; }
		internal Config BitmapConfig { get; }
		public bool IsRecycled { get; private set; }

		/// <summary>
		/// This stub accepts zero or negative sizes and allocates no pixels. Android throws
		/// IllegalArgumentException when the width or height is not positive.
		/// </summary>
		public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(width, height, config);
		public void Recycle() => IsRecycled = true;
	}

	public class Canvas : Java.Lang.Object
	{
		public Canvas() { }
		public Canvas(Bitmap bitmap) { Bitmap = bitmap; }
		internal Bitmap Bitmap { get; }
		public int Width => Bitmap?.Width ?? 0;
		public int Height => Bitmap?.Height ?? 0;
		public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint) { }
		public void DrawColor(Color color, PorterDuff.Mode mode) { }
	}
}

namespace Android.Graphics.Drawables
{
	public abstract class Drawable : Java.Lang.Object
	{
		int _left, _top, _right, _bottom;

		public virtual int IntrinsicWidth => -1;
		public virtual int IntrinsicHeight => -1;
		internal Color? ColorFilter { get; private set; }

		public void SetBounds(int left, int top, int right, int bottom) { _left = left; _top = top; _right = right; _bottom = bottom; }
		public virtual void Draw(Canvas canvas) { }
		/// <summary>
		/// The mode is dropped and only the colour is kept, whereas Android applies the colour
		/// using the given blend mode.
		/// </summary>
		public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = color;
		public void ClearColorFilter() => ColorFilter = null;
	}

	public class ColorDrawable : Drawable
	{
		public ColorDrawable() { }
		public ColorDrawable(Color color) { Color = color; }
		public Color Color { get; set; }
		public override string ToString() => Color.ToString();
	}

	public class BitmapDrawable : Drawable
	{
		public BitmapDrawable() { }
		public BitmapDrawable(Resources res, Bitmap bitmap) { Bitmap = bitmap; }
		public Bitmap Bitmap { get; }
		public override string ToString() => "bitmap";
	}

	// A drawable named by a resource: it knows its name, which ToString gives.
	internal sealed class ResourceDrawable : Drawable
	{
		readonly string _name;
		readonly int _size;
		public ResourceDrawable(string name, int size) { _name = name; _size = size; }
		public override int IntrinsicWidth => _size;
		public override int IntrinsicHeight => _size;
		public override string ToString() => _name;
	}
}

namespace Android.Text
{
	using Android.Text.Style;

	public enum SpanTypes { InclusiveExclusive = 17, InclusiveInclusive = 18, ExclusiveExclusive = 33, ExclusiveInclusive = 34 }

	[Flags]
	public enum InputTypes
	{
		Null = 0,
		ClassText = 1,
		ClassNumber = 2,
		ClassPhone = 3,
		MaskClass = 0xf,
		NumberVariationPassword = 0x10,
		TextVariationUri = 0x10,
		TextVariationEmailAddress = 0x20,
		TextVariationPersonName = 0x60,
		TextVariationPassword = 0x80,
		TextVariationVisiblePassword = 0x90,
		TextFlagCapSentences = 0x4000,
		TextFlagMultiLine = 0x20000,
		TextFlagNoSuggestions = 0x80000,
	}

	public interface ISpanned : ICharSequence { }

	public interface IEditable : ICharSequence { }

	// Text with spans (styles) attached to ranges; only the text is ever shown.
	public class SpannableString : Java.Lang.Object, ISpanned
	{
		internal sealed class Span { public Java.Lang.Object What; public int Start, End; public SpanTypes Flags; }

		readonly string _text;
		internal readonly List<Span> Spans = new List<Span>();

		public SpannableString(string source) { _text = source ?? ""; }
		public SpannableString(ICharSequence source)
		{
			_text = source?.ToString() ?? "";
			if (source is SpannableString s) Spans.AddRange(s.Spans.Select(x => new Span { What = x.What, Start = x.Start, End = x.End, Flags = x.Flags }));
		}

		public int Length() => _text.Length;
		public char CharAt(int index) => _text[index];

		public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags)
		{
			// This stub throws .NET's IndexOutOfRangeException, where Android throws
			// IndexOutOfBoundsException.
			if (start < 0 || end > _text.Length || start > end) throw new IndexOutOfRangeException($"span {start}..{end} of length {_text.Length}");
			Spans.RemoveAll(s => s.What == what);
			Spans.Add(new Span { What = what, Start = start, End = end, Flags = flags });
		}

		public void RemoveSpan(Java.Lang.Object what) => Spans.RemoveAll(s => s.What == what);
		public override string ToString() => _text;
	}

	public static class TextUtils
	{
		public static bool IsEmpty(string str) => string.IsNullOrEmpty(str);

		// Joins the pieces, keeping each piece's spans.
		public static ICharSequence ConcatFormatted(params ICharSequence[] text)
		{
			// This stub always returns a SpannableString. Android's concat returns a plain string
			// when no piece carries spans.
			var all = string.Concat(text.Select(t => t?.ToString() ?? ""));
			var result = new SpannableString(all);
			var offset = 0;
			foreach (var piece in text)
			{
				if (piece is SpannableString s)
					foreach (var span in s.Spans) result.Spans.Add(new SpannableString.Span { What = span.What, Start = span.Start + offset, End = span.End + offset, Flags = span.Flags });
				offset += piece?.Length() ?? 0;
			}
			return result;
		}
	}

	public class TextChangedEventArgs : EventArgs
	{
		public TextChangedEventArgs(ICharSequence text, int start, int beforeCount, int afterCount)
		{ Text = text; Start = start; BeforeCount = beforeCount; AfterCount = afterCount; }
		public ICharSequence Text { get; }
		public int Start { get; }
		public int BeforeCount { get; }
		public int AfterCount { get; }
	}

	public class AfterTextChangedEventArgs : EventArgs
	{
		public AfterTextChangedEventArgs(IEditable editable) { Editable = editable; }
		public IEditable Editable { get; }
	}

	internal sealed class EditableText : Java.Lang.Object, IEditable
	{
		readonly string _text;
		public EditableText(string text) { _text = text ?? ""; }
		public int Length() => _text.Length;
		public char CharAt(int index) => _text[index];
		public override string ToString() => _text;
	}

	public class TextPaint : Android.Graphics.Paint
	{
		public TextPaint() { }
	}

	public abstract class Layout : Java.Lang.Object
	{
		public enum Alignment { AlignNormal, AlignOpposite, AlignCenter }

		protected Layout(ICharSequence text, TextPaint paint, int width, Alignment align, float spacingMult, float spacingAdd)
		{ Text = text; Paint = paint; Width = width; }

		public ICharSequence Text { get; protected set; }
		public TextPaint Paint { get; protected set; }
		public int Width { get; protected set; }
		public virtual void Draw(Android.Graphics.Canvas canvas) { }
	}

	public class BoringLayout : Layout
	{
		public class Metrics : Android.Graphics.Paint.FontMetricsInt
		{
			public int Width { get; set; }
		}

		public BoringLayout(ICharSequence source, TextPaint paint, int outerWidth, Alignment align, float spacingMult, float spacingAdd, Metrics metrics, bool includePad)
			: base(source, paint, outerWidth, align, spacingMult, spacingAdd) { }

		public BoringLayout ReplaceOrMake(ICharSequence source, TextPaint paint, int outerWidth, Alignment align, float spacingMult, float spacingAdd, Metrics metrics, bool includePad)
		{
			Text = source; Paint = paint; Width = outerWidth;
			return this;
		}
	}
}

namespace Android.Text.Style
{
	public abstract class CharacterStyle : Java.Lang.Object
	{
		public abstract void UpdateDrawState(TextPaint tp);
	}

	public abstract class MetricAffectingSpan : CharacterStyle
	{
		protected MetricAffectingSpan() { }
		public abstract void UpdateMeasureState(TextPaint p);
	}

	public class ForegroundColorSpan : CharacterStyle
	{
		public ForegroundColorSpan(Color color) { ForegroundColor = color; }
		public Color ForegroundColor { get; }
		public override void UpdateDrawState(TextPaint tp) => tp.Color = ForegroundColor;
	}
}

namespace Android.Text.Method
{
	public interface ITransformationMethod : IJavaObject { }
}

namespace Android.Text.Util
{
	public static class Linkify { }
}
