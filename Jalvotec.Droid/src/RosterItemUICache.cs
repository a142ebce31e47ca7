using System;
using Jalvotec.Core;
using Jalvotec.Core.Data;
using Android.Text;
using Android.Webkit;
using Java.Lang;

namespace Jalvotec.Droid
{
    /// <summary>
    /// Wraps a roster item and caches its formatted last-message text.
    /// </summary>
    public class RosterItemUICache<T> where T : RosterItem
    {
        public readonly T Data;

        public RosterItemUICache(T data)
        {
            Data = data;
        }

        // Cache this. Because we have recycled pools of these messages, it is
        // very likely that Data == lastData and we can reuse the rendered result.
        string _text;
        Java.Lang.ICharSequence _textFormatted = JavaStringTools.EmptyString;

        public Java.Lang.ICharSequence GetFormattedText(Func<T, Java.Lang.ICharSequence> formatter)
        {
            var data = Data;
            if (!data.HasLastMessage)
            {
                return JavaStringTools.EmptyString;
            }

            var newText = data.LastMessage.Text;
            // Reformats only when the message text changes; a change elsewhere in Data with the
            // same text keeps the old result.
            if (newText != _text)
            {
                _textFormatted = formatter(Data);
            }
            _text = newText;

            return _textFormatted;
        }
    }
}
