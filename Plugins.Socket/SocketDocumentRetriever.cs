/*
 * Wires the socket plugin into the tracker's services as a document retriever and a status
 * provider. Both read DocumentSocketServer's static caches by process name and id. Creating the
 * retriever creates the server, which builds the caches and starts the restart timer.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Socket
{
    public class SocketDocumentRetreiver : IDocumentRetreiver
    {
        DocumentSocketServer _documentSocketServer;
        public SocketDocumentRetreiver()
        {
            _documentSocketServer = new DocumentSocketServer();
        }
        public DocumentInfo? GetDocument(ApplicationInfo application)
        {
            return DocumentSocketServer.GetDocument(application.ProcessName, application.ProcessId);
        }
    }

    public class SocketPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // The retriever is built here at registration, so the server and its caches exist
            // before any lookup or status query.
            services.AddSingleton<IDocumentRetreiver>(new SocketDocumentRetreiver());
            services.AddSingleton<IApplicationStatusProvider, SocketStatusProvider>();
        }
    }

    [ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Normal)]
    public class SocketStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
        {
            var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
            // No cached report, or a report without a flag, gives null; true maps to Private and
            // false to Regular.
            return isPrivate.HasValue ? (isPrivate.Value ? ApplicationStatus.Private : ApplicationStatus.Regular) : null;
        }
    }
}
