using System;

// The code hides its own strings behind this; they are not decoded here.
internal static class StringLookup
{
	public static string Lookup(int id) => throw new NotSupportedException($"String {id} is hidden by the code and is not decoded.");
}
