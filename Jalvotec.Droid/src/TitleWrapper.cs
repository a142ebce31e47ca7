/*
 * Replaces an activity's action bar title with a custom view and switches it between a plain text
 * title and a chat title built from a roster item. For a Dialog with a time zone offset, the lower
 * line shows the local time there, refreshed by a callback re-posted just after each minute
 * boundary. For a Forum, that line shows the team name instead. SetTyping swaps the time line for
 * a typing indicator, and the remembered typing flag keeps SetTitle from showing the time again
 * while typing is visible.
 */
using System;
using Android.App;
using Android.Views;
using Android.Widget;
using Jalvotec.Core;
using System.Globalization;
using Dialog = Jalvotec.Core.Dialog;

namespace Jalvotec.Droid
{
	public class TitleWrapper
	{
		private readonly Activity _activity;
		private readonly TextView _titleIcon;
		private readonly TextView _titleText;
		private readonly TextView _localTime;
		private readonly ImageCyclerView _dots;
		private readonly View _typingIndicatorLayout;
		private readonly TextView _typingNames;
		private bool _typingVisible;

		private readonly View _chatTitleUpper;
		private readonly View _chatTitleLower;
		private readonly TextView _genericTitle;

		private Dialog _dialog;

		public TitleWrapper(Activity activity)
		{
			_activity = activity;
			var actionBar = activity.ActionBar;
			actionBar.SetDisplayShowCustomEnabled(true);
			actionBar.SetDisplayShowTitleEnabled(false);
			var inflator = LayoutInflater.FromContext(activity);
			var v = inflator.Inflate(Resource.Layout.ChatTitle, null);
			v.SetAllTypefacesFromTags();
			var layout = new ActionBar.LayoutParams(ViewGroup.LayoutParams.MatchParent,
				ViewGroup.LayoutParams.MatchParent, GravityFlags.Left);
			actionBar.SetCustomView(v, layout);

			_titleIcon = _activity.FindViewById<TextView>(Resource.Id.titleIcon);
			_titleText = _activity.FindViewById<TextView>(Resource.Id.titleText);
			_titleText.Selected = true;
			_localTime = _activity.FindViewById<TextView>(Resource.Id.localTime);
			_dots = _activity.FindViewById<ImageCyclerView>(Resource.Id.dots);
			_dots.SetImagesResources(new[]
			{
				Resource.Drawable.ic_typingdarkest,
				Resource.Drawable.ic_typingdark,
				Resource.Drawable.ic_typinglight
			});

			_typingNames = _activity.FindViewById<TextView>(Resource.Id.typingNames);
			_typingNames.Selected = true;
			_typingIndicatorLayout = _activity.FindViewById(Resource.Id.typingIndicatorLayout);

			_chatTitleUpper = _activity.FindViewById(Resource.Id.chatTitleUpper);
			_chatTitleLower = _activity.FindViewById(Resource.Id.chatTitleLower);

			_genericTitle = _activity.FindViewById<TextView>(Resource.Id.genericTitle);
		}

        public bool HomeButtonEnabled { set { _activity.ActionBar.SetHomeButtonEnabled(value); } }

        private void SwitchMode(bool isChatTitle)
		{
			_chatTitleLower.SetVisibleOrGone(isChatTitle);
			_chatTitleUpper.SetVisibleOrGone(isChatTitle);
			_genericTitle.SetVisibleOrGone(!isChatTitle);
		}

	    public void SetTitle(string text)
	    {
	        SwitchMode(false);
            StopUpdatingTime();
	        _genericTitle.Text = text;
	    }

		public void SetTitle(RosterItem item)
		{
			SwitchMode(true);
			_titleIcon.Text = item.Icon;
			_titleText.Text = item.Name.Trim();
			_titleIcon.SetTextColor(item.IconColor.ToAndroidColor());
			_titleText.SetTextColor(item.NameColor.ToAndroidColor());

            var dialog = item as Dialog;
            if (dialog != null)
            {
                _dialog = dialog;
                StartUpdatingTime();
            }
            else
            {
                // Any roster item that is not a Dialog is taken to be a Forum, and any other type
                // makes this cast throw.
                var forum = (Forum) item;
                _localTime.Text = forum.Team.Name;
                StopUpdatingTime();
            }
			_localTime.SetVisibleOrNot(!_typingVisible);
		}
		private void StartUpdatingTime()
		{
			// Cancels a refresh posted earlier before scheduling a new one, so calling SetTitle
			// again does not leave two refresh cycles running.
			_localTime.RemoveCallbacks(StartUpdatingTime);

			// A null dialog means StopUpdatingTime has run, so a refresh that still fires ends the
			// cycle here.
			if (_dialog == null) return;

			var time = GetLocalTime(_dialog);
			if (time == null)
			{
				_localTime.Text = string.Empty;
			}
			else
			{
                var v = time.Value;
                _localTime.Text = FormatTime(v);

			    // At 10:41:23.5 the next minute is 10:42:00, so the delay is 36.6 seconds. The
			    // extra 0.1 second makes the refresh land just past the boundary, where the shown
			    // minute has already changed. On an exact minute, RoundUp returns the same time,
			    // giving a 0.1 second delay.
			    var delay = NextMinute(v) - v + TimeSpan.FromSeconds(0.1);
                _localTime.PostDelayed(StartUpdatingTime, (long)delay.TotalMilliseconds);
			}

		}

		public void StopUpdatingTime()
		{
			_localTime.RemoveCallbacks(StartUpdatingTime);
			_dialog = null;
		}

		private static DateTime? GetLocalTime(Dialog dialog)
		{
			if (dialog.TimeZoneOffset != null)
				return DateTime.UtcNow - TimeSpan.FromHours(dialog.TimeZoneOffset.Value);
			return null;
		}

		private static DateTime NextMinute(DateTime dt)
		{
			return RoundUp(dt, TimeSpan.FromMinutes(1));
		}

		private static DateTime RoundUp(DateTime dt, TimeSpan step)
		{
			// Adding one step minus one tick before the integer division rounds up, while a value
			// already on a step boundary comes back unchanged.
			return new DateTime((dt.Ticks + step.Ticks - 1) / step.Ticks * step.Ticks);
		}

		private static string FormatTime(DateTime time)
		{
			// The invariant culture gives a result such as "9:05 PM", and only the AM/PM part
			// after the space is lowercased, giving "9:05 pm".
			var parts = time.ToString("h:mm tt", CultureInfo.InvariantCulture).Split(' ');
			parts[1] = parts[1].ToLowerInvariant();
			return string.Join(" ", parts);
		}

		public void SetTyping(bool visible, string extraText = null)
		{
			_typingVisible = visible;
			_typingIndicatorLayout.SetVisibleOrNot(visible);
			_localTime.SetVisibleOrNot(!visible);
            // A null extraText clears any names left over from an earlier call.
            _typingNames.Text = extraText ?? string.Empty;
		}
	}
}
