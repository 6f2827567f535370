/*
 * Subclasses Dictionary with int keys and values of T, adding no members.
 */
using System.Collections.Generic;

public class IntDictionary<T> : Dictionary<int, T>
{
}
