using System;
using System.IO;

// The code hides its own constants and strings behind these; they are not decoded here.
internal static class Codes
{
	public static int fz(int id) => throw new NotSupportedException($"Constant {id} is hidden by the code and is not decoded.");
}

internal static class ResourceStreamHelper
{
	public static Stream jx(Stream stream) => throw new NotSupportedException("The string table is hidden by the code and is not decoded.");
}
