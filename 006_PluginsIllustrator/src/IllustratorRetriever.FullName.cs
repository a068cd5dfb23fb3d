using Finkit.ManicTime.Common.Win32.COM;

namespace Plugins.Illustrator;

public partial class IllustratorRetriever
{
	// The document's full name, or null where reading it fails (a document never saved has none).
	private static string TryGetFullName(dynamic document)
	{
		try
		{
			return ReflectionDynamicWrapperExtension.AsReflectionDynamicWrapper(document).FullName;
		}
		catch (System.Exception exception) when (!IsServerCallRetryLater(exception))
		{
			return null;
		}
	}
}
