// One collection for every test, run one at a time: the plugins keep static state and Harmony
// patches are global. The fixture starts the plugins once, through example's Loader, with a fresh
// config folder as Paths.ConfigPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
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
        /// <summary>Every line written to the console since the start, the plugins' log included.</summary>
        public List<string> Log => Tee.Lines;
        public Started()
        {
            if (!(Console.Out is Tee)) Console.SetOut(new Tee(Console.Out));
            Lines = Loader.Start(ConfigDir);
        }
    }

    /// <summary>Keeps each console line and still writes it through.</summary>
    public class Tee : TextWriter
    {
        public static readonly List<string> Lines = new List<string>();
        readonly TextWriter inner;
        public Tee(TextWriter inner) { this.inner = inner; }
        public override Encoding Encoding => inner.Encoding;
        public override void WriteLine(string value) { lock (Lines) Lines.Add(value); inner.WriteLine(value); }
    }
}
