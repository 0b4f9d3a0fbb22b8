// Stand-in for the save library that the game ships (ES3): values kept per file and key, in memory.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

public static class ES3
{
    public const string DefaultFile = "SaveFile.es3";
    /// <summary>
    /// Each file exists only in this dictionary for the life of the process, so Save, FileExists
    /// and DeleteFile never touch the disk; the real ES3 writes its files to disk and reads them
    /// back.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> files = new Dictionary<string, Dictionary<string, string>>();
    static readonly JsonSerializerOptions json = new JsonSerializerOptions { IncludeFields = true, TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { ReadOnlyOut } } };
    static void ReadOnlyOut(JsonTypeInfo ti) { if (ti.Kind == JsonTypeInfoKind.Object) foreach (var p in ti.Properties.Where(p => p.Set == null).ToList()) ti.Properties.Remove(p); }
    // Values are stored serialised, so a loaded value is a fresh copy, as with the real file.
    public static void Save<T>(string key, T value) => Save(key, value, DefaultFile);
    public static void Save<T>(string key, T value, string filePath)
    {
        if (!files.TryGetValue(filePath, out var f)) files[filePath] = f = new Dictionary<string, string>();
        f[key] = JsonSerializer.Serialize(value, value?.GetType() ?? typeof(T), json);
    }
    public static T Load<T>(string key) => Load<T>(key, DefaultFile);
    public static T Load<T>(string key, string filePath)
    {
        if (!FileExists(filePath)) throw new System.IO.FileNotFoundException("File \"" + filePath + "\" could not be found.");
        if (!files[filePath].TryGetValue(key, out var v)) throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + filePath + "\".");
        return JsonSerializer.Deserialize<T>(v, json);
    }
    public static T Load<T>(string key, string filePath, T defaultValue) => KeyExists(key, filePath) ? Load<T>(key, filePath) : defaultValue;
    public static bool KeyExists(string key) => KeyExists(key, DefaultFile);
    public static bool KeyExists(string key, string filePath) => files.TryGetValue(filePath, out var f) && f.ContainsKey(key);
    public static void DeleteKey(string key) => DeleteKey(key, DefaultFile);
    public static void DeleteKey(string key, string filePath) { if (files.TryGetValue(filePath, out var f)) f.Remove(key); }
    public static bool FileExists(string filePath = DefaultFile) => files.ContainsKey(filePath);
    public static void DeleteFile(string filePath = DefaultFile) => files.Remove(filePath);
}
