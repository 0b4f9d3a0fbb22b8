// One collection for every test, run one at a time: the plugins keep static state and Harmony
// patches are global. The fixture starts the plugins once, through example's Loader, with a fresh
// config folder as Paths.ConfigPath.
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENLELIO.Tests
{
    [CollectionDefinition("plugins")]
    public class PluginsCollection : ICollectionFixture<Started> { }

    public class Started
    {
        public string ConfigDir { get; } = Path.Combine(Path.GetTempPath(), "renlelio-tests-" + Guid.NewGuid().ToString("N"));
        public List<string> Lines { get; }
        public Started() { Lines = Loader.Start(ConfigDir); }
    }
}
