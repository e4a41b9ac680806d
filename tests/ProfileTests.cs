/*
 * Runs a whole host session: it sets the settings, picks a profile, tunes and renames the profile.
 * A second host must then start with the new name and the same settings, and reuse the stored L
 * and C in auto mode.
 */
using System.IO;
using Xunit;

public class ProfileTests : TempAppData
{
    [Fact]
    public void RenamedProfileLoadsAtTheNextStartWithItsMemory()
    {
        var host = new AtuHost(new StringWriter());
        host.Start();
        host.Command("settings 8.0 false 1.3 1.6");
        host.Command("profile Dipole");
        host.Command("antenna 12.5 0");
        host.Command("tune 14.2");
        // The values from the manual tune are kept to compare against the auto tune after the
        // restart.
        int l = host.radio.L, c = host.radio.C;
        // No quit follows, so the next host can read only what the tune and the rename wrote.
        host.Command("rename Dipole Loop");

        var next = new AtuHost(new StringWriter());
        Assert.Equal(new object[] { "Loop" }, next.Start().ToArray());
        Assert.Equal("Loop", next.currentProfileName);
        Assert.Equal(8.0, next.high_swr);
        Assert.False(next.high_swr_no_limit);
        Assert.Equal(1.3, next.swr_thresh);
        Assert.Equal(1.6, next.swr_retune_target);

        // Same frequency in auto mode: equal L and C show that the memory moved with the renamed
        // profile.
        next.Command("tune 14.2 auto");
        Assert.Equal("TuneAutoModeTune", next.last_tune_result);
        Assert.Equal(l, next.radio.L);
        Assert.Equal(c, next.radio.C);
    }
}
