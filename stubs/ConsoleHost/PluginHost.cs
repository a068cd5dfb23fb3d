// The console host's loading and jobs, done as the host program does them (see Program.cs).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using UIAComWrapper;

namespace ConsoleHost;

public class PluginHost
{
    private const string Help = "commands: document <process> <pid> <handle> <title...> | status <process> <pid>"
        + " | tree <handle> <json file> | set <setting> <value> | timeline <name> <source type> <json file>"
        + " | day <name> <yyyy-mm-dd> | fetch <name> <yyyy-mm-dd> <yyyy-mm-dd> | encrypt <password> | quit";

    private readonly string dataDir;
    private readonly TextWriter output;
    private readonly List<object> plugins = new();
    private readonly ConcurrentDictionary<string, Timeline> timelines = new();

    public PluginHost(string dataDir, TextWriter output)
    {
        this.dataDir = dataDir;
        this.output = output;
        Settings = new GlobalAppSettings(dataDir);
        PasswordProtector = new IPE(Path.Combine(dataDir, "password.key"));
    }

    public IServiceProvider Services { get; private set; }

    public GlobalAppSettings Settings { get; }

    public TimelineRegistry Registry { get; } = new();

    public IPE PasswordProtector { get; }

    /// <summary>Configures every part next to the host, builds the container and creates the [Plugin] classes.</summary>
    public void Load()
    {
        IServiceCollection services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(Settings);
        services.AddSingleton(PasswordProtector);
        services.AddSingleton(new TimelinesMessageClient(Path.Combine(dataDir, "Timelines")));
        services.AddSingleton<ITimelineTypeRegistry>(Registry);
        services.AddSingleton<ISourceTypeRegistry>(Registry);
        services.AddSingleton<ITimelineFactory>(Registry);
        services.AddSingleton<ITimelineEntityFactory>(Registry);
        services.AddSingleton<ITranslator>(Registry);
        var parts = new List<(Assembly Assembly, Type[] Types, PluginContext Context)>();
        var hostAssemblyName = typeof(IServiceConfigurator).Assembly.GetName().Name;
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Order())
        {
            Assembly assembly;
            try
            {
                assembly = Assembly.LoadFrom(file);
            }
            catch (BadImageFormatException)
            {
                continue;
            }
            if (!assembly.GetReferencedAssemblies().Any(a => a.Name == hostAssemblyName))
                continue;
            var types = LoadableTypes(assembly);
            var configurators = types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract).ToArray();
            if (configurators.Length == 0)
                continue;
            var name = assembly.GetName().Name;
            var context = new PluginContext(name, Path.GetDirectoryName(assembly.Location), Path.Combine(dataDir, "Content", name));
            Directory.CreateDirectory(context.ContentDir);
            try
            {
                var partServices = new ServiceCollection();
                foreach (var type in configurators)
                {
                    var configurator = type.GetConstructor(new[] { typeof(PluginContext) }) != null
                        ? Activator.CreateInstance(type, context)
                        : Activator.CreateInstance(type);
                    ((IServiceConfigurator)configurator).ConfigureServices(partServices);
                }
                foreach (var descriptor in partServices)
                    services.Add(descriptor);
                parts.Add((assembly, types, context));
            }
            catch (Exception ex)
            {
                Report($"part {name} could not load", ex);
            }
        }

        var provider = new FuncServiceProvider(services.BuildServiceProvider());
        Services = provider;
        foreach (var (assembly, types, context) in parts)
        {
            foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
            {
                try
                {
                    var takesContext = type.GetConstructors().Any(c => c.GetParameters().Any(p => p.ParameterType == typeof(PluginContext)));
                    plugins.Add(ActivatorUtilities.CreateInstance(provider, type, takesContext ? new object[] { context } : Array.Empty<object>()));
                }
                catch (Exception ex)
                {
                    Report($"plug-in {type.Name} could not load", ex);
                }
            }
            output.WriteLine($"loaded {assembly.GetName().Name}");
        }
    }

    /// <summary>Asks the document retrievers in their call order; the first document wins.</summary>
    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        foreach (var retriever in Services.GetServices<IDocumentRetreiver>().OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0))
        {
            try
            {
                var document = retriever.GetDocument(application);
                if (document != null)
                    return document;
            }
            catch (Exception ex)
            {
                Report(retriever.GetType().Name, ex);
            }
        }
        return null;
    }

    /// <summary>Asks the status providers from the highest priority down; the first answer wins.</summary>
    public ApplicationStatus? GetStatus(ActiveProcess process)
    {
        return Services.GetServices<IApplicationStatusProvider>()
            .OrderByDescending(p => p.GetType().GetCustomAttribute<ApplicationStatusProviderAttribute>()?.ApplicationStatusPriority ?? ApplicationStatusPriority.Normal)
            .Select(p => p.GetApplicationStatus(process, 0))
            .FirstOrDefault(status => status != null);
    }

    /// <summary>A timeline of the source type from the factory its part registered, with the file's properties.</summary>
    public Timeline AddTimeline(string name, string sourceTypeName, string propertiesFile)
    {
        var timeline = Registry.Create(sourceTypeName, sourceTypeName);
        timeline.DisplayName = name;
        foreach (var property in JsonDocument.Parse(File.ReadAllText(propertiesFile)).RootElement.EnumerateObject())
        {
            var member = timeline.GetType().GetProperty(property.Name);
            if (member?.CanWrite == true)
                member.SetValue(timeline, property.Value.Deserialize(member.PropertyType));
            else
                timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value;
        }
        return timelines[name] = timeline;
    }

    /// <summary>The day view of a timeline for a date, from its day-view loader: the activities, or the error it reported.</summary>
    public (Activity[] Activities, Exception Error) LoadDay(string name, DateTime date)
    {
        var timeline = timelines[name];
        var day = LocalDateConverter.ToLocalDate(date);
        TimeSpan shift = Settings.GetSnapshot().GetDayStartShift();
        var loaded = new TaskCompletionSource<(Activity[], Exception)>();
        Registry.DayViewLoaders[timeline.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp },
            day.AsStartDateTime(shift), day.AsEndDateTime(shift),
            (results, error) => loaded.TrySetResult((results.GetValueOrDefault(timeline)?.Activities, error)));
        return loaded.Task.Wait(TimeSpan.FromMinutes(2)) ? loaded.Task.Result : (null, new TimeoutException("the day view did not load"));
    }

    /// <summary>A timeline's activities from one date to another, from its activity fetcher.</summary>
    public Activity[] Fetch(string name, DateTime from, DateTime to)
    {
        var timeline = timelines[name];
        return Registry.ActivityFetchers[timeline.SourceTypeName]
            .Enumerate(timeline, LocalDateConverter.ToLocalDate(from), LocalDateConverter.ToLocalDate(to), "", default).ToArray();
    }

    public void Execute(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.FirstOrDefault())
            {
                case null:
                    break;
                case "document":
                    var document = GetDocument(new ApplicationInfo
                    {
                        ProcessName = words[1],
                        ProcessId = int.Parse(words[2]),
                        WindowHandle = nint.Parse(words[3]),
                        WindowTitle = string.Join(' ', words.Skip(4))
                    });
                    output.WriteLine(document == null
                        ? "no document"
                        : $"document: type={document.DocumentType} group={document.DocumentGroupName} name={document.DocumentName} title={document.Title}");
                    break;
                case "status":
                    var status = GetStatus(new ActiveProcess { ProcessName = words[1], ProcessId = int.Parse(words[2]) });
                    output.WriteLine(status == null ? "no status" : $"status: {status}");
                    break;
                case "tree":
                    AutomationElement.SetTree(nint.Parse(words[1]), ReadElement(JsonDocument.Parse(File.ReadAllText(words[2])).RootElement));
                    output.WriteLine($"tree set for window {words[1]}");
                    break;
                case "set":
                    Settings.Set(words[1], string.Join(' ', words.Skip(2)));
                    output.WriteLine($"{words[1]} = {Settings.GetSnapshot().Get<string>(words[1])}");
                    break;
                case "timeline":
                    var timeline = AddTimeline(words[1], words[2], words[3]);
                    output.WriteLine($"timeline {timeline.DisplayName} of {timeline.SourceTypeName}");
                    break;
                case "day":
                    var (activities, error) = LoadDay(words[1], ParseDate(words[2]));
                    if (error != null)
                        Report("day", error);
                    else
                        Print(activities);
                    break;
                case "fetch":
                    Print(Fetch(words[1], ParseDate(words[2]), ParseDate(words[3])));
                    break;
                case "encrypt":
                    output.WriteLine(PasswordProtector.Encrypt(words[1]));
                    break;
                default:
                    output.WriteLine(Help);
                    break;
            }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or FormatException or KeyNotFoundException)
        {
            output.WriteLine(Help);
        }
        catch (Exception ex)
        {
            Report(words[0], ex);
        }
    }

    private static DateTime ParseDate(string date) => DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    private void Print(Activity[] activities)
    {
        foreach (var activity in activities)
            output.WriteLine(Describe(activity));
        output.WriteLine($"{activities.Length} activities");
    }

    /// <summary>An activity as the host prints it: group and its colour, start–end, name, active or not.</summary>
    public static string Describe(Activity activity) =>
        $"{activity.Group?.DisplayName} #{activity.Group?.Color & 0xFFFFFF:X6} {activity.StartTime:yyyy-MM-dd HH:mm}–{activity.EndTime:yyyy-MM-dd HH:mm} "
        + $"{activity.DisplayName} {(activity.IsActive ? "active" : "inactive")}";

    private void Report(string what, Exception ex)
    {
        while (ex is TargetInvocationException or TypeInitializationException or AggregateException && ex.InnerException != null)
            ex = ex.InnerException;
        output.WriteLine($"{what}: {ex.GetType().Name}: {ex.Message}");
    }

    /// <summary>An element from JSON: ControlType, Name, AutomationId, IsSelected and Children, all but the first optional.</summary>
    private static AutomationElement ReadElement(JsonElement json) =>
        new((ControlType)typeof(ControlType).GetField(json.GetProperty("ControlType").GetString()).GetValue(null),
            json.TryGetProperty("Name", out var name) ? name.GetString() : "",
            json.TryGetProperty("AutomationId", out var id) ? id.GetString() : "",
            json.TryGetProperty("IsSelected", out var selected) ? selected.GetBoolean() : null,
            json.TryGetProperty("Children", out var children) ? children.EnumerateArray().Select(ReadElement).ToArray() : Array.Empty<AutomationElement>());

    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(t => t != null).ToArray();
        }
    }

    /// <summary>Gives Func&lt;T&gt; factories over the container, as the host's container does.</summary>
    private sealed class FuncServiceProvider(IServiceProvider inner) : IServiceProvider
    {
        private static readonly MethodInfo CreateFactory = typeof(FuncServiceProvider).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Microsoft.Extensions.DependencyInjection's own provider does not resolve Func&lt;T&gt;.
        /// This wrapper answers any Func&lt;T&gt; request with a factory that resolves T from the
        /// inner container on each call, so an unregistered T throws only when that factory is
        /// invoked. Every other type goes straight to the inner container.
        /// </summary>
        public object GetService(Type serviceType) =>
            serviceType.IsGenericType && serviceType.GetGenericTypeDefinition() == typeof(Func<>)
                ? CreateFactory.MakeGenericMethod(serviceType.GetGenericArguments()).Invoke(this, null)
                : inner.GetService(serviceType);

        private Func<T> Factory<T>() => () => inner.GetRequiredService<T>();
    }
}
