// The start: does the host program's part for the plug-ins and no more. It loads every plug-in,
// then answers the commands read from standard input, one a line.
using System.Reflection;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using TimeProvider = Finkit.ManicTime.Shared.TimeProviders.TimeProvider;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace PluginHost;

public class Program
{
    /// <summary>
    /// Commands are read until standard input ends, when ReadLine gives null. The data directory is
    /// the first argument, or DATA relative to the working directory. Disposing the runner at the
    /// end disposes the plug-ins and then the container.
    /// </summary>
    public static void Main(string[] args)
    {
        using var host = new PluginHostRunner(args.Length > 0 ? args[0] : "DATA");
        string? line;
        while ((line = Console.ReadLine()) != null)
            host.Run(line, Console.Out);
    }
}

/// <summary>
/// Builds one service container in two passes. First, each non-abstract IServiceConfigurator in the
/// plug-in assemblies adds its services. Then, once the container is built, each class marked with
/// PluginAttribute is created from it. The registries and the message client stay reachable as
/// properties, so that Run's commands can use what the plug-ins registered.
/// </summary>
public sealed class PluginHostRunner : IDisposable
{
    /// <summary>Each plug-in's assembly is named as its folder.</summary>
    public static readonly string[] PluginNames = ["ClientPlugins.Timelines.ExchangeCalendar", "Plugins.Socket", "ClientPlugins.Timelines.GoogleCalendar", "Plugins.CustomTitle", "Plugins.BluebeamRevu", "ClientPlugins.Timelines.OutlookCalendar"];

    /// <summary>
    /// Holds the created plug-in instances so that Dispose can dispose those that implement
    /// IDisposable.
    /// </summary>
    private readonly List<object> _plugins = new();

    public PluginHostRunner(string dataDir)
    {
        DataDir = dataDir;
        var services = new ServiceCollection();
        // One TimelineRegistry instance is registered under its own type and three interfaces, so
        // every plug-in asking for any of them shares it. LoadTimeline passes the same registry as
        // the factory.
        services.AddSingleton(Timelines);
        services.AddSingleton<ITimelineTypeRegistry>(Timelines);
        services.AddSingleton<ITimelineFactory>(Timelines);
        services.AddSingleton<ITimelineEntityFactory>(Timelines);
        services.AddSingleton<ISourceTypeRegistry>(Sources);
        services.AddSingleton(new GlobalAppSettings(dataDir));
        // The message client is also kept in a property, because the dayview and search commands
        // load timelines through it outside the container.
        services.AddSingleton(MessageClient = new TimelinesMessageClient(dataDir));
        services.AddSingleton<ITranslator>(new Translator());
        services.AddSingleton(new TimeProvider());

        // ToArray loads each assembly and builds each context once, so both passes below share the
        // same PluginContext objects. A name that cannot be resolved throws here and stops the
        // runner. Each plug-in gets its own content folder, for example DATA/Plugins.Socket.
        var plugins = PluginNames.Select(name => (Assembly: Assembly.Load(name), Context: new PluginContext
        {
            AssemblyDir = AppContext.BaseDirectory,
            ContentDir = Path.Combine(dataDir, name),
            Spec = name
        })).ToArray();
        // Configurators are created with a null provider, so their constructors may only take
        // PluginContext or Func parameters. Configurators run in PluginNames order, and for a
        // single GetRequiredService the last registration of a service type wins.
        foreach (var (assembly, context) in plugins)
        foreach (var type in LoadableTypes(assembly).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            ((IServiceConfigurator)Create(type, null, context)).ConfigureServices(services);

        // Services added to the collection after this line would not be seen, so every
        // configurator must run first.
        Services = services.BuildServiceProvider();
        // Plug-in classes are created in PluginNames order, then in GetTypes order within each
        // assembly. Each gets the same context its assembly's configurators received.
        foreach (var (assembly, context) in plugins)
        foreach (var type in LoadableTypes(assembly).Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
            _plugins.Add(Create(type, Services, context));
    }

    public string DataDir { get; }
    public ServiceProvider Services { get; }
    public TimelineRegistry Timelines { get; } = new();
    public SourceTypeRegistry Sources { get; } = new();
    public TimelinesMessageClient MessageClient { get; }

    /// <summary>The types that load here: WPF views do not, as WPF does not run here.</summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types holds null for each type that failed to load; OfType<Type> drops those nulls
            // and keeps the rest.
            return ex.Types.OfType<Type>();
        }
    }

    /// <summary>Creates a plug-in class: its context, factories (Func&lt;T&gt;) and services from the container.</summary>
    private static object Create(Type type, IServiceProvider? services, PluginContext context)
    {
        // The public constructor with the most parameters is chosen; a type with no public
        // constructor makes First throw.
        var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        // Each parameter is filled according to its type. PluginContext gets the plug-in's
        // context. A Func<T> gets a delegate built by Factory through reflection, because T is
        // only known at run time. Any other type must be registered, or GetRequiredService throws.
        var arguments = constructor.GetParameters().Select(p =>
            p.ParameterType == typeof(PluginContext) ? context
            : p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                ? typeof(PluginHostRunner).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(p.ParameterType.GetGenericArguments()).Invoke(null, [services])
                : services!.GetRequiredService(p.ParameterType)).ToArray();
        return constructor.Invoke(arguments);
    }

    /// <summary>
    /// Each call of the returned delegate resolves T again, so a plug-in can defer the lookup until
    /// after construction.
    /// </summary>
    private static Func<T> Factory<T>(IServiceProvider services) where T : notnull => services.GetRequiredService<T>;

