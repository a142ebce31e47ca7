/*
 * Shows a progress dialog, either an indeterminate layout or a circular wheel whose value
 * SetProgress sets. The static Show dismisses any dialog already found under the fixed tag and
 * passes the options in Arguments, and OnCreate reads them back. OnCreateView picks the layout,
 * and OnViewCreated sets the wheel's font. A cancel is passed on to the host activity if it
 * implements ICancelListener.
 */
using System;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Content;

namespace Jalvotec.Droid
{
	public class ProgressFragment : DialogFragment
	{
		const string ThisFragmentTag = "ProgressFragment";

		bool _cancelable;
		bool _indeterminate;

		public ProgressFragment ()
		{

		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			// These defaults match Show's: not cancelable and indeterminate.
			_cancelable = Arguments.GetBoolean("_cancelable", false);
			_indeterminate = Arguments.GetBoolean("_indeterminate", true);

			Cancelable = _cancelable;
		}
		
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var window = Dialog.Window;
			// The title feature has to be requested before the dialog gets its content, so this
			// runs before the view is returned.
			window.RequestFeature(WindowFeatures.NoTitle);
			window.SetBackgroundDrawableResource(Android.Resource.Color.Transparent);

			var layoutResId = _indeterminate ? Resource.Layout.ProgressFragmentIndet : Resource.Layout.ProgressFragment;

			return inflater.Inflate(layoutResId, container, false);
		}

		public override void OnViewCreated(View view, Bundle savedInstanceState)
		{
			base.OnViewCreated(view, savedInstanceState);
			if(!_indeterminate)
			{
				var wheel = GetWheel(view);
				wheel.SetTextTypeface(FontsRepository.GetFont("SourceSansProRegular"));
			}
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			var dialog = base.OnCreateDialog(savedInstanceState);
			// Touching outside never cancels the dialog; when cancelable it can still be cancelled
			// by other means, such as the back key.
			dialog.SetCanceledOnTouchOutside(false);
			return dialog;
		}
		
        public override void OnCancel(IDialogInterface dialog)
		{
			base.OnCancel(dialog);
			var cancelListener = Activity as ICancelListener;
			if(cancelListener != null)
				cancelListener.OnCancel();
		}
		
		public static void Show(Activity a, bool cancelable = false, bool indeterminate = true)
		{
			Hide(a);
			var fragment = new ProgressFragment();
			fragment.Arguments = 
				new Bundle()
					.AddBoolean("_indeterminate", indeterminate)
					.AddBoolean("_cancelable", cancelable);

			fragment.Show(a.FragmentManager, ThisFragmentTag);

		}

		public static ProgressFragment Get(Activity a)
		{
			return a.FragmentManager.FindFragmentByTag<ProgressFragment>(ThisFragmentTag);
		}

		public static void Hide(Activity a)
		{
			var fragment = Get(a);
			if(fragment != null)
				fragment.Dismiss();
		}

		Magicgoose.Circularprogressbar.CircularProgressBar GetWheel(View view = null)
		{
			// OnViewCreated passes the new view, and SetProgress falls back to the fragment's
			// current View.
			return (view ?? View).FindViewById<Magicgoose.Circularprogressbar.CircularProgressBar>(Resource.Id.wheel);
		}

		public void SetProgress(double progress)
		{
			// Only the determinate layout has a wheel to update.
			if(_indeterminate)
				throw new InvalidOperationException();

			GetWheel().SetProgress(progress);
		}


	}
}
