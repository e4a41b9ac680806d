// Example host: does the radio console's part for the ATU library, with the Radio stand-in
// (stubs/Radio.cs) in place of the radio, the tuner's relays and the antenna.
using System;
using System.Collections;
using System.Globalization;
using System.IO;

/// <summary>
/// AtuHost stands in for a radio console: it turns text commands into calls on ATUClass and lets
/// the library drive a Radio object through delegates. Start must run first; it checks for the
/// library and loads the profile names and the four SWR settings into the host's fields. Command
/// splits a line into words and dispatches on the first word and the word count; any other input
/// prints the usage line. Tune passes these fields to DoWork, by value or by ref, so the library
/// reads and updates the host's state directly. Main feeds console lines to Command until end of
/// input or quit, and Ctrl+C aborts a tune instead of ending the program.
/// </summary>
public class AtuHost
{
    public ATUClass atu = new ATUClass();
    public Radio radio = new Radio();
    /// <summary>
    /// Tests replace this writer between commands to capture only the text of one command.
    /// </summary>
    public TextWriter output;

    public string version = "1.0";
    public string currentProfileName = "Default";
    /// <summary>
    /// Names queued by "delete" reach the library only through Exit at quit; until then nothing is
    /// removed.
    /// </summary>
    public ArrayList deletedProfileList = new ArrayList();
    /// <summary>
    /// These four settings go by ref to Init, which fills them from storage; ProfileTests expects a
    /// new host to get back the values an earlier host set.
    /// </summary>
    public double high_swr = 10.0;
    public bool high_swr_no_limit = false;
    public double swr_thresh = 1.2;
    public double swr_retune_target = 1.5;
    public double start_swr;
    public int SLEEP_TIME = 10;
    public int OFF_SLEEP = 10;
    /// <summary>
    /// TUN_LVL goes by ref to DoWork; TuneTests sets it to 0 and expects TuneFailedNoRF.
    /// </summary>
    public int TUN_LVL = 10;
    /// <summary>
    /// DoWork fills these through ref; the Measure delegate also writes tun_fwd_pow and tun_ref_pow
    /// on each reading.
    /// </summary>
    public double byp_swr, tun_swr, byp_fwd_pow, tun_fwd_pow, byp_ref_pow, tun_ref_pow;
    public double Audio_RadioVolumeSaved = 0.5;
    /// <summary>
    /// DoWork takes this field by ref, so it sees the Ctrl+C handler or a test timer set it on
    /// another thread while the tune runs.
    /// </summary>
    public bool abort;
    public bool tuning;
    /// <summary>
    /// These fields hold the state of the bypass and tune buttons and of the Hi-Z label; DoWork
    /// sets and reads them through delegates.
    /// </summary>
    public bool rdBypass_Checked, rdTune_Checked, lblHiZ_Visible;
    public string last_tune_result = "";

    public AtuHost(TextWriter output)
    {
        this.output = output;
    }

    public ArrayList Start()
    {
        atu.DllExists();
        // The cast in the next line throws unless every entry Init returns is a string.
        ArrayList profiles = atu.Init(version, ref currentProfileName, true, ref high_swr, ref high_swr_no_limit, ref swr_thresh, ref swr_retune_target);
        output.WriteLine("Profiles: " + String.Join(", ", (string[])profiles.ToArray(typeof(string))));
        output.WriteLine("Current profile: " + currentProfileName);
        PrintSettings();
        return profiles;
    }

    void PrintSettings()
    {
        output.WriteLine("High SWR: " + high_swr + ", no limit: " + high_swr_no_limit + ", threshold: " + swr_thresh + ", retune target: " + swr_retune_target);
    }

