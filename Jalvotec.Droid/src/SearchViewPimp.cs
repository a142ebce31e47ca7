/*
 * Styles a SearchView with a custom-font hint and no submit button. It then looks up the
 * platform's inner text field by the "search_src_text" id to set its hint, typeface and IME
 * action. Any exception there is swallowed, leaving the query hint already set.
 */
using System;
using Android.Widget;
using CharSequence = Java.Lang.ICharSequence;

namespace Jalvotec.Droid
{
	public static class SearchViewPimp
	{
		public static void SetSearchViewLook(SearchView filterView, string hintText) {
			CharSequence hint = FontsRepository.GetFormattedString("SourceSansProRegular", hintText);
			filterView.SetQueryHint(hint);
			filterView.SubmitButtonEnabled = false;
			try {
				int searchSrcTextId = filterView.Resources.GetIdentifier("search_src_text", "id", "android");
				var searchEditText = filterView.FindViewById<EditText>(searchSrcTextId);
				searchEditText.HintFormatted = hint;
				searchEditText.Typeface = FontsRepository.GetFont("SourceSansProRegular");
				searchEditText.ImeOptions = Android.Views.InputMethods.ImeAction.None;
			} catch (Exception) {}
		}
	}
}
