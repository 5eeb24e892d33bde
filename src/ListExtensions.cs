/*
 * Swaps two list elements in place through a temporary; equal indices leave the list unchanged.
 */
using System.Collections;
using System.Collections.Generic;

public static class ListExtensions
{
    public static void Swap<T>(this IList<T> list, int indexA, int indexB)
    {
        var tmp = list[indexA];
        list[indexA] = list[indexB];
        list[indexB] = tmp;
    }
}
