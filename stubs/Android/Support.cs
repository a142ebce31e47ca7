// Plain stand-in for the Android support library (Android.Support.V4.*), so the app compiles and
// runs on machines without Android: FragmentActivity and its fragments (run by the same machinery
// as the platform fragments in App.cs) and NotificationCompat.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.Support.V4.App
{
	public class FragmentActivity : Activity
	{
		FragmentManager _manager;

		public FragmentActivity() { SupportFragments = new FragmentManagerCore(this, null, true); }

		public FragmentManager SupportFragmentManager => _manager ?? (_manager = new FragmentManager(SupportFragments));

		protected internal override void OnPostResume()
		{
			base.OnPostResume();
			OnResumeFragments();
		}

		// Resumes the support fragments, after the activity's own OnResume.
		protected internal virtual void OnResumeFragments()
		{
			SupportFragments.ExecutePending();
			SupportFragments.Dispatch(FragmentManagerCore.ResumedState);
		}
	}

	public class Fragment : FragmentBase
	{
		FragmentManager _manager, _child;

		public Fragment() { }

		internal override bool IsSupport => true;
		public FragmentActivity Activity => HostActivity as FragmentActivity;
		public FragmentManager FragmentManager => Manager == null ? null : _manager ?? (_manager = new FragmentManager(Manager));
		public FragmentManager ChildFragmentManager => _child ?? (_child = new FragmentManager(ChildCore));
		public Fragment ParentFragment => ParentBase as Fragment;

		public virtual void OnActivityResult(int requestCode, int resultCode, Intent data) { }
		internal override void DispatchActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, (int)resultCode, data);
	}

	public class DialogFragment : Fragment
	{
		readonly DialogFragmentCore _core;

		public DialogFragment()
		{
			_core = new DialogFragmentCore(this, b => OnCreateDialog(b), d => OnCancel(d), d => OnDismiss(d));
		}

		public Dialog Dialog => _core.Dialog;
		public bool Cancelable { get => _core.Cancelable; set => _core.SetCancelable(value); }
		public bool ShowsDialog { get; set; } = true;

		public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Activity);
		public virtual void OnCancel(IDialogInterface dialog) { }
		public virtual void OnDismiss(IDialogInterface dialog) => _core.OnDismiss();

		public void Show(FragmentManager manager, string tag) => _core.Show(manager.Core, tag);
		public void Dismiss() => _core.Dismiss();

		internal override View PerformCreateView(LayoutInflater inflater, ViewGroup container)
			=> ShowsDialog ? _core.CreateView(inflater, container, () => OnCreateView(inflater, null, null)) : base.PerformCreateView(inflater, container);
		internal override void PerformStart() { base.PerformStart(); _core.Start(); }
		internal override void PerformStop() { _core.Stop(); base.PerformStop(); }
		internal override void PerformDestroyView() { base.PerformDestroyView(); _core.DestroyView(); }
	}

	public class FragmentManager : Java.Lang.Object
	{
		internal readonly FragmentManagerCore Core;
		internal FragmentManager(FragmentManagerCore core) { Core = core; }

		public FragmentTransaction BeginTransaction() => new FragmentTransaction(Core);
		public bool ExecutePendingTransactions() => Core.ExecutePending();
		public Fragment FindFragmentById(int id) => Core.FindById(id) as Fragment;
		public Fragment FindFragmentByTag(string tag) => Core.FindByTag(tag) as Fragment;
		public T FindFragmentByTag<T>(string tag) where T : Fragment => Core.FindByTag(tag) as T;
		public IList<Fragment> Fragments => Core.Added.OfType<Fragment>().ToList();
	}

	public class FragmentTransaction : Java.Lang.Object
	{
		readonly FragmentManagerCore _core;
		readonly List<FragmentManagerCore.Op> _ops = new List<FragmentManagerCore.Op>();
		internal FragmentTransaction(FragmentManagerCore core) { _core = core; }

		FragmentTransaction Op(char kind, int containerId, Fragment f, string tag) { _ops.Add(new FragmentManagerCore.Op { Kind = kind, ContainerId = containerId, Fragment = f, Tag = tag }); return this; }
		public FragmentTransaction Add(int containerViewId, Fragment fragment) => Op('a', containerViewId, fragment, null);
		public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) => Op('a', containerViewId, fragment, tag);
		public FragmentTransaction Add(Fragment fragment, string tag) => Op('a', 0, fragment, tag);
		public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Op('r', containerViewId, fragment, null);
		public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag) => Op('r', containerViewId, fragment, tag);
		public FragmentTransaction Remove(Fragment fragment) => Op('d', fragment.ContainerId, fragment, null);
		/// <summary>
		/// The name is ignored and no back stack entry is made, unlike Android, so popping the back
		/// stack cannot undo this transaction.
		/// </summary>
		public FragmentTransaction AddToBackStack(string name) => this;
		/// <summary>
		/// Always returns 0; Android returns the back stack entry's identifier, or a negative
		/// number when the transaction was not added to the back stack.
		/// </summary>
		public int Commit() { _core.Enqueue(_ops); return 0; }
		public int CommitAllowingStateLoss() => Commit();
	}

	public static class NotificationCompat
	{
		public abstract class Style : Java.Lang.Object
		{
			internal abstract void Apply(Notification n);
		}

		public class InboxStyle : Style
		{
			readonly List<string> _lines = new List<string>();
			string _bigTitle, _summary;

			public InboxStyle() { }
			public InboxStyle(Builder builder) { builder.SetStyle(this); }

			public InboxStyle AddLine(string cs) { _lines.Add(cs); return this; }
			public InboxStyle SetBigContentTitle(string title) { _bigTitle = title; return this; }
			public InboxStyle SetSummaryText(string cs) { _summary = cs; return this; }

			internal override void Apply(Notification n) { n.Lines = _lines.ToList(); n.BigContentTitle = _bigTitle; n.SummaryText = _summary; }
		}

		public class Builder : Java.Lang.Object
		{
			readonly Notification _n = new Notification();
			Style _style;

			public Builder(Context context) { _n.When = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

			public Builder SetAutoCancel(bool autoCancel) { _n.Flags = autoCancel ? _n.Flags | NotificationFlags.AutoCancel : _n.Flags & ~NotificationFlags.AutoCancel; return this; }
			public Builder SetContentIntent(PendingIntent intent) { _n.ContentIntent = intent; return this; }
			public Builder SetDeleteIntent(PendingIntent intent) { _n.DeleteIntent = intent; return this; }
			public Builder SetSmallIcon(int icon) { _n.Icon = icon; return this; }
			public Builder SetContentTitle(string title) { _n.ContentTitle = title; return this; }
			public Builder SetContentText(string text) { _n.ContentText = text; return this; }
			public Builder SetTicker(string tickerText) { _n.TickerText = tickerText; return this; }
			public Builder SetNumber(int number) { _n.Number = number; return this; }
			public Builder SetWhen(long when) { _n.When = when; return this; }
			public Builder SetDefaults(int defaults) { _n.Defaults = (NotificationDefaults)defaults; return this; }
			public Builder SetStyle(Style style) { _style = style; return this; }

			public Notification Build()
			{
				_style?.Apply(_n);
				return _n;
			}
		}
	}
}

namespace Android.Support.V4.Content
{
	public static class ContextCompat
	{
		public static Android.Graphics.Drawables.Drawable GetDrawable(Context context, int id) => context.Resources.GetDrawable(id);
	}
}
