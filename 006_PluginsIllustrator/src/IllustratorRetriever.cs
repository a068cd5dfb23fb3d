/*
 * Reports the active Adobe Illustrator document to the tracker by attaching to the running
 * Illustrator process over COM. CheckForProcess selects processes by name, and GetDocument binds
 * to the live application object through a version-specific moniker and returns the active
 * document's full path and file name, or null when nothing usable is open. The COM reference is
 * released on every exit path, including when a call throws.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Common.Win32.COM;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Plugins.Illustrator;

// Document detection for Adobe Illustrator through its COM automation object.
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.DerivedFrom)]
public partial class IllustratorRetriever : DocumentRetreiverBase
{
	/// <summary>
	/// Held as uint because the HRESULT has its top bit set; it is cast unchecked to int to compare
	/// with COMException.ErrorCode.
	/// </summary>
	private const uint ServerCallRetryLater = 2147549450u;

	private readonly Dictionary<string, DocumentInfo> _documentsByProcess = new();

	/// <summary>
	/// Case-insensitive, so a process named "ILLUSTRATOR" also matches.
	/// </summary>
	protected override bool CheckForProcess(ApplicationInfo application)
		=> string.Equals(application.ProcessName, "Illustrator", System.StringComparison.OrdinalIgnoreCase);

	protected override DocumentInfo? GetDocument(ApplicationInfo application)
	{
		dynamic? comApp = null;

		try
		{
			// Bind to the running Adobe Illustrator instance via COM moniker.
			comApp = MarshalEx.GetActiveObject(GetComMonikerName(application));

			var documents = ReflectionDynamicWrapperExtension.AsReflectionDynamicWrapper(comApp).Documents;

			// No open documents.
			if ((int)ReflectionDynamicWrapperExtension.AsReflectionDynamicWrapper(documents).Count == 0)
				return null;

			var document = ReflectionDynamicWrapperExtension.AsReflectionDynamicWrapper(comApp).ActiveDocument;

			string documentPath = TryGetFullName(document);
			if (string.IsNullOrEmpty(documentPath))
				return null;

			string fullName = ReflectionDynamicWrapperExtension.AsReflectionDynamicWrapper(document).FullName;
			if (string.IsNullOrEmpty(fullName))
				return null;

			// Example: a FullName of C:\Art\logo.ai gives group name logo.ai and the whole path as
			// the document name.
			return new DocumentInfo
			{
				DocumentGroupName = Path.GetFileName(fullName),
				DocumentName = fullName,
				DocumentType = "FULL_NAME_LAST_SEGMENT",
			};
		}
		finally
		{
			if (comApp != null)
				Marshal.ReleaseComObject(comApp);
		}
	}

	private static bool IsServerCallRetryLater(System.Exception exception)
	{
		// Accepts a COMException thrown directly or wrapped inside a TargetInvocationException;
		// any other exception yields false.
		var comException = exception as COMException
			?? (exception as System.Reflection.TargetInvocationException)?.InnerException as COMException;

		return comException != null && comException.ErrorCode == unchecked((int)ServerCallRetryLater);
	}

	private static string GetComMonikerName(ApplicationInfo application)
	{
		// Example: major version 27 yields Illustrator.Application.27, while zero falls back to
		// the version-independent name.
		if (application.ProductMajorPart > 0)
			return $"Illustrator.Application.{application.ProductMajorPart}";

		return "Illustrator.Application";
	}
}
