// Stand-in for the game's save library (ES3): one plain `key=value` file per save, under a folder the host sets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

public static class ES3
{
    /// <summary>
    /// ES3 resolves relative paths against Application.persistentDataPath; this stub resolves them
    /// against this folder, set by the host, and writes plain text.
    /// </summary>
    public static string Folder = ".";

    static string PathOf(string filePath) => Path.Combine(Folder, filePath);

    static Dictionary<string, string> Read(string filePath)
    {
        var values = new Dictionary<string, string>();
        if (!File.Exists(PathOf(filePath))) return values;
        foreach (string line in File.ReadAllLines(PathOf(filePath)))
        {
            int eq = line.IndexOf('=');
            if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 1);
        }
        return values;
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        var values = Read(filePath);
        values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        Directory.CreateDirectory(Folder);
        var lines = new List<string>();
        foreach (var kv in values) lines.Add(kv.Key + "=" + kv.Value);
        File.WriteAllLines(PathOf(filePath), lines);
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        return Read(filePath).TryGetValue(key, out string s)
            ? (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
    }
}
