/*
 * Each lookup makes an Iterator for a key, which drops that key's entry if it has expired, renews
 * it if sliding, and lets Value be read or set. Setting an unset key adds an entry timed from now,
 * while overwriting an existing one keeps its expiry. Expired entries of other keys are removed
 * only by Sweep.
 */
using System;
using System.Collections;
using System.Threading;

namespace ZalroRio
{
	/// <summary>
	/// Values that expire a while after they are set, or, when sliding, after they were last used.
	/// An Iterator holds the cache locked from its creation until it is disposed.
	/// </summary>
	public class TimedCache
	{
		class Entry
		{
			public object Value;
			public DateTime Expires;
		}

		TimeSpan _timeout;
		bool _sliding;
		Hashtable _items = new Hashtable();
		DateTime _nextsweep = DateTime.Now;

		public TimedCache(TimeSpan timeout, bool sliding)
		{
			_timeout = timeout;
			_sliding = sliding;
		}

		void Sweep()
		{
			DateTime now = DateTime.Now;
			// The whole table is scanned at most once per timeout, and only when an entry is
			// added, so dead entries can stay until then.
			if (now < _nextsweep)
				return;
			_nextsweep = now + _timeout;
			ArrayList expired = new ArrayList();
			foreach (DictionaryEntry de in _items)
			{
				if (((Entry)de.Value).Expires < now)
					expired.Add(de.Key);
			}
			foreach (object key in expired)
				_items.Remove(key);
		}

		public class Iterator : IDisposable
		{
			TimedCache _cache;
			object _key;
			Entry _entry;

			public Iterator(TimedCache cache, object key)
			{
				// The lock is taken before the lookup, so the expiry check and a later set act on
				// the same entry; an Iterator that is never disposed leaves the table locked.
				Monitor.Enter(cache._items);
				_cache = cache;
				_key = key;
				_entry = (Entry)cache._items[key];
				if (_entry != null && _entry.Expires < DateTime.Now)
				{
					cache._items.Remove(key);
					_entry = null;
				}
				else if (_entry != null && cache._sliding)
				{
					_entry.Expires = DateTime.Now + cache._timeout;
				}
			}

			public bool IsNotSet
			{
				get { return _entry == null; }
			}

			public object Value
			{
				get { return _entry == null ? null : _entry.Value; }
				set
				{
					if (_entry == null)
					{
						_cache.Sweep();
						_entry = new Entry();
						_entry.Expires = DateTime.Now + _cache._timeout;
						_cache._items[_key] = _entry;
					}
					_entry.Value = value;
				}
			}

			public void Dispose()
			{
				if (_cache == null)
					return;
				Monitor.Exit(_cache._items);
				_cache = null;
			}
		}
	}
}
