using System;
using System.IO;
using ConsoleHost;

namespace Tests;

/// <summary>One console host for the whole run: part 008's server holds a fixed port.</summary>
public static class TestHost
{
    private static readonly Lazy<PluginHost> host = new(() =>
    {
        var dataDir = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid().ToString("N"));
        var loaded = new PluginHost(dataDir, TextWriter.Null);
        loaded.Load();
        return loaded;
    });

    public static PluginHost Instance => host.Value;
}
