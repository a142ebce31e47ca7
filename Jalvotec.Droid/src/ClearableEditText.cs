/*
 * An EditText that shows a clear icon in its right compound-drawable slot while it has focus and
 * holds text. Touching that icon empties the text and raises TextCleared. Each constructor calls
 * Initialize, which loads the icon and hooks the text, touch and focus events. Those handlers then
 * show or hide the icon through SetClearIconVisible.
 */
using System;

using Android.Content;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Runtime;
using Android.Graphics.Drawables;

namespace Jalvotec.Droid
{
	public class ClearableEditText : EditText
	{
		public event Action TextCleared;

		/// <summary>
		/// Makes later Initialize calls return at once, so the event handlers are never subscribed
		/// twice.
		/// </summary>
		bool _initialized;
		Drawable _clearDrawable;

		public ClearableEditText(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
			Initialize();
		}

		public ClearableEditText(Context context) : base(context)
		{
			Initialize();
		}

		public ClearableEditText(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			Initialize();
		}

		public ClearableEditText(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
			Initialize();
		}

		protected virtual void OnTextCleared()
		{
			var handler = TextCleared;
			if (handler != null)
				handler();
		}

		void Initialize()
		{
			if (_initialized)
				return;

			_initialized = true;

			// Index 2 is the right slot. A drawable already set there is reused; otherwise the
			// numeric resource id is loaded.
			_clearDrawable = this.GetCompoundDrawables()[2] ?? Resources.GetDrawable(17301610);
			// SetCompoundDrawables draws with the drawable's own bounds, so they are set once here
			// to its intrinsic size.
			_clearDrawable.SetBounds(0, 0, _clearDrawable.IntrinsicWidth, _clearDrawable.IntrinsicHeight);
			SetClearIconVisible(false);

			TextChanged += HandleTextChanged;
			Touch += HandleTouch;
			FocusChange += HandleFocusChange;
		}

		void HandleTextChanged(object sender, TextChangedEventArgs e)
		{
			if (IsFocused)
				SetClearIconVisible(!string.IsNullOrEmpty(e.Text.ToString()));
		}

		void HandleTouch(object sender, TouchEventArgs e)
		{
			// Touches count as icon presses only while the icon is shown.
			if (this.GetCompoundDrawables()[2] != null)
			{
				// The hit area is an icon-wide strip just left of the right padding. For example,
				// Width 400, PaddingRight 16 and icon width 48 give a hit for x > 336.
				bool clearTouched = (e.Event.GetX() > Width - PaddingRight - _clearDrawable.IntrinsicWidth);
				if (clearTouched)
				{
					if (e.Event.Action == MotionEventActions.Up)
					{
						Text = string.Empty;
						OnTextCleared();
					}
					// Down and move events over the icon are consumed as well, but only Up clears
					// the text.
					e.Handled = true;
					return;
				}
			}
			e.Handled = false;
		}

		void HandleFocusChange(object sender, FocusChangeEventArgs e)
		{
			bool clearButtonVisible = e.HasFocus && !string.IsNullOrEmpty(Text);
			SetClearIconVisible(clearButtonVisible);
		}

		protected void SetClearIconVisible(bool visible)
		{
			var clearIcon = visible ? _clearDrawable : null;
			var drawables = this.GetCompoundDrawables();
			// The other three slots are passed back unchanged, so only the right icon changes.
			this.SetCompoundDrawables(drawables[0], drawables[1], clearIcon, drawables[3]);
		}
	}
}
