/*
 * Runs three services against the real machine: settings go through a temporary data folder, the
 * serial service is used without opening a port, and port detection runs where its query fails.
 * AppSettingsServiceTests points XDG_DATA_HOME at a fresh folder per test instance so SettingsFile
 * lands there; Dispose restores the old value and deletes the folder.
 */
using IxnoRen.Models;
using IxnoRen.Services;
using Xunit;

namespace IxnoRen.Tests;

public class AppSettingsServiceTests : IDisposable
{
    private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "ixnoren-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Kept for Dispose; when it was unset, passing null there removes the variable again.
    /// </summary>
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public AppSettingsServiceTests()
    {
        // On Linux, LocalApplicationData follows XDG_DATA_HOME, once that folder exists.
        Directory.CreateDirectory(_dataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        if (Directory.Exists(_dataHome))
        {
            Directory.Delete(_dataHome, recursive: true);
        }
    }

    [Fact]
    public void SaveThenLoad_GivesBackAliasesAndGroups()
    {
        var service = new AppSettingsService();
        var settings = new AppSettings();
        settings.LampAliases["DA:00:00:00:00:01"] = "Küche";
        settings.Groups.Add(new LampGroup { Name = "Decke", LampAddresses = { "DA:00:00:00:00:01", "DA:00:00:00:00:02" } });

        service.Save(settings);
        // A second service instance reads the file, so the round trip goes through disk.
        var loaded = new AppSettingsService().Load();

        Assert.StartsWith(_dataHome, service.SettingsFile);
        Assert.Equal("Küche", loaded.LampAliases["DA:00:00:00:00:01"]);
        Assert.Equal("Decke", Assert.Single(loaded.Groups).Name);
        Assert.Equal(new[] { "DA:00:00:00:00:01", "DA:00:00:00:00:02" }, loaded.Groups[0].LampAddresses);
    }

    [Fact]
    public void Load_MalformedFile_GivesDefaults()
    {
        var service = new AppSettingsService();
        // Nothing has been saved yet, so the service's folder must be made before writing the
        // broken file.
        Directory.CreateDirectory(Path.GetDirectoryName(service.SettingsFile)!);
        // JSON cut off after the first property name cannot be parsed; Load must return empty
        // defaults instead of throwing.
        File.WriteAllText(service.SettingsFile, "{ \"LampAliases\": ");

        var loaded = service.Load();

        Assert.Empty(loaded.LampAliases);
        Assert.Empty(loaded.Groups);
    }

    [Fact]
    public void Load_NullCollections_ComeBackEmpty()
    {
        var service = new AppSettingsService();
        Directory.CreateDirectory(Path.GetDirectoryName(service.SettingsFile)!);
        // Explicit nulls must not reach callers: Load replaces them with an empty dictionary, list
        // and name.
        File.WriteAllText(service.SettingsFile,
            "{ \"LampAliases\": null, \"Groups\": [ { \"Name\": null, \"LampAddresses\": null } ] }");

        var loaded = service.Load();

        Assert.Empty(loaded.LampAliases);
        var group = Assert.Single(loaded.Groups);
        Assert.Equal(string.Empty, group.Name);
        Assert.Empty(group.LampAddresses);
    }
}

public class SerialCommandServiceTests
{
    [Fact]
    public async Task SendingWithoutAnOpenPort_Throws()
    {
        using var service = new SerialCommandService();

        Assert.False(service.IsOpen);
        // Both send methods must fail with InvalidOperationException while IsOpen is false.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SendCommandAsync("VERSION"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SendCommandUntilAsync("SCAN", _ => true));
    }
}

public class DonglePortDetectorTests
{
    [Fact]
    public void Detect_WithoutWmi_GivesNoDongle()
    {
        // This machine has no WMI, so the query fails and the failure must not escape.
        var ports = DonglePortDetector.Detect();

        Assert.Null(ports.CommandPort);
        Assert.Null(ports.LogPort);
        Assert.False(ports.DongleFound);
    }
}
