using System;

namespace Jalvotec.Droid
{
	/// <summary>
	/// Container for value that will be passed to subscriber only when it will appear.
	/// </summary>
	public class WaitingEvent<T> where T: class
	{
		T _value;
		Action<T> _listener;

		public WaitingEvent ()
		{
		}

		/// <summary>
		/// A value stored while no listener was set is handed over once, then cleared.
		/// </summary>
		public void SetListener(Action<T> listener)
		{
			_listener = listener;
			if (_value != null && _listener != null) {
				_listener (_value);
				_value = null;
			}
		}

		/// <summary>
		/// Only the last value is kept when nothing is listening; earlier ones are replaced.
		/// </summary>
		public void PutValue(T value)
		{
			if (_listener != null) {
				_listener (value);
			} else {
				_value = value;
			}
		}
	}
}
