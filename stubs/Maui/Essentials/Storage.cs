// Stands in for Essentials' storage: Preferences and SecureStorage (JSON files in DeviceHost.DataDirectory), FileSystem, FilePicker, FileResult.
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.Stubs;

namespace Microsoft.Maui.Storage
{
    /// <summary>A string map kept as one JSON file in the device's data folder.</summary>
    internal sealed class JsonStore(string name)
    {
        string FilePath => Path.Combine(DeviceHost.DataDirectory, name);

        Dictionary<string, string> Load()
            => File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new() : new();

        void Save(Dictionary<string, string> map)
        {
            Directory.CreateDirectory(DeviceHost.DataDirectory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(map));
        }

        public string? Get(string key) { lock (this) return Load().GetValueOrDefault(key); }
        public void Set(string key, string value) { lock (this) { var m = Load(); m[key] = value; Save(m); } }
        public bool Remove(string key) { lock (this) { var m = Load(); if (!m.Remove(key)) return false; Save(m); return true; } }
        public void Clear() { lock (this) Save(new()); }
    }

    public static class Preferences
    {
        static readonly JsonStore Store = new("preferences.json");
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static bool ContainsKey(string key) => Store.Get(key) != null;
        public static void Remove(string key) => Store.Remove(key);
        public static void Clear() => Store.Clear();

        public static string Get(string key, string defaultValue) => Store.Get(key) ?? defaultValue;
        public static bool Get(string key, bool defaultValue) => bool.TryParse(Store.Get(key), out var v) ? v : defaultValue;
        public static int Get(string key, int defaultValue) => int.TryParse(Store.Get(key), Inv, out var v) ? v : defaultValue;
        public static long Get(string key, long defaultValue) => long.TryParse(Store.Get(key), Inv, out var v) ? v : defaultValue;
        public static double Get(string key, double defaultValue) => double.TryParse(Store.Get(key), Inv, out var v) ? v : defaultValue;

        public static void Set(string key, string? value) { if (value == null) Store.Remove(key); else Store.Set(key, value); }
        public static void Set(string key, bool value) => Store.Set(key, value.ToString());
        public static void Set(string key, int value) => Store.Set(key, value.ToString(Inv));
        public static void Set(string key, long value) => Store.Set(key, value.ToString(Inv));
        public static void Set(string key, double value) => Store.Set(key, value.ToString("R", Inv));
    }

    public static class SecureStorage
    {
        /// <summary>
        /// Values sit in a plain JSON file beside the preferences, with no encryption, whereas MAUI
        /// encrypts them on Android.
        /// </summary>
        static readonly JsonStore Store = new("securestorage.json");

        public static Task<string?> GetAsync(string key) => Task.FromResult(Store.Get(key));
        public static Task SetAsync(string key, string value)
        {
            Store.Set(key, value ?? throw new ArgumentNullException(nameof(value)));
            return Task.CompletedTask;
        }
        public static bool Remove(string key) => Store.Remove(key);
        public static void RemoveAll() => Store.Clear();
    }

    public static class FileSystem
    {
        /// <summary>The folder "files" in the device's data folder.</summary>
        public static string AppDataDirectory => Directory.CreateDirectory(Path.Combine(DeviceHost.DataDirectory, "files")).FullName;
    }

    public abstract class FileBase
    {
        protected FileBase(string fullPath) { FullPath = fullPath; FileName = Path.GetFileName(fullPath); }
        public string FullPath { get; }
        public string FileName { get; set; }
        /// <summary>
        /// Only these extensions get a type and any other gives application/octet-stream, while
        /// MAUI knows many more types.
        /// </summary>
        public string ContentType => Path.GetExtension(FullPath).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".pdf" => "application/pdf",
            ".txt" => "text/plain",
            _ => "application/octet-stream",
        };
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class ReadOnlyFile(string fullPath) : FileBase(fullPath);

    public class FileResult(string fullPath) : FileBase(fullPath);

    public class PickOptions
    {
        public string? PickerTitle { get; set; }
    }

    public interface IFilePicker
    {
        Task<FileResult?> PickAsync(PickOptions? options = null);
    }

    public static class FilePicker
    {
        /// <summary>Asks the device for a path (DeviceHost.PickFileAsync); null when cancelled.</summary>
        public static IFilePicker Default { get; } = new DevicePicker();

        sealed class DevicePicker : IFilePicker
        {
            /// <summary>
            /// No picker appears: the path is whatever the device host answers, and a null answer
            /// gives null, as a cancel does in MAUI.
            /// </summary>
            public async Task<FileResult?> PickAsync(PickOptions? options = null)
                => await DeviceHost.PickFileAsync(options?.PickerTitle ?? "") is { } path ? new FileResult(path) : null;
        }
    }
}
