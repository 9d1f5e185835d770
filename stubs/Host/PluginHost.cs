// Stand-in for the host program: loads each plug-in as the host does and runs the jobs they register.
using System.Collections.Concurrent;
using System.Reflection;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Host;

public sealed class PluginHost : IDisposable
{
    /// <summary>The plug-in assemblies the host loads, in this order.</summary>
    public static readonly string[] PluginAssemblies =
    {
        "ClientPlugins.Timelines.ExchangeCalendar", "ClientPlugins.Timelines.GoogleCalendar", "ClientPlugins.Timelines.OutlookCalendar",
        "Plugins.CustomTitle", "Plugins.FileExplorer", "Plugins.AutoDeskInventor", "Plugins.Socket", "Plugins.Visio"
    };

    private readonly TextWriter output;
    private readonly List<object> plugins = new List<object>();

    public PluginHost(string dataDir, TextWriter output, params string[] pluginAssemblies)
    {
        this.output = output;
        Settings = new GlobalAppSettings(dataDir);
        var services = new ServiceCollection()
            .AddSingleton(Settings)
            .AddSingleton<ITimelineTypeRegistry>(Registry)
            .AddSingleton<ISourceTypeRegistry>(Registry)
            .AddSingleton<ITimelineFactory>(Registry)
            .AddSingleton<ITimelineEntityFactory>(Registry)
            .AddSingleton<ITranslator, Translator>()
            .AddSingleton<TimelinesMessageClient>();

        var loaded = new List<(Type[] Types, PluginContext Context)>();
        foreach (var name in pluginAssemblies.Length > 0 ? pluginAssemblies : PluginAssemblies)
        {
            var assembly = Assembly.Load(name);
            var context = new PluginContext(new PluginSpec(name), Path.GetDirectoryName(assembly.Location), Path.Combine(dataDir, "Plugins", name));
            Directory.CreateDirectory(context.ContentDir);
            var types = LoadableTypes(assembly);
            foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                ((IServiceConfigurator)Create(type, null, context)).ConfigureServices(services);
            loaded.Add((types, context));
        }

        Services = services.BuildServiceProvider();
        foreach (var (types, context) in loaded)
            foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                plugins.Add(Create(type, Services, context));
    }

    public TimelineRegistry Registry { get; } = new TimelineRegistry();
    public GlobalAppSettings Settings { get; }
    public ServiceProvider Services { get; }
    public List<Timeline> Timelines { get; } = new List<Timeline>();

