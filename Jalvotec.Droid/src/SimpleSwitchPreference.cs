/*
 * A preference row with a Switch whose own text serves as the title. The Checked observable and
 * the switch are kept in step in both directions.
 */
using Android.Views;
using Android.Widget;

namespace Jalvotec.Droid
{
	public class SimpleSwitchPreference : SimplePreference
	{
		public readonly Observable<bool> Checked = new Observable<bool>(false);

		public SimpleSwitchPreference(string title) : base(title)
		{
		}

		public override int LayoutId {
			get {
				return Resource.Layout.preferences_switchitem;
			}
		}

		Switch _switcher;
		protected override TextView TitleView {
			get {
				return _switcher;
			}
		}

		protected override void BindToView()
		{
			// Looked up before the base binding, because base.BindToView sets the title through
			// TitleView, which returns this field.
			_switcher = View.FindViewById<Switch>(Resource.Id.preferences_switchitem_toggle);
			base.BindToView();
			_switcher.SetSwitchTypeface(FontsRepository.GetFont("SourceSansProSemibold"));
			_switcher.CheckedChange += HandleCheckedChange;
			Checked.Changed += HandleThisCheckedChanged;
		}

		void HandleThisCheckedChanged(bool isChecked)
		{
			_switcher.Checked = isChecked;
		}

		void HandleCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			Checked.Value = e.IsChecked;
		}
	}
}
