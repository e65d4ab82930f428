/*
 * A Hashtable that also records keys in first-insertion order, so Keys, Values, the int indexer
 * and enumeration follow that order. Writes through the key indexer, Add and Remove update both
 * the base table and the order list. The enumerator reads positions through Keys and the int
 * indexer.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Weldatix.Data
{
	/// <summary>
	/// Hashbable che mantiene l'ordine di inserimento
	/// degli oggetti
	/// </summary>
	public class OrderedHashtable : Hashtable
	{
		List<object> order;
		
		public OrderedHashtable():base()
		{
			order = new List<object>();
		}

		/// <summary>
		/// An int argument always picks this indexer, so an int key must be passed typed as object
		/// to reach the key indexer.
		/// </summary>
		public new object this[int i]
		{
			get 
			{
				return base[order[i]] ;
			}
			set
			{
				base[order[i]] = value;
			}
		}

		public override object this[object key]
		{
			get
			{
				return base[key];
			}
			set
			{
				base[key] = value;
				// Overwriting an existing key keeps its first position: setting a, b, then a again
				// leaves the order a, b.
				if (!order.Contains(key)) {
					order.Add(key);
				}
			}
		}

		public override void Add(object key, object value)
		{
			base.Add(key, value);
			order.Add(key);
		}

		public override void Remove(object key)
		{
			base.Remove(key);
			order.Remove(key);
		}

		public override IDictionaryEnumerator GetEnumerator()
		{
			return new OrderedHashtableEnumerator(this);
		}

		public override ICollection Values
		{
			get {
				ArrayList scorri = new ArrayList();
				foreach (object obj in order) {
					scorri.Add(base[obj]);
				}
				return scorri;
			}
		}

		public override ICollection Keys
		{
			get {
				return order;
			}
		}

        public override object Clone()
        {
            throw new Exception("not implemented");
        }
        public override void CopyTo(System.Array array, int arrayIndex)
        {
            throw new Exception("not implemented");
        }
	}

	public class OrderedHashtableEnumerator : IDictionaryEnumerator
	{
		OrderedHashtable table;
		int i = -1;
		
		public OrderedHashtableEnumerator(OrderedHashtable table)
		{
			this.table = table;
		}

		public object Current {			
			get {
				return Entry;
			}
		}

		public object Key {			
			get {
				return Entry.Key;
			}
		}

		public object Value {			
			get {
				return Entry.Value;
			}
		}

		public DictionaryEntry Entry {			
			get {
				// Keys returns the live order list, so this cast holds; reading before the first
				// MoveNext throws because i is -1.
				object key = ((IList)table.Keys)[i];
				return new DictionaryEntry(key, table[i]);
			}
		}

		public bool MoveNext()
		{
			// With three entries, i steps through 0, 1 and 2, and the fourth call returns false.
			if (i < table.Count-1) {
				i++;
				return true;
			}
			return false;
		}

		public void Reset() {
			i=-1;
		}
		
	}
}
