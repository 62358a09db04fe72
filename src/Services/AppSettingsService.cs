/*
 * Reads and writes the settings as JSON in an IxnoRen folder under the user's local application
 * data. Loading falls back to empty settings instead of failing.
 */
using IxnoRen.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace IxnoRen.Services;

public sealed class AppSettingsService
{
    private readonly string _settingsDirectory;
    private readonly string _settingsFile;

    public AppSettingsService()
    {
        _settingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxnoRen");

        _settingsFile = Path.Combine(_settingsDirectory, "settings.json");
    }

    public string SettingsFile => _settingsFile;

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsFile))
            {
                return new AppSettings();
            }

            var json = File.ReadAllText(_settingsFile);

            var settings = JsonSerializer.Deserialize<AppSettings>(json);

            if (settings is null)
            {
                return new AppSettings();
            }

            // JSON that sets these to null would leave them null, so they are replaced with empty
            // collections and callers need no null checks.
            settings.LampAliases ??= new Dictionary<string, string>();
            settings.Groups ??= new List<LampGroup>();

            foreach (var group in settings.Groups)
            {
                group.Name ??= string.Empty;
                group.LampAddresses ??= new List<string>();
            }

            return settings;
        }
        catch
        {
            // An unreadable or malformed file gives empty settings, and the next Save overwrites
            // it.
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        // Creates the folder when it is missing. Write errors are not caught here and reach the
        // caller.
        Directory.CreateDirectory(_settingsDirectory);

        var options = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        var json = JsonSerializer.Serialize(settings, options);

        File.WriteAllText(_settingsFile, json);
    }
}
