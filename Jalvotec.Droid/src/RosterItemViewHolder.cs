/*
 * Fills a roster list row from a RosterItemUICache: name, unread badge, last message preview, time
 * since the last message, and the kind icon with its colours. The preview comes from
 * item.GetFormattedText with FormatLastMessage as the formatter. Subclasses decide through
 * ShowSenderIfNotSelf whether other people's messages get the sender's name as a prefix.
 */
using Android.Text;
using Android.Views;
using Android.Widget;
using Color = Android.Graphics.Color;
using Jalvotec.Core;
using Java.Lang;

namespace Jalvotec.Droid
{
	public abstract class RosterItemViewHolder<T> : BaseViewHolder<RosterItemUICache<T>>
		where T : RosterItem
	{
		protected readonly TextView _kindIcon;
		protected readonly TextView _name;
		protected readonly TextView _unreadCounter;
		protected readonly FadingTextView _lastMessage;
		protected readonly TextView _timeSinceLastMessage;
		protected readonly TextView _teamName;
		protected readonly ViewGroup _rootView;
		protected readonly CheckedImageView _messageFadeView;

		protected RosterItemViewHolder(View v)
		{
			// The cast requires the row's root to be a LinearLayout; any other root throws
			// InvalidCastException.
			_rootView = (LinearLayout)v;
			_messageFadeView = v.FindViewById<CheckedImageView>(Resource.Id.messageFadeView);
			_kindIcon = v.FindViewById<TextView>(Resource.Id.iconView);
			_name = v.FindViewById<TextView>(Resource.Id.nameView);
			_unreadCounter = v.FindViewById<TextView>(Resource.Id.unreadView);
			_lastMessage = v.FindViewById<FadingTextView>(Resource.Id.messageView);
			_timeSinceLastMessage = v.FindViewById<TextView>(Resource.Id.messageTimePassedView);
			_teamName = v.FindViewById<TextView>(Resource.Id.teamNameView);
		}

		public override void UpdateForData(RosterItemUICache<T> item)
		{
			// Background and checked state are reset on every bind because rows are recycled and
			// may carry an earlier state.
			_rootView.SetBackgroundResource(Resource.Drawable.gray_list_selector);
			_messageFadeView.Checked = false;

			_name.Text = item.Data.Name.Trim();
			_unreadCounter.Text = item.Data.UnreadCount.ToString();
			_unreadCounter.SetVisibleOrNot(item.Data.UnreadCount > 0);
			_lastMessage.TextFormatted = item.GetFormattedText(FormatLastMessage);
			// Set to empty when there is no last message, so a recycled row does not keep a stale
			// time.
			_timeSinceLastMessage.Text = item.Data.HasLastMessage ? item.Data.SinceAsString : string.Empty;

			SetIconAndColors(item.Data);
		}

		private Java.Lang.ICharSequence FormatLastMessage(T item)
		{
			if (!item.HasLastMessage)
				return JavaStringTools.EmptyString;

			var lm = item.LastMessage;
			// Each match of RegexUtils.Whitespace becomes a single space, keeping the preview on
			// one line.
			var messageText = RegexUtils.Whitespace.Replace(lm.Text, " ");

			// Plain text is returned when there is no sender name, or when the message is from
			// someone else and this row does not show senders.
			if (string.IsNullOrEmpty(lm.SenderName) || (!lm.IsFromSelf && !ShowSenderIfNotSelf))
				return messageText.ToJavaString();

			// For example, sender "Ana" and text "ok" give "Ana: ok", with colour and semibold
			// applied to positions 0 to 3, so only the name is styled.
			var lastMessageWithSenderName = lm.SenderName + ": " + messageText;
			var ss = new SpannableString(lastMessageWithSenderName);
			var senderColor = lm.NameColor.ToAndroidColor();
			var colorSpan = new Android.Text.Style.ForegroundColorSpan(senderColor);
			var typefaceSpan = FontsRepository.GetSpan(FontsRepository.Fonts.SourceSansProSemibold);
			var spans = new Java.Lang.Object[] { colorSpan, typefaceSpan };
			foreach (var span in spans)
			{
				ss.SetSpan(span, 0, lm.SenderName.Length, SpanTypes.ExclusiveExclusive);
			}

			return ss;
		}

		protected abstract bool ShowSenderIfNotSelf {get;}

		void SetIconAndColors(T data)
		{
			_kindIcon.Text = data.Icon;

			var res = _name.Context.Resources;
			_kindIcon.SetTextColor(data.IconColor.ToAndroidColor());
			_name.SetTextColor(data.NameColor.ToAndroidColor());
			var unreadColor = data.UnreadCountColor.ToAndroidColorId();
			// Tints the unread badge's background with the colour resource chosen for the item.
			_unreadCounter.Background.SetFilter(res.GetColor(unreadColor));
		}
	}
}