    /// <summary>
    /// Runs one command line; returns false at quit.
    /// </summary>
    public bool Command(string line)
    {
        // Empty entries are dropped, so repeated spaces or tabs work, and a blank line gives an
        // empty cmd that falls through to the usage text.
        string[] w = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        string cmd = w.Length > 0 ? w[0] : "";
        if (cmd == "antenna" && w.Length == 3)
        {
            radio.AntennaR = Number(w[1]);
            radio.AntennaX = Number(w[2]);
        }
        else if (cmd == "profile" && w.Length == 2)
            currentProfileName = w[1];
        else if (cmd == "settings" && w.Length == 5)
        {
            high_swr = Number(w[1]);
            // Boolean.Parse takes "true" or "false" in any case; other text throws a
            // FormatException, as Number does, and Command does not catch it.
            high_swr_no_limit = Boolean.Parse(w[2]);
            swr_thresh = Number(w[3]);
            swr_retune_target = Number(w[4]);
            PrintSettings();
        }
        else if (cmd == "tune" && (w.Length == 2 || (w.Length == 3 && (w[2] == "auto" || w[2] == "force"))))
            Tune(Number(w[1]), w.Length == 3 && w[2] == "auto", w.Length == 3 && w[2] == "force");
        else if (cmd == "rename" && w.Length == 3)
        {
            // Init runs again here with false as its third argument, as it does before Exit at
            // quit; its returned list is not used.
            atu.Init(version, ref currentProfileName, false, ref high_swr, ref high_swr_no_limit, ref swr_thresh, ref swr_retune_target);
            // Rename can change currentProfileName through ref; ProfileTests expects the new name
            // and these settings to load at the next start.
            atu.Rename(w[1], w[2], ref currentProfileName, high_swr, high_swr_no_limit, swr_thresh, swr_retune_target);
            output.WriteLine("Current profile: " + currentProfileName);
        }
        else if (cmd == "delete" && w.Length == 2)
            deletedProfileList.Add(w[1]);
        else if (cmd == "reset" && w.Length == 1)
            output.WriteLine("Reset: " + atu.resetATUdatabase(version));
        else if (cmd == "quit" && w.Length == 1)
        {
            atu.Init(version, ref currentProfileName, false, ref high_swr, ref high_swr_no_limit, ref swr_thresh, ref swr_retune_target);
            atu.Exit(deletedProfileList, ref currentProfileName, high_swr, high_swr_no_limit, swr_thresh, swr_retune_target);
            return false;
        }
        else
            output.WriteLine("Commands: antenna R X | profile NAME | settings HIGH NOLIMIT THRESH TARGET | tune MHZ [auto|force] | rename OLD NEW | delete NAME | reset | quit");
        // Every command but quit returns true, including input that only prints the usage line.
        return true;
    }

    static double Number(string s)
    {
        // The invariant culture makes "14.2" parse the same way under any locale's decimal
        // separator.
        return Double.Parse(s, CultureInfo.InvariantCulture);
    }

    public void Tune(double mhz, bool autoMode, bool force_retune)
    {
        // Clearing the flag first stops an earlier Ctrl+C from aborting this tune.
        abort = false;
        int band = (int)atu.BandByFreq(mhz, -1, false, ATUClass.FRSRegion.US);
        // The final reading writes into dummy so the tun_fwd_pow and tun_ref_pow left by DoWork
        // stay as they were.
        double dummy;
        // The delegates capture mhz, so each measurement DoWork requests is taken at the tuned
        // frequency; the enable and Hi-Z setters return 0.
        atu.DoWork(band, autoMode, ref high_swr, ref high_swr_no_limit, ref swr_retune_target, ref swr_thresh, force_retune, ref currentProfileName, ref deletedProfileList, ref start_swr, false, ref version, ref SLEEP_TIME, ref OFF_SLEEP, ref TUN_LVL, ref byp_swr, ref tun_swr, ref byp_fwd_pow, ref tun_fwd_pow, ref byp_ref_pow, ref tun_ref_pow, ref abort, ref tuning, mhz, ref last_tune_result,
            b => { radio.AtuEnabled = b; return 0; },
            b => { radio.HiZ = b; return 0; },
            l => radio.L = l,
            c => radio.C = c,
            () => radio.Measure(mhz, out tun_fwd_pow, out tun_ref_pow),
            p => radio.TunePower = p,
            v => Audio_RadioVolumeSaved = v, ref Audio_RadioVolumeSaved,
            b => radio.Tun = b,
            () => radio.Tun,
            b => rdBypass_Checked = b,
            () => rdBypass_Checked,
            b => rdTune_Checked = b,
            () => rdTune_Checked,
            b => lblHiZ_Visible = b);
        // The host clears tuning after DoWork returns, whatever DoWork left in it.
        tuning = false;
        // The SWR that Radio.Measure returns depends only on the load, not on Tun, so this reading
        // is valid even with no carrier.
        output.WriteLine(last_tune_result + ": L " + radio.L + ", C " + radio.C + ", Hi-Z " + (radio.HiZ ? "on" : "off") + ", ATU " + (radio.AtuEnabled ? "on" : "bypassed")
            + ", bypass SWR " + byp_swr.ToString("f2") + ", SWR now " + radio.Measure(mhz, out dummy, out dummy).ToString("f2"));
        radio.Tun = false;
    }
}

public static class Program
{
    public static void Main()
    {
        AtuHost host = new AtuHost(Console.Out);
        // Cancelling the event keeps the process alive; only abort is set, so a running tune stops
        // and the loop goes on.
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; host.abort = true; };
        host.Start();
        string line;
        // At end of input the loop stops without quit, so Exit never gets the queued deletions or
        // the settings.
        while ((line = Console.ReadLine()) != null && host.Command(line))
        {
        }
    }
}
