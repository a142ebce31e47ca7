using System;
using System.Collections.Generic;

namespace Jalvotec
{
	/// <summary>
	/// A settable value with a change event; setting an equal value raises nothing.
	/// </summary>
	public class Observable<T>
	{
		T _value;

		public Observable(T initial)
		{
			_value = initial;
		}

		public event Action<T> Changed;

		public T Value
		{
			get { return _value; }
			set
			{
				if (EqualityComparer<T>.Default.Equals(_value, value))
					return;
				_value = value;
				Changed?.Invoke(value);
			}
		}
	}
}
