// Stand-in for the host program's application and document tracking types. Not the real host.
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public string WindowTitle { get; set; }
        public int? ProductMajorPart { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentName { get; set; }
        public string DocumentGroupName { get; set; }
        public string DocumentType { get; set; }
        public string Title { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo? GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        Always,
        CacheIfLoaded
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }

        /// <summary>Retrievers are asked in ascending call order.</summary>
        public int CallOrder { get; set; }
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo? GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo? GetDocumentInfo(ApplicationInfo application);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatus
    {
        Regular,
        Private
    }

    public enum ApplicationStatusPriority
    {
        Normal
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }
}
