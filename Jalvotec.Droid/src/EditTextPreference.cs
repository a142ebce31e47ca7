/*
 * A preference row that shows a value and turns into an inline editor when clicked. Value holds
 * the text, and HandleValueChanged copies it into both views, masking passwords. The Done key or a
 * loss of focus writes the editor text back to Value. SaveState and RestoreState keep Value in a
 * Bundle.
 */
using System;
using System.Linq;
using Android.Text;
using Android.Views;
using Android.Widget;
using Android.Views.InputMethods;
using Android.OS;

namespace Jalvotec.Droid
{
	public class EditTextPreference : SimplePreference
	{
		public event Action<string> ValueChangedByUser;

		bool IsInEditMode
		{
			get
			{
				// Read from the editor's visibility, so no separate flag has to be kept in step.
				return _valueEditableView.Visibility == ViewStates.Visible;
			}
			set
			{	
				_valueView.SetVisibleOrGone (!value);
				TitleView.SetVisibleOrGone (!value);
				_valueEditableView.SetVisibleOrGone (value);
			}
		}

		protected virtual void OnValueChangedByUser(string value)
		{
			var handler = ValueChangedByUser;
			if (handler != null) handler (value);
		}

		public override int LayoutId { get { return Resource.Layout.edit_text_preference; } }

		public EditTextPreference(string title, InputTypes inputType = default(InputTypes)) : base(title)
		{
			_inputType = inputType;
		}

		protected override void BindToView()
		{
			base.BindToView();
			_valueEditableView = View.FindViewById<EditText>(Resource.Id.valueEditableText);
			_valueEditableView.TextChanged += HandleEditableTextChanged;
			_valueView = View.FindViewById<TextView>(Resource.Id.value);
			_valueEditableView.Hint = Title;
			this.Click += HandleClick;
			_valueEditableView.FocusChange += HandleFocusChange;
			_valueEditableView.EditorAction += HandleEditorAction;
			// The default input type leaves the one from the layout in place.
			if(_inputType != default(InputTypes))
			{
				_valueEditableView.InputType = _inputType;
			}
			Value.Changed += HandleValueChanged;
			HandleValueChanged (Value.Value);
		}

		void HandleEditableTextChanged(object sender, TextChangedEventArgs e)
		{
			var s = e.Text.ToString ();
			if (!IsPassword)
				Android.Util.Log.Debug (string.Empty, s);
		}

		void HandleValueChanged(string value)
		{
			_valueEditableView.Text = value;
			_valueView.Text = IsPassword ? MakeDummyString (value) : value;
			// Only changes seen while the editor is visible are reported as user changes.
			if (IsInEditMode)
				OnValueChangedByUser (value);
		}

		void HandleEditorAction(object sender, TextView.EditorActionEventArgs e)
		{
			if(e.ActionId == ImeAction.Done)
			{
				ExitEditMode ();
				_valueEditableView.HideKeyboard ();
			}
		}

		void HandleFocusChange(object sender, View.FocusChangeEventArgs e)
		{
			if (!e.HasFocus)
				ExitEditMode ();
		}

		void HandleClick (SimplePreference obj)
		{
			EnterEditMode ();
		}

		void EnterEditMode()
		{
			IsInEditMode = true;
			_valueEditableView.RequestFocus ();
			_valueEditableView.ShowKeyboard ();
			_valueEditableView.SetSelection (_valueEditableView.Text.Length);
		}

		void ExitEditMode()
		{
			// Assigned before leaving edit mode, so a HandleValueChanged run from Value.Changed
			// sees IsInEditMode true and raises ValueChangedByUser.
			Value.Value = _valueEditableView.Text;
			IsInEditMode = false;
		}

		/// <summary>
		/// Read from the editor, so a password type left to the layout counts too; text and
		/// numeric password variations both do.
		/// </summary>
		bool IsPassword
		{
			get
			{
				var inputType = _valueEditableView.InputType;
				// With Android's constants, a visible-password text field (0x91) still has the
				// 0x80 bit. The class check matters because a text URI field (0x11) shares the
				// 0x10 bit of the numeric password variation.
				return inputType.HasFlag (InputTypes.TextVariationPassword) ||
					(inputType & InputTypes.MaskClass) == InputTypes.ClassNumber && inputType.HasFlag (InputTypes.NumberVariationPassword);
			}
		}

		string MakeDummyString(string value)
		{
			// One asterisk per character: "abc" shows as "***", and empty stays empty.
			return string.Join (string.Empty, Enumerable.Repeat ('*', value.Length));
		}

		public void SaveState(Bundle outState, int index)
		{
			outState.PutString (GetBundleKey (index), Value.Value);
		}

		/// <summary>
		/// Needs BindToView to have run, because HandleValueChanged writes to the views.
		/// </summary>
		public void RestoreState(Bundle state, int index)
		{
			var value = state.GetString (GetBundleKey (index));
			Value.Value = value;
			HandleValueChanged (value);
		}

		string GetBundleKey(int index)
		{
			// The index keeps several preferences apart in one Bundle; index 2 gives
			// "EditTextPreference_value2".
			return string.Format("EditTextPreference_value{0}", index);
		}

		EditText _valueEditableView;
		TextView _valueView;
		InputTypes _inputType;

		public readonly Observable<string> Value = new Observable<string> (string.Empty);
	}
}
