using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
	public class RecentFileCache
	{
		WindowDocumentCache cachedDocument;
		public int _retryCount;
		public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
		{
			cachedDocument = new WindowDocumentCache(applicationInfo, documentInfo, (DocumentCacheOption)Codes.fz(4));
		}
		public DocumentInfo GetOrClearFromCache(ApplicationInfo applicationInfo)
		{
			if (cachedDocument is null)
			{
				return null;
			}
			if (cachedDocument.IsCacheValidFor(applicationInfo))
			{
				return cachedDocument.Document;
			}
			cachedDocument = null;
			_retryCount = Codes.fz(0);
			return null;
		}
		public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
		{
			if (incrementCounter)
			{
				cachedDocument = null;
				_retryCount += Codes.fz(1);
			}
			return _retryCount > Codes.fz(7);
		}

		internal class WindowDocumentCache : DocumentCache
		{
			nint hwnd;
			public WindowDocumentCache(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption cacheOption) : base(applicationInfo, documentInfo, cacheOption)
			{
				WindowHandle = applicationInfo.WindowHandle;
			}
			public nint WindowHandle
			{
				get
				{
					return hwnd;
				}
				set
				{
					hwnd = value;
				}
			}
			public bool IsCacheValidFor(ApplicationInfo applicationInfo)
			{
				if (base.IsUpToDate())
				{
					if (applicationInfo.WindowHandle.Equals(WindowHandle))
					{
						return base.IsMatch(applicationInfo);
					}
				}
				return Codes.fz(0) != 0;
			}
		}
	}

	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
	[DebuggerNonUserCode]
	internal class Resource
	{
		static ResourceManager stringResourceManager;
		static CultureInfo culture;
		internal Resource()
		{
		}
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager Manager
		{
			get
			{
				if (stringResourceManager is null)
				{
					stringResourceManager = new ResourceManager(StringTable.Lookup(9909), typeof(Resource).Assembly);
				}
				return stringResourceManager;
			}
		}
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get
			{
				return culture;
			}
			set
			{
				culture = value;
			}
		}
		internal static string Text
		{
			get
			{
				return Manager.GetString(StringTable.Lookup(10204), culture);
			}
		}
	}
}

internal sealed class StringTable
{
	public static string Lookup(int id)
	{
		return StringData.Instance.GetString(id);
	}
	public static string DecodeString(int key)
	{
		char[] chars = "/\u001D\u0015\u000C".ToCharArray();
		int index = chars.Length;
		while ((index = index - 1) >= 0)
		{
			chars[index] = (char)(chars[index] ^ 126 ^ key);
		}
		return new string(chars);
	}

	private sealed class StringData
	{
		private static readonly StringDecoder decoder = new StringDecoder(DecodeString);
		public static readonly StringData Instance = new StringData();
		private readonly Dictionary<int, string> strings;

		private StringData()
		{
			Stream stream = ResourceStreamHelper.jx(Assembly.GetExecutingAssembly().GetManifestResourceStream(decoder.Invoke(0)));
			strings = new Dictionary<int, string>();
			BinaryReader reader = new BinaryReader(stream);
			long length = stream.Length;
			while (stream.Position < length)
			{
				strings.Add(((int)stream.Position + 13) ^ 9940, reader.ReadString());
			}
		}
		public string GetString(int id)
		{
			return strings[id];
		}
	}

	private delegate string StringDecoder(int key);
}
