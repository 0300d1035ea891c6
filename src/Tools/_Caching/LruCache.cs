using System.Collections.Generic;

namespace Tools._Caching
{
	/// <summary>
	/// Holds at most Kapazität values under string keys; adding to a full cache drops the least
	/// recently used entry.
	/// </summary>
	public class LruCache<T>
	{
		private readonly int kapazität;
		private readonly Dictionary<string, LinkedListNode<KeyValuePair<string, T>>> einträge = new Dictionary<string, LinkedListNode<KeyValuePair<string, T>>>();
		// The most recently used entry stands first.
		private readonly LinkedList<KeyValuePair<string, T>> reihenfolge = new LinkedList<KeyValuePair<string, T>>();

		public LruCache(int Kapazität)
		{
			kapazität = Kapazität;
		}

		public void Add(string Schlüssel, T Wert)
		{
			if (einträge.TryGetValue(Schlüssel, out var Vorhanden))
			{
				reihenfolge.Remove(Vorhanden);
			}
			else if (einträge.Count >= kapazität)
			{
				einträge.Remove(reihenfolge.Last.Value.Key);
				reihenfolge.RemoveLast();
			}
			einträge[Schlüssel] = reihenfolge.AddFirst(new KeyValuePair<string, T>(Schlüssel, Wert));
		}

		public bool TryGetValue(string Schlüssel, out T Wert)
		{
			if (einträge.TryGetValue(Schlüssel, out var Eintrag))
			{
				reihenfolge.Remove(Eintrag);
				reihenfolge.AddFirst(Eintrag);
				Wert = Eintrag.Value.Value;
				return true;
			}
			Wert = default(T);
			return false;
		}
	}
}
