/*
 * A preference row that inflates its layout in CreateView and then binds to it. The title goes
 * into a TextView, clicks are forwarded as the Click event, and the Enabled observable is mirrored
 * onto the row and all its descendant views. View is null until CreateView runs, so BindToView and
 * TitleView must not be used before then.
 */
using System;
using Android.Views;
using Android.Widget;

namespace Jalvotec.Droid
{
	public class SimplePreference
	{
		public event Action<SimplePreference> Click;

		Android.Views.View _view;
		protected Android.Views.View View {
			get {
				return _view;
			}
		}

		public readonly Observable<bool> Enabled = new Observable<bool>(true);

		public SimplePreference(string title)
		{
			Title = title;
		}

		public string Title { get; private set; }

		protected virtual void OnClick(SimplePreference sender)
		{
			var handler = Click;
			if (handler != null) {
				handler (sender);
			}
		}

		public virtual int LayoutId {
			get {
				return Resource.Layout.preferences_item;
			}
		}

		protected virtual void BindToView()
		{
			Enabled.Changed+= HandleEnabledChanged;
			// Applied once right away, so the row starts in the current state rather than waiting
			// for the next change.
			HandleEnabledChanged (Enabled.Value);

			View.Click += HandleClick;
			TitleView.Text = Title;
		}

		protected virtual TextView TitleView
		{
			get {
				// A layout whose root is itself a TextView is used directly; otherwise the title
				// child is looked up.
				return (_view as TextView) ?? _view.FindViewById<TextView>(Resource.Id.preferences_item_title);
			}
		}

		void HandleClick(object sender, EventArgs e)
		{
			OnClick(this);
		}

		void HandleEnabledChanged (bool enabled)
		{
			_view.Enabled = enabled;
			foreach (var child in _view.AllChildViews()) {
				child.Enabled = enabled;
			}
		}

		public virtual Android.Views.View CreateView(ViewGroup parent)
		{
			_view = LayoutInflater.From (parent.Context).Inflate (LayoutId, parent, false);
			BindToView ();
			return _view;
		}

		public virtual void OnDestroy()
		{
		}
	}
}
