// Plain stand-in for the Android framework (Mono.Android): Android.App (application, activities,
// action bar, dialogs, platform fragments, notifications, pending intents), so the app compiles and
// runs on machines without Android. AndroidHost plays the system's part: it creates activities and
// runs their lifecycles; this file holds what the app's classes derive from and call.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.App
{
	public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

	public enum TrimMemory { RunningModerate = 5, RunningLow = 10, RunningCritical = 15, UiHidden = 20, Background = 40, Moderate = 60, Complete = 80 }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public string Name { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public bool Exported { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public SoftInput WindowSoftInputMode { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ApplicationAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public string Name { get; set; }
	}

	public class Application : ContextWrapper
	{
		public Application() : base((Context)null) { }
		protected Application(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		// The application object, set by AndroidHost.CreateApplication.
		public static Context Context { get; internal set; }

		public virtual void OnCreate() { }
		public virtual void OnTrimMemory(TrimMemory level) { }
		public virtual void OnLowMemory() { }
		public virtual void OnTerminate() { }
	}

	public class ActionBar : Java.Lang.Object
	{
		public new class LayoutParams : ViewGroup.MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height) { Gravity = gravity; }
			public GravityFlags Gravity { get; set; }
		}

		readonly LinearLayout _bar;
		readonly TextView _title;
		readonly FrameLayout _custom, _expanded;
		bool _showTitle = true, _showCustom;

		internal ActionBar(Window window)
		{
			var context = window.Context;
			_bar = new LinearLayout(context) { Orientation = Orientation.Horizontal };
			_title = new TextView(context) { Id = Android.Resource.Id.ActionBarTitle };
			_custom = new FrameLayout(context) { Visibility = ViewStates.Gone };
			_bar.AddView(_title, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent));
			_expanded = new FrameLayout(context) { Visibility = ViewStates.Gone };
			_bar.AddView(_custom, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1f));
			_bar.AddView(_expanded, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1f));
			window.ActionBarContainer.AddView(_bar, new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)(56 * AndroidHost.DisplayMetrics.Density)));
			Container = window.ActionBarContainer;
		}

		internal FrameLayout Container { get; }
		// True after SetDisplayHomeAsUpEnabled(true): the host may press "Up" (Android.Resource.Id.Home).
		public bool DisplayHomeAsUp { get; private set; }

		public string Title { get => _title.Text; set => _title.Text = value; }
		public View CustomView => _custom.ChildCount > 0 ? _custom.GetChildAt(0) : null;
		public bool IsShowing => Container.Visibility == ViewStates.Visible;

		public void SetCustomView(View view) => SetCustomView(view, new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent));
		public void SetCustomView(View view, LayoutParams layoutParams)
		{
			_custom.RemoveAllViews();
			_custom.AddView(view, new FrameLayout.LayoutParams(layoutParams.Width, layoutParams.Height, layoutParams.Gravity));
		}

		// The menu item whose action view is expanded in the bar (a search view, for one), or null.
		internal IMenuItem ExpandedItem { get; private set; }

		// Shows the item's action view in the bar, in a frame with the item's id, over the title and
		// custom view; null brings them back.
		internal void ShowExpanded(IMenuItem item)
		{
			if (item == ExpandedItem) return;
			ExpandedItem = item;
			_expanded.RemoveAllViews();
			if (item != null)
			{
				(item.ActionView.Parent as ViewGroup)?.RemoveView(item.ActionView);
				_expanded.Id = item.ItemId;
				_expanded.AddView(item.ActionView, new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
			}
			_expanded.Visibility = item != null ? ViewStates.Visible : ViewStates.Gone;
			_title.Visibility = item == null && _showTitle ? ViewStates.Visible : ViewStates.Gone;
			_custom.Visibility = item == null && _showCustom ? ViewStates.Visible : ViewStates.Gone;
		}

		public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => DisplayHomeAsUp = showHomeAsUp;
		/// <summary>
		/// Does nothing in this stub. On Android this makes the home icon in the corner of the
		/// action bar respond to clicks.
		/// </summary>
		public void SetHomeButtonEnabled(bool enabled) { }
		public void SetDisplayShowTitleEnabled(bool showTitle) { _showTitle = showTitle; _title.Visibility = showTitle ? ViewStates.Visible : ViewStates.Gone; }
		public void SetDisplayShowCustomEnabled(bool showCustom) { _showCustom = showCustom; _custom.Visibility = showCustom ? ViewStates.Visible : ViewStates.Gone; }
		public void Show() => Container.Visibility = ViewStates.Visible;
		public void Hide() => Container.Visibility = ViewStates.Gone;
	}

	public class Activity : ContextThemeWrapper
	{
		Window _window;
		ActionBar _actionBar;
		FragmentManager _fragmentManager;
		internal FragmentManagerCore PlatformFragments;
		internal FragmentManagerCore SupportFragments;
		internal Menu OptionsMenu;
		internal bool MenuInvalid = true;
		internal ActivityAttribute Attribute;
		internal bool Created, Started, Resumed, Destroyed;
		internal Result ResultCode = Result.Canceled;
		internal Intent ResultData;
		internal AndroidHost.PendingResult ResultTarget;

		public Activity() { }
		protected Activity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		// Called by the host when it creates the activity: window, action bar, fragment managers.
		internal void Attach(Context appContext, Intent intent)
		{
			AttachBaseContext(appContext);
			Intent = intent;
			Attribute = (ActivityAttribute)System.Attribute.GetCustomAttribute(GetType(), typeof(ActivityAttribute));
			_window = new Window(this);
			_window.SoftInputMode = Attribute?.WindowSoftInputMode ?? SoftInput.AdjustUnspecified;
			_actionBar = new ActionBar(_window);
			if (AndroidHost.IsDialogTheme(Attribute?.Theme)) _actionBar.Hide();
			_actionBar.Title = Attribute?.Label ?? AndroidHost.ApplicationLabel;
			PlatformFragments = new FragmentManagerCore(this, null, false);
		}

		public Intent Intent { get; set; }
		public Window Window => _window;
		public ActionBar ActionBar => _actionBar;
		public Application Application => (Application)Android.App.Application.Context;
		public IWindowManager WindowManager => WindowManagerImpl.Instance;
		public LayoutInflater LayoutInflater => LayoutInflater.From(this);
		public virtual MenuInflater MenuInflater => new MenuInflater(this);
		public FragmentManager FragmentManager => _fragmentManager ?? (_fragmentManager = new FragmentManager(PlatformFragments));
		public bool IsFinishing { get; internal set; }
		public bool IsDestroyed => Destroyed;
		public View CurrentFocus => _window?.CurrentFocus;

		public string Title { get => _actionBar?.Title; set { if (_actionBar != null) _actionBar.Title = value; } }
		public void SetTitle(int titleId) => Title = Resources.GetString(titleId);

		public virtual void SetContentView(int layoutResID)
		{
			_window.Content.RemoveAllViews();
			LayoutInflater.Inflate(layoutResID, _window.Content, true);
		}

		public virtual void SetContentView(View view) => _window.SetContentView(view);

		public View FindViewById(int id) => _window.FindViewById(id);
		public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

		public override void StartActivity(Intent intent) => AndroidHost.StartActivity(this, intent, -1, null);
		public virtual void StartActivityForResult(Intent intent, int requestCode) => AndroidHost.StartActivity(this, intent, requestCode, null);

		public void SetResult(Result resultCode) { ResultCode = resultCode; ResultData = null; }
		public void SetResult(Result resultCode, Intent data) { ResultCode = resultCode; ResultData = data; }

		public virtual void Finish() => AndroidHost.FinishActivity(this);

		public void RunOnUiThread(Action action)
		{
			if (AndroidHost.IsUiThread) action(); else AndroidHost.UiHandler.Post(action);
		}

		public void InvalidateOptionsMenu()
		{
			MenuInvalid = true;
			AndroidHost.UiHandler.Post(() => { if (MenuInvalid && !Destroyed) AndroidHost.OptionsMenuOf(this); });
		}

		protected internal virtual void OnCreate(Bundle savedInstanceState)
		{
			Created = true;
			PlatformFragments.Dispatch(FragmentManagerCore.CreatedState);
			SupportFragments?.Dispatch(FragmentManagerCore.CreatedState);
		}

		protected internal virtual void OnPostCreate(Bundle savedInstanceState) { }

		protected internal virtual void OnStart()
		{
			PlatformFragments.ExecutePending();
			SupportFragments?.ExecutePending();
			PlatformFragments.Dispatch(FragmentManagerCore.StartedState);
			SupportFragments?.Dispatch(FragmentManagerCore.StartedState);
		}

		protected internal virtual void OnRestart() { }
		protected internal virtual void OnResume() { }
		protected internal virtual void OnPostResume() { }

		protected internal virtual void OnPause()
		{
			SupportFragments?.Dispatch(FragmentManagerCore.StartedState);
			PlatformFragments.Dispatch(FragmentManagerCore.StartedState);
		}

		protected internal virtual void OnStop()
		{
			SupportFragments?.Dispatch(FragmentManagerCore.ActivityCreatedState);
			PlatformFragments.Dispatch(FragmentManagerCore.ActivityCreatedState);
		}

		protected internal virtual void OnDestroy()
		{
			SupportFragments?.Dispatch(FragmentManagerCore.InitialState);
			PlatformFragments.Dispatch(FragmentManagerCore.InitialState);
		}

		protected internal virtual void OnNewIntent(Intent intent) { }
		protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
		protected internal virtual void OnSaveInstanceState(Bundle outState) { }
		protected internal virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }

		public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
		public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
		public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
		public virtual bool OnContextItemSelected(IMenuItem item) => false;

		// Back: the host calls this; by default the activity finishes.
		public virtual void OnBackPressed() => Finish();

		public override string ToString() => GetType().Name;
	}

	// ---- dialogs ----

	public class Dialog : Java.Lang.Object, IDialogInterface
	{
		readonly Context _context;
		readonly Window _window;
		TextView _titleView;
		internal bool CancelableFlag = true;
		internal bool CanceledOnTouchOutside = true;
		internal Action<Dialog> OnCancelHook, OnDismissHook;

		public Dialog(Context context) : this(context, 0) { }
		/// <summary>
		/// The theme argument is ignored in this stub. On Android, themeResId picks the theme that
		/// styles the dialog window.
		/// </summary>
		public Dialog(Context context, int themeResId)
		{
			_context = context;
			_window = new Window(context);
			_window.ActionBarContainer.Visibility = ViewStates.Gone;
			_window.LayoutWidth = ViewGroup.LayoutParams.WrapContent;
			_window.LayoutHeight = ViewGroup.LayoutParams.WrapContent;
		}

		public Context Context => _context;
		public Window Window => _window;
		public bool IsShowing { get; private set; }
		// The title given by SetTitle (the host shows it).
		public string Title => _titleView?.Text;
		// The activity the dialog belongs to (from its context), if any.
		internal Activity OwnerActivity { get { var c = _context; while (c is ContextWrapper w && !(c is Activity)) c = w.BaseContext; return c as Activity; } }

		public event EventHandler DismissEvent;
		public event EventHandler CancelEvent;
		public event EventHandler ShowEvent;

		public bool RequestWindowFeature(int featureId) => _window.RequestFeature((WindowFeatures)featureId);

		public void SetTitle(string title)
		{
			if (_titleView == null)
			{
				_titleView = new TextView(_context) { Id = Android.Resource.Id.Title };
				_window.ActionBarContainer.AddView(_titleView);
			}
			_titleView.Text = title;
			_window.ActionBarContainer.Visibility = ViewStates.Visible;
		}

		public void SetTitle(int titleId) => SetTitle(_context.Resources.GetString(titleId));
		public void SetContentView(View view) => _window.SetContentView(view);
		public void SetContentView(int layoutResID) { _window.Content.RemoveAllViews(); LayoutInflater.From(_context).Inflate(layoutResID, _window.Content, true); }
		public View FindViewById(int id) => _window.FindViewById(id);
		public void SetCancelable(bool flag) => CancelableFlag = flag;
		public void SetCanceledOnTouchOutside(bool cancel) => CanceledOnTouchOutside = cancel;

		// Shows the dialog: it joins AndroidHost.Dialogs.
		public void Show()
		{
			if (IsShowing) return;
			IsShowing = true;
			_window.Show();
			AndroidHost.DialogShown(this);
			ShowEvent?.Invoke(this, EventArgs.Empty);
		}

		public void Hide()
		{
			if (!IsShowing) return;
			IsShowing = false;
			_window.Hide();
			AndroidHost.DialogGone(this);
		}

		public void Dismiss()
		{
			var wasShowing = IsShowing;
			Hide();
			if (!wasShowing && _dismissed) return;
			_dismissed = true;
			DismissEvent?.Invoke(this, EventArgs.Empty);
			OnDismissHook?.Invoke(this);
		}

		bool _dismissed;

		public void Cancel()
		{
			CancelEvent?.Invoke(this, EventArgs.Empty);
			OnCancelHook?.Invoke(this);
			Dismiss();
		}

		// Back while the dialog shows: cancels it if it is cancelable.
		public virtual void OnBackPressed() { if (CancelableFlag) Cancel(); }

		internal void Reset() => _dismissed = false;
	}

	public class AlertDialog : Dialog
	{
		readonly LinearLayout _panel;
		readonly LinearLayout _buttons;

		internal AlertDialog(Context context, Builder b) : base(context)
		{
			_panel = new LinearLayout(context) { Orientation = Orientation.Vertical };
			_buttons = new LinearLayout(context) { Orientation = Orientation.Horizontal };
			if (b.TitleText != null) SetTitle(b.TitleText);
			if (b.MessageText != null) _panel.AddView(new TextView(context) { Id = Android.Resource.Id.Message, Text = b.MessageText });
			if (b.Items != null)
			{
				var list = new ListView(context) { Id = Android.Resource.Id.List };
				list.ChoiceMode = b.CheckedItem.HasValue ? ChoiceMode.Single : ChoiceMode.None;
				list.Adapter = new ArrayAdapter<string>(context, b.CheckedItem.HasValue ? Android.Resource.Layout.SimpleListItemSingleChoice : Android.Resource.Layout.SimpleListItem1, b.Items);
				if (b.CheckedItem >= 0) list.SetItemChecked(b.CheckedItem.Value, true);
				list.ItemClick += (s, e) =>
				{
					b.ItemsHandler?.Invoke(this, new DialogClickEventArgs(e.Position));
					if (!b.CheckedItem.HasValue) Dismiss();
				};
				_panel.AddView(list);
			}
			if (b.CustomView != null) _panel.AddView(b.CustomView);
			AddButton(b, Android.Resource.Id.Button3, DialogButtonType.Neutral, b.NeutralText, b.NeutralHandler);
			AddButton(b, Android.Resource.Id.Button2, DialogButtonType.Negative, b.NegativeText, b.NegativeHandler);
			AddButton(b, Android.Resource.Id.Button1, DialogButtonType.Positive, b.PositiveText, b.PositiveHandler);
			if (_buttons.ChildCount > 0) _panel.AddView(_buttons);
			SetCancelable(b.Cancelable);
			SetContentView(_panel);
		}

		void AddButton(Builder b, int id, DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler)
		{
			if (text == null) return;
			var button = new Button(Context) { Id = id, Text = text };
			button.Click += (s, e) => { handler?.Invoke(this, new DialogClickEventArgs((int)which)); Dismiss(); };
			_buttons.AddView(button);
		}

		public Button GetButton(int whichButton)
			=> (Button)FindViewById(whichButton == (int)DialogButtonType.Positive ? Android.Resource.Id.Button1 : whichButton == (int)DialogButtonType.Negative ? Android.Resource.Id.Button2 : Android.Resource.Id.Button3);

		public ListView ListView => (ListView)FindViewById(Android.Resource.Id.List);

		public class Builder : Java.Lang.Object
		{
			readonly Context _context;
			internal string TitleText, MessageText, PositiveText, NegativeText, NeutralText;
			internal string[] Items;
			internal int? CheckedItem;
			internal View CustomView;
			internal bool Cancelable = true;
			internal EventHandler<DialogClickEventArgs> ItemsHandler, PositiveHandler, NegativeHandler, NeutralHandler;

			public Builder(Context context) { _context = context; }
			/// <summary>
			/// The theme argument is ignored in this stub. On Android it sets the theme the built
			/// dialog uses.
			/// </summary>
			public Builder(Context context, int theme) { _context = context; }

			public Context Context => _context;
			public Builder SetTitle(string title) { TitleText = title; return this; }
			public Builder SetTitle(int titleId) => SetTitle(_context.Resources.GetString(titleId));
			public Builder SetMessage(string message) { MessageText = message; return this; }
			public Builder SetMessage(int messageId) => SetMessage(_context.Resources.GetString(messageId));
			public Builder SetView(View view) { CustomView = view; return this; }
			public Builder SetCancelable(bool cancelable) { Cancelable = cancelable; return this; }
			public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) { Items = items; ItemsHandler = handler; CheckedItem = null; return this; }
			public Builder SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler) { Items = items; ItemsHandler = handler; CheckedItem = checkedItem; return this; }
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { PositiveText = text; PositiveHandler = handler; return this; }
			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { NegativeText = text; NegativeHandler = handler; return this; }
			public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { NeutralText = text; NeutralHandler = handler; return this; }

			public AlertDialog Create() => new AlertDialog(_context, this);
			public AlertDialog Show() { var d = Create(); d.Show(); return d; }
		}
	}

	// ---- fragments: one machinery for platform and support fragments ----

	// What the platform and the support Fragment share; the host drives it through FragmentManagerCore.
	public abstract class FragmentBase : Java.Lang.Object
	{
		internal int State;
		internal int ContainerId;
		internal string FragmentTag;
		internal View FragmentView;
		internal FragmentManagerCore Manager;
		internal FragmentManagerCore Child;
		internal Activity HostActivity;
		internal bool Removing;
		bool _hasOptionsMenu;

		protected FragmentBase() { }

		internal abstract bool IsSupport { get; }
		internal FragmentManagerCore ChildCore => Child ?? (Child = new FragmentManagerCore(HostActivity, this, IsSupport) { State = State >= FragmentManagerCore.ActivityCreatedState ? State : 0 });
		internal FragmentBase ParentBase => Manager?.ParentFragment;

		public Bundle Arguments { get; set; }
		public View View => FragmentView;
		public string Tag => FragmentTag;
		public int Id => ContainerId;
		public bool IsAdded => Manager != null && !Removing && HostActivity != null;
		public bool IsRemoving => Removing;
		public bool IsResumed => State >= FragmentManagerCore.ResumedState;
		public bool IsVisible => IsAdded && FragmentView != null && FragmentView.Visibility == ViewStates.Visible;
		public bool IsDetached => HostActivity == null;
		public Resources Resources => AndroidHost.Resources;
		public string GetString(int resId) => Resources.GetString(resId);

		public bool HasOptionsMenu
		{
			get => _hasOptionsMenu;
			set { _hasOptionsMenu = value; if (IsAdded) HostActivity.InvalidateOptionsMenu(); }
		}

		public virtual bool UserVisibleHint { get; set; } = true;
		internal bool MenuVisible = true;

		// Whether this fragment's options-menu items are shown (while it HasOptionsMenu).
		public virtual void SetMenuVisibility(bool menuVisible)
		{
			MenuVisible = menuVisible;
			if (_hasOptionsMenu && IsAdded) HostActivity.InvalidateOptionsMenu();
		}

		public void StartActivity(Intent intent) => AndroidHost.StartActivity(HostActivity, intent, -1, null);
		public void StartActivityForResult(Intent intent, int requestCode) => AndroidHost.StartActivity(HostActivity, intent, requestCode, this);

		public virtual void OnAttach(Activity activity) { }
		public virtual void OnCreate(Bundle savedInstanceState) { }
		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
		public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
		public virtual void OnActivityCreated(Bundle savedInstanceState) { }
		public virtual void OnStart() { }
		public virtual void OnResume() { }
		public virtual void OnPause() { }
		public virtual void OnStop() { }
		public virtual void OnDestroyView() { }
		public virtual void OnDestroy() { }
		public virtual void OnDetach() { }
		public virtual void OnSaveInstanceState(Bundle outState) { }
		public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater) { }
		public virtual void OnPrepareOptionsMenu(IMenu menu) { }
		public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

		internal abstract void DispatchActivityResult(int requestCode, Result resultCode, Intent data);
		internal virtual View PerformCreateView(LayoutInflater inflater, ViewGroup container) => OnCreateView(inflater, container, null);
		internal virtual void PerformStart() => OnStart();
		internal virtual void PerformStop() => OnStop();
		internal virtual void PerformDestroyView() => OnDestroyView();

		public override string ToString() => GetType().Name + (FragmentTag != null ? "{" + FragmentTag + "}" : "");
	}

	// Fragment transactions and the lifecycle of the added fragments, following the host's state.
	internal sealed class FragmentManagerCore
	{
		public const int InitialState = 0, CreatedState = 1, ActivityCreatedState = 2, StartedState = 3, ResumedState = 4;

		internal sealed class Op { public char Kind; public FragmentBase Fragment; public int ContainerId; public string Tag; }

		public readonly Activity Activity;
		public readonly FragmentBase ParentFragment;
		public readonly bool IsSupport;
		public int State;
		public readonly List<FragmentBase> Added = new List<FragmentBase>();
		readonly List<List<Op>> _pending = new List<List<Op>>();

		public FragmentManagerCore(Activity activity, FragmentBase parent, bool isSupport) { Activity = activity; ParentFragment = parent; IsSupport = isSupport; }

		public void Enqueue(List<Op> ops)
		{
			_pending.Add(ops);
			AndroidHost.UiHandler.Post(() => ExecutePending());
		}

		public bool ExecutePending()
		{
			var any = false;
			while (_pending.Count > 0)
			{
				var ops = _pending[0];
				_pending.RemoveAt(0);
				foreach (var op in ops) Apply(op);
				any = true;
			}
			return any;
		}

		void Apply(Op op)
		{
			switch (op.Kind)
			{
				case 'a':
					// Adding a fragment that is already in Added silently does nothing in this
					// stub. On Android, adding an already-added fragment throws
					// IllegalStateException.
					if (Added.Contains(op.Fragment)) return;
					op.Fragment.ContainerId = op.ContainerId;
					op.Fragment.FragmentTag = op.Tag ?? op.Fragment.FragmentTag;
					op.Fragment.Manager = this;
					op.Fragment.Removing = false;
					Added.Add(op.Fragment);
					MoveTo(op.Fragment, State);
					break;
				case 'r':
					foreach (var f in Added.Where(f => f.ContainerId == op.ContainerId && op.ContainerId != 0).ToList()) Remove(f);
					goto case 'a';
				case 'd':
					Remove(op.Fragment);
					break;
			}
			Activity?.InvalidateOptionsMenu();
		}

		void Remove(FragmentBase f)
		{
			if (!Added.Contains(f)) return;
			f.Removing = true;
			MoveTo(f, InitialState);
			Added.Remove(f);
			f.Manager = null;
		}

		public void Dispatch(int state)
		{
			State = state;
			foreach (var f in Added.ToList()) MoveTo(f, state);
		}

		ViewGroup FindContainer(int id)
		{
			if (id == 0) return null;
			var view = ParentFragment != null ? ParentFragment.View?.FindViewById(id) : Activity.FindViewById(id);
			return view as ViewGroup ?? throw new InvalidOperationException("No view found for id 0x" + id.ToString("x") + " (" + AndroidHost.Table.NameOfId(id) + ") for fragment " + this);
		}

		public void MoveTo(FragmentBase f, int target)
		{
			while (f.State < target)
			{
				switch (f.State)
				{
					case InitialState:
						f.HostActivity = Activity;
						f.State = CreatedState;
						f.OnAttach(Activity);
						f.OnCreate(null);
						break;
					case CreatedState:
						var container = FindContainer(f.ContainerId);
						f.State = ActivityCreatedState;
						var view = f.PerformCreateView(LayoutInflater.From(Activity), container);
						f.FragmentView = view;
						if (view != null && container != null) container.AddView(view);
						if (view != null) f.OnViewCreated(view, null);
						f.OnActivityCreated(null);
						f.Child?.Dispatch(ActivityCreatedState);
						break;
					case ActivityCreatedState:
						f.State = StartedState;
						f.PerformStart();
						f.Child?.Dispatch(StartedState);
						break;
					case StartedState:
						f.State = ResumedState;
						f.OnResume();
						f.Child?.Dispatch(ResumedState);
						break;
					default: return;
				}
				if (f.State > State && f.Manager == this) { }
			}
			while (f.State > target)
			{
				switch (f.State)
				{
					case ResumedState:
						f.Child?.Dispatch(StartedState);
						f.State = StartedState;
						f.OnPause();
						break;
					case StartedState:
						f.Child?.Dispatch(ActivityCreatedState);
						f.State = ActivityCreatedState;
						f.PerformStop();
						break;
					case ActivityCreatedState:
						f.Child?.Dispatch(CreatedState);
						f.State = CreatedState;
						f.PerformDestroyView();
						if (f.FragmentView?.ParentGroup != null) f.FragmentView.ParentGroup.RemoveView(f.FragmentView);
						f.FragmentView = null;
						break;
					case CreatedState:
						f.Child?.Dispatch(InitialState);
						f.State = InitialState;
						f.OnDestroy();
						f.OnDetach();
						f.HostActivity = null;
						break;
				}
			}
		}

		public FragmentBase FindById(int id) => Added.LastOrDefault(f => f.ContainerId == id) ?? PendingFragments().LastOrDefault(f => f.ContainerId == id);
		public FragmentBase FindByTag(string tag) => tag == null ? null : Added.LastOrDefault(f => f.FragmentTag == tag);

		IEnumerable<FragmentBase> PendingFragments() => _pending.SelectMany(p => p).Where(o => o.Kind != 'd').Select(o => { o.Fragment.ContainerId = o.ContainerId; return o.Fragment; });

		// Every added fragment and, depth first, the fragments of their child managers.
		public IEnumerable<FragmentBase> AllFragments()
		{
			foreach (var f in Added.ToList())
			{
				yield return f;
				if (f.Child != null) foreach (var c in f.Child.AllFragments()) yield return c;
			}
		}
	}

	public class Fragment : FragmentBase
	{
		FragmentManager _manager, _child;

		public Fragment() { }

		internal override bool IsSupport => false;
		public Activity Activity => HostActivity;
		public FragmentManager FragmentManager => Manager == null ? null : _manager ?? (_manager = new FragmentManager(Manager));
		public FragmentManager ChildFragmentManager => _child ?? (_child = new FragmentManager(ChildCore));
		public Fragment ParentFragment => ParentBase as Fragment;

		public virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
		internal override void DispatchActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
	}

	// The dialog part of a DialogFragment, shared by the platform and the support kind.
	internal sealed class DialogFragmentCore
	{
		readonly FragmentBase _owner;
		readonly Func<Bundle, Dialog> _create;
		readonly Action<IDialogInterface> _onCancel, _onDismiss;
		public Dialog Dialog;
		public bool Cancelable = true;
		public bool Dismissed;
		bool _tearingDown;

		public DialogFragmentCore(FragmentBase owner, Func<Bundle, Dialog> create, Action<IDialogInterface> onCancel, Action<IDialogInterface> onDismiss)
		{ _owner = owner; _create = create; _onCancel = onCancel; _onDismiss = onDismiss; }

		public void SetCancelable(bool value) { Cancelable = value; Dialog?.SetCancelable(value); }

		public View CreateView(LayoutInflater inflater, ViewGroup container, Func<View> baseCreate)
		{
			Dialog = _create(null);
			Dialog.SetCancelable(Cancelable);
			Dialog.OnCancelHook = d => _onCancel(d);
			Dialog.OnDismissHook = d => { if (!_tearingDown) _onDismiss(d); };
			var view = baseCreate();
			if (view != null) Dialog.SetContentView(view);
			return view;
		}

		public void Start() { Dialog?.Reset(); Dialog?.Show(); }
		public void Stop() => Dialog?.Hide();

		public void DestroyView()
		{
			if (Dialog == null) return;
			_tearingDown = true;
			Dialog.Dismiss();
			_tearingDown = false;
			Dialog = null;
		}

		// The dialog went away (dismissed, cancelled or tapped away): the fragment is removed.
		public void OnDismiss()
		{
			if (Dismissed) return;
			Dismissed = true;
			var manager = _owner.Manager;
			if (manager != null) manager.Enqueue(new List<FragmentManagerCore.Op> { new FragmentManagerCore.Op { Kind = 'd', Fragment = _owner } });
		}

		public void Dismiss()
		{
			if (Dialog != null && Dialog.IsShowing) Dialog.Dismiss(); else OnDismiss();
			OnDismiss();
		}

		public void Show(FragmentManagerCore manager, string tag)
		{
			Dismissed = false;
			manager.Enqueue(new List<FragmentManagerCore.Op> { new FragmentManagerCore.Op { Kind = 'a', Fragment = _owner, Tag = tag } });
		}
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
		/// The name is ignored and no back stack is kept in this stub. On Android the transaction
		/// is recorded, so Back or a pop reverses it.
		/// </summary>
		public FragmentTransaction AddToBackStack(string name) => this;
		/// <summary>
		/// Always returns 0 in this stub. On Android, Commit returns the id of the new back stack
		/// entry when AddToBackStack was called, and a negative number otherwise.
		/// </summary>
		public int Commit() { _core.Enqueue(_ops); return 0; }
		public int CommitAllowingStateLoss() => Commit();
	}

	// ---- notifications ----

	[Flags]
	public enum NotificationDefaults { All = -1, Sound = 1, Vibrate = 2, Lights = 4 }

	[Flags]
	public enum NotificationFlags { ShowLights = 1, OngoingEvent = 2, Insistent = 4, OnlyAlertOnce = 8, AutoCancel = 16, NoClear = 32 }

	[Flags]
	public enum PendingIntentFlags { UpdateCurrent = 0x08000000, CancelCurrent = 0x10000000, NoCreate = 0x20000000, OneShot = 0x40000000 }

	public class Notification : Java.Lang.Object
	{
		public NotificationDefaults Defaults { get; set; }
		public NotificationFlags Flags { get; set; }
		public int Icon { get; set; }
		public int Number { get; set; }
		public long When { get; set; }
		public PendingIntent ContentIntent { get; set; }
		public PendingIntent DeleteIntent { get; set; }
		// What the notification shows, for the host: title, text, and the inbox lines if any.
		public string ContentTitle { get; set; }
		public string ContentText { get; set; }
		public string TickerText { get; set; }
		public string BigContentTitle { get; set; }
		public string SummaryText { get; set; }
		public IList<string> Lines { get; set; } = new List<string>();

		public override string ToString()
		{
			var parts = new List<string>();
			if (ContentTitle != null) parts.Add(ContentTitle);
			if (ContentText != null) parts.Add(ContentText);
			if (BigContentTitle != null) parts.Add("[" + BigContentTitle + "]");
			parts.AddRange(Lines.Select(l => "  " + l));
			if (SummaryText != null) parts.Add("(" + SummaryText + ")");
			if (Number > 0) parts.Add("#" + Number);
			if (Defaults != 0) parts.Add("defaults=" + Defaults);
			return string.Join(" | ", parts);
		}
	}

	// Keeps the posted notifications in AndroidHost.Notifications, by id.
	public class NotificationManager : Java.Lang.Object
	{
		internal NotificationManager() { }
		public void Notify(int id, Notification notification) => AndroidHost.PostNotification(id, notification);
		public void Cancel(int id) => AndroidHost.CancelNotification(id);
		public void CancelAll() { foreach (var id in AndroidHost.Notifications.Keys.ToList()) AndroidHost.CancelNotification(id); }
	}

	public sealed class PendingIntent : Java.Lang.Object, IParcelable
	{
		internal enum Kind { Activity, Broadcast, Service }

		readonly Context _context;
		readonly Kind _kind;
		PendingIntent(Context context, Kind kind, int requestCode, Intent intent) { _context = context; _kind = kind; RequestCode = requestCode; Intent = intent; }

		internal int RequestCode { get; }
		// The intent this pending intent will send.
		public Intent Intent { get; }

		/// <summary>
		/// The flags and request code only decide the returned object on Android, not here: each
		/// call in this stub gives a new PendingIntent and never null. On Android, a matching
		/// existing one is reused or updated per UpdateCurrent or CancelCurrent, and NoCreate gives
		/// null when none exists.
		/// </summary>
		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, Kind.Activity, requestCode, intent);
		public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, Kind.Broadcast, requestCode, intent);
		public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, Kind.Service, requestCode, intent);

		// Does what the system does when the pending intent fires (a tap, a swipe, an alarm).
		public void Send()
		{
			var context = Application.Context ?? _context;
			switch (_kind)
			{
				case Kind.Activity: AndroidHost.StartActivity(context, new Intent(Intent).AddFlags(ActivityFlags.NewTask), -1, null); break;
				case Kind.Broadcast: AndroidHost.SendBroadcast(context, Intent); break;
				default: AndroidHost.StartService(context, Intent); break;
			}
		}

		public override string ToString() => "PendingIntent{" + _kind + ": " + Intent + "}";
	}
}
