/*
 * Dialog-style screen that shows the installed and the newer version and lets the user open the
 * store or ask to be reminded later. Both versions arrive as intent extras. A remind click stores
 * the new version under RemindKey in the UpdateChecker preferences, where UpdateChecker reads it
 * on its next run. Once the root view lays out, two layout-change passes first grow each button to
 * fit its wrapped text, then give both the height of the taller.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Jalvotec.Droid
{
    [Activity (Label = "Update available", Theme = "@style/JalvotecDialogActivityTheme")]
    public class UpdateOfferingActivity : BaseActivity, View.IOnLayoutChangeListener
    {
        public const string OldVersionKey = "oldVersion";
        public const string NewVersionKey = "newVersion";
        /// <summary>
        /// Also the preferences key shared with UpdateChecker.
        /// </summary>
        public const string RemindKey = "remind";

        string _newVersion;
        TextView _updateButton;
        TextView _remindButton;
        /// <summary>
        /// Counts layout-change callbacks; only the first two do work, and later ones fall through
        /// the switch.
        /// </summary>
        private int _measurePass;

		protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.LayoutOfferUpdate);

            var tv = FindViewById<TextView>(Resource.Id.offer_update_text);
            var oldVersion = Intent.GetStringExtra(OldVersionKey);
            _newVersion = Intent.GetStringExtra(NewVersionKey);
            // The template takes the old version as {0} and the new one as {1}.
            tv.Text = string.Format(Resources.GetString(Resource.String.update_offering_template), oldVersion, _newVersion);

            _updateButton = FindViewById<TextView>(Resource.Id.ok_button);
            _updateButton.Click += HandleOKClick;
            _remindButton = FindViewById<TextView>(Resource.Id.remind_button);
            _remindButton.Click += HandleRemindClick;

            _measurePass = 0;
            FindViewById(Resource.Id.offer_update_root).AddOnLayoutChangeListener (this); // measure children after window layout has been computed
        }

        public void OnLayoutChange (View v, int left, int top, int right, int bottom, int oldLeft, int oldTop, int oldRight, int oldBottom)
        {
            switch (_measurePass)
            {
            case 0:
                // We could not do this in OnCreate because we needed the screen to be measured before we measured
                // children. Because we're waiting until the layout is measured, now Height and LineCount will be
                // available, etc.
                EnlargeToRequiredHeight (_updateButton);
                EnlargeToRequiredHeight (_remindButton);
                _measurePass++;
                break;
            // A later layout change, after the first resize requests, gives both buttons the
            // taller height.
            case 1:
                EqualizeHeight (_updateButton, _remindButton);
                _measurePass++;
                break;
            }
        }

        private static int GetRequiredHeight(TextView tv)
        {
            // For example, 3 lines of 40 px with 10 px of padding top and bottom need 140 px.
            return tv.LineCount * tv.LineHeight + tv.PaddingBottom + tv.PaddingTop;
        }

        private static void EnlargeToRequiredHeight(TextView tv)
        {
            var requiredHeight = GetRequiredHeight(tv);
            EnlargeToHeight(tv, requiredHeight);
        }

        private static void EnlargeToHeight(View v, int requiredHeight)
        {
            var prevHeight = v.Height;
            // Height only ever grows: the larger of the needed and the current height is kept.
            v.LayoutParameters.Height = Math.Max(requiredHeight, prevHeight);
            v.LayoutParameters = v.LayoutParameters; // notify parent of size change
        }

        private static void EqualizeHeight(params View[] views)
        {
            var maxHeight = views.Max(v => v.Height);
            foreach (var v in views)
                EnlargeToHeight(v, maxHeight);
        }

        void HandleRemindClick(object sender, EventArgs e)
        {
            var prefs = GetSharedPreferences(UpdateChecker.PreferencesName, FileCreationMode.Private);
            // The remind choice is saved before the screen closes.
            prefs.Edit()
                .PutString(RemindKey, _newVersion)
                .Apply();
            Finish();
        }

        void HandleOKClick(object sender, EventArgs e)
		{
			var appName = this.PackageName;
			// The store app's market link is tried first; if starting it throws, the web listing
			// is tried, and a failure there is swallowed. The activity finishes either way.
			try {
				StartActivity (new Intent (Intent.ActionView, Android.Net.Uri.Parse ("market://details?id=" + appName)));
			} catch (Exception)	{
				try {
					StartActivity (new Intent (Intent.ActionView, Android.Net.Uri.Parse ("http://play.google.com/store/apps/details?id=" + appName)));
				} catch (Exception) { }
			} finally {
				Finish ();
			}
        }
    }
}
