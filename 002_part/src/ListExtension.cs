using System;
using System.Collections.Generic;

/// <summary>
/// Binary searches on sorted lists. Like List.BinarySearch, they return the index of a match, or
/// the bitwise complement of the index at which the sought item would be inserted.
/// </summary>
public static class ListExtension
{
	#region Methods

	/// <summary>
	/// compare(element, key) tells how an element of the list compares with the key.
	/// </summary>
	public static int BinarySearchForMatch<T, TKey>(this IList<T> list, TKey key, Func<T, TKey, int> compare)
	{
		return ListExtension.BinarySearchForMatch(list, element => -compare(element, key));
	}

	/// <summary>
	/// match(element) tells how the sought item compares with an element of the list: negative
	/// when it goes before it.
	/// </summary>
	public static int BinarySearchForMatch<T>(this IList<T> list, Func<T, int> match)
	{
		int low = 0;
		int high = list.Count - 1;
		while (low <= high)
		{
			int middle = low + ((high - low) >> 1);
			int comparison = match(list[middle]);
			if (comparison == 0)
			{
				return middle;
			}

			if (comparison > 0)
			{
				low = middle + 1;
			}
			else
			{
				high = middle - 1;
			}
		}

		return ~low;
	}

	#endregion
}
