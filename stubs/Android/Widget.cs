// Plain stand-in for the Android framework (Mono.Android): Android.Widget, so the app compiles and
// runs on machines without Android. Widgets keep their state (text, selection, checked, adapter
// rows) and raise the app's events; list views hold one child per adapter row, built by GetView.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Java.Lang;

namespace Android.Widget
{
	public enum Orientation { Horizontal = 0, Vertical = 1 }

	public enum ChoiceMode { None = 0, Single = 1, Multiple = 2, MultipleModal = 3 }

	public enum ToastLength { Short = 0, Long = 1 }

	public interface ICheckable : IJavaObject
	{
		bool Checked { get; set; }
		void Toggle();
	}

	public interface ISectionIndexer : IJavaObject
	{
		int GetPositionForSection(int sectionIndex);
		int GetSectionForPosition(int position);
		Java.Lang.Object[] GetSections();
	}

	public interface IAdapter : IJavaObject
	{
		int Count { get; }
		bool HasStableIds { get; }
		bool IsEmpty { get; }
		int ViewTypeCount { get; }
		Java.Lang.Object GetItem(int position);
		long GetItemId(int position);
		int GetItemViewType(int position);
		View GetView(int position, View convertView, ViewGroup parent);
		void RegisterDataSetObserver(DataSetObserver observer);
		void UnregisterDataSetObserver(DataSetObserver observer);
	}

	public interface IListAdapter : IAdapter
	{
		bool AreAllItemsEnabled();
		bool IsEnabled(int position);
	}

	public interface ISpinnerAdapter : IAdapter
	{
		View GetDropDownView(int position, View convertView, ViewGroup parent);
	}

	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
	{
		readonly DataSetObservable _observable = new DataSetObservable();

		protected BaseAdapter() { }

		public abstract int Count { get; }
		public abstract Java.Lang.Object GetItem(int position);
		public abstract long GetItemId(int position);
		public abstract View GetView(int position, View convertView, ViewGroup parent);

		public virtual bool HasStableIds => false;
		public virtual bool IsEmpty => Count == 0;
		public virtual int ViewTypeCount => 1;
		public virtual int GetItemViewType(int position) => 0;
		public virtual bool AreAllItemsEnabled() => true;
		public virtual bool IsEnabled(int position) => true;
		public virtual View GetDropDownView(int position, View convertView, ViewGroup parent) => GetView(position, convertView, parent);

		public virtual void RegisterDataSetObserver(DataSetObserver observer) => _observable.RegisterObserver(observer);
		public virtual void UnregisterDataSetObserver(DataSetObserver observer) => _observable.UnregisterObserver(observer);
		public void NotifyDataSetChanged() => _observable.NotifyChanged();
		public void NotifyDataSetInvalidated() => _observable.NotifyInvalidated();
	}

	public class ArrayAdapter : BaseAdapter
	{
		readonly Context _context;
		readonly int _resource;
		readonly int _textViewResourceId;
		internal readonly List<object> Items;

		internal ArrayAdapter(Context context, int resource, int textViewResourceId, IEnumerable<object> items)
		{
			_context = context; _resource = resource; _textViewResourceId = textViewResourceId;
			Items = items?.ToList() ?? new List<object>();
		}

