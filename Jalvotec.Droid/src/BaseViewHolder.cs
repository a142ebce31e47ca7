/*
 * Declares the holder contract that BaseListAdapter stores in a view's Tag; the Java.Lang.Object
 * base lets a holder be assigned there.
 */
using System;
using Android.Views;
using Android.Runtime;
using Java.Lang;
using Android.Widget;

namespace Jalvotec.Droid
{
	public interface IViewHolder
	{
	}

	public interface IViewHolder<T> : IViewHolder
	{
		void UpdateForData(T data);
	}

	public abstract class BaseViewHolder<T> : Java.Lang.Object, IViewHolder<T>
	{
		public abstract void UpdateForData(T data);
	}
}
