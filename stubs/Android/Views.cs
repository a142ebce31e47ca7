// Plain stand-in for the Android framework (Mono.Android): Android.Views (+ Animations,
// InputMethods), so the app compiles and runs on machines without Android. Views form a real tree
// with ids, tags, visibility, focus and the events the app subscribes to; a plain layout pass (see
// Layouter) gives them sizes so size-driven code runs. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views.Animations;
using Android.Widget;

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

	[Flags]
	public enum GravityFlags
	{
		NoGravity = 0, CenterHorizontal = 1, Left = 3, Right = 5, FillHorizontal = 7, CenterVertical = 16,
		Center = 17, Top = 48, Bottom = 80, FillVertical = 112, Fill = 119, Start = 8388611, End = 8388613,
	}

	[Flags]
	public enum SoftInput
	{
		StateUnspecified = 0, StateHidden = 2, StateAlwaysHidden = 3, StateVisible = 4,
		AdjustUnspecified = 0, AdjustResize = 0x10, AdjustPan = 0x20, AdjustNothing = 0x30,
	}

	public enum WindowFeatures { OptionsPanel = 0, NoTitle = 1, Progress = 2, ActionBar = 8 }

	public enum MeasureSpecMode { Unspecified = 0, Exactly = 0x40000000, AtMost = unchecked((int)0x80000000) }

	public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, Outside = 4 }

	[Flags]
	public enum ShowAsAction { Never = 0, IfRoom = 1, Always = 2, WithText = 4, CollapseActionView = 8 }

	public class MotionEvent : Java.Lang.Object
	{
		readonly float _x, _y;
		MotionEvent(MotionEventActions action, float x, float y) { Action = action; _x = x; _y = y; }
		/// <summary>
		/// This stub drops downTime, eventTime and metaState. The event keeps only the action and
		/// the coordinates, so anything that reads event timing or meta keys gets nothing from it.
		/// </summary>
		public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState)
			=> new MotionEvent(action, x, y);
		public MotionEventActions Action { get; }
		public float GetX() => _x;
		public float GetY() => _y;
		/// <summary>
		/// RawX and RawY return the same values as GetX and GetY in this stub. In Android, the raw
		/// coordinates are on the screen, while GetX and GetY are relative to the view.
		/// </summary>
		public float RawX => _x;
		public float RawY => _y;
	}

	public interface IViewParent : IJavaObject
	{
		IViewParent Parent { get; }
		void RequestLayout();
	}

	public class View : Java.Lang.Object
	{
		public const int NoId = -1;

		public class FocusChangeEventArgs : EventArgs
		{
			public FocusChangeEventArgs(bool hasFocus) { HasFocus = hasFocus; }
			public bool HasFocus { get; }
		}

		public class TouchEventArgs : EventArgs
		{
			public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
			public bool Handled { get; set; }
			public MotionEvent Event { get; }
		}

		public class LongClickEventArgs : EventArgs
		{
			public LongClickEventArgs(bool handled) { Handled = handled; }
			public bool Handled { get; set; }
		}

		public class LayoutChangeEventArgs : EventArgs
		{
			public LayoutChangeEventArgs(int left, int top, int right, int bottom, int oldLeft, int oldTop, int oldRight, int oldBottom)
			{ Left = left; Top = top; Right = right; Bottom = bottom; OldLeft = oldLeft; OldTop = oldTop; OldRight = oldRight; OldBottom = oldBottom; }
			public int Left { get; } public int Top { get; } public int Right { get; } public int Bottom { get; }
			public int OldLeft { get; } public int OldTop { get; } public int OldRight { get; } public int OldBottom { get; }
		}

		public interface IOnLayoutChangeListener : IJavaObject
		{
			void OnLayoutChange(View v, int left, int top, int right, int bottom, int oldLeft, int oldTop, int oldRight, int oldBottom);
		}

		public static class MeasureSpec
		{
			const int ModeMask = unchecked((int)0xC0000000);
			public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & ~ModeMask) | ((int)mode & ModeMask);
			public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & ModeMask);
			public static int GetSize(int measureSpec) => measureSpec & ~ModeMask;
		}

		Context _context;
		int _id = NoId;
		Java.Lang.Object _tag;
		ViewStates _visibility;
		bool _enabled = true;
		ViewGroup.LayoutParams _layoutParams;
		Drawable _background;
		Handler _handler;
		ViewTreeObserver _treeObserver;
		readonly List<IOnLayoutChangeListener> _layoutListeners = new List<IOnLayoutChangeListener>();
		int _paddingLeft, _paddingTop, _paddingRight, _paddingBottom;
		int _left, _top, _right, _bottom;

		internal ViewGroup ParentGroup;
		internal bool LayoutRequested = true;
		internal bool AttachedToWindow;
		internal View FocusOwner;                    // kept on the root view: the focused view of this tree
		internal int DesiredWidth, DesiredHeight;    // filled by Layouter before OnMeasure
		internal Window OwnWindow;                   // set on a window's decor view

		public View(Context context) : this(context, null, 0) { }
		public View(Context context, IAttributeSet attrs) : this(context, attrs, 0) { }
		public View(Context context, IAttributeSet attrs, int defStyleAttr)
		{
			_context = context;
			if (attrs is AttributeSet set) ApplyAttributes(set);
		}
		public View(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : this(context, attrs, defStyleAttr) { }
		protected View(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		// Takes the XML attributes this kind of view understands (android:id, text, ...).
		internal virtual void ApplyAttributes(AttributeSet attrs)
		{
			var id = attrs.Get("id");
			if (id != null) _id = AndroidHost.Table.ResolveId(id);
			var tag = attrs.Get("tag");
			if (tag != null) _tag = new Java.Lang.String(AndroidHost.Table.ResolveString(tag));
			var visibility = attrs.Get("visibility");
			if (visibility == "gone") _visibility = ViewStates.Gone;
			else if (visibility == "invisible") _visibility = ViewStates.Invisible;
			var enabled = attrs.Get("enabled");
			if (enabled != null) _enabled = enabled != "false";
			var focusable = attrs.Get("focusable");
			if (focusable != null) Focusable = focusable == "true";
			var focusableTouch = attrs.Get("focusableInTouchMode");
			if (focusableTouch != null) FocusableInTouchMode = focusableTouch == "true";
			var clickable = attrs.Get("clickable");
			if (clickable != null) Clickable = clickable == "true";
			var background = attrs.Get("background");
			if (background != null) _background = AndroidHost.Table.ResolveDrawable(background);
			var padding = attrs.Get("padding");
			if (padding != null) _paddingLeft = _paddingTop = _paddingRight = _paddingBottom = AndroidHost.Table.ResolvePixels(padding);
			foreach (var side in new[] { "paddingLeft", "paddingTop", "paddingRight", "paddingBottom", "paddingStart", "paddingEnd" })
			{
				var v = attrs.Get(side);
				if (v == null) continue;
				var px = AndroidHost.Table.ResolvePixels(v);
				if (side == "paddingLeft" || side == "paddingStart") _paddingLeft = px;
				else if (side == "paddingTop") _paddingTop = px;
				else if (side == "paddingRight" || side == "paddingEnd") _paddingRight = px;
				else _paddingBottom = px;
			}
		}

		public Context Context => _context;
		public Resources Resources => _context?.Resources ?? AndroidHost.Resources;

		public virtual int Id { get => _id; set => _id = value; }
		public virtual Java.Lang.Object Tag { get => _tag; set => _tag = value; }

		public virtual ViewStates Visibility
		{
			get => _visibility;
			set { if (_visibility == value) return; _visibility = value; RequestLayout(); }
		}

		public virtual bool Enabled { get => _enabled; set { _enabled = value; RefreshDrawableState(); } }
		public bool Focusable { get; set; }
		public bool FocusableInTouchMode { get; set; }
		public bool Clickable { get; set; }
		public bool LongClickable { get; set; }
		public bool Selected { get; set; }
		public bool Activated { get; set; }
		public bool IsShown => _visibility == ViewStates.Visible && (ParentGroup == null ? AttachedToWindow : ParentGroup.IsShown);
		public bool IsAttachedToWindow => AttachedToWindow;
		public virtual bool IsFocused => RootView.FocusOwner == this;
		/// <summary>
		/// In this stub, HasFocus is true only when this very view holds focus. In Android, a group
		/// also reports HasFocus when one of its descendants is focused.
		/// </summary>
		public virtual bool HasFocus => IsFocused;

		public IViewParent Parent => ParentGroup;
		public View RootView { get { View v = this; while (v.ParentGroup != null) v = v.ParentGroup; return v; } }
		internal Window Window => RootView.OwnWindow;

		public ViewGroup.LayoutParams LayoutParameters
		{
			get => _layoutParams;
			set { _layoutParams = value; RequestLayout(); }
		}

		public int Left => _left;
		public int Top => _top;
		public int Right => _right;
		public int Bottom => _bottom;
		public int Width => _right - _left;
		public int Height => _bottom - _top;
		public int MeasuredWidth { get; private set; }
		public int MeasuredHeight { get; private set; }
		public int PaddingLeft => _paddingLeft;
		public int PaddingTop => _paddingTop;
		public int PaddingRight => _paddingRight;
		public int PaddingBottom => _paddingBottom;
		public void SetPadding(int left, int top, int right, int bottom) { _paddingLeft = left; _paddingTop = top; _paddingRight = right; _paddingBottom = bottom; RequestLayout(); }

		public Drawable Background { get => _background; set => _background = value; }
		public void SetBackgroundDrawable(Drawable d) => _background = d;
		public void SetBackgroundColor(Color color) => _background = new ColorDrawable(color);
		public void SetBackgroundResource(int resid) => _background = resid == 0 ? null : Resources.GetDrawable(resid);

		public Animation Animation { get; set; }
		/// <summary>
		/// This only stores the animation, so nothing ever animates. In Android the animation would
		/// run on the view.
		/// </summary>
		public void StartAnimation(Animation animation) => Animation = animation;
		public void ClearAnimation() => Animation = null;

		public IBinder WindowToken => Window?.Token;

		public ViewTreeObserver ViewTreeObserver
		{
			get { var root = RootView; return root._treeObserver ?? (root._treeObserver = new ViewTreeObserver()); }
		}

		public virtual View FindViewById(int id) => id == NoId ? null : FindViewTraversal(id);
		public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
		internal virtual View FindViewTraversal(int id) => _id == id ? this : null;

		/// <summary>
		/// Tags are matched by their string form here, so two different objects with equal ToString
		/// match. Android compares tags with equals.
		/// </summary>
		public View FindViewWithTag(Java.Lang.Object tag) => AndroidHost.AllViews(this).FirstOrDefault(v => v._tag != null && v._tag.ToString() == tag?.ToString());

		// ---- events ----
		public event EventHandler Click;
		public event EventHandler<LongClickEventArgs> LongClick;
		public event EventHandler<FocusChangeEventArgs> FocusChange;
		public event EventHandler<TouchEventArgs> Touch;
		public event EventHandler<LayoutChangeEventArgs> LayoutChange;

		internal bool HasClickHandlers => Click != null || LongClick != null || Touch != null;

		public virtual bool PerformClick()
		{
			var handler = Click;
			if (handler == null) return false;
			handler(this, EventArgs.Empty);
			return true;
		}

		public bool CallOnClick() => PerformClick();

		public virtual bool PerformLongClick()
		{
			var handler = LongClick;
			if (handler == null) return false;
			var args = new LongClickEventArgs(true);
			handler(this, args);
			return args.Handled;
		}

		// Gives the touch to the Touch subscribers; true if one handled it.
		internal bool DispatchTouch(MotionEvent e)
		{
			var handler = Touch;
			if (handler == null) return false;
			var args = new TouchEventArgs(true, e);
			handler(this, args);
			return args.Handled;
		}

		public void AddOnLayoutChangeListener(IOnLayoutChangeListener listener) => _layoutListeners.Add(listener);
		public void RemoveOnLayoutChangeListener(IOnLayoutChangeListener listener) => _layoutListeners.Remove(listener);

		// ---- focus ----
		public bool RequestFocus()
		{
			// A group that cannot take focus itself simply returns false here. Android, by
			// default, then offers the focus to the group's descendants.
			if (!(Focusable || FocusableInTouchMode) || !_enabled || _visibility != ViewStates.Visible) return false;
			var root = RootView;
			var old = root.FocusOwner;
			if (old == this) return true;
			root.FocusOwner = this;
			old?.OnFocusChangedInternal(false);
			OnFocusChangedInternal(true);
			return true;
		}

		public void ClearFocus()
		{
			var root = RootView;
			if (root.FocusOwner != this) return;
			root.FocusOwner = null;
			OnFocusChangedInternal(false);
		}

		internal void OnFocusChangedInternal(bool gained)
		{
			RefreshDrawableState();
			FocusChange?.Invoke(this, new FocusChangeEventArgs(gained));
		}

		// ---- posting to the UI thread ----
		Handler H => _handler ?? (_handler = new Handler(Looper.MainLooper));
		public bool Post(Action action) => H.Post(action);
		public bool PostDelayed(Action action, long delayMillis) => H.PostDelayed(action, delayMillis);
		public bool RemoveCallbacks(Action action) { H.RemoveCallbacks(action); return true; }

		// ---- layout ----
		public virtual void RequestLayout()
		{
			for (View v = this; v != null; v = v.ParentGroup) v.LayoutRequested = true;
			var window = Window;
			if (window != null) AndroidHost.ScheduleLayout(window);
		}

		/// <summary>
		/// These are empty because this stub never draws. In Android they schedule a redraw that
		/// leads to OnDraw.
		/// </summary>
		public void Invalidate() { }
		public void PostInvalidate() { }
		public void ForceLayout() => LayoutRequested = true;

		protected void SetMeasuredDimension(int measuredWidth, int measuredHeight) { MeasuredWidth = measuredWidth; MeasuredHeight = measuredHeight; }

		protected internal virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			SetMeasuredDimension(DefaultSize(DesiredWidth, widthMeasureSpec), DefaultSize(DesiredHeight, heightMeasureSpec));
		}

		static int DefaultSize(int desired, int spec)
		{
			var size = MeasureSpec.GetSize(spec);
			switch (MeasureSpec.GetMode(spec))
			{
				case MeasureSpecMode.Exactly: return size;
				case MeasureSpecMode.AtMost: return Math.Min(desired, size);
				default: return desired;
			}
		}

		internal void SetFrame(int left, int top, int right, int bottom, bool force)
		{
			int ol = _left, ot = _top, or = _right, ob = _bottom;
			bool changed = ol != left || ot != top || or != right || ob != bottom;
			bool sizeChanged = (or - ol) != (right - left) || (ob - ot) != (bottom - top);
			_left = left; _top = top; _right = right; _bottom = bottom;
			if (sizeChanged) OnSizeChanged(right - left, bottom - top, or - ol, ob - ot);
			if (changed || force)
			{
				OnLayout(changed, left, top, right, bottom);
				LayoutChange?.Invoke(this, new LayoutChangeEventArgs(left, top, right, bottom, ol, ot, or, ob));
				foreach (var l in _layoutListeners.ToList()) l.OnLayoutChange(this, left, top, right, bottom, ol, ot, or, ob);
			}
		}

		// The size of what the view shows (text, image), before layout params apply.
		internal virtual void ContentSize(out int width, out int height) { width = 0; height = 0; }

		protected internal virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }
		protected internal virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }
		protected internal virtual void OnAttachedToWindow() { }
		protected internal virtual void OnDetachedFromWindow() { }
		protected internal virtual void OnFinishInflate() { }
		protected internal virtual void OnScrollChanged(int l, int t, int oldl, int oldt) { }
		protected internal virtual void OnCreateContextMenu(IContextMenu menu) { }
		protected internal virtual void OnDraw(Canvas canvas) { }
		public virtual void Draw(Canvas canvas) => OnDraw(canvas);

		internal virtual void DispatchAttach(bool attached)
		{
			if (AttachedToWindow == attached) return;
			AttachedToWindow = attached;
			if (attached) OnAttachedToWindow(); else OnDetachedFromWindow();
		}

		// ---- saved state ----
		protected virtual IParcelable OnSaveInstanceState() => null;
		protected virtual void OnRestoreInstanceState(IParcelable state) { }

		// ---- drawable state ----
		int[] _drawableState;
		public int[] GetDrawableState() => _drawableState ?? (_drawableState = OnCreateDrawableState(0));
		public void RefreshDrawableState() { _drawableState = null; GetDrawableState(); }

		protected internal virtual int[] OnCreateDrawableState(int extraSpace) => DefaultDrawableState(extraSpace);

		/// <summary>
		/// This stub builds only the enabled, focused and selected states. Android also adds states
		/// such as pressed, activated and window-focused, so the Activated property never shows up
		/// in a drawable state here.
		/// </summary>
		internal int[] DefaultDrawableState(int extraSpace)
		{
			var states = new List<int>();
			if (_enabled) states.Add(Android.Resource.Attribute.StateEnabled);
			if (IsFocused) states.Add(Android.Resource.Attribute.StateFocused);
			if (Selected) states.Add(Android.Resource.Attribute.StateSelected);
			var result = new int[states.Count + extraSpace];
			states.CopyTo(result);
			return result;
		}

		protected static int[] MergeDrawableStates(int[] baseState, int[] additionalState)
		{
			var i = baseState.Length - 1;
			while (i >= 0 && baseState[i] == 0) i--;
			Array.Copy(additionalState, 0, baseState, i + 1, additionalState.Length);
			return baseState;
		}

		public override string ToString()
		{
			var name = AndroidHost.Table.NameOfId(_id);
			return GetType().Name + (name != null ? "#" + name : "");
		}
	}

	public abstract class ViewGroup : View, IViewParent
	{
		public class LayoutParams : Java.Lang.Object
		{
			public const int FillParent = -1;
			public const int MatchParent = -1;
			public const int WrapContent = -2;

			public LayoutParams(int width, int height) { Width = width; Height = height; }
			public LayoutParams(LayoutParams source) { Width = source.Width; Height = source.Height; }
			public int Width { get; set; }
			public int Height { get; set; }
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height) { }
			public MarginLayoutParams(LayoutParams source) : base(source)
			{
				if (source is MarginLayoutParams m) { LeftMargin = m.LeftMargin; TopMargin = m.TopMargin; RightMargin = m.RightMargin; BottomMargin = m.BottomMargin; }
			}
			public int LeftMargin { get; set; }
			public int TopMargin { get; set; }
			public int RightMargin { get; set; }
			public int BottomMargin { get; set; }
			public void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
		}

		internal readonly List<View> Children = new List<View>();

		protected ViewGroup(Context context) : base(context) { }
		protected ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
		protected ViewGroup(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
		protected ViewGroup(Context context, IAttributeSet attrs, int defStyle, int defStyleRes) : base(context, attrs, defStyle) { }
		protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		IViewParent IViewParent.Parent => Parent;

		public int ChildCount => Children.Count;
		public View GetChildAt(int index) => index >= 0 && index < Children.Count ? Children[index] : null;
		public int IndexOfChild(View child) => Children.IndexOf(child);

		public void AddView(View child) => AddView(child, -1);
		public void AddView(View child, int index) => AddView(child, index, child.LayoutParameters ?? GenerateDefaultLayoutParams());
		public void AddView(View child, LayoutParams @params) => AddView(child, -1, @params);
		public void AddView(View child, int width, int height) => AddView(child, -1, new LayoutParams(width, height));

		public virtual void AddView(View child, int index, LayoutParams @params)
		{
			// This stub throws InvalidOperationException. Android raises an IllegalStateException
			// instead, so a catch written for one type will not see the other.
			if (child.ParentGroup != null) throw new InvalidOperationException("The specified child already has a parent. You must call RemoveView() on the child's parent first.");
			AddChildInternal(child, index, @params);
		}

		internal void AddChildInternal(View child, int index, LayoutParams @params)
		{
			if (@params == null || !CheckLayoutParams(@params)) @params = GenerateLayoutParams(@params ?? GenerateDefaultLayoutParams());
			child.LayoutParameters = @params;
			child.ParentGroup = this;
			if (index < 0 || index > Children.Count) Children.Add(child); else Children.Insert(index, child);
			if (AttachedToWindow) child.DispatchAttach(true);
			RequestLayout();
		}

		public virtual void RemoveView(View view)
		{
			var index = Children.IndexOf(view);
			if (index >= 0) RemoveViewAt(index);
		}

		public virtual void RemoveViewAt(int index)
		{
			var child = Children[index];
			Children.RemoveAt(index);
			DetachChild(child);
			RequestLayout();
		}

		public virtual void RemoveAllViews()
		{
			var all = Children.ToList();
			Children.Clear();
			foreach (var child in all) DetachChild(child);
			RequestLayout();
		}

		void DetachChild(View child)
		{
			var root = RootView;
			if (root.FocusOwner != null && AndroidHost.AllViews(child).Contains(root.FocusOwner)) root.FocusOwner.ClearFocus();
			child.ParentGroup = null;
			child.DispatchAttach(false);
		}

		internal override void DispatchAttach(bool attached)
		{
			base.DispatchAttach(attached);
			foreach (var child in Children.ToList()) child.DispatchAttach(attached);
		}

		internal override View FindViewTraversal(int id)
		{
			if (Id == id) return this;
			foreach (var child in Children)
			{
				var found = child.FindViewTraversal(id);
				if (found != null) return found;
			}
			return null;
		}

		protected internal virtual LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
		protected internal virtual LayoutParams GenerateLayoutParams(LayoutParams p) => new LayoutParams(p);
		protected internal virtual bool CheckLayoutParams(LayoutParams p) => p != null;

		// Layout params of this group's kind from layout_* XML attributes.
		public virtual LayoutParams GenerateLayoutParams(IAttributeSet attrs)
		{
			var set = attrs as AttributeSet;
			var p = GenerateLayoutParams(new MarginLayoutParams(AttributeSet.LayoutSize(set?.Get("layout_width")), AttributeSet.LayoutSize(set?.Get("layout_height"))));
			if (p is MarginLayoutParams m && set != null)
			{
				var all = set.Get("layout_margin");
				if (all != null) { var px = AndroidHost.Table.ResolvePixels(all); m.SetMargins(px, px, px, px); }
				var v = set.Get("layout_marginLeft") ?? set.Get("layout_marginStart"); if (v != null) m.LeftMargin = AndroidHost.Table.ResolvePixels(v);
				v = set.Get("layout_marginTop"); if (v != null) m.TopMargin = AndroidHost.Table.ResolvePixels(v);
				v = set.Get("layout_marginRight") ?? set.Get("layout_marginEnd"); if (v != null) m.RightMargin = AndroidHost.Table.ResolvePixels(v);
				v = set.Get("layout_marginBottom"); if (v != null) m.BottomMargin = AndroidHost.Table.ResolvePixels(v);
			}
			ApplyLayoutAttributes(p, set);
			return p;
		}

		internal virtual void ApplyLayoutAttributes(LayoutParams p, AttributeSet attrs) { }
	}

	// The view tree's observer; GlobalLayout is raised after each layout pass of a window.
	public sealed class ViewTreeObserver : Java.Lang.Object
	{
		internal ViewTreeObserver() { }
		public event EventHandler GlobalLayout;
		/// <summary>
		/// This is always true in this stub, because a tree keeps a single observer for good. In
		/// Android an observer stops being alive once it is replaced.
		/// </summary>
		public bool IsAlive => true;
		internal void DispatchGlobalLayout() => GlobalLayout?.Invoke(this, EventArgs.Empty);
	}

	public class ContextThemeWrapper : ContextWrapper
	{
		public ContextThemeWrapper() : base((Context)null) { }
		public ContextThemeWrapper(Context @base, int themeResId) : base(@base) { ThemeResId = themeResId; }
		protected ContextThemeWrapper(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
		internal int ThemeResId { get; }

		public override void StartActivity(Intent intent) { if (BaseContext != null) BaseContext.StartActivity(intent); else base.StartActivity(intent); }
		public override Java.Lang.Object GetSystemService(string name) => BaseContext != null ? BaseContext.GetSystemService(name) : base.GetSystemService(name);
	}

	public sealed class Display : Java.Lang.Object
	{
		internal Display() { }
		public int Width => AndroidHost.DisplayMetrics.WidthPixels;
		public int Height => AndroidHost.DisplayMetrics.HeightPixels;
		/// <summary>
		/// Only density, scaled density, width and height are copied here. Other fields of
		/// outMetrics, such as the dpi values, keep whatever they held before the call.
		/// </summary>
		public void GetMetrics(DisplayMetrics outMetrics)
		{
			var m = AndroidHost.DisplayMetrics;
			outMetrics.Density = m.Density; outMetrics.ScaledDensity = m.ScaledDensity;
			outMetrics.WidthPixels = m.WidthPixels; outMetrics.HeightPixels = m.HeightPixels;
		}
	}

	public interface IWindowManager : IJavaObject
	{
		Display DefaultDisplay { get; }
	}

	internal sealed class WindowManagerImpl : Java.Lang.Object, IWindowManager
	{
		public static readonly WindowManagerImpl Instance = new WindowManagerImpl();
		public Display DefaultDisplay { get; } = new Display();
	}

	// An activity's or a dialog's window: a decor view holding an action bar area and the content
	// frame (Android.Resource.Id.Content).
	public class Window : Java.Lang.Object
	{
		internal sealed class TokenBinder : Java.Lang.Object, IBinder { }

		internal readonly LinearLayout Decor;
		internal readonly FrameLayout ActionBarContainer;
		internal readonly FrameLayout Content;
		internal readonly IBinder Token = new TokenBinder();
		internal SoftInput SoftInputMode;
		internal bool Showing;
		internal int LayoutWidth = ViewGroup.LayoutParams.MatchParent, LayoutHeight = ViewGroup.LayoutParams.MatchParent;

		internal Window(Context context)
		{
			Decor = new LinearLayout(context) { Orientation = Orientation.Vertical };
			Decor.OwnWindow = this;
			ActionBarContainer = new FrameLayout(context) { Id = Android.Resource.Id.ActionBarContainer };
			Content = new FrameLayout(context) { Id = Android.Resource.Id.Content };
			// The action bar is a fixed 56dp high, so a custom view that matches its parent stays in it.
			Decor.AddView(ActionBarContainer, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)(56 * AndroidHost.DisplayMetrics.Density)));
			Decor.AddView(Content, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 0, 1f));
		}

		public View DecorView => Decor;
		public Context Context => Decor.Context;
		public View CurrentFocus => Decor.FocusOwner;

		/// <summary>
		/// Only NoTitle has any effect here; any other feature is accepted and ignored, and the
		/// result is true every time. Android also refuses a feature request once content has been
		/// added.
		/// </summary>
		public bool RequestFeature(WindowFeatures featureId)
		{
			if (featureId == WindowFeatures.NoTitle) ActionBarContainer.Visibility = ViewStates.Gone;
			return true;
		}

		public void SetBackgroundDrawableResource(int resId) => Decor.SetBackgroundResource(resId);
		public void SetBackgroundDrawable(Drawable drawable) => Decor.Background = drawable;
		public void SetLayout(int width, int height) { LayoutWidth = width; LayoutHeight = height; Decor.RequestLayout(); }
		public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;

		public void SetContentView(View view)
		{
			Content.RemoveAllViews();
			Content.AddView(view, view.LayoutParameters ?? new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
		}

		public View FindViewById(int id) => Decor.FindViewById(id);

		internal void Show()
		{
			if (Showing) return;
			Showing = true;
			Decor.DispatchAttach(true);
			Decor.RequestLayout();
		}

		internal void Hide()
		{
			if (!Showing) return;
			Showing = false;
			Decor.DispatchAttach(false);
		}
	}

	// The plain layout pass: sizes from layout params and content, stacking for linear layouts.
	internal static class Layouter
	{
		const int Huge = 1 << 20;

		public static void Run(Window window)
		{
			var m = AndroidHost.DisplayMetrics;
			int w = m.WidthPixels, h = m.HeightPixels - AndroidHost.StatusBarHeight;
			if (window.LayoutWidth >= 0) w = Math.Min(w, window.LayoutWidth);
			if (window.LayoutHeight >= 0) h = Math.Min(h, window.LayoutHeight);
			if (AndroidHost.KeyboardShown && (window.SoftInputMode & SoftInput.AdjustNothing) == SoftInput.AdjustResize) h -= AndroidHost.KeyboardHeight;
			var root = window.Decor;
			Populate(root);
			Measure(root, w, h, true);
			Place(root, 0, 0);
			root.ViewTreeObserver.DispatchGlobalLayout();
		}

		static void Populate(View v)
		{
			if (v is AdapterView av) av.LayoutChildrenIfNeeded();
			if (v is ViewGroup g) foreach (var c in g.Children.ToList()) Populate(c);
		}

		static bool Vertical(ViewGroup g) => g is LinearLayout l && l.Orientation == Orientation.Vertical || g is AbsListView || g is ScrollView;
		static bool Horizontal(ViewGroup g) => g is LinearLayout l && l.Orientation == Orientation.Horizontal;

		static int Resolve(int lp, int available, int desired, bool exact)
		{
			if (lp >= 0) return lp;
			if (lp == ViewGroup.LayoutParams.MatchParent || exact) return available;
			return Math.Min(desired, available);
		}

		static void Margins(View v, out int horizontal, out int vertical)
		{
			var m = v.LayoutParameters as ViewGroup.MarginLayoutParams;
			horizontal = m == null ? 0 : m.LeftMargin + m.RightMargin;
			vertical = m == null ? 0 : m.TopMargin + m.BottomMargin;
		}

		static void Measure(View v, int availW, int availH, bool exact)
		{
			if (v.Visibility == ViewStates.Gone) { v.DesiredWidth = v.DesiredHeight = 0; MeasureCall(v, 0, 0); return; }
			var lp = v.LayoutParameters;
			int lw = lp?.Width ?? ViewGroup.LayoutParams.MatchParent, lh = lp?.Height ?? ViewGroup.LayoutParams.MatchParent;
			// A weighted child sized 0 ("0dp") fills the share its parent hands it.
			if (exact && lw == 0) lw = ViewGroup.LayoutParams.MatchParent;
			if (exact && lh == 0) lh = ViewGroup.LayoutParams.MatchParent;
			int desiredW = 0, desiredH = 0;
			if (v is ViewGroup g)
			{
				int innerW = (lw >= 0 ? lw : availW) - v.PaddingLeft - v.PaddingRight;
				int innerH = (lh >= 0 ? lh : availH) - v.PaddingTop - v.PaddingBottom;
				if (g is ScrollView) innerH = Huge;
				var kids = g.Children;
				if (Vertical(g) || Horizontal(g))
				{
					bool vertical = Vertical(g);
					int used = 0, cross = 0;
					var flexible = new List<View>();
					foreach (var c in kids)
					{
						var cl = c.LayoutParameters;
						var main = cl == null ? ViewGroup.LayoutParams.WrapContent : vertical ? cl.Height : cl.Width;
						var weight = (cl as LinearLayout.LayoutParams)?.Weight ?? 0;
						if (c.Visibility != ViewStates.Gone && !(g is ScrollView) && (weight > 0 || main == ViewGroup.LayoutParams.MatchParent) && !(g is AbsListView)) { flexible.Add(c); continue; }
						Margins(c, out var mh, out var mv);
						Measure(c, Math.Max(0, innerW - mh), vertical ? Math.Max(0, innerH - used - mv) : Math.Max(0, innerH - mv), false);
						used += vertical ? c.MeasuredHeight + mv : c.MeasuredWidth + mh;
						cross = Math.Max(cross, vertical ? c.MeasuredWidth + mh : c.MeasuredHeight + mv);
					}
					var rest = Math.Max(0, (vertical ? innerH : innerW) - used);
					var totalWeight = flexible.Sum(c => Math.Max((c.LayoutParameters as LinearLayout.LayoutParams)?.Weight ?? 1f, 0.0001f));
					foreach (var c in flexible)
					{
						var share = (int)(rest * Math.Max((c.LayoutParameters as LinearLayout.LayoutParams)?.Weight ?? 1f, 0.0001f) / totalWeight);
						Margins(c, out var mh, out var mv);
						if (vertical) Measure(c, Math.Max(0, innerW - mh), Math.Max(0, share - mv), true);
						else Measure(c, Math.Max(0, share - mh), Math.Max(0, innerH - mv), true);
						used += vertical ? c.MeasuredHeight + mv : c.MeasuredWidth + mh;
						cross = Math.Max(cross, vertical ? c.MeasuredWidth + mh : c.MeasuredHeight + mv);
					}
					desiredW = vertical ? cross : used;
					desiredH = vertical ? used : cross;
				}
				else
				{
					foreach (var c in kids)
					{
						Margins(c, out var mh, out var mv);
						Measure(c, Math.Max(0, innerW - mh), Math.Max(0, innerH - mv), false);
						desiredW = Math.Max(desiredW, c.MeasuredWidth + mh);
						desiredH = Math.Max(desiredH, c.MeasuredHeight + mv);
					}
				}
				desiredW += v.PaddingLeft + v.PaddingRight;
				desiredH += v.PaddingTop + v.PaddingBottom;
			}
			else
			{
				v.ContentSize(out desiredW, out desiredH);
			}
			v.DesiredWidth = desiredW; v.DesiredHeight = desiredH;
			MeasureCall(v, Resolve(lw, availW, desiredW, exact && lw != ViewGroup.LayoutParams.WrapContent), Resolve(lh, availH, desiredH, exact && lh != ViewGroup.LayoutParams.WrapContent));
		}

		/// <summary>
		/// Every view gets Exactly specs, even a wrap_content one, whose size Layouter has already
		/// worked out. Android hands wrap_content children AtMost specs, so an OnMeasure that
		/// branches on the mode only ever takes its Exactly branch here.
		/// </summary>
		static void MeasureCall(View v, int w, int h)
			=> v.OnMeasure(View.MeasureSpec.MakeMeasureSpec(Math.Max(0, w), MeasureSpecMode.Exactly), View.MeasureSpec.MakeMeasureSpec(Math.Max(0, h), MeasureSpecMode.Exactly));

		static void Place(View v, int left, int top)
		{
			var force = v.LayoutRequested;
			v.LayoutRequested = false;
			if (v is ViewGroup g)
			{
				bool vertical = Vertical(g), horizontal = Horizontal(g);
				int x = v.PaddingLeft, y = v.PaddingTop;
				foreach (var c in g.Children.ToList())
				{
					var m = c.LayoutParameters as ViewGroup.MarginLayoutParams;
					int cl = x + (m?.LeftMargin ?? 0), ct = y + (m?.TopMargin ?? 0);
					if (!vertical && !horizontal)
					{
						var gravity = (c.LayoutParameters as FrameLayout.LayoutParams)?.Gravity ?? GravityFlags.NoGravity;
						var freeW = v.MeasuredWidth - v.PaddingLeft - v.PaddingRight - c.MeasuredWidth;
						var freeH = v.MeasuredHeight - v.PaddingTop - v.PaddingBottom - c.MeasuredHeight;
						if ((gravity & GravityFlags.Right) == GravityFlags.Right) cl = x + freeW - (m?.RightMargin ?? 0);
						else if ((gravity & GravityFlags.CenterHorizontal) != 0) cl = x + freeW / 2;
						if ((gravity & GravityFlags.Bottom) == GravityFlags.Bottom) ct = y + freeH - (m?.BottomMargin ?? 0);
						else if ((gravity & GravityFlags.CenterVertical) != 0) ct = y + freeH / 2;
					}
					Place(c, cl, ct);
					if (vertical) y = ct + c.MeasuredHeight + (m?.BottomMargin ?? 0);
					if (horizontal) x = cl + c.MeasuredWidth + (m?.RightMargin ?? 0);
				}
			}
			v.SetFrame(left, top, left + v.MeasuredWidth, top + v.MeasuredHeight, force);
		}
	}

	// ---- menus ----

	public interface IMenuItemOnMenuItemClickListener : IJavaObject
	{
		bool OnMenuItemClick(IMenuItem item);
	}

	public interface IMenuItemOnActionExpandListener : IJavaObject
	{
		bool OnMenuItemActionCollapse(IMenuItem item);
		bool OnMenuItemActionExpand(IMenuItem item);
	}

	public interface IMenuItem : IJavaObject
	{
		int ItemId { get; }
		int GroupId { get; }
		int Order { get; }
		Java.Lang.ICharSequence TitleFormatted { get; }
		bool IsVisible { get; }
		bool IsEnabled { get; }
		bool IsChecked { get; }
		bool IsActionViewExpanded { get; }
		View ActionView { get; }
		IMenuItem SetTitle(string title);
		IMenuItem SetIcon(int iconRes);
		IMenuItem SetVisible(bool visible);
		IMenuItem SetEnabled(bool enabled);
		IMenuItem SetCheckable(bool checkable);
		IMenuItem SetChecked(bool isChecked);
		IMenuItem SetActionView(View view);
		IMenuItem SetOnMenuItemClickListener(IMenuItemOnMenuItemClickListener menuItemClickListener);
		IMenuItem SetOnActionExpandListener(IMenuItemOnActionExpandListener listener);
		void SetShowAsAction(ShowAsAction actionEnum);
		bool ExpandActionView();
		bool CollapseActionView();
	}

	public interface IMenu : IJavaObject
	{
		IMenuItem Add(int groupId, int itemId, int order, string title);
		IMenuItem Add(string title);
		IMenuItem FindItem(int id);
		IMenuItem GetItem(int index);
		int Size();
		void Clear();
		void RemoveItem(int id);
		bool HasVisibleItems { get; }
	}

	public interface IContextMenu : IMenu
	{
		IContextMenu SetHeaderTitle(string title);
	}

	// Options menus and context menus alike: a list of items.
	public class Menu : Java.Lang.Object, IContextMenu
	{
		internal readonly List<MenuItem> Items = new List<MenuItem>();
		internal Menu() { }
		public string HeaderTitle { get; private set; }
		public IContextMenu SetHeaderTitle(string title) { HeaderTitle = title; return this; }

		public IMenuItem Add(int groupId, int itemId, int order, string title)
		{
			var item = new MenuItem(groupId, itemId, order, title);
			var index = Items.FindIndex(i => i.Order > order);
			if (index < 0) Items.Add(item); else Items.Insert(index, item);
			return item;
		}

		public IMenuItem Add(string title) => Add(0, 0, 0, title);
		public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
		public IMenuItem GetItem(int index) => Items[index];
		public int Size() => Items.Count;
		public void Clear() => Items.Clear();
		public void RemoveItem(int id) => Items.RemoveAll(i => i.ItemId == id);
		public bool HasVisibleItems => Items.Any(i => i.IsVisible);
	}

	public class MenuItem : Java.Lang.Object, IMenuItem
	{
		internal MenuItem(int groupId, int itemId, int order, string title) { GroupId = groupId; ItemId = itemId; Order = order; Title = title; }

		internal string Title;
		internal int IconRes;
		internal bool Checkable;
		internal ShowAsAction ShowAs;
		internal IMenuItemOnMenuItemClickListener ClickListener;
		internal IMenuItemOnActionExpandListener ExpandListener;

		public int ItemId { get; }
		public int GroupId { get; }
		public int Order { get; }
		public Java.Lang.ICharSequence TitleFormatted => new Java.Lang.String(Title ?? "");
		public bool IsVisible { get; private set; } = true;
		public bool IsEnabled { get; private set; } = true;
		public bool IsChecked { get; private set; }
		public bool IsActionViewExpanded { get; private set; }
		public View ActionView { get; private set; }

		public IMenuItem SetTitle(string title) { Title = title; return this; }
		public IMenuItem SetIcon(int iconRes) { IconRes = iconRes; return this; }
		public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
		public IMenuItem SetEnabled(bool enabled) { IsEnabled = enabled; return this; }
		public IMenuItem SetCheckable(bool checkable) { Checkable = checkable; return this; }
		public IMenuItem SetChecked(bool isChecked) { IsChecked = isChecked; return this; }
		public IMenuItem SetActionView(View view) { ActionView = view; return this; }
		public IMenuItem SetOnMenuItemClickListener(IMenuItemOnMenuItemClickListener l) { ClickListener = l; return this; }
		public IMenuItem SetOnActionExpandListener(IMenuItemOnActionExpandListener l) { ExpandListener = l; return this; }
		public void SetShowAsAction(ShowAsAction actionEnum) => ShowAs = actionEnum;

		/// <summary>
		/// This stub expands whenever an action view is set, without looking at ShowAs. Android
		/// expands only items flagged CollapseActionView.
		/// </summary>
		public bool ExpandActionView()
		{
			if (ActionView == null || IsActionViewExpanded) return false;
			if (ExpandListener != null && !ExpandListener.OnMenuItemActionExpand(this)) return false;
			IsActionViewExpanded = true;
			return true;
		}

		public bool CollapseActionView()
		{
			if (!IsActionViewExpanded) return false;
			if (ExpandListener != null && !ExpandListener.OnMenuItemActionCollapse(this)) return false;
			IsActionViewExpanded = false;
			return true;
		}

		public override string ToString() => Title;
	}

	public class MenuInflater : Java.Lang.Object
	{
		readonly Context _context;
		public MenuInflater(Context context) { _context = context; }

		// Reads Resources/menu/NAME.xml and adds its items to the menu.
		public void Inflate(int menuRes, IMenu menu) => Inflater.InflateMenu(_context, menuRes, menu);
	}

	public class LayoutInflater : Java.Lang.Object
	{
		readonly Context _context;
		internal LayoutInflater(Context context) { _context = context; }

		public Context Context => _context;

		public static LayoutInflater From(Context context) => new LayoutInflater(context);
		public static LayoutInflater FromContext(Context context) => new LayoutInflater(context);

		public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

		// Reads Resources/layout/NAME.xml and builds its views.
		public View Inflate(int resource, ViewGroup root, bool attachToRoot) => Inflater.Inflate(_context, resource, root, attachToRoot);
	}
}