		public Context Context => _context;
		public override int Count => Items.Count;
		public override Java.Lang.Object GetItem(int position) => Items[position] as Java.Lang.Object ?? new Java.Lang.String(Items[position]?.ToString());
		public override long GetItemId(int position) => position;
		public void Clear() { Items.Clear(); NotifyDataSetChanged(); }

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			var view = convertView ?? Inflater.InflateOrFramework(_context, _resource, parent);
			var text = _textViewResourceId == 0 ? view as TextView : view.FindViewById<TextView>(_textViewResourceId);
			if (text == null) throw new InvalidOperationException("ArrayAdapter requires the resource ID to be a TextView");
			text.Text = Items[position]?.ToString();
			return view;
		}
	}

	public class ArrayAdapter<T> : ArrayAdapter
	{
		public ArrayAdapter(Context context, int textViewResourceId) : base(context, textViewResourceId, 0, null) { }
		public ArrayAdapter(Context context, int resource, int textViewResourceId) : base(context, resource, textViewResourceId, null) { }
		public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) : base(context, textViewResourceId, 0, objects?.Cast<object>()) { }
		public ArrayAdapter(Context context, int textViewResourceId, T[] objects) : base(context, textViewResourceId, 0, objects?.Cast<object>()) { }
		public ArrayAdapter(Context context, int resource, int textViewResourceId, IList<T> objects) : base(context, resource, textViewResourceId, objects?.Cast<object>()) { }

		public void Add(T item) { Items.Add(item); NotifyDataSetChanged(); }
	}

	public class Toast : Java.Lang.Object
	{
		Toast(string text, ToastLength duration) { Text = text; Duration = duration; }
		internal string Text { get; }
		public ToastLength Duration { get; set; }

		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text, duration);
		public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(context.Resources.GetString(resId), duration);
		public static Toast MakeText(Context context, ICharSequence text, ToastLength duration) => new Toast(text?.ToString(), duration);

		// Adds the toast to AndroidHost.Toasts.
		public void Show() => AndroidHost.ShowToast(Text, Duration);
		/// <summary>
		/// Does nothing in this stub; on Android it hides the toast if it is showing.
		/// </summary>
		public void Cancel() { }
	}

	// ---- layouts ----

	public class LinearLayout : ViewGroup
	{
		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(int width, int height, float weight) : base(width, height) { Weight = weight; }
			public LayoutParams(ViewGroup.LayoutParams source) : base(source)
			{
				if (source is LayoutParams l) { Weight = l.Weight; Gravity = l.Gravity; }
			}
			public float Weight { get; set; }
			public GravityFlags Gravity { get; set; } = (GravityFlags)(-1);
		}

		public LinearLayout(Context context) : base(context) { }
		public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected LinearLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public Orientation Orientation { get; set; }

		internal override void ApplyAttributes(AttributeSet attrs)
		{
			base.ApplyAttributes(attrs);
			if (attrs.Get("orientation") == "vertical") Orientation = Orientation.Vertical;
		}

		protected internal override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
			=> Orientation == Orientation.Vertical ? new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) : new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
		protected internal override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p) => new LayoutParams(p);
		protected internal override bool CheckLayoutParams(ViewGroup.LayoutParams p) => p is LayoutParams;

		internal override void ApplyLayoutAttributes(ViewGroup.LayoutParams p, AttributeSet attrs)
		{
			var lp = (LayoutParams)p;
			var weight = attrs?.Get("layout_weight");
			if (weight != null) lp.Weight = float.Parse(weight, System.Globalization.CultureInfo.InvariantCulture);
			var gravity = attrs?.Get("layout_gravity");
			if (gravity != null) lp.Gravity = AttributeSet.Gravity(gravity);
		}
	}

	public class FrameLayout : ViewGroup
	{
		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height) { Gravity = gravity; }
			public LayoutParams(ViewGroup.LayoutParams source) : base(source)
			{
				if (source is LayoutParams f) Gravity = f.Gravity;
				else if (source is LinearLayout.LayoutParams l && (int)l.Gravity != -1) Gravity = l.Gravity;
			}
			public GravityFlags Gravity { get; set; } = (GravityFlags)(-1);
		}

		public FrameLayout(Context context) : base(context) { }
		public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public FrameLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected FrameLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		protected internal override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
		protected internal override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p) => new LayoutParams(p);
		protected internal override bool CheckLayoutParams(ViewGroup.LayoutParams p) => p is LayoutParams;

		internal override void ApplyLayoutAttributes(ViewGroup.LayoutParams p, AttributeSet attrs)
		{
			var gravity = attrs?.Get("layout_gravity");
			if (gravity != null) ((LayoutParams)p).Gravity = AttributeSet.Gravity(gravity);
		}
	}

	public class RelativeLayout : ViewGroup
	{
		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
		}

		public RelativeLayout(Context context) : base(context) { }
		public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public RelativeLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected RelativeLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		protected internal override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
		protected internal override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p) => new LayoutParams(p);
		protected internal override bool CheckLayoutParams(ViewGroup.LayoutParams p) => p is LayoutParams;
	}

	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context) : base(context) { }
		public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public ScrollView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected ScrollView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
	}

	// ---- text ----

	public class TextView : View
	{
		public class EditorActionEventArgs : EventArgs
		{
			public EditorActionEventArgs(bool handled, ImeAction actionId) { Handled = handled; ActionId = actionId; }
			public bool Handled { get; set; }
			public ImeAction ActionId { get; }
		}

		string _text = "";
		ICharSequence _formatted;
		ICharSequence _hint;
		int _selStart, _selEnd;
		readonly Drawable[] _compound = new Drawable[4];
		readonly TextPaint _paint = new TextPaint();

		public TextView(Context context) : base(context) { }
		public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		internal override void ApplyAttributes(AttributeSet attrs)
		{
			base.ApplyAttributes(attrs);
			var table = AndroidHost.Table;
			var size = attrs.Get("textSize");
			if (size != null) _paint.TextSize = table.ResolvePixels(size);
			var hint = attrs.Get("hint");
			if (hint != null) _hint = new Java.Lang.String(table.ResolveString(hint));
			var inputType = attrs.Get("inputType");
			if (inputType != null) InputType = AttributeSet.InputType(inputType);
			var ime = attrs.Get("imeOptions");
			if (ime != null) ImeOptions = AttributeSet.Ime(ime);
			var sides = new[] { attrs.Get("drawableLeft") ?? attrs.Get("drawableStart"), attrs.Get("drawableTop"), attrs.Get("drawableRight") ?? attrs.Get("drawableEnd"), attrs.Get("drawableBottom") };
			for (var i = 0; i < 4; i++) if (sides[i] != null) _compound[i] = table.ResolveDrawable(sides[i]);
			var text = attrs.Get("text");
			if (text != null) Text = table.ResolveString(text);
		}

		public event EventHandler<TextChangedEventArgs> BeforeTextChanged;
		public event EventHandler<TextChangedEventArgs> TextChanged;
		public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;
		public event EventHandler<EditorActionEventArgs> EditorAction;

		public string Text
		{
			get => _text;
			set => Replace(0, _text.Length, value ?? "", null, true);
		}

		public void SetText(int resid) => Text = Resources.GetString(resid);

		public ICharSequence TextFormatted
		{
			get => _formatted ?? new Java.Lang.String(_text);
			set => Replace(0, _text.Length, value?.ToString() ?? "", value, true);
		}

		// Replaces a range of the text, as setting the text or typing does, and tells the listeners.
		internal void Replace(int start, int end, string insert, ICharSequence formatted, bool wholeText)
		{
			var before = end - start;
			var beforeText = TextFormatted;
			BeforeTextChanged?.Invoke(this, new TextChangedEventArgs(beforeText, start, before, insert.Length));
			_text = _text.Substring(0, start) + insert + _text.Substring(end);
			_formatted = wholeText ? formatted : null;
			int oldStart = _selStart, oldEnd = _selEnd;
			if (wholeText) _selStart = _selEnd = this is EditText ? 0 : 0;
			else _selStart = _selEnd = start + insert.Length;
			var now = TextFormatted;
			OnTextChanged(now, start, before, insert.Length);
			TextChanged?.Invoke(this, new TextChangedEventArgs(now, start, before, insert.Length));
			AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(new EditableText(_text)));
			if (oldStart != _selStart || oldEnd != _selEnd) OnSelectionChanged(_selStart, _selEnd);
			RequestLayout();
		}

		protected internal virtual void OnTextChanged(ICharSequence text, int start, int lengthBefore, int lengthAfter) { }
		protected internal virtual void OnSelectionChanged(int selStart, int selEnd) { }

		public int SelectionStart => _selStart;
		public int SelectionEnd => _selEnd;

		internal void Select(int start, int stop)
		{
			// Throws .NET's IndexOutOfRangeException; Android throws
			// Java.Lang.IndexOutOfBoundsException from setSpan for a range past the text, so a
			// handler that catches the Java type will not catch this one.
			if (start < 0 || stop < 0 || start > _text.Length || stop > _text.Length)
				throw new IndexOutOfRangeException($"setSpan ({start} ... {stop}) ends beyond length {_text.Length}");
			_selStart = start; _selEnd = stop;
			OnSelectionChanged(start, stop);
		}

		public string Hint { get => _hint?.ToString(); set => _hint = value == null ? null : new Java.Lang.String(value); }
		public ICharSequence HintFormatted { get => _hint; set => _hint = value; }

		public InputTypes InputType { get; set; }
		public ImeAction ImeOptions { get; set; }
		public Typeface Typeface { get => _paint.Typeface; set => _paint.SetTypeface(value); }
		public void SetTypeface(Typeface tf) => _paint.SetTypeface(tf);
		public TextPaint Paint => _paint;
		public float TextSize { get => _paint.TextSize; set { _paint.TextSize = value; RequestLayout(); } }
		public Color CurrentTextColor => _paint.Color;
		public void SetTextColor(Color color) => _paint.Color = color;

		/// <summary>
		/// A fixed ratio of the text size; Android takes the line height from the font metrics and
		/// the line spacing, so phone values can differ.
		/// </summary>
		public int LineHeight => (int)(_paint.TextSize * 1.17f);

		public int LineCount
		{
			get
			{
				var inner = Width - PaddingLeft - PaddingRight;
				// Treats every character as half the text size wide and breaks lines by character
				// count, while Android counts the lines of the real layout, which breaks at words.
				// For example, a width of 200 with no padding and a size of 20 gives 20 characters
				// per line, so a 45-character line counts (45 + 19) / 20 = 3.
				var perLine = inner > 0 ? System.Math.Max(1, (int)(inner / (_paint.TextSize * 0.5f))) : int.MaxValue;
				return _text.Split('\n').Sum(l => System.Math.Max(1, (l.Length + perLine - 1) / perLine));
			}
		}

		public Drawable[] GetCompoundDrawables() => (Drawable[])_compound.Clone();

		public void SetCompoundDrawables(Drawable left, Drawable top, Drawable right, Drawable bottom)
		{ _compound[0] = left; _compound[1] = top; _compound[2] = right; _compound[3] = bottom; RequestLayout(); }

		public void SetCompoundDrawablesWithIntrinsicBounds(Drawable left, Drawable top, Drawable right, Drawable bottom)
		{
			foreach (var d in new[] { left, top, right, bottom }) d?.SetBounds(0, 0, d.IntrinsicWidth, d.IntrinsicHeight);
			SetCompoundDrawables(left, top, right, bottom);
		}

		public void SetCompoundDrawablesWithIntrinsicBounds(int left, int top, int right, int bottom)
		{
			Drawable D(int id) => id == 0 ? null : Resources.GetDrawable(id);
			SetCompoundDrawablesWithIntrinsicBounds(D(left), D(top), D(right), D(bottom));
		}

		// The IME's action key; raises EditorAction.
		public void OnEditorAction(ImeAction actionCode)
		{
			// Handled is ignored and no default action follows; on Android an unhandled Next
			// action moves focus to the next field and Done closes the keyboard.
			EditorAction?.Invoke(this, new EditorActionEventArgs(false, actionCode));
		}

		// Cut, copy, paste and select-all against AndroidHost.Clipboard.
		public virtual bool OnTextContextMenuItem(int id)
		{
			int a = System.Math.Min(_selStart, _selEnd), b = System.Math.Max(_selStart, _selEnd);
			if (id == Android.Resource.Id.Paste) { Replace(a, b, AndroidHost.Clipboard ?? "", null, false); return true; }
			if (id == Android.Resource.Id.Copy) { AndroidHost.Clipboard = _text.Substring(a, b - a); return true; }
			if (id == Android.Resource.Id.Cut) { AndroidHost.Clipboard = _text.Substring(a, b - a); Replace(a, b, "", null, false); return true; }
			if (id == Android.Resource.Id.SelectAll) { Select(0, _text.Length); return true; }
			return false;
		}

		protected override IParcelable OnSaveInstanceState()
		{
			var b = new Bundle();
			b.PutString("text", _text); b.PutInt("selStart", _selStart); b.PutInt("selEnd", _selEnd);
			return b;
		}

		protected override void OnRestoreInstanceState(IParcelable state)
		{
			if (!(state is Bundle b)) return;
			Text = b.GetString("text") ?? "";
			var len = _text.Length;
			Select(System.Math.Min(b.GetInt("selStart"), len), System.Math.Min(b.GetInt("selEnd"), len));
		}

		internal override void ContentSize(out int width, out int height)
		{
			var shown = _text.Length > 0 ? _text : _hint?.ToString() ?? "";
			var longest = shown.Split('\n').Max(l => l.Length);
			width = (int)(longest * _paint.TextSize * 0.5f) + PaddingLeft + PaddingRight + (_compound[0]?.IntrinsicWidth ?? 0) + (_compound[2]?.IntrinsicWidth ?? 0);
			height = System.Math.Max(1, shown.Split('\n').Length) * LineHeight + PaddingTop + PaddingBottom;
		}

		public override string ToString() => base.ToString() + " \"" + _text + "\"";
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context) { Init(); }
		public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { Init(); }
		public EditText(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { Init(); }
		protected EditText(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { Init(); }

		void Init() { Focusable = true; FocusableInTouchMode = true; Clickable = true; }

		public void SetSelection(int index) => Select(index, index);
		public void SetSelection(int start, int stop) => Select(start, stop);
		public void SelectAll() => Select(0, Text.Length);
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context) { Clickable = true; }
		public Button(Context context, IAttributeSet attrs) : base(context, attrs) { Clickable = true; }
		public Button(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { Clickable = true; }
		protected Button(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
	}

	public class CheckedTextView : TextView, ICheckable
	{
		bool _checked;
		public CheckedTextView(Context context) : base(context) { }
		public CheckedTextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		protected CheckedTextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
		public virtual bool Checked { get => _checked; set { _checked = value; RefreshDrawableState(); } }
		public virtual void Toggle() => Checked = !Checked;
	}

	public abstract class CompoundButton : Button, ICheckable
	{
		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
			public bool IsChecked { get; }
		}

		bool _checked;

		protected CompoundButton(Context context) : base(context) { }
		protected CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
		protected CompoundButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected CompoundButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		internal override void ApplyAttributes(AttributeSet attrs)
		{
			base.ApplyAttributes(attrs);
			if (attrs.Get("checked") == "true") _checked = true;
		}

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public virtual bool Checked
		{
			get => _checked;
			set
			{
				if (_checked == value) return;
				_checked = value;
				RefreshDrawableState();
				CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
			}
		}

		public virtual void Toggle() => Checked = !Checked;

		public override bool PerformClick()
		{
			Toggle();
			// Android returns the result of the base click and plays the click sound when no
			// listener handled it; here that result is dropped and true is always returned.
			base.PerformClick();
			return true;
		}

		public override string ToString() => base.ToString() + (_checked ? " [x]" : " [ ]");
	}

	public class CheckBox : CompoundButton
	{
		public CheckBox(Context context) : base(context) { }
		public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public CheckBox(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected CheckBox(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
	}

	public class Switch : CompoundButton
	{
		public Switch(Context context) : base(context) { }
		public Switch(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public Switch(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected Switch(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
		public void SetSwitchTypeface(Typeface tf) => SwitchTypeface = tf;
		/// <summary>
		/// Only kept in this stub; Android draws the switch's thumb text in this typeface.
		/// </summary>
		internal Typeface SwitchTypeface { get; private set; }
	}

	// ---- images and progress ----

	public class ImageView : View
	{
		Drawable _drawable;

		public ImageView(Context context) : base(context) { }
		public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public ImageView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected ImageView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		internal override void ApplyAttributes(AttributeSet attrs)
		{
			base.ApplyAttributes(attrs);
			var src = attrs.Get("src");
			if (src != null) _drawable = AndroidHost.Table.ResolveDrawable(src);
		}

		public Drawable Drawable => _drawable;
		public void SetImageDrawable(Drawable drawable) { _drawable = drawable; RequestLayout(); }
		public void SetImageResource(int resId) => SetImageDrawable(resId == 0 ? null : Resources.GetDrawable(resId));
		public void SetImageBitmap(Bitmap bm) => SetImageDrawable(new BitmapDrawable(Resources, bm));

		internal override void ContentSize(out int width, out int height)
		{
			width = System.Math.Max(0, _drawable?.IntrinsicWidth ?? 0) + PaddingLeft + PaddingRight;
			height = System.Math.Max(0, _drawable?.IntrinsicHeight ?? 0) + PaddingTop + PaddingBottom;
		}

		public override string ToString() => base.ToString() + (_drawable != null ? " " + _drawable : "");
	}

	public class ProgressBar : View
	{
		public ProgressBar(Context context) : base(context) { }
		public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public ProgressBar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected ProgressBar(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public bool Indeterminate { get; set; } = true;
		public int Progress { get; set; }
		public int Max { get; set; } = 100;

		internal override void ContentSize(out int width, out int height) { width = height = (int)(48 * AndroidHost.DisplayMetrics.Density); }
	}

	// ---- adapter views ----

	public abstract class AdapterView : ViewGroup
	{
		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}

		public class ItemSelectedEventArgs : EventArgs
		{
			public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}

		sealed class Observer : DataSetObserver
		{
			readonly AdapterView _owner;
			public Observer(AdapterView owner) { _owner = owner; }
			public override void OnChanged() => _owner.DataChanged();
			public override void OnInvalidated() => _owner.DataChanged();
		}

		readonly Observer _observer;
		IAdapter _registered;
		bool _dirty = true;
		readonly Dictionary<int, KeyValuePair<int, View>> _recycled = new Dictionary<int, KeyValuePair<int, View>>();

		protected AdapterView(Context context) : base(context) { _observer = new Observer(this); }
		protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { _observer = new Observer(this); }
		protected AdapterView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { _observer = new Observer(this); }
		protected AdapterView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { _observer = new Observer(this); }

		public event EventHandler<ItemClickEventArgs> ItemClick;
		public event EventHandler<ItemSelectedEventArgs> ItemSelected;

		internal abstract IAdapter RawAdapter { get; }

		// Called by the Adapter setters: watch the new adapter and rebuild the rows.
		internal void AdapterChanged()
		{
			_registered?.UnregisterDataSetObserver(_observer);
			_registered = RawAdapter;
			_registered?.RegisterDataSetObserver(_observer);
			_recycled.Clear();
			DataChanged();
		}

		internal virtual void DataChanged()
		{
			_dirty = true;
			RequestLayout();
		}

		public override void AddView(View child, int index, LayoutParams @params)
			=> throw new InvalidOperationException("addView(View, LayoutParams) is not supported in AdapterView");

		// Which positions are shown as children (all rows for lists, the selection for spinners).
		internal virtual IEnumerable<int> ShownPositions() => Enumerable.Range(0, RawAdapter?.Count ?? 0);

		// Asks the adapter for a view per shown position, passing back the old view as convertView.
		internal void LayoutChildrenIfNeeded()
		{
			// Builds a child for every shown position, whereas an Android ListView creates views
			// only for the rows that fit on screen, so GetView runs here for rows a phone would
			// not build yet. The convertView passed in is the view last built for the same
			// position and view type, whereas Android hands over a scrapped row of any position
			// with that type.
			if (!_dirty) return;
			_dirty = false;
			var adapter = RawAdapter;
			var old = Children.ToList();
			Children.Clear();
			foreach (var child in old) { child.ParentGroup = null; }
			var rows = new List<View>();
			if (adapter != null)
			{
				foreach (var position in ShownPositions())
				{
					var type = adapter.GetItemViewType(position);
					View convert = _recycled.TryGetValue(position, out var kept) && kept.Key == type ? kept.Value : null;
					var row = adapter.GetView(position, convert, this);
					if (row == null) continue;
					if (row.ParentGroup != null && row.ParentGroup != this) row.ParentGroup.RemoveView(row);
					row.ParentGroup = null;
					rows.Add(row);
					_recycled[position] = new KeyValuePair<int, View>(type, row);
					SetupRow(row, position);
					AddChildInternal(row, -1, row.LayoutParameters ?? new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent));
				}
			}
			foreach (var child in old) if (!rows.Contains(child) && child.AttachedToWindow) child.DispatchAttach(false);
		}

		internal virtual void SetupRow(View row, int position) { }

		// The row view of a position, building rows first if the data changed.
		internal View RowView(int position)
		{
			LayoutChildrenIfNeeded();
			var shown = ShownPositions().ToList();
			var index = shown.IndexOf(position);
			return index >= 0 && index < Children.Count ? Children[index] : null;
		}

		public virtual bool PerformItemClick(View view, int position, long id)
		{
			var handler = ItemClick;
			if (handler == null) return false;
			handler(this, new ItemClickEventArgs(this, view, position, id));
			return true;
		}

		internal void RaiseItemSelected(int position)
		{
			ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, RowView(position), position, RawAdapter?.GetItemId(position) ?? position));
		}

		public int Count => RawAdapter?.Count ?? 0;
	}

	public abstract class AdapterView<T> : AdapterView where T : class, IAdapter
	{
		protected AdapterView(Context context) : base(context) { }
		protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		protected AdapterView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
		protected AdapterView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public abstract T Adapter { get; set; }
		internal override IAdapter RawAdapter => Adapter;
	}

	public abstract class AbsListView : AdapterView<IListAdapter>
	{
		readonly SparseBooleanArray _checked = new SparseBooleanArray();

		protected AbsListView(Context context) : base(context) { }
		protected AbsListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		protected AbsListView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
		protected AbsListView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		internal override void ApplyAttributes(AttributeSet attrs)
		{
			base.ApplyAttributes(attrs);
			var mode = attrs.Get("choiceMode");
			if (mode == "singleChoice") ChoiceMode = ChoiceMode.Single;
			else if (mode == "multipleChoice") ChoiceMode = ChoiceMode.Multiple;
			else if (mode == "multipleChoiceModal") ChoiceMode = ChoiceMode.MultipleModal;
		}

		public ChoiceMode ChoiceMode { get; set; }

		public void SetItemChecked(int position, bool value)
		{
			if (ChoiceMode == ChoiceMode.None) return;
			if (ChoiceMode == ChoiceMode.Single)
			{
				if (value) { _checked.Clear(); _checked.Put(position, true); }
				else if (_checked.Get(position)) _checked.Clear();
			}
			else _checked.Put(position, value);
			foreach (var pos in ShownPositions().ToList()) UpdateRowChecked(pos);
		}

		public bool IsItemChecked(int position) => _checked.Get(position);
		public SparseBooleanArray CheckedItemPositions => ChoiceMode == ChoiceMode.None ? null : _checked;
		public int CheckedItemPosition => ChoiceMode == ChoiceMode.Single && _checked.Size() == 1 ? _checked.KeyAt(0) : -1;
		public int CheckedItemCount => Enumerable.Range(0, _checked.Size()).Count(i => _checked.ValueAt(i));
		public void ClearChoices() => _checked.Clear();

		internal override void SetupRow(View row, int position)
		{
			if (ChoiceMode == ChoiceMode.None) return;
			if (row is ICheckable c) c.Checked = _checked.Get(position);
			else row.Activated = _checked.Get(position);
		}

		void UpdateRowChecked(int position)
		{
			var shown = ShownPositions().ToList();
			var index = shown.IndexOf(position);
			if (index >= 0 && index < Children.Count && Children[index] != null) SetupRow(Children[index], position);
		}

		// A tap on a row: updates the choice as Android does, then raises ItemClick.
		public override bool PerformItemClick(View view, int position, long id)
		{
			if (ChoiceMode == ChoiceMode.Single) SetItemChecked(position, true);
			else if (ChoiceMode == ChoiceMode.Multiple || ChoiceMode == ChoiceMode.MultipleModal) SetItemChecked(position, !_checked.Get(position));
			return base.PerformItemClick(view, position, id);
		}
	}

	public class ListView : AbsListView
	{
		IListAdapter _adapter;

		public ListView(Context context) : base(context) { }
		public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public ListView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected ListView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public override IListAdapter Adapter
		{
			get => _adapter;
			set { _adapter = value; AdapterChanged(); }
		}

		/// <summary>
		/// Only stored in this stub; on Android it sets the height of the divider drawn between
		/// rows.
		/// </summary>
		public int DividerHeight { get; set; }
	}

	public abstract class AbsSpinner : AdapterView<ISpinnerAdapter>
	{
		ISpinnerAdapter _adapter;
		int _selected = -1;

		protected AbsSpinner(Context context) : base(context) { }
		protected AbsSpinner(Context context, IAttributeSet attrs) : base(context, attrs) { }
		protected AbsSpinner(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public override ISpinnerAdapter Adapter
		{
			get => _adapter;
			// Setting an adapter raises no ItemSelected here; Android reports the first selection
			// after the next layout, so code waiting for that first event gets none in this stub.
			set { _adapter = value; _selected = value != null && value.Count > 0 ? 0 : -1; AdapterChanged(); }
		}

		public int SelectedItemPosition => _selected;
		public Java.Lang.Object SelectedItem => _selected >= 0 && _adapter != null ? _adapter.GetItem(_selected) : null;

		public void SetSelection(int position)
		{
			if (_selected == position) return;
			_selected = position;
			DataChanged();
			// Raised at once inside SetSelection; Android delivers the selection event from the
			// following layout pass, after SetSelection has returned.
			RaiseItemSelected(position);
		}

		internal override void DataChanged()
		{
			if (_adapter != null && _selected >= _adapter.Count) _selected = _adapter.Count - 1;
			if (_adapter != null && _selected < 0 && _adapter.Count > 0) _selected = 0;
			base.DataChanged();
		}

		internal override IEnumerable<int> ShownPositions() => _selected >= 0 ? new[] { _selected } : new int[0];
	}

	public class Spinner : AbsSpinner
	{
		public Spinner(Context context) : base(context) { }
		public Spinner(Context context, IAttributeSet attrs) : base(context, attrs) { }
		protected Spinner(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
	}

	public class SearchView : LinearLayout
	{
		public class QueryTextChangeEventArgs : EventArgs
		{
			public QueryTextChangeEventArgs(bool handled, string newText) { Handled = handled; NewText = newText; }
			public bool Handled { get; set; }
			public string NewText { get; }
		}

		public class QueryTextSubmitEventArgs : EventArgs
		{
			public QueryTextSubmitEventArgs(bool handled, string query) { Handled = handled; Query = query; }
			public bool Handled { get; set; }
			public string Query { get; }
		}

		readonly EditText _input;

		public SearchView(Context context) : this(context, null) { }
		public SearchView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			// This EditText is the only child; Android's SearchView also builds a search icon, a
			// close button and other views from its layout, so FindViewById finds only the text
			// field here.
			_input = new EditText(context) { Id = Android.Resource.Id.SearchSrcText };
			AddView(_input, new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
			_input.TextChanged += (s, e) => QueryTextChange?.Invoke(this, new QueryTextChangeEventArgs(false, _input.Text));
			_input.EditorAction += (s, e) => QueryTextSubmit?.Invoke(this, new QueryTextSubmitEventArgs(false, _input.Text));
		}
		protected SearchView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public event EventHandler<QueryTextChangeEventArgs> QueryTextChange;
		public event EventHandler<QueryTextSubmitEventArgs> QueryTextSubmit;

		public string Query => _input.Text;
		/// <summary>
		/// SubmitButtonEnabled and Iconified are only stored in this stub; on Android they show the
		/// submit button and collapse the field to an icon.
		/// </summary>
		public bool SubmitButtonEnabled { get; set; }
		public bool Iconified { get; set; } = true;
		public void SetIconifiedByDefault(bool iconified) => Iconified = iconified;
		public void SetQueryHint(ICharSequence hint) => _input.HintFormatted = hint;

		public void SetQuery(string query, bool submit)
		{
			_input.Text = query ?? "";
			// Android submits only a non-empty query; here QueryTextSubmit is raised for an empty
			// one as well.
			if (submit) QueryTextSubmit?.Invoke(this, new QueryTextSubmitEventArgs(false, _input.Text));
		}
	}
}
