// Stand-in for the radio, the tuner's relay hardware and the antenna, which are not part of this
// project: it keeps the state that the console's delegates set and meters SWR and power from it.
using System;
using System.Numerics;

public class Radio
{
    public bool AtuEnabled;
    public bool HiZ;
    public int L;
    public int C;
    public int TunePower;
    public bool Tun;
    public double AntennaR = 50.0;
    public double AntennaX;

    /// <summary>
    /// The SWR at the transmitter for the VFO frequency in MHz, with the forward and reflected
    /// power in W.
    /// </summary>
    public double Measure(double freq_MHz, out double fwd_pow, out double ref_pow)
    {
        double w = 2 * Math.PI * freq_MHz * 1e6;
        Complex zl = new Complex(0, w * Math.Min(Math.Max(L, 0), 255) * 6543.0 / 255 * 1e-9);
        Complex yc = new Complex(0, w * Math.Min(Math.Max(C, 0), 127) * 2430.0 / 127 * 1e-12);
        Complex z = new Complex(AntennaR, AntennaX);
        if (AtuEnabled)
            z = HiZ ? zl + 1 / (yc + 1 / z) : 1 / (yc + 1 / (z + zl));
        double rho = Complex.Abs((z - 50) / (z + 50));
        fwd_pow = Tun ? TunePower : 0;
        ref_pow = fwd_pow * rho * rho;
        return (1 + rho) / (1 - rho);
    }
}
