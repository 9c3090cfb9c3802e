/*
 * Extension helpers that compare lists element by element, by a custom match, or ignoring order
 * from a start index, and that hash a list from its elements.
 */
using System;
using System.Collections.Generic;

namespace Calca
{
	public static class ListUtils
	{
		public static bool ElementEquals<T>(this List<T> a, List<T> b)
		{
			if (a.Count != b.Count)
				return false;
			for (int i = 0; i < a.Count; ++i)
			{
				if (!a[i].Equals(b[i]))
					return false;
			}
			return true;
		}

        public static bool ElementsMatch<T>(this List<T> a, List<T> b, Func<T, T, bool> match)
        {
            if (a.Count != b.Count)
                return false;
            for (int i = 0; i < a.Count; ++i)
            {
                if (!match(a[i], b[i]))
                    return false;
            }
            return true;
        }

		public static bool ElementOutOfOrderEquals<T>(this List<T> a, List<T> b, int startIndex)
		{
			int len = a.Count;
			if (len != b.Count)
				return false;
			// Only positions from startIndex onward are compared, and each element of a needs some
			// equal element in b. One element of b may match several elements of a.
			for (int i = startIndex; i < len; ++i)
			{
				bool foundA = false;
				for (int j = startIndex; !foundA && j < len; ++j)
				{
					if (a[i].Equals(b[j]))
						foundA = true;
				}
				if (!foundA)
					return false;
			}
			return true;
		}

		public static int ElementHash<T>(this List<T> a)
		{
			// Adding the item hashes makes the result independent of element order.
			int hash = a.Count.GetHashCode();
			foreach (var item in a)
				hash += item.GetHashCode();
			return hash;
		}
	}
}
