/*
 * A Dictionary with string keys that adds no members of its own.
 */
using System.Collections.Generic;

public class StringDictionary<T> : Dictionary<string, T>
{
}
