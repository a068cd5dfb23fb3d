/*
 * Finds the full path of a recently used file from jump-list files, given the file's name and the
 * id of the process that shows it. Lists are loaded into _destinations, keyed by the app id taken
 * from each file's name, and a list is reloaded only when its file's write time is newer. Lists
 * older than _maxAge are dropped. The app id that gives a match is remembered per process id in an
 * LRU cache, so the next lookup for that process searches its own list first. All of this runs
 * under _syncRoot, the same lock that guards registering the code-page encodings.
 */
namespace Plugins.CustomTitle;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.TimeProviders;
using JumpList.Automatic;
public class JumpListRecentFileRetriever
{
	/// <summary>
	/// Loaded lists whose timestamp falls before today's date minus this age are removed, and files
	/// that are not newer than that cutoff are skipped.
	/// </summary>
	readonly TimeSpan _maxAge;
	readonly TimeSpan _refreshInterval;
	/// <summary>
	/// Jump-list files whose app id appears in this array are not loaded by the folder scan.
	/// </summary>
	readonly string[] _excludedAppIds;
	/// <summary>
	/// Lists loaded so far, keyed by app id, which stay until they expire, so a list read once is
	/// searched again without being reread.
	/// </summary>
	readonly Dictionary<string, AutomaticDestinationWithTimestamp> _destinations;
	/// <summary>
	/// Maps a process id to the app id whose list last gave a match for that process.
	/// </summary>
	readonly LruCache<int, string> _appIdCache;
	readonly object _syncRoot;
	bool _encodingRegistered;
	bool _isEnabled;
	public JumpListRecentFileRetriever()
	{
		_maxAge = TimeSpan.FromDays(Codes.fz(7));
		_refreshInterval = TimeSpan.FromHours(Codes.fz(7));
		string[] excludedAppIds = new string[Codes.fz(4)];
		excludedAppIds[Codes.fz(0)] = StringTable.Lookup(10133);
		excludedAppIds[Codes.fz(1)] = StringTable.Lookup(10166);
		_excludedAppIds = excludedAppIds;
		_destinations = new Dictionary<string, AutomaticDestinationWithTimestamp>();
		_appIdCache = new LruCache<int, string>(Codes.fz(11), TimeSpan.FromHours(Codes.fz(1)), default(int?), (Func<string, int>)null, default(TimeSpan?), Codes.fz(0) != 0);
		_syncRoot = new object();
	}
	public bool IsEnabled
	{
		get
		{
			return _isEnabled;
		}
		private set
		{
			_isEnabled = value;
		}
	}
	/// <summary>
	/// Enabling also registers the code-page encoding provider, once per instance.
	/// </summary>
	public void SetIsEnabled(bool enabled)
	{
		IsEnabled = enabled;
		if (enabled)
		{
			EnsureEncodingRegistered();
		}
	}
	/// <summary>
	/// The recent file's path for the name, looked for in the destination cached for the process's app id
	/// and then in all; the answer is not final where the jump lists could not be read.
	/// </summary>
	public (string, bool) GetRecentFilePathDocument(string fileName, int processId)
	{
		// The lock is held for the whole lookup because both the list dictionary and the LRU cache
		// are read and written here.
		lock (_syncRoot)
		{
			try
			{
				AutomaticDestinationWithTimestamp destination = GetCachedDestination(processId);
				// If the process has no cached app id, or its list has since expired, every loaded
				// list is searched.
				var (appId, path, _) = destination is null ? FindRecentFile(fileName) : FindRecentFile(destination, fileName);
				if (appId is not null)
				{
					// Only a match updates the cache, so a failed search keeps the process's
					// earlier app id.
					_appIdCache[processId] = appId;
				}
				// true marks the answer as final even when path is null, because the lists were
				// read and simply hold no match.
				return (path, true);
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				// Any failure is logged and reported as not final, so that the caller can ask
				// again.
				return (null, false);
			}
		}
	}
	(string, string, DateTimeOffset?) FindRecentFile(string fileName)
	{
		// Refreshes from the whole folder before searching all loaded lists.
		RefreshDestinations(null);
		return FindInDestinations(fileName, _destinations.Values.ToArray());
	}
	(string, string, DateTimeOffset?) FindRecentFile(AutomaticDestinationWithTimestamp destination, string fileName)
	{
		// Only the cached list's own file is reread here, and that list is searched in an array
		// holding it. A result that IsNull does not reject is returned; otherwise the full refresh
		// and search follow.
		RefreshDestinations(destination);
		AutomaticDestinationWithTimestamp[] destinations = new AutomaticDestinationWithTimestamp[Codes.fz(1)];
		destinations[Codes.fz(0)] = destination;
		var result = FindInDestinations(fileName, destinations);
		if (!result.IsNull())
		{
			return result;
		}
		return FindRecentFile(fileName);
	}
	AutomaticDestinationWithTimestamp GetCachedDestination(int key)
	{
		string appId = _appIdCache.GetValueOrDefault(key);
		if (appId is null)
		{
			return null;
		}
		return _destinations.GetValueOrDefault(appId);
	}
	(string, string, DateTimeOffset?) FindInDestinations(string fileName, params AutomaticDestinationWithTimestamp[] destinations)
	{
		// Pairs every entry of the given lists with its list's app id and keeps the entries whose
		// path contains the name, newest LastModified first. An entry that throws while being
		// built is dropped instead of failing the whole search.
		Quad<string, string, DateTimeOffset, string>[] candidates = destinations
			.SelectMany(destination => destination.AutomaticDestination.DestListEntries
				.Select(entry => new Pair<AutoDestList, string>(entry, destination.AutomaticDestination.AppId.AppId)))
			.Where(pair => pair.First.Path.Contains(fileName, (StringComparison)Codes.fz(8)))
			.Select(pair =>
			{
				try
				{
					return new Quad<string, string, DateTimeOffset, string>(pair.First.Path, Path.GetFileName(pair.First.Path), pair.First.LastModified, pair.Second);
				}
				catch (Exception)
				{
					return null;
				}
			})
			.Where(info => info != null)
			.OrderByDescending(info => info.Third)
			.ToArray();
		// The newest candidate whose own file name passes IsMatchingFileName wins, since the
		// Contains test above only narrows by the full path.
		Quad<string, string, DateTimeOffset, string> match = candidates.FirstOrDefault(info => IsMatchingFileName(info.Second, fileName));
		// The tuple is (app id, path, time), and all three are null when nothing matched.
		return (match?.Fourth, match?.First, match?.Third);
	}
	void RefreshDestinations(AutomaticDestinationWithTimestamp destination = null)
	{
		// A given list limits the refresh to its own source file, while null rescans the folder.
		RecentFileEntry[] entries = GetDestinationFiles(destination?.AutomaticDestination.SourceFile);
		for (int index = Codes.fz(0); index < entries.Length; index += Codes.fz(1))
		{
			RecentFileEntry entry = entries[index];
			AutomaticDestinationWithTimestamp existing = _destinations.GetValueOrDefault(entry.AppId);
			// A list that is already loaded is reread only when its file's write time is strictly
			// newer.
			if (existing is not null && !(entry.Timestamp > existing.Timestamp))
			{
				continue;
			}
			AutomaticDestination automaticDestination = JumpList.JumpList.LoadAutoJumplist(entry.FilePath);
			_destinations[entry.AppId] = new AutomaticDestinationWithTimestamp(automaticDestination, entry.Timestamp);
		}
		// Expired keys are collected first and removed afterwards, because removing from the
		// dictionary while enumerating Values would throw.
		string[] expiredKeys = _destinations.Values
			.Where(IsExpired)
			.Select(expired => expired.AutomaticDestination.AppId.AppId)
			.ToArray();
		for (int index = Codes.fz(0); index < expiredKeys.Length; index += Codes.fz(1))
		{
			_destinations.Remove(expiredKeys[index]);
		}
	}
	RecentFileEntry[] GetDestinationFiles(string sourceFile)
	{
		if (sourceFile != null)
		{
			// A single file is taken with its current write time and skips IsRelevant's age and
			// exclusion checks.
			FileInfo fileInfo = new FileInfo(sourceFile);
			RecentFileEntry entry = RecentFileEntry.Create(sourceFile, fileInfo.LastWriteTime);
			RecentFileEntry[] single = new RecentFileEntry[Codes.fz(1)];
			single[Codes.fz(0)] = entry;
			return single;
		}
		FileInfo[] files = new DirectoryInfo(Path.Combine(Environment.GetFolderPath((Environment.SpecialFolder)Codes.fz(10)), StringTable.Lookup(9958))).GetFiles(StringTable.Lookup(9785));
		return files
			.Select(file => RecentFileEntry.Create(file.FullName, file.LastWriteTime))
			.Where(IsRelevant)
			.ToArray();
	}
	void EnsureEncodingRegistered()
	{
		// This uses the same lock as lookups, and the Monitor.Enter form with lockTaken releases
		// the lock only if it was actually taken.
		object syncRoot = _syncRoot;
		bool lockTaken = Codes.fz(0) != 0;
		try
		{
			Monitor.Enter(syncRoot, ref lockTaken);
			if (_encodingRegistered)
			{
				return;
			}
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			_encodingRegistered = Codes.fz(1) != 0;
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(syncRoot);
			}
		}
	}
	/// <summary>
	/// The empty-name path and the fall-through path share one result. The other result comes when
	/// the name begins with the search term and the rest is either empty, or begins with the
	/// looked-up text and holds the separator character at most once (LastIndexOf equals IndexOf
	/// when that character occurs once or not at all).
	/// </summary>
	internal static bool IsMatchingFileName(string fileName, string searchTerm)
	{
		if (string.IsNullOrEmpty(fileName))
		{
			return Codes.fz(0) != 0;
		}
		if (fileName.StartsWith(searchTerm, (StringComparison)Codes.fz(8)))
		{
			string rest = fileName.Substring(searchTerm.Length);
			char separator = (char)Codes.fz(12);
			if ((rest.StartsWith(StringTable.Lookup(10151)) && rest.LastIndexOf(separator) == rest.IndexOf(separator)) || rest == string.Empty)
			{
				return Codes.fz(1) != 0;
			}
		}
		return Codes.fz(0) != 0;
	}
	bool IsExpired(AutomaticDestinationWithTimestamp destination)
	{
		// A timestamp exactly at the cutoff is neither expired here nor relevant in IsRelevant, so
		// a list loaded with that time stays but is not reloaded by a scan.
		return destination.Timestamp < Clock.System.DateTimeToday().Subtract(_maxAge);
	}
	bool IsRelevant(RecentFileEntry entry)
	{
		if (entry.Timestamp > Clock.System.DateTimeToday().Subtract(_maxAge))
		{
			// Excluded app ids are compared by the default string equality of the span's Contains,
			// which is ordinal and case-sensitive.
			return (MemoryExtensions.Contains((ReadOnlySpan<string>)_excludedAppIds, entry.AppId) ? 1 : 0) == Codes.fz(0);
		}
		return Codes.fz(0) != 0;
	}

	internal class RecentFileEntry
	{
		readonly string filePath;
		readonly string appId;
		readonly DateTime timestamp;
		public RecentFileEntry(string filePath, string appId, DateTime timestamp)
		{
			this.filePath = filePath;
			this.appId = appId;
			this.timestamp = timestamp;
		}
		public string FilePath
		{
			get
			{
				return filePath;
			}
		}
		public string AppId
		{
			get
			{
				return appId;
			}
		}
		public DateTime Timestamp
		{
			get
			{
				return timestamp;
			}
		}
		public static RecentFileEntry Create(string filePath, DateTime timestamp)
		{
			// The app id is the file name without its extension, and it is also the key used in
			// _destinations.
			string appId = Path.GetFileNameWithoutExtension(filePath);
			return new RecentFileEntry(filePath, appId, timestamp);
		}
	}
}
