/*
 * Stand-in for the maker's SDK: a plugin configuration kept as a JSON file in the host's
 * configuration folder. Read lazily on first Get and cached; Save writes the file, replaces the
 * cached value and raises Changed.
 */
using System;
using System.IO;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace Plugin.Sdk.Services;

/// <summary>A configuration of type <typeparamref name="T"/> stored as JSON.</summary>
public abstract class RemoteConfigurationService<T> where T : class
{
    private readonly object _lock = new();
    private readonly object _raiseLock = new();
    private readonly Subject<T> _changed = new();
    private readonly string _configurationFolder;
    private T _current;

    /// <summary>Uses the host's configuration folder from <see cref="PluginContext"/>.</summary>
    protected RemoteConfigurationService()
    {
    }

    /// <summary>Uses the given configuration folder.</summary>
    protected RemoteConfigurationService(string configurationFolder)
    {
        _configurationFolder = configurationFolder ?? throw new ArgumentNullException(nameof(configurationFolder));
    }

    /// <summary>Name of the JSON file in the configuration folder.</summary>
    protected abstract string ConfigFileName { get; }

    /// <summary>The configuration used when no file exists or the file cannot be read.</summary>
    protected abstract T GetDefaultConfig();

    /// <summary>Raised with the new configuration after each save.</summary>
    public IObservable<T> Changed => _changed;

    /// <summary>Full path of the configuration file.</summary>
    public string FilePath => Path.Combine(
        _configurationFolder ?? PluginContext.ConfigurationFolder
        ?? throw new InvalidOperationException("No configuration folder: the host has not set the plugin context."),
        ConfigFileName);

    /// <summary>The current configuration (the file's, else the default).</summary>
    public T Get()
    {
        lock (_lock)
        {
            return _current ??= Read() ?? GetDefaultConfig();
        }
    }

    /// <summary>Writes the configuration to the file, makes it current and raises <see cref="Changed"/>.</summary>
    public void Save(T configuration)
    {
        if (configuration == null) throw new ArgumentNullException(nameof(configuration));
        lock (_lock)
        {
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(configuration, Formatting.Indented));
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
            _current = configuration;
        }

        lock (_raiseLock) _changed.OnNext(configuration);
    }

    private T Read()
    {
        var path = FilePath;
        if (!File.Exists(path)) return null;
        try
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }
        catch (JsonException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }
}
