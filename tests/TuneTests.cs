using System.IO;
using System.Threading;
using Xunit;

public class TuneTests : TempAppData
{
    private readonly AtuHost host = new AtuHost(new StringWriter());

    public TuneTests()
    {
        host.Start();
    }

    private double RadioSwr(double mhz)
    {
        double fwd, refl;
        return host.radio.Measure(mhz, out fwd, out refl);
    }

    [Fact]
    public void ManualTuneMatchesTheAntennaAndSavesTheMemory()
    {
        host.Command("antenna 12.5 0");
        host.Command("tune 14.2");

        Assert.Equal("TuneSuccessful", host.last_tune_result);
        Assert.True(host.radio.AtuEnabled);
        // The match must beat the retune target, 1.5 by default.
        Assert.True(RadioSwr(14.2) < host.swr_retune_target);
        Assert.Contains("freqHz_14200000|", File.ReadAllText(Path.Combine(DataFolder, "ATUdatabase.xml")));
    }

    [Fact]
    public void AutoModeAppliesTheStoredTuneWithinTheBandOnly()
    {
        host.Command("antenna 12.5 0");
        host.Command("tune 14.2");
        int l = host.radio.L, c = host.radio.C;

        // 14.25 MHz has no memory of its own, but it is in the same band as the stored 14.2 MHz.
        foreach (string mhz in new[] { "14.2", "14.25" })
        {
            // A new Radio starts with L and C at 0 and the ATU off, so any match seen must come
            // from the stored memory.
            host.radio = new Radio { AntennaR = 12.5 };
            // The -1 must survive, showing that auto mode applied the memory without a measured
            // tune writing tun_swr.
            host.tun_swr = -1;
            host.Command("tune " + mhz + " auto");
            Assert.Equal("TuneAutoModeTune", host.last_tune_result);
            Assert.Equal(-1, host.tun_swr);
            Assert.True(host.radio.AtuEnabled);
            Assert.Equal(l, host.radio.L);
            Assert.Equal(c, host.radio.C);
            Assert.False(host.radio.HiZ);
        }

        host.radio = new Radio { AntennaR = 12.5 };
        // 7.1 MHz is in another band with no memory, so auto mode bypasses the tuner.
        host.Command("tune 7.1 auto");
        Assert.Equal("TuneAutoModeBypass", host.last_tune_result);
        Assert.False(host.radio.AtuEnabled);
    }

    [Fact]
    public void BypassRulesLeaveTheTunerOut()
    {
        // A 50 Ω load gives rho = 0 and SWR 1.0, below the 1.2 threshold, so no tuner is needed.
        host.Command("antenna 50 0");
        host.Command("tune 14.2");
        Assert.Equal("TunerNotNeeded", host.last_tune_result);
        Assert.False(host.radio.AtuEnabled);

        // 2 Ω gives rho = 48/52 and SWR = 25, above the high SWR limit of 10.
        host.Command("antenna 2 0");
        host.Command("tune 14.2");
        Assert.Equal("TuneFailedHighSWR", host.last_tune_result);
        Assert.False(host.radio.AtuEnabled);

        host.TUN_LVL = 0;
        host.Command("tune 14.2");
        Assert.Equal("TuneFailedNoRF", host.last_tune_result);
        Assert.False(host.radio.AtuEnabled);

        host.TUN_LVL = 10;
        // With no limit set to true, the same 25:1 load is tuned instead of being refused.
        host.Command("settings 10 true 1.2 1.5");
        host.Command("tune 14.2");
        Assert.Equal("TuneSuccessful", host.last_tune_result);
        Assert.True(host.radio.AtuEnabled);
    }

    [Fact]
    public void HighImpedanceAntennaTunesWithHiZ()
    {
        // 300 Ω gives rho = 250/350 and SWR 6.0; the test expects a match with Hi-Z on.
        host.Command("antenna 300 0");
        host.Command("tune 14.2");

        Assert.Equal("TuneSuccessful", host.last_tune_result);
        Assert.True(host.radio.HiZ);
        Assert.True(RadioSwr(14.2) < host.swr_retune_target);
    }

    [Fact]
    public void AbortWithNothingGoodFoundBypassesTheTuner()
    {
        host.Command("settings 10 true 1.2 1.5");
        host.Command("antenna 2 0");
        // The threading timer sets abort once, 400 ms later, on a pool thread while the tune is
        // running.
        using (new Timer(_ => host.abort = true, null, 400, Timeout.Infinite))
            host.Command("tune 14.2");

        Assert.Equal("TuneAborted", host.last_tune_result);
        Assert.False(host.radio.AtuEnabled);
    }

    [Fact]
    public void TuneWritesItsLinesToTheLog()
    {
        // A 25 + j30 Ω load; the test expects both log phrases after a manual tune.
        host.Command("antenna 25 30");
        host.Command("tune 14.2");

        string log = File.ReadAllText(Path.Combine(DataFolder, "ATU.log"));
        Assert.Contains("SWR for estimation", log);
        Assert.Contains("-ITERATION +", log);
    }
}