    public void Run(string line, TextWriter output)
    {
        // Empty entries are dropped, so runs of spaces count as one. For example, 'search  K  A
        // B' still gives four words, and a blank line does nothing.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return;
        // Any failure, such as a bad number or date, is printed as one error line with the
        // innermost exception's message, so one bad command does not end the input loop.
        try
        {
            switch (words[0])
            {
                // A document command needs the process, the id and the major version; the title
                // may be empty or span many words.
                case "document" when words.Length >= 4:
                    Document(words, output);
                    break;
                case "dayview" when words.Length == 4:
                    // Dates are parsed with the current culture, and because words split on
                    // spaces, a date cannot contain a space.
                    DayView(words[1], DateTime.Parse(words[2]), DateTime.Parse(words[3]), output);
                    break;
                case "search" when words.Length == 4:
                    Search(words[1], DateTime.Parse(words[2]), DateTime.Parse(words[3]), output);
                    break;
                default:
                    output.WriteLine("usage: document PROCESS PID MAJOR TITLE… | dayview TIMELINE FROM TO | search TIMELINE FIRST_DAY LAST_DAY");
                    break;
            }
        }
        catch (Exception ex)
        {
            output.WriteLine($"error: {ex.GetBaseException().Message}");
        }
    }

    private void Document(string[] words, TextWriter output)
    {
        // '-' means an unknown value and gives null; any other word must parse as an int, or the
        // command fails.
        int? Number(string word) => word == "-" ? null : int.Parse(word);
        var application = new ApplicationInfo
        {
            ProcessName = words[1],
            ProcessId = Number(words[2]),
            ProductMajorPart = Number(words[3]),
            WindowTitle = string.Join(' ', words.Skip(4))
        };
        // Retrievers are asked in ascending CallOrder, with 0 when the attribute is missing.
        // OrderBy is stable, so equal orders keep registration order, and each retriever that
        // returns a document prints one line.
        foreach (var retriever in Services.GetServices<IDocumentRetreiver>()
                     .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0))
        {
            if (retriever.GetDocument(application) is { } document)
                output.WriteLine($"document {retriever.GetType().Name}: name={document.DocumentName} group={document.DocumentGroupName} type={document.DocumentType}");
        }

        foreach (var provider in Services.GetServices<IApplicationStatusProvider>())
        {
            // Each provider gets a new ActiveProcess that carries only the name and the id from
            // the command.
            if (provider.GetApplicationStatus(new ActiveProcess { ProcessName = application.ProcessName, ProcessId = application.ProcessId }, 0) is { } status)
                output.WriteLine($"status {provider.GetType().Name}: {status}");
        }
    }

    /// <summary>
    /// The name is the timeline key. The timeline is rebuilt through Timelines, into which the
    /// plug-ins registered their timeline types.
    /// </summary>
    private Timeline LoadTimeline(string name) => MessageClient.LoadTimeline(name, Timelines);

    private void DayView(string name, DateTime from, DateTime to, TextWriter output)
    {
        var timeline = LoadTimeline(name);
        // The loader is chosen by the timeline's TypeName, so only types that a plug-in registered
        // in Sources can be shown.
        if (!Sources.DayViewLoaders.TryGetValue(timeline.TypeName, out var loader))
            throw new InvalidOperationException($"No day view loader is registered for {timeline.TypeName}.");
        // The loader answers through a callback, which the TaskCompletionSource turns into a wait;
        // TrySetResult keeps a second callback from throwing.
        var done = new TaskCompletionSource<(DayViewLoadResult? Result, Exception? Error)>();
        // The callback takes this timeline's entry from the results, which is null when the loader
        // left it out.
        loader.BeginLoad(new Dictionary<Timeline, object> { [timeline] = null! }, from, to,
            (results, error) => done.TrySetResult((results.GetValueOrDefault(timeline), error)));
        // A loader that never calls back ends the command with a timeout after two minutes instead
        // of blocking input forever.
        if (!done.Task.Wait(TimeSpan.FromMinutes(2)))
            throw new TimeoutException("The day view loader did not call back.");
        var (result, loadError) = done.Task.Result;
        if (loadError != null)
            throw loadError;
        Print(result!.Activities, output);
    }

    private void Search(string name, DateTime firstDay, DateTime lastDay, TextWriter output)
    {
        var timeline = LoadTimeline(name);
        if (!Sources.ActivityFetchers.TryGetValue(timeline.TypeName, out var fetcher))
            throw new InvalidOperationException($"No activity fetcher is registered for {timeline.TypeName}.");
        // Counts days since DateTime.MinValue, the same count that AsStartDateTime turns back into
        // a time. For example, the second day of year 1 gives 1.
        int DayNumber(DateTime day) => (day.Date - DateTime.MinValue).Days;
        // ToArray runs the fetcher to the end before anything is printed, so a failure partway
        // through prints only the error line.
        Print(fetcher.Enumerate(timeline, DayNumber(firstDay), DayNumber(lastDay), "", default).ToArray(), output);
    }

    private static void Print(IEnumerable<Activity> activities, TextWriter output)
    {
        // Only the low 24 bits of the colour are printed, as six hex digits, so 0xFF3366CC prints
        // as #3366CC. With no group, the name and colour are empty, leaving '#' alone.
        foreach (var activity in activities)
            output.WriteLine($"activity {activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} | {activity.DisplayName} | {activity.Group?.DisplayName} #{activity.Group?.Color & 0xFFFFFF:X6} | {(activity.IsActive ? "active" : "inactive")}");
    }

    public void Dispose()
    {
        // Plug-ins are disposed before the container, so services they still hold remain usable
        // while they shut down. The container then disposes the services it created itself.
        foreach (var plugin in _plugins.OfType<IDisposable>())
            plugin.Dispose();
        Services.Dispose();
    }
}
