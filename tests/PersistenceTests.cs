/*
 * Checks that ATUClass keeps tuner memories and settings from one instance to the next: Init on an
 * empty folder returns no profiles, Exit writes ATUdatabase.xml, and a second instance reads back
 * the profiles and settings. A profile named in Exit's deleted list no longer comes back.
 */
using System.Collections;
using System.IO;
using Xunit;

public class PersistenceTests : TempAppData
{
    [Fact]
    public void SettingsAndProfilesPersistThroughExitAndInit()
    {
        string version = "test";
        string current = "";
        double high = 10.0, thresh = 1.2, target = 1.5;
        bool noLimit = false;
        var atu = new ATUClass();
        Assert.Empty(atu.Init(version, ref current, true, ref high, ref noLimit, ref thresh, ref target));

        // Memories for two profiles; the test asserts only the profile names and the settings.
        atu.save_ATU_memory(14.2, "Dipole", false, 12, 34, 1.1, 0.5, 90.0);
        atu.save_ATU_memory(7.1, "Vertical", true, 56, 78, 1.2, 0.6, 180.0);
        current = "Dipole";
        // "Vertical" is in the deletion list passed to Exit, so only "Dipole" should remain.
        atu.Exit(new ArrayList { "Vertical" }, ref current, 3.04, true, 1.24, 1.75);
        Assert.True(File.Exists(Path.Combine(DataFolder, "ATUdatabase.xml")));

        string loaded = "";
        double high2 = 0, thresh2 = 0, target2 = 0;
        bool noLimit2 = false;
        ArrayList profiles = new ATUClass().Init(version, ref loaded, true, ref high2, ref noLimit2, ref thresh2, ref target2);

        Assert.Equal(new object[] { "Dipole" }, profiles.ToArray());
        Assert.Equal("Dipole", loaded);
        // The test expects the settings rounded to one decimal: 3.04 to 3.0, 1.24 to 1.2, 1.75 to
        // 1.8.
        Assert.Equal(3.0, high2);
        Assert.True(noLimit2);
        Assert.Equal(1.2, thresh2);
        Assert.Equal(1.8, target2);
    }
}
