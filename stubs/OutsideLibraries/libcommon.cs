// Stand-in for the outside library libcommon, which no registry serves: time texts, a cache of
// recently seen items and the helpers for locked collections that the P2P provider calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace libcommon
{
	public static class Utility
	{
		/// <summary>A round-trip text of the time, with no '%' in it.</summary>
		public static string Serialize(DateTime time)
		{
			return time.ToString("o", CultureInfo.InvariantCulture);
		}

		public static DateTime GetDateTime(string text)
		{
			return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
		}

		public static void DisposeWithoutException(this IDisposable target)
		{
			try
			{
				target.Dispose();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>Copies the collection while holding its lock.</summary>
		public static T[] ToArrayLocked<T>(this ICollection<T> collection)
		{
			lock (collection)
			{
				return collection.ToArray();
			}
		}

		/// <summary>Takes every entry out of the dictionary while holding its lock.</summary>
		public static KeyValuePair<TKey, TValue>[] FlushLocked<TKey, TValue>(this Dictionary<TKey, TValue> dictionary)
		{
			lock (dictionary)
			{
				var entries = dictionary.ToArray();
				dictionary.Clear();
				return entries;
			}
		}

		public static string ToInvariantString(this DateTime time, string format)
		{
			return time.ToString(format, CultureInfo.InvariantCulture);
		}

		public static string ToInvariantString(this DateTime? time, string format)
		{
			return time.HasValue ? time.Value.ToInvariantString(format) : null;
		}
	}

	public static class InvariantDateTime
	{
		public static DateTime ParseExact(string text, string format, DateTimeStyles styles)
		{
			return DateTime.ParseExact(text, format, CultureInfo.InvariantCulture, styles);
		}

		public static DateTime? TryParseExact(string text, string format)
		{
			DateTime time;
			if (DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
			{
				return time;
			}
			return null;
		}
	}

	/// <summary>
	/// Remembers items for a lifetime; Add tells whether an item is new. The name is for the reader.
	/// </summary>
	public class CacheList<T> : IDisposable
	{
		readonly Dictionary<T, DateTime> items = new Dictionary<T, DateTime>();
		readonly TimeSpan lifetime;

		public CacheList(TimeSpan lifetime, string name)
		{
			this.lifetime = lifetime;
		}

		public bool Add(T item)
		{
			return Add(item, true);
		}

		/// <summary>
		/// False while the item is still cached; refresh then starts its lifetime again.
		/// </summary>
		public bool Add(T item, bool refresh)
		{
			var now = DateTime.UtcNow;
			lock (items)
			{
				foreach (var expired in items.Where(pair => now - pair.Value >= lifetime).ToArray())
				{
					items.Remove(expired.Key);
				}
				var cached = items.ContainsKey(item);
				if (!cached || refresh)
				{
					items[item] = now;
				}
				return !cached;
			}
		}

		public void Dispose()
		{
			lock (items)
			{
				items.Clear();
			}
		}
	}
}
