// Starts the plugins the way the mod loader would and prints what loaded.
// Usage: example [--config DIR]   (DIR becomes Paths.ConfigPath; default ./BepInEx/config)
using System;

public static class Program
{
    public static int Main(string[] args)
    {
        string config = null;
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--config" && i + 1 < args.Length) config = args[++i];
        foreach (var line in Loader.Start(config)) Console.WriteLine(line);
        return 0;
    }
}