    /// <summary>Runs one typed command; false when the command is quit.</summary>
    public bool Execute(string line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.FirstOrDefault())
            {
                case null:
                    break;
                case "quit":
                    return false;
                case "list":
                    List();
                    break;
                case "timeline":
                    MakeTimeline(words[1], words.Skip(2));
                    break;
                case "load":
                    Load(Day(words[1]));
                    break;
                case "fetch":
                    Fetch(Day(words[1]), Day(words[2]));
                    break;
                case "document":
                    var title = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(3) ?? "";
                    Document(new ApplicationInfo { ProcessName = words[1], ProcessId = ProcessId(words[2]), WindowTitle = title });
                    break;
                case "status":
                    Status(new ActiveProcess { ProcessName = words[1], ProcessId = ProcessId(words[2]) });
                    break;
                case "set":
                    Settings.Set(words[1], Value(string.Join(' ', words.Skip(2))));
                    break;
                default:
                    output.WriteLine($"unknown command: {words[0]}");
                    break;
            }
        }
        catch (Exception e)
        {
            output.WriteLine($"error: {e.GetBaseException().Message}");
        }
        return true;
    }

    private void List()
    {
        foreach (var type in Registry.TimelineTypes.Values)
            output.WriteLine($"timeline type: {type.TypeName} ({type.GetDefaultDisplayName()})");
        foreach (var type in Registry.SourceTypes.Values)
            output.WriteLine($"source type: {type.Name} ({type.GetDisplayName()})");
        foreach (var (name, loader) in Registry.Loaders)
            output.WriteLine($"day-view loader: {name} {loader.GetType().Name}");
        foreach (var (name, fetcher) in Registry.Fetchers)
            output.WriteLine($"activity fetcher: {name} {fetcher.GetType().Name}");
        foreach (var name in Registry.WizardFactories.Keys)
            output.WriteLine($"add-timeline page: {name}");
        foreach (var retriever in Services.GetServices<IDocumentRetreiver>())
            output.WriteLine($"document retriever: {retriever.GetType().Name}");
        foreach (var provider in Services.GetServices<IApplicationStatusProvider>())
            output.WriteLine($"status provider: {provider.GetType().Name}");
    }

    private void MakeTimeline(string typeName, IEnumerable<string> properties)
    {
        var timeline = Registry.Create(typeName, typeName);
        foreach (var property in properties)
        {
            var (name, value) = (property.Split('=', 2)[0], property.Split('=', 2)[1]);
            timeline.Properties[name] = Value(value);
        }
        Timelines.Add(timeline);
        output.WriteLine($"timeline {Timelines.Count}: {typeName} \"{timeline.DisplayName}\"");
    }

    private void Load(DateTime day)
    {
        var from = day.Add(Settings.GetSnapshot().GetDayStartShift());
        foreach (var timelines in Timelines.GroupBy(t => t.SourceTypeName))
        {
            var results = new ConcurrentDictionary<Timeline, (DayViewLoadResult Result, Exception Error)>();
            using var done = new ManualResetEventSlim();
            Registry.Loaders[timelines.Key].BeginLoad(timelines.ToDictionary(t => t, t => t.Timestamp), from, from.AddDays(1), (loaded, error) =>
            {
                foreach (var (timeline, result) in loaded)
                    results[timeline] = (result, error);
                if (results.Count == timelines.Count())
                    done.Set();
            });
            if (!done.Wait(TimeSpan.FromMinutes(2)))
                output.WriteLine($"error: the {timelines.Key} loader did not answer");
            foreach (var timeline in timelines.Where(results.ContainsKey))
            {
                output.WriteLine($"timeline \"{timeline.DisplayName}\":");
                if (results[timeline].Error != null)
                    output.WriteLine($"  error: {results[timeline].Error.GetBaseException().Message}");
                else
                    Print(results[timeline].Result.Activities);
            }
        }
    }

    private void Fetch(DateTime fromDay, DateTime toDay)
    {
        foreach (var timeline in Timelines)
        {
            output.WriteLine($"timeline \"{timeline.DisplayName}\":");
            try
            {
                var activities = Registry.Fetchers[timeline.SourceTypeName].Enumerate(timeline,
                    WindowsDayStartShiftHelper.ToDayNumber(fromDay), WindowsDayStartShiftHelper.ToDayNumber(toDay), null, DefaultNodeBehavior.Include);
                Print(activities.ToList());
            }
            catch (Exception e)
            {
                output.WriteLine($"  error: {e.GetBaseException().Message}");
            }
        }
    }

    private void Print(IEnumerable<Activity> activities)
    {
        foreach (var activity in activities)
            output.WriteLine($"  {activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} {activity.DisplayName} [{activity.Group?.DisplayName}]{(activity.IsActive ? "" : " (inactive)")}");
    }

    private void Document(ApplicationInfo application)
    {
        var retrievers = Services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);
        foreach (var retriever in retrievers)
        {
            try
            {
                var document = retriever.GetDocument(application);
                if (document != null)
                    output.WriteLine($"{retriever.GetType().Name}: group=\"{document.DocumentGroupName}\" name=\"{document.DocumentName}\" type=\"{document.DocumentType}\"");
            }
            catch (Exception e)
            {
                output.WriteLine($"{retriever.GetType().Name}: error: {e.GetBaseException().GetType().Name}: {e.GetBaseException().Message}");
            }
        }
    }

    private void Status(ActiveProcess process)
    {
        var providers = Services.GetServices<IApplicationStatusProvider>()
            .OrderByDescending(p => p.GetType().GetCustomAttribute<ApplicationStatusProviderAttribute>()?.ApplicationStatusPriority);
        foreach (var provider in providers)
        {
            var status = provider.GetApplicationStatus(process, 0);
            if (status != null)
                output.WriteLine($"{provider.GetType().Name}: {status}");
        }
    }

    private static DateTime Day(string text) => DateTime.ParseExact(text, "yyyy-MM-dd", null);

    private static int? ProcessId(string text) => int.TryParse(text, out var id) ? id : null;

    /// <summary>JSON for arrays and objects, converted when read; anything else is text.</summary>
    private static object Value(string text) => text.StartsWith('[') || text.StartsWith('{') ? JToken.Parse(text) : (object)text;

    /// <summary>Types of a plug-in that load here; views that need the desktop runtime do not.</summary>
    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t != null).ToArray();
        }
    }

    /// <summary>
    /// Creates a configurator or plug-in: its context is handed in, a Func&lt;T&gt; parameter asks the
    /// container later, anything else comes from the container.
    /// </summary>
    private static object Create(Type type, IServiceProvider services, PluginContext context)
    {
        var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType, services, context)).ToArray());
    }

    private static object Resolve(Type type, IServiceProvider services, PluginContext context)
    {
        if (type == typeof(PluginContext))
            return context;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
            return typeof(PluginHost).GetMethod(nameof(Later), BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(type.GetGenericArguments()).Invoke(null, new object[] { services });
        return services.GetRequiredService(type);
    }

    private static Func<T> Later<T>(IServiceProvider services) => () => services.GetRequiredService<T>();

    public void Dispose()
    {
        foreach (var plugin in plugins.OfType<IDisposable>())
            plugin.Dispose();
        Services.Dispose();
    }
}
