/*
 * Starts every plug-in once for all tests in the "Plugins" collection, with config written to a
 * new temporary folder and each log line collected in Log. Parallel test runs are turned off
 * because the tests share this state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelsavex.Tests
{
    /// <summary>Starts every plug-in once, the way the host does, with its config in a fresh folder.</summary>
    public sealed class PluginsFixture
    {
        public static readonly List<string> Log = new List<string>();

        public PluginsFixture()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "pelsavex-tests-" + Guid.NewGuid().ToString("N"));
            // The handler is attached before Start so that startup log lines are captured too.
            Logger.Logged += (_, e) => Log.Add(e.ToString());
            Host.Launcher.Start(Path.Combine(AppContext.BaseDirectory, "plugins"));
        }
    }

    [CollectionDefinition("Plugins")]
    public sealed class PluginsCollection : ICollectionFixture<PluginsFixture>
    {
    }
}
