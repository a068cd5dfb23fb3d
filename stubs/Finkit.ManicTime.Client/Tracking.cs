// Stand-in for the host program's SDK: document and application-status tracking.
using System;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public nint WindowHandle { get; set; }
        public string WindowTitle { get; set; }
        public int ProductMajorPart { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentType { get; set; }
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string Title { get; set; }
    }

    /// <summary>Gives the document shown in an application's window, or null.</summary>
    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        ByApplication,
        ApplicationNameAndTitle,
        DerivedFrom
    }

    /// <summary>The host asks document retrievers in ascending <see cref="CallOrder"/>.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatus
    {
        Active,
        Inactive
    }

    public enum ApplicationStatusPriority
    {
        Normal,
        AboveNormal
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
    }

    /// <summary>Tells whether a process counts as active; null when it has no say.</summary>
    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }

    /// <summary>The host asks status providers from the highest priority down.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>A document remembered for an application for a while, matched by the cache option.</summary>
    public class DocumentCache
    {
        private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(1);
        private readonly DateTime cachedAt = DateTime.UtcNow;
        private readonly ApplicationInfo application;
        private readonly DocumentCacheOption cacheOption;

        public DocumentCache(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption cacheOption)
        {
            application = applicationInfo;
            Document = documentInfo;
            this.cacheOption = cacheOption;
        }

        public DocumentInfo Document { get; }

        public bool IsUpToDate() => DateTime.UtcNow - cachedAt < Lifetime;

        public bool IsMatch(ApplicationInfo applicationInfo) =>
            string.Equals(applicationInfo.ProcessName, application.ProcessName, StringComparison.OrdinalIgnoreCase)
            && (cacheOption == DocumentCacheOption.ApplicationNameAndTitle
                ? applicationInfo.WindowTitle == application.WindowTitle
                : applicationInfo.ProcessId == application.ProcessId);
    }
}
