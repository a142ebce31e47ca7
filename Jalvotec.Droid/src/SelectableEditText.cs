/*
 * Extends EditText to raise SelectionChanged with the start and end of each selection change.
 * After a paste from the text context menu, it removes formatting by writing the plain text back
 * and restoring the selection.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Widget;

namespace Jalvotec.Droid
{
	public class SelectableEditText : EditText
	{
		public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

		public SelectableEditText(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
			: base(javaReference, transfer)
		{
		}

		public SelectableEditText(Context context) : base(context)
		{
		}

		public SelectableEditText(Context context, IAttributeSet attrs)
			: base(context, attrs)
		{
		}

		public SelectableEditText(Context context, IAttributeSet attrs, int defStyle)
			: base(context, attrs, defStyle)
		{
		}

		protected override void OnSelectionChanged(int selStart, int selEnd)
		{
			base.OnSelectionChanged(selStart, selEnd);
			// Raised after the base handling; calls made during base construction happen before
			// any handler can be attached.
			OnSelectionChangedEvent(new SelectionChangedEventArgs(selStart, selEnd));
		}

		public override bool OnTextContextMenuItem(int id)
		{
			var result = base.OnTextContextMenuItem(id);
			if (id == Android.Resource.Id.Paste)
			{
				// Runs after the base paste, so the pasted text is already in the field.
				RemoveFormatting();
			}

			return result;
		}

		/// <summary>
		/// Reading Text yields a plain string without spans, so writing it back drops formatting
		/// from the whole field, not only from the pasted part. The selection is saved first
		/// because the assignment resets it, and the assignment itself also triggers selection
		/// changes.
		/// </summary>
		void RemoveFormatting()
		{
			var pastedString = Text;
			var start = SelectionStart;
			var end = SelectionEnd;
			Text = pastedString;
			SetSelection(start, end);
		}

		protected virtual void OnSelectionChangedEvent(SelectionChangedEventArgs e)
		{
			var handler = SelectionChanged;
			if (handler != null) handler(this, e);
		}

		public class SelectionChangedEventArgs : EventArgs
		{
			public readonly int SelectionStart;
			public readonly int SelectionEnd;

			public SelectionChangedEventArgs(int selectionStart, int selectionEnd)
			{
				SelectionStart = selectionStart;
				SelectionEnd = selectionEnd;
			}
		}
	}
}
