/*
 * Keeps the latest browser reports in two static LRU caches, one keyed by process id and one by
 * lowercased process name, and turns a cached report into a DocumentInfo for the tracker. The
 * constructor creates both caches and calls StartServer, then a timer calls StartServer again
 * every minute. Lookups try the id cache first, then the name cache after mapping known browser
 * process names to one shared name. A report without a document type uses its URL as the document
 * and gets the type Url. A name or group missing from the report is derived from the document and
 * its type.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System.IO;
using System.Timers;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        /// <summary>
        /// Filled by DocumentExtension for messages that carry a process id; GetBrowserMessage
        /// reads it before the name cache.
        /// </summary>
        public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
        /// <summary>
        /// Keys are lowercased process names, both when DocumentExtension writes them and when
        /// GetBrowserMessage reads them.
        /// </summary>
        public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

        int port;
        WebSocketServer wss;
        public DocumentSocketServer()
        {
            port = 0;

            var timeSpan = TimeSpan.FromMinutes(1);
            // The caches are static, so each new instance replaces the caches shared with the
            // socket handler, and their entries are lost.
            DocumentCacheById = new LruCache<int?, BrowserMessage>(null, timeSpan, null);
            DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, timeSpan, null);

            StartServer();

            // Repeats every 60000 ms (one minute) and calls StartServer again through
            // OnTimedEvent.
            var timer = new System.Timers.Timer
            {
                AutoReset = true,
                Interval = 60000
            };
            timer.Elapsed += OnTimedEvent;
            timer.Start();

        }

        /// <summary>
        /// Returns null when no cached report matches the process id or the process name.
        /// </summary>
        public static DocumentInfo? GetDocument(string? processName, int? processId)
        {
            var document = GetBrowserMessage(processName, processId);
            if (document == null)
            {
                return null;
            }

            return GetDocumentInfo(document);
        }

        /// <summary>
        /// Example: type Document, document C:\docs\report.txt, no name or group gives name
        /// C:\docs\report.txt and group report.txt.
        /// </summary>
        static DocumentInfo? GetDocumentInfo(BrowserMessage document)
        {
            // The URL fallback sets the type before calling back here, so the second pass takes
            // the branch below and does not recurse again.
            if (document.DocumentType == null)
            {
                return GetDocumentInfoByUrl(document);
            }

            var documentType = document.DocumentType;
            var documentName = document.DocumentName;
            if (documentName == null)
            {
                documentName = GetDocumentName(document.Document, documentType);
            }

            // Null here means the report had neither a name nor a document, or a Url document
            // failed to parse.
            if (documentName == null)
            {
                return null;
            }

            var documentGroupName = document.DocumentGroup;
            if (documentGroupName == null)
            {
                documentGroupName = GetDocumentGroupName(documentName, documentType);
            }

            return new DocumentInfo
            {
                DocumentGroupName = documentGroupName,
                DocumentName = documentName,
                DocumentType = documentType,
                Title = document.Title
            };
        }

        static DocumentInfo? GetDocumentInfoByUrl(BrowserMessage document)
        {
            // This changes the cached report itself, so later lookups of the same report already
            // see type Url with the URL as the document.
            document.Document = document.Url;
            document.DocumentType = "Url";
            return GetDocumentInfo(document);
        }

        static string? GetDocumentName(string? document, string? documentType)
        {
            // For Url the name is the parsed URI's string form, or null if parsing fails; any
            // other type uses the document text as given.
            if (documentType == "Url")
            {
                var uri = UriParserHelper.TryParse(document);
                if (uri is null)
                {
                    return null;
                }
                return uri.ToString();
            }
            return document;
        }

        /// <summary>
        /// Document and Program group by the file-name part of the path, Url groups by host, and
        /// any other type groups by the name itself.
        /// </summary>
        static string? GetDocumentGroupName(string documentName, string? documentType)
        {
            if (documentType == "Document" || documentType == "Program")
            {
                return Path.GetFileName(documentName);
            }

            if (documentType == "Url")
            {
                var uri = UriParserHelper.TryParse(documentName);
                if (uri is null)
                {
                    return null;
                }
                return uri.Host;
            }

            return documentName;
        }

        /// <summary>
        /// Returns null when there is no report; otherwise it returns the report's own flag, which
        /// can itself be null.
        /// </summary>
        public static bool? IsPrivate(string? processName, int? processId)
        {
            var document = GetBrowserMessage(processName, processId);

            if (document == null)
            {
                return null;
            }

            return document.IsPrivate;
        }
        static BrowserMessage? GetBrowserMessage(string? processName, int? processId)
        {
            // A match by id wins; the name lookup runs only when the id lookup misses and a name
            // is given.
            var document = processId.HasValue ? DocumentCacheById.GetValueOrDefault(processId.Value) : null;
            if (document != null || processName is null)
                return document;

            // Lowercased to match the cache keys, and mapped names are lowercased too: "brave.exe"
            // becomes a lookup for "brave browser".
            var actualName = processName.ToLower();
            if (_mapProcessNames.TryGetValue(actualName, out var mapProcessName))
                actualName = mapProcessName.ToLower();


            return DocumentCacheByProcessName.GetValueOrDefault(actualName);
        }

        /// <summary>
        /// Called from the timer each minute, on a thread-pool thread.
        /// </summary>
        void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            StartServer();
        }

        /// <summary>
        /// Maps several process-name variants of the same browser to one shared name, so each
        /// variant finds the same name-cache entry.
        /// </summary>
        public static Dictionary<string, string> _mapProcessNames =
            new()
            {
                { "brave", "Brave Browser" },
                { "brave browser", "Brave Browser" },
                { "brave.exe", "Brave Browser" },
                { "Brave-Browser.exe", "Brave Browser" },
                { "Brave-Browser", "Brave Browser" },
                { "brave-browser.exe", "Brave Browser" },
                { "bravesoftware.brave.debug", "Brave Browser" },
                { "bravesoftware.brave.beta", "Brave Browser" },
                { "bravesoftware.brave", "Brave Browser" },
                { "bravesoftware.brave.dev", "Brave Browser" },

                { "zennoffice", "Zen Browser" },
                { "Zen ", "Zen Browser" },
                { "Zen", "Zen Browser" },
                { "Zen.exe", "Zen Browser" },
                { "zen", "Zen Browser" },
                { "zen-browser.exe", "Zen Browser" },
                { "zen-browser-bin", "Zen Browser" },
            };
    }
}
