using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Points ApplicationData (XDG_CONFIG_HOME under Mono) at a new temporary folder for one test, so
/// that ATUdatabase.xml and ATU.log never touch the user's own.
/// </summary>
public class TempAppData : IDisposable
{
    private readonly string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "atu-test-" + Guid.NewGuid().ToString("N"));

    public TempAppData()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
    }

    public string DataFolder => Path.Combine(Folder, "MiroLix Systems");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
        Directory.Delete(Folder, true);
    }
}
