namespace System.Collections.Generic
{
	/// <summary>
	/// Adds some useful Index manipulation methods, such as Insert(), Remove(), and RemoveAt(), as well as AddRange() and InsertRange().
	/// Removes the Overwrite capability, replacing it w/ value uniqueness checks to speed adds without overwrite.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class UniqueValueList<T> : List<T>
    {
        private SortedDictionary<T, int> _LookupIndex;  //A sorted lookup makes Contains() an O(Log[n]) search instead of the list's O(n) scan.

        public UniqueValueList()
        { }

        public UniqueValueList(int capacity)
        {
            Capacity = capacity;
        }

        public UniqueValueList(IEnumerable<T> collection)
        {
            // Goes through the Add override one item at a time, so duplicates in the source
            // collection are dropped and only the first occurrence is kept.
            this.AddRange(collection);
        }

        /// <summary>
		/// Automatic generation and updating of lookup Dictionary    
		/// </summary>
		private SortedDictionary<T, int> LookupIndex
		{
			get
			{
				// The lookup is built lazily from every item already in the list, so items added
				// through the base List<T> before the first lookup are still indexed.
				if (_LookupIndex == null)
					this.UpdateLookupIndex(0);

				return _LookupIndex;
			}
		}

        public new bool Contains(T item)
        {
           return LookupIndex.ContainsKey(item);
        }

        public new void Add(T item)
        {
            if (!this.Contains(item))
            {
                base.Add(item);
                // The new item was appended, so its index is Count - 1; e.g. adding to a list of 3
                // stores index 3.
                LookupIndex.Add(item, this.Count - 1);
            }
        }

        public void AddRange(IEnumerable<T> collection)
        {
            foreach (T t in collection)
                this.Add(t);
        }

        public new void Insert(int index, T item)
        {
            if (!this.Contains(item))
            {
                base.Insert(index, item);
                LookupIndex.Add(item, index);
                // Every item from index + 1 to the end is rewritten with its new position; e.g.
                // inserting at 2 in a list of 5 renumbers indexes 3 to 5.
                this.UpdateLookupIndex(index + 1);  //inserting causes the items after the insert point to shift their index
            }
        }

        public void InsertRange(int index, IEnumerable<T> collection)
        {
            bool itemsWereInserted = false;
            foreach (T t in collection)
            {
                if (!this.Contains(t))
                {
                    base.Insert(index, t);
                    // Each new item takes the next slot, so the batch keeps its source order;
                    // duplicates are skipped and do not advance the index.
                    LookupIndex.Add(t, index++);
                    itemsWereInserted = true;
                }
            }
            if (itemsWereInserted)
                this.UpdateLookupIndex(index);  //inserting causes the items after the insert point to shift their index
        }

        public new void Remove(T item)
        {
            if (this.Contains(item))
            {
                // Contains has just forced the lookup into existence, so reading the field
                // directly is valid here.
                int indexOfItem = _LookupIndex[item];
                LookupIndex.Remove(item);   //delete lookup reference
                // The stored index is used instead of a list scan; removal stays correct only
                // while the lookup matches the list positions.
                base.RemoveAt(indexOfItem);
                this.UpdateLookupIndex(indexOfItem);    //deleting causes the items after the removal point to shift their index
            }
        }

        public new void RemoveAt(int index)
        {
            if (index < 0 || index >= this.Count)
                throw new ArgumentOutOfRangeException("index");

            // The lookup entry must be removed while this[index] still refers to the item being
            // deleted.
            LookupIndex.Remove(this[index]);    //delete lookup reference
            base.RemoveAt(index);
            this.UpdateLookupIndex(index);  //deleting causes the items after the removal point to shift their index
        }

        public new void RemoveRange(int index, int count)
        {
            if (index < 0 || index >= this.Count)
                throw new ArgumentOutOfRangeException("index");

            if (index + count > this.Count)
                throw new ArgumentOutOfRangeException("count");

            // Removes from the end toward index so the positions still to be visited do not shift
            // during the loop.
            for (int i = index + count - 1; i >= index; i--)
            {
                LookupIndex.Remove(this[i]);    //delete lookup reference
                base.RemoveAt(i);
            }
            this.UpdateLookupIndex(index);  //deleting causes the items after the removal point to shift their index
        }

        private void UpdateLookupIndex(int startIndex)
        {
            // Refreshes entries from startIndex to the end. An entry for a removed item must
            // already be gone, or it would stay with a stale index.
            if (_LookupIndex == null)
                _LookupIndex = new SortedDictionary<T, int>();

            for (int i = startIndex; i < this.Count; i++)
                _LookupIndex[this[i]] = i;
        }
	}
}
