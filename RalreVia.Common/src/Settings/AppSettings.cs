using System;
using System.IO;
using System.Text.Json;

namespace RalreVia.Common.Settings;

/// <summary>
/// Loads and saves settings objects as JSON files.
/// </summary>
public static class AppSettings
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        IncludeFields = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>The object stored at path, or null if the file is missing or unreadable.</summary>
    public static T? Load<T>(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) : default;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return default;
        }
    }

    /// <summary>The object stored at path, or a new one if there is none.</summary>
    public static T LoadOrDefault<T>(string path) where T : new() => Load<T>(path) ?? new T();

    /// <summary>Writes obj to path (through a temporary file); false if it could not be written.</summary>
    public static bool Save<T>(string path, T obj)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(obj, Options));
            File.Move(temp, path, true);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }
}
