/*
 * A preference row that shows a NoiseLevel with its icon and lets the user pick another from a
 * dialog listing every NoiseLevel. Value holds the choice and keeps the row's text and icon
 * current. Changed is raised only when the user picks in the dialog. The open dialog is tracked so
 * OnDestroy can close it. EqualizeWidth lines up the value views of several preferences over two
 * layout passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using Jalvotec.Core;
using Dialog = Android.App.Dialog;

namespace Jalvotec.Droid
{
	public class NoisePreference : SimplePreference
	{
		public NoisePreference(string title) : base(title)
		{
		}

		/// <summary>
		/// Starts at NoiseLevel.Auto, the value described as "use team setting".
		/// </summary>
		public readonly Observable<NoiseLevel> Value = new Observable<NoiseLevel> (NoiseLevel.Auto);

		public event Action<NoisePreference, NoiseLevel> Changed;

		public override int LayoutId { get { return Resource.Layout.noise_preference; } }

		protected override void BindToView()
		{
			base.BindToView ();
			_valueView = this.View.FindViewById<TextView> (Resource.Id.value);
			Value.Changed += HandleValueChangedExt;
			HandleValueChangedExt (Value.Value);
			Click += HandleClick;
		}

		void HandleClick(SimplePreference obj)
		{
			// Preselects the current value's position. A pick goes to SaveValue, and the field
			// holds the dialog until it is dismissed.
			_dialog = DialogTools.ShowSingleSelectDialog (
				View.Context, 
				AllValues, 
				Title, 
				AllValues.FindIndex (x => x == Value.Value), 
				SaveValue, 
				CreateDialogListAdapter,
				listView => {
					listView.DividerHeight = 0;
				});
			_dialog.DismissEvent += HandleDismissDialog;
		}

		void HandleValueChangedExt(NoiseLevel newValue)
		{
			UpdateValueView(newValue);
		}

		void UpdateValueView(NoiseLevel newValue)
		{
			_valueView.Text = newValue.ToString ();
			var drawable = View.Context.Resources.GetDrawable (newValue.GetNoiseIconIdForDialog());
			_valueView.SetCompoundDrawablesWithIntrinsicBounds (drawable, null, null, null);
		}

		void SaveValue(int index)
		{
			var newValue = AllValues [index];
			Value.Value = newValue;
			// Raised after the assignment, so handlers find Value already updated.
			OnChanged (this, newValue);
		}

		IListAdapter CreateDialogListAdapter(IReadOnlyList<NoiseLevel> items)
		{
			return StaticListAdapter.Create (items, Resource.Layout.noise_item, v => new NoiseListViewHolder (v));
		}

		public override void OnDestroy()
		{
			base.OnDestroy ();
			// Dismiss also fires HandleDismissDialog, which clears the field as well.
			if(_dialog != null)
			{
				_dialog.Dismiss ();
				_dialog = null;
			}
		}

		class NoiseListViewHolder : BaseViewHolder<NoiseLevel>
		{
			public NoiseListViewHolder(View v)
			{
				_name = v.FindViewById<TextView> (Resource.Id.name);
				_description = v.FindViewById<TextView> (Resource.Id.description);
			}

			public override void UpdateForData (NoiseLevel data)
			{
				_name.Text = data.ToString ();
				_name.SetDrawableLeft (data.GetNoiseIconIdForDialog ());
				_description.Text = data.GetDescription ();
			}

			TextView _name;
			TextView _description;
		}

		readonly static IReadOnlyList<NoiseLevel> AllValues = GetNoiseValues();

		static IReadOnlyList<NoiseLevel> GetNoiseValues()
		{
			// Every enum member, in declaration order, so the dialog lists all of
			// them.
			return ListTools.ToReadOnlyList (Enum.GetValues(typeof(NoiseLevel)).Cast<NoiseLevel>());
		}

		void HandleDismissDialog(object sender, EventArgs e)
		{
			_dialog = null;
		}

		protected virtual void OnChanged(NoisePreference p, NoiseLevel value)
		{
			var handler = this.Changed;
			if (handler != null) handler(p, value);
		}

		public static void EqualizeWidth(View containerView, params NoisePreference[] noisePreferences)
		{	
			// Declared before assignment so each lambda can refer to the other.
			EventHandler<View.LayoutChangeEventArgs> pass1 = null;
			EventHandler<View.LayoutChangeEventArgs> pass2 = null;
			// First pass: reset every value view to WrapContent so an earlier fixed width does not
			// hide its natural size, then let pass2 handle the next layout.
			pass1 = (sender, e) => {
				foreach(var n in noisePreferences)
				{
					var widget = n._valueView;
					var layoutParams = widget.LayoutParameters;
					layoutParams.Width = ViewGroup.LayoutParams.WrapContent;
					widget.LayoutParameters = layoutParams;
				}
				containerView.LayoutChange -= pass1;
				containerView.LayoutChange += pass2;
				containerView.RequestLayout ();
			};

			pass2 = (sender, e) => {
				// Needs at least one preference, since Max throws on an empty sequence. Widths of
				// 80, 120 and 95 all become 120. Each preference must already be bound.
				var width = noisePreferences.Max (x => x._valueView.Width);
				foreach(var n in noisePreferences)
				{
					var valueText = n._valueView;
					var layoutParams = valueText.LayoutParameters;
					layoutParams.Width = width;
					valueText.LayoutParameters = layoutParams;
				}
				// Removed so that later layouts keep the equalized width.
				containerView.LayoutChange -= pass2;
			};
			containerView.LayoutChange += pass1;			
			containerView.RequestLayout ();
		}

		TextView _valueView;
		Dialog _dialog;
	}
}
