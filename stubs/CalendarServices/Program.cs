// Stand-in for the calendar servers the plug-ins call: Microsoft Graph (Office 365), Google Calendar
// REST and EWS. It reads its calendars and events from the JSON file it is given, checks the
// credentials, filters by the requested time range and pages as the real APIs do.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace CalendarServices;

public static class CalendarServicesApp
{
    /// <summary>dotnet run --project stubs/CalendarServices -- DATA_FILE --urls URL[;URL]</summary>
    public static void Main(string[] args) => Build(args[0], args.Skip(1).ToArray()).Run();

    public static WebApplication Build(string dataFile, string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = LoopbackCertificate()));
        var app = builder.Build();
        JsonNode Data() => JsonNode.Parse(File.ReadAllText(dataFile))!;
        Graph.Map(app, () => Data()["graph"]!);
        Google.Map(app, () => Data()["google"]!);
        Ews.Map(app, () => Data()["ews"]!);
        return app;
    }

    /// <summary>
    /// The HTTPS certificate for 127.0.0.1 and localhost: made once and kept in the user's certificate
    /// store, its public part in the user's trusted roots, so that clients on this machine trust it.
    /// </summary>
    private static X509Certificate2 LoopbackCertificate()
    {
        const string subject = "CN=calendar-services-loopback";
        using var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        my.Open(OpenFlags.ReadWrite);
        var certificate = my.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subject, false)
            .FirstOrDefault(c => c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(1));
        if (certificate != null)
            return certificate;

        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        my.Add(certificate);
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        root.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
        return certificate;
    }

    /// <summary>The bearer token of the request, or null.</summary>
    public static string? BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") ? header["Bearer ".Length..] : null;
    }

    /// <summary>A time as the data file writes it (no offset means UTC).</summary>
    public static DateTime ParseTime(string? text) =>
        DateTime.Parse(text!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    public static IEnumerable<JsonNode> Calendars(JsonNode data) => (data["calendars"]?.AsArray() ?? []).Select(c => c!);

    /// <summary>The calendar's events that overlap from..to, by start time; time reads an event's start or end.</summary>
    public static IEnumerable<JsonNode> Events(JsonNode calendar, DateTime from, DateTime to, Func<JsonNode?, DateTime> time) =>
        (calendar["events"]?.AsArray() ?? []).Select(e => e!)
            .Where(e => time(e["start"]) < to && time(e["end"]) > from)
            .OrderBy(e => time(e["start"]));

    /// <summary>One page of items and the offset of the next page, if any.</summary>
    public static (JsonNode[] Page, int? Next) Page(IEnumerable<JsonNode> items, int skip, int pageSize)
    {
        var all = items.ToArray();
        var page = all.Skip(skip).Take(pageSize).Select(i => i.DeepClone()).ToArray();
        return (page, skip + pageSize < all.Length ? skip + pageSize : null);
    }
}