namespace Android.Views.Animations
{
	public enum Dimension { Absolute = 0, RelativeToSelf = 1, RelativeToParent = 2 }

	public abstract class Animation : Java.Lang.Object
	{
		public long Duration { get; set; }
		public bool FillAfter { get; set; }
	}

	public class ScaleAnimation : Animation
	{
		/// <summary>
		/// Both constructors ignore every argument, so no scale or pivot is kept.
		/// </summary>
		public ScaleAnimation(float fromX, float toX, float fromY, float toY, Dimension pivotXType, float pivotXValue, Dimension pivotYType, float pivotYValue) { }
		public ScaleAnimation(float fromX, float toX, float fromY, float toY) { }
	}
}

namespace Android.Views.InputMethods
{
	public enum ImeAction { Unspecified = 0, None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6 }

	[Flags]
	public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }

	[Flags]
	public enum ShowFlags { Implicit = 1, Forced = 2 }

	// The soft keyboard is one flag (AndroidHost.KeyboardShown); showing or hiding it relays out.
	public class InputMethodManager : Java.Lang.Object
	{
		internal InputMethodManager() { }
		/// <summary>
		/// The window token and flags are ignored; the keyboard is hidden whatever they are. The
		/// result tells only whether it was showing.
		/// </summary>
		public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) { var was = AndroidHost.KeyboardShown; AndroidHost.SetKeyboard(false); return was; }
		public bool ShowSoftInput(View view, ShowFlags flags) { AndroidHost.SetKeyboard(true); return true; }
		/// <summary>
		/// Here IsActive just mirrors whether the keyboard is shown. Android reports whether the
		/// input method is active for the app, which does not depend on the keyboard being visible.
		/// </summary>
		public bool IsActive => AndroidHost.KeyboardShown;
	}
}
