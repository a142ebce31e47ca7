/*
 * A dialog fragment that asks for one piece of text. Show stores the title, hint, input type and
 * description in Arguments, and OnCreate reads them back. OnCreateDialog wraps the
 * edit_text_dialog layout in the shared outer frame and shows it through DialogTools. Confirm and
 * cancel are reported to an IEditTextFragmentListener found by FragmentTools, tagged with this
 * fragment's Tag.
 */
using System;
using Android.OS;
using Android.Support.V4.App;
using Android.Text;
using Android.Views;
using Android.Widget;
using Dialog = Android.App.Dialog;

namespace Jalvotec.Droid
{	
	public class EditTextDialogFragment : DialogFragment
	{
		/// <summary>
		/// Must stay parameterless, because the framework recreates fragments through it and they
		/// get their data back from Arguments.
		/// </summary>
		public EditTextDialogFragment()
		{
		}

		public static void Show(FragmentManager fm, string tag, string title, string hint, InputTypes inputType, string description)
		{
			var f = new EditTextDialogFragment ();
			f.Arguments = new Bundle ().AddString("0", title).AddString("1", hint).AddInt("2", (int)inputType).AddString("3", description);
			f.Show(fm, tag);
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			_title = Arguments.GetString ("0");
			_hint = Arguments.GetString ("1");
			_inputType = (InputTypes)Arguments.GetInt ("2");
			_description = Arguments.GetString ("3");
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			var inflater = LayoutInflater.From (Activity);
			var frame = inflater.Inflate (Resource.Layout.dialog_outer_frame, null, false);
			var contentFrame = frame.FindViewById<ViewGroup> (Resource.Id.frame);
			// Attached (true), so the FindViewById calls on frame below can find its views.
			inflater.Inflate (Resource.Layout.edit_text_dialog, contentFrame, true);
			_editText = frame.FindViewById<EditText> (Resource.Id.editText);
			var description = frame.FindViewById<TextView> (Resource.Id.description);
			_editText.InputType = _inputType;
			_editText.Hint = _hint;
			description.Text = _description;
			var confirmButton = frame.FindViewById (Resource.Id.confirm_button);
			confirmButton.Click += HandleConfirmClick;
			return DialogTools.ShowDialogWithView (Activity, frame, _title);
		}

		public override void OnDestroyView()
		{
			base.OnDestroyView ();
			_editText = null;
		}

		void HandleConfirmClick (object sender, EventArgs e)
		{
			// The dialog stays open if DoneEditing returns false.
			if(FragmentTools.GetListener<IEditTextFragmentListener>(this)
				.DoneEditing(_editText.Text, Tag))
			{
				Dismiss ();
			}
		}

		public override void OnCancel(Android.Content.IDialogInterface dialog)
		{
			base.OnCancel (dialog);
			FragmentTools.GetListener<IEditTextFragmentListener> (this)
				.CanceledEditing (Tag);
		}

		string _title;
		string _hint;
		InputTypes _inputType;
		string _description;
		EditText _editText;
	}
}
