// Stand-in for the JumpList library (a reader of Windows jump-list files), with only the members part 003
// calls. No served package reads the DestList inside those files, and a reader would outgrow its one
// caller, so this plain stand-in gives a file's app id (its name, as Windows names these files) and no entries.
using System;
using System.Collections.Generic;

namespace JumpList
{
    public static class JumpList
    {
        public static Automatic.AutomaticDestination LoadAutoJumplist(string path) =>
            new(path, new Automatic.AppIdInfo(System.IO.Path.GetFileNameWithoutExtension(path)), Array.Empty<Automatic.AutoDestList>());
    }
}

namespace JumpList.Automatic
{
    public class AppIdInfo
    {
        public AppIdInfo(string appId) => AppId = appId;

        public string AppId { get; }
    }

    public class AutoDestList
    {
        public string Path { get; init; }

        public DateTimeOffset LastModified { get; init; }
    }

    public class AutomaticDestination
    {
        public AutomaticDestination(string sourceFile, AppIdInfo appId, IReadOnlyList<AutoDestList> destListEntries)
        {
            SourceFile = sourceFile;
            AppId = appId;
            DestListEntries = destListEntries;
        }

        public string SourceFile { get; }

        public AppIdInfo AppId { get; }

        public IReadOnlyList<AutoDestList> DestListEntries { get; }
    }
}
