/*
 * Keeps a set of distinct bytes as the keys of a dictionary, so lookups, adds and removes all go
 * by key. Add, Remove and RemoveAll swallow any exception, so callers get no failure signal. The
 * list properties hand out new lists built from the keys, and Copy builds an independent set by
 * adding each member in turn.
 */
using System.Collections.Generic;
using System;
using System.Linq;

namespace GALMEDOR.Misc
{
    
    public class GALMEDORSet
    {
        /// <summary>
        /// Every value stored is true; only the presence of a key means membership.
        /// </summary>
        private Dictionary<byte, bool> Core = new Dictionary<byte, bool>();

        public int Count
        {
            get
            {
                return Core.Count;
            }
        }

        public void Add(byte item)
        {
            try
            {
                // Checking first makes a repeated add a no-op instead of the exception
                // Dictionary.Add raises on a duplicate key: adding 5, 2, 5 leaves Count at 2.
                if (!Contains(item))
                {
                    Core.Add(item, true);
                }
            }
            catch (Exception e)
            {
                // do nothing
            }
        }

        public void Remove(byte item)
        {
            try
            {
                Core.Remove(item);
            }
            catch (Exception e)
            {
                // do nothing
            }
        }

        public void RemoveAll()
        {
            try
            {
                Core.Clear();
            }
            catch (Exception e)
            {
                // do nothing
            }
        }

        public Boolean Contains(byte item)
        {
            return Core.ContainsKey(item);
        }

        public List<byte> AllItems
        {
            get
            {
                var keys = this.Core.Keys;

                if (keys == null)
                {
                    return null;
                }

                return keys.ToList();
            }
        }

        public List<byte> AllItemsSorted
        {
            get
            {
                var list = AllItems;

                if (list == null)
                {
                    return new List<byte>();
                }

                // Sorts ascending by byte value, so members {200, 3, 7} come back as [3, 7, 200].
                list.Sort();

                return list;
            }
        }

        public GALMEDORSet Copy
        {
            get
            {
                var copy = new GALMEDORSet();

                if (copy == null)
                {
                    return null;
                }
                
                foreach (var item in this.AllItems)
                {
                    copy.Add(item);
                }

                return copy;
            }
        }
    }
}
