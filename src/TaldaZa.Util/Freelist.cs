using System;

namespace TaldaZa.Util
{
	/// <summary>
	/// An efficient 0-GC container that can be used to store any arbitrary number of reference objects,
	/// ... whose maximum capacity can be pre-allocated.
	/// </summary>
	public class Freelist<T> where T : new()
	{
		protected T [] _free;
		/// <summary>
		/// Slots 0 to _avail-1 hold pooled objects, used as a stack.
		/// </summary>
		protected int _avail;
		protected int _capacity;

		/// <summary>
		/// initialAllocation must not exceed maximumCapacity, or the fill loop indexes past the
		/// array.
		/// </summary>
		public Freelist (int initialAllocation, int maximumCapacity)
		{
			_free = new T [maximumCapacity];
			_avail = initialAllocation;
			_capacity = maximumCapacity;

			for (int i = 0; i < initialAllocation; ++i)
			{
				_free [i] = new T ();
			}
		}

		public T Request ()
		{
			// -- if there are more pre-allocated objects available, return the unused one
			if (_avail > 0)
			{
				return _free [-- _avail];
			}

			// -- otherwise, allocate a new one
			return new T ();
		}

		/// <summary>
		/// Release a previously-requested object.
		/// </summary>
		public void Release (T old)
		{
			// -- free the old object, if there is still room in the container
			if (_avail < _capacity)
			{
				// Objects released while the pool is full are simply dropped.
				_free [_avail ++] = old;
			}
		}
	}
}
