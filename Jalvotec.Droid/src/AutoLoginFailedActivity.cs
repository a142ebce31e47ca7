/*
 * Declares an activity with no members of its own: behavior comes from BaseActivity, and the
 * attribute sets the label, theme, icon, single-instance launch and keyboard-resize mode.
 */
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Content;
using Jalvotec.Core;
using Color = Android.Graphics.Color;

namespace Jalvotec.Droid {
    [Activity(Label="Jalvotec", Theme = "@style/JalvotecTheme", LaunchMode = LaunchMode.SingleInstance, Icon = "@drawable/ic_launcher", WindowSoftInputMode = SoftInput.AdjustResize)]
    public class AutoLoginFailedActivity : BaseActivity
    {
        
    }
}
