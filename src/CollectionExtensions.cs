/*
 * Returns the first sequence element matching a predicate, or default(T) when none matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace smnetjs
{
	public static class CollectionExtensions
	{
		public static T Find< T >(this IEnumerable< T > list, Predicate< T > predicate)
		{
			foreach (T e in list)
			{
				if (predicate(e))
				{
					return e;
				}
			}

			return default(T);
		}
	}
}
