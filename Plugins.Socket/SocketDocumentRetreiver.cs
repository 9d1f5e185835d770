/*
 * Connects the socket server to the tracker's interfaces. SocketDocumentRetreiver builds a
 * DocumentSocketServer when constructed and answers document queries from its static caches.
 * SocketStatusProvider reports a window as private or normal from the browser's last private flag.
 * Both read the same static state, so the status provider only finds data once a retriever exists.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using System;
using Plugins.Socket;

namespace Plugins.Socket
{
    public class SocketDocumentRetreiver : IDocumentRetreiver
    {
        private DocumentSocketServer server;

        public SocketDocumentRetreiver()
        {
            server = new DocumentSocketServer();
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            return DocumentSocketServer.GetDocument(application.ProcessName, application.ProcessId);
        }
    }

    [ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Low)]
    public class SocketStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
        {
            var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
            // A missing message or a missing private flag yields null, never Normal.
            if (isPrivate == null)
                return null;

            if (isPrivate == true)
                return ApplicationStatus.Private;

            return ApplicationStatus.Normal;
        }
    }
}
