/*
 * An ImageView that implements ICheckable: it stores its own checked flag and hands toggling, the
 * checked-state update and the drawable-state merge to CheckedViewTools.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Widget;

namespace Jalvotec.Droid
{
    public class CheckedImageView : ImageView, ICheckable
    {
        private bool _checked;

        /// <summary>
        /// Constructor used when the runtime wraps an existing Java instance.
        /// </summary>
        public CheckedImageView(IntPtr javaReference, JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {}

        public CheckedImageView(Context context)
            : base(context)
        {}

        public CheckedImageView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {}

        public CheckedImageView(Context context, IAttributeSet attrs, int defStyle)
            : base(context, attrs, defStyle)
        {}

        public void Toggle()
        {
            CheckedViewTools.Toggle(this);
        }

        public bool Checked {
            get {
                return _checked;
            }
            set {
                // The flag is stored before CheckedViewTools runs.
                _checked = value;
                CheckedViewTools.SetChecked(this, value);
            }
        }

        protected override int[] OnCreateDrawableState(int extraSpace)
        {
            // One extra slot is requested from the base state array so the helper has room to add
            // the checked state.
            return CheckedViewTools.ProcessDrawableState<CheckedImageView>(this, base.OnCreateDrawableState(extraSpace + 1));
        }
    }
}
