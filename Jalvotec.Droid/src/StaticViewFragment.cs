/*
 * FragmentTools finds a listener on the parent fragment or activity and starts an activity by
 * type. StaticViewFragment inflates a fixed layout and republishes UserVisibleHint changes as an
 * observable. It holds disposables in three lists, released on pause, on view destruction and on
 * destruction. As an action-expand listener it hides chosen menu items while an action view is
 * expanded and shows them again on collapse.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Jalvotec.Core;
using Android.Runtime;
using Java.Lang;

namespace Jalvotec.Droid
{	
	public static class FragmentTools
	{
		/// <summary>
		/// The parent fragment is tried first. The activity is used only when the parent is null or
		/// does not implement TListener, and the result is null if neither does.
		/// </summary>
		public static TListener GetListener<TListener>(this Fragment f)
            where TListener:class
        {
            return (f.ParentFragment as TListener) ?? (f.Activity as TListener);
        }

        public static void StartActivity<T>(this Fragment f) where T:Android.App.Activity
        {
            var intent = new Intent(f.Activity, typeof(T));

            f.StartActivity(intent);
        }
	}

	public abstract class StaticViewFragment : Fragment, IMenuItemOnActionExpandListener
	{
		protected readonly string TypeName;
		/// <summary>
		/// BehaviorSubject starts at false, so each new subscriber gets the latest hint at once.
		/// </summary>
		private readonly ISubject<bool> _userVisibleHintSubject = new BehaviorSubject<bool>(false);
		private readonly List<IDisposable> _pauseDisposables = new List<IDisposable>();
		private readonly List<IDisposable> _onDestroyViewDisposables = new List<IDisposable>();
		private readonly List<IDisposable> _onDestroyDisposables = new List<IDisposable>();
		/// <summary>
		/// Filled by subclasses and cleared in OnDestroyView, so menu items are not touched after
		/// the view is gone.
		/// </summary>
		protected IList<IMenuItem> _itemsToHideWhenExpanded;
		
		protected StaticViewFragment()
		{
			TypeName = GetType().Name;
		}
		
		public bool IsPaused { get; private set; }
		
		protected abstract int LayoutId { get; }
		
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return inflater.Inflate(LayoutId, container, false);
		}

		/// <summary>
		/// Through reflection on the runtime type, sets every instance field whose type is View or
		/// a subclass to null.
		/// </summary>
		protected void SetAllViewsToNull()
		{
			var allFields = GetType().GetFields (BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(f => typeof (Android.Views.View).IsAssignableFrom(f.FieldType));
			foreach (var field in allFields)
			{
				field.SetValue(this, null);
			}
		}
		
		public IObservable<bool> UserVisibleHintObservable
		{
			// Repeated values are dropped, so setting true twice emits true once.
			get { return _userVisibleHintSubject.DistinctUntilChanged(); }
		}
		public override bool UserVisibleHint
		{
			get
			{
				return base.UserVisibleHint;
			}
			set
			{
				base.UserVisibleHint = value;
				// The base value is set first, so subscribers that read UserVisibleHint see the
				// new value.
				_userVisibleHintSubject.OnNext(value);
			}
		}
		
		/// <summary>
		/// Released on the next OnPause; anything needed after a resume must be registered again.
		/// </summary>
		protected void KeepUntilPause(IDisposable obj)
		{
			_pauseDisposables.Add(obj);
		}
		
		protected void KeepUntilViewDestroy(IDisposable disposable)
		{
			_onDestroyViewDisposables.Add(disposable);
		}
		
		protected void KeepUntilDestroy(IDisposable disposable)
		{
			_onDestroyDisposables.Add(disposable);
		}
		
		public override void OnResume()
		{
			base.OnResume();
			IsPaused = false;
		}

		public override void OnPause()
		{
			base.OnPause();
			IsPaused = true;
			// IsPaused is already true while these subscriptions are released.
			_pauseDisposables.UnsubscribeAll();
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			_onDestroyDisposables.UnsubscribeAll();
		}

		private void SetHiddenWithExpandMenuItemsVisibility(bool visible)
		{
			if (_itemsToHideWhenExpanded == null)
			{
				return;
			}
			foreach (var item in _itemsToHideWhenExpanded)
			{
				item.SetVisible(visible);
			}
		}

		public override void OnDestroyView()
		{
			base.OnDestroyView();
			_itemsToHideWhenExpanded = null;
			_onDestroyViewDisposables.UnsubscribeAll();
		}

		public virtual bool OnMenuItemActionCollapse(IMenuItem item)
		{
			SetHiddenWithExpandMenuItemsVisibility(true);
			return true;
		}

		/// <summary>
		/// Returning true lets the expansion go ahead; the collapse handler restores the hidden
		/// items.
		/// </summary>
		public virtual bool OnMenuItemActionExpand(IMenuItem item)
		{
			SetHiddenWithExpandMenuItemsVisibility(false);
			return true;
		}

	}
}
