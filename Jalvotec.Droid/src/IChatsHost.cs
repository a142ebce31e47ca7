using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Jalvotec.Core;
using Orientation = Android.Widget.Orientation;
#if __ANDROID_21__
using Android.Transitions;
using ViewGroupOverlay = Android.Views.ViewGroupOverlay;
#endif

namespace Jalvotec.Droid
{
    public interface IChatsHost
    {
        void ShowTyping(Chat chat, IList<string> names);
        IObservable<string> ChatIdObservable { get; }

        event Action<bool> KeyboardVisibleChanged;
        bool IsKeyboardVisible { get; }
        void HideKeyboard();

        ProgressFragment GetProgressFragment();
        void HideProgressDialog();
        void ShowProgressDialog(bool cancelable = false, bool indeterminate = true);

        string RenderMessage(DecodedMessage rawMessage);
    }
}
