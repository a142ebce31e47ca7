using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

namespace Jalvotec.Droid
{
	public static class ViewExtensions
	{
		public static void SetVisibleOrGone(this View view, bool visible)
		{
			view.Visibility = visible ? ViewStates.Visible : ViewStates.Gone;
		}

		public static void SetVisibleOrNot(this View view, bool visible)
		{
			view.Visibility = visible ? ViewStates.Visible : ViewStates.Invisible;
		}

		/// <summary>
		/// Every view below this one, depth first.
		/// </summary>
		public static IEnumerable<View> AllChildViews(this View view)
		{
			var group = view as ViewGroup;
			if (group == null)
				yield break;
			for (var i = 0; i < group.ChildCount; i++)
			{
				var child = group.GetChildAt(i);
				yield return child;
				foreach (var grandChild in child.AllChildViews())
					yield return grandChild;
			}
		}

		/// <summary>
		/// A text view whose tag names a font of FontsRepository.Fonts is drawn in that font.
		/// </summary>
		public static void SetTypefaceFromTag(this TextView view)
		{
			var fontName = view.Tag?.ToString();
			if (fontName != null && typeof(FontsRepository.Fonts).GetField(fontName) != null)
				view.Typeface = FontsRepository.GetFont(fontName);
		}

		public static void SetAllTypefacesFromTags(this View view)
		{
			foreach (var textView in new[] { view }.Concat(view.AllChildViews()).OfType<TextView>())
				textView.SetTypefaceFromTag();
		}

		public static void SetDrawableLeft(this TextView view, int drawableId)
		{
			view.SetCompoundDrawablesWithIntrinsicBounds(drawableId, 0, 0, 0);
		}

		/// <summary>
		/// A background resource may bring its own padding; the view keeps the padding it had.
		/// </summary>
		public static void SetBackgroundResourceAndPreservePadding(this View view, int resourceId)
		{
			int left = view.PaddingLeft, top = view.PaddingTop, right = view.PaddingRight, bottom = view.PaddingBottom;
			view.SetBackgroundResource(resourceId);
			view.SetPadding(left, top, right, bottom);
		}

		public static void HideKeyboard(this View view)
		{
			var imm = (InputMethodManager)view.Context.GetSystemService(Context.InputMethodService);
			imm.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
		}

		public static void ShowKeyboard(this View view)
		{
			view.RequestFocus();
			var imm = (InputMethodManager)view.Context.GetSystemService(Context.InputMethodService);
			imm.ShowSoftInput(view, ShowFlags.Implicit);
		}

		public static void SetFilter(this Drawable drawable, Color color)
		{
			drawable.SetColorFilter(color, PorterDuff.Mode.SrcIn);
		}

		public static T FindFragmentByTag<T>(this Android.App.FragmentManager manager, string tag) where T : Android.App.Fragment
		{
			return manager.FindFragmentByTag(tag) as T;
		}

		/// <summary>
		/// Saves a member of owner under its name; only what a Bundle can hold as a string is kept,
		/// so a file is saved as its path.
		/// </summary>
		public static void SaveMember<TOwner>(this Bundle bundle, TOwner owner, Expression<Func<TOwner, Java.IO.File>> member)
		{
			var name = ((MemberExpression)member.Body).Member.Name;
			bundle.PutString(name, member.Compile()(owner)?.AbsolutePath);
		}

		public static void RestoreMember<TOwner>(this Bundle bundle, TOwner owner, Expression<Func<TOwner, Java.IO.File>> member)
		{
			var field = (System.Reflection.FieldInfo)((MemberExpression)member.Body).Member;
			var path = bundle.GetString(field.Name);
			field.SetValue(owner, path == null ? null : new Java.IO.File(path));
		}
	}
}
