/*
 * Searches for antenna-tuner inductor and capacitor settings that lower the measured SWR, and
 * remembers the best setting per antenna profile and 10 kHz frequency slot. DoWork drives a whole
 * run. It calls Init to reload the XML-backed DataSet and rebuild antennaProfiles, then tries a
 * remembered setting. Failing that, it sweeps guesses of the reflection coefficient, turns each
 * guess into a load impedance and an L-network with the match calculators, rounds that to hardware
 * steps with SetL2 and SetC2, and reads SWR back through caller-supplied delegates. Good results
 * go to save_ATU_memory, and Exit flattens antennaProfiles into one "atu_memory" row that SaveVars
 * and Update write back; only Init creates the shared static ds, so it must run before those
 * calls, and Exit and Rename set it to null again. BandByFreq maps a frequency in MHz to a band
 * under a regional plan.
 */
using System;
using System.Collections;
using System.Data;
using static System.Math;
using System.IO;
using System.Windows.Forms;
using System.Threading;

public class ATUClass
{
    /// <summary>
    /// Holds the "State" table of Key/Value string rows that is read from and written to
    /// ATUdatabase.xml. It is static, so every instance shares it; Init replaces it, and Exit and
    /// Rename leave it null.
    /// </summary>
    public static DataSet ds;
    /// <summary>
    /// Folder for the XML database and ATU.log. Init, resetATUdatabase and LogMessageToFile all set
    /// it to the same ApplicationData subfolder, and Update uses whatever value it was last given.
    /// </summary>
    private string app_data_path = "";
    /// <summary>
    /// Source impedance passed to the match calculators: 50 ohms resistive plus source_reactance.
    /// Nothing in this class assigns source_reactance, so it stays 0.0, and the Lo-Z calculators
    /// then reduce to G1 = 0, R1 = 50 and Q1 = 0.
    /// </summary>
    private double source_resistance = 50.0;
    double source_reactance;
    /// <summary>
    /// Phase window in degrees for one sweep. The loop starts at degrees_end and steps down by
    /// degrees_step while the phase is still above degrees_start, so degrees_start itself is never
    /// tried. DoWork rewrites all three at every stage.
    /// </summary>
    double degrees_start;
    double degrees_step = 5.0;
    double degrees_end = 360.0;
    /// <summary>
    /// rho_Mag is the guessed reflection-coefficient magnitude for the current stage; rho_Real and
    /// rho_Imag are its Cartesian parts, recomputed at each phase point. The initial 20.0 values
    /// are replaced in stage one before any sweep reads them.
    /// </summary>
    double rho_Mag = 20.0;
    double rho_Real = 20.0;
    double rho_Imag = 20.0;
    int count;
    /// <summary>
    /// Counts stage-five passes in a row that found no new minimum; a new minimum resets it to 0,
    /// and a count above two ends the search. Being a field, it keeps its value between DoWork
    /// calls.
    /// </summary>
    int no_new_min_count;
    /// <summary>
    /// Load impedance guessed from the current reflection coefficient against 50 ohms: resistance
    /// and reactance in ohms, and conductance in siemens.
    /// </summary>
    private double load_resistance_guess;
    private double load_reactance_guess;
    private double load_conductance_guess;
    /// <summary>
    /// Match-network values in nH and pF from the Lo-Z or Hi-Z calculators; -1 means the calculator
    /// found no positive result.
    /// </summary>
    private double match_networkL_nH;
    private double match_networkC_pF;
    /// <summary>
    /// Step indices last sent to the hardware. Comparing newly rounded indices with these lets a
    /// phase point whose L and C round to the same steps be skipped without cutting power or
    /// measuring. They carry over between DoWork calls.
    /// </summary>
    private int Lvalue_decimal;
    private int Cvalue_decimal;
    /// <summary>
    /// Maps a profile name to an inner Hashtable, which maps an int frequency in Hz rounded by
    /// quantizeFreq_Hz to a TuneMemory. Init rebuilds it from the saved row, save_ATU_memory adds
    /// to it, and Exit and Rename serialise it.
    /// </summary>
    private Hashtable antennaProfiles = new Hashtable();

    /// <summary>
    /// Signatures for the callbacks DoWork receives. Through them it switches the ATU relays, sets
    /// L and C steps, reads SWR, sets tune power and changes UI controls; none of that hardware or
    /// UI code is in this class.
    /// </summary>
    public delegate bool DelegateBoolBool(bool b);
    public delegate bool DelegateBoolVoid();
    public delegate double DelegateDoubleDouble(double value);
    public delegate double DelegateDoubleVoid();
    public delegate int DelegateIntBool(bool B);
    public delegate int DelegateIntInt(int value);
    public delegate int DelegateIntVoid();
    public delegate void DelegateSetLC(int C);

    /// <summary>
    /// Runs one tune request and reports through last_tune_result and the ref arguments, reaching
    /// hardware and UI only through the delegates. In auto mode without force_retune, a stored
    /// entry for the current profile is applied and the method returns at once, skipping Exit.
    /// Otherwise it takes a bypass reading, may stop early, runs staged phase sweeps, applies the
    /// best L, C and Hi-Z found, and settles the outcome at end2, saving memory on success and
    /// persisting through Exit. The calling thread is blocked by Thread.Sleep between steps.
    /// </summary>
    public void DoWork(int console_rx1Band, bool autoMode, ref double high_swr, ref bool high_swr_no_limit, ref double swr_retune_target, ref double swr_thresh, bool force_retune, ref string currentProfileName, ref ArrayList deletedProfileList, ref double start_swr, bool console_atu_tuning, ref string version, ref int SLEEP_TIME, ref int OFF_SLEEP, ref int TUN_LVL, ref double byp_swr, ref double tun_swr, ref double byp_fwd_pow, ref double tun_fwd_pow, ref double byp_ref_pow, ref double tun_ref_pow, ref bool abort, ref bool tuning, double console_VFOAfreq, ref string last_tune_result, DelegateIntBool FWC_SetATUEnable, DelegateIntBool FWC_SetHiZ, DelegateSetLC callSetL, DelegateSetLC callSetC, DelegateDoubleVoid callgetSWR, DelegateIntInt setconsole_TunePower, DelegateDoubleDouble setAudio_RadioVolume, ref double Audio_RadioVolumeSaved, DelegateBoolBool setconsole_TUN, DelegateBoolVoid getconsole_TUN, DelegateBoolBool setrdBypass_Checked, DelegateBoolVoid getrdBypass_Checked, DelegateBoolBool setrdTune_Checked, DelegateBoolVoid getrdTune_Checked, DelegateBoolBool setlblHiZ_Visible)
    {

        // Initialize -- Don't touch in here
        this.Init(version, ref currentProfileName, false, ref high_swr, ref high_swr_no_limit, ref swr_thresh, ref swr_retune_target);

        // Init has just reloaded ds and antennaProfiles and, with initialLoading false, leaves the
        // ref SWR settings as the caller passed them. degrees_now holds the phase of the best
        // point so far; 999.0 marks that none has been found yet.
        double degrees_now=999.0;
        bool now_hiZ = false;

        bool tx_hiz = false;
        bool memTuned = false;
        // These best-so-far trackers start at 99.0 so that any real reading beats them.
        // last_min_swr and curr_ref_pow track the best SWR and reflected power overall;
        // curr_min_ref_pow is the lowest reflected power at the current phase point, and
        // last_ref_pow is the previous point's value.
        double last_min_swr = 99.0;
        double last_ref_pow = 99.0;
        double curr_ref_pow = 99.0;
        double curr_min_ref_pow = 99.0;
        // Magnitude saved with the tune; it is set from memory, or when a Hi-Z point becomes the
        // new best.
        double min_rho_mag = 99.0;
        int min_l = 0;
        int sweep_count = 0;
        int min_c = 0;
        // Key of the memory entry in use, or -1 when there is none.
        int f = 0;
        TuneMemory tmem = new TuneMemory();

        // Look up freq in TunedFreq hash

        if (antennaProfiles.ContainsKey(currentProfileName) && (!force_retune))			// 2014-03-15: Add support for trying tuned values first on first tune.
        {
            // Exact lookup: the VFO frequency in MHz is turned into Hz and rounded to 10 kHz, so
            // 14.2036 MHz looks up key 14,200,000.
            if (((Hashtable)antennaProfiles[currentProfileName]).ContainsKey(quantizeFreq_Hz(console_VFOAfreq * 1000000.0)))
            {
                memTuned = true;
                f = quantizeFreq_Hz(console_VFOAfreq * 1000000.0);
                if (autoMode)
                {
                    // Auto mode with an exact match applies the stored L, C and Hi-Z and returns
                    // without keying tune power, measuring or calling Exit, so nothing is saved on
                    // this path.
                    tmem = (TuneMemory)((Hashtable)antennaProfiles[currentProfileName])[f];
                    FWC_SetATUEnable(true);
                    callSetL(tmem.min_l);
                    callSetC(tmem.min_c);
                    FWC_SetHiZ(tmem.hi_z_at_min);
                    last_tune_result = "TuneAutoModeTune";
                    return;
                }
            }
            else
            {
                memTuned = false;
                // With no exact key, the closest stored frequency of this profile is taken,
                // however far away it is. get_nearest_key returns -1 for an empty table, and the f
                // > 0 test below treats that as no memory.
                f = get_nearest_key(quantizeFreq_Hz(console_VFOAfreq * 1000000.0), (Hashtable)antennaProfiles[currentProfileName]);
                if (f > 0)
                {
                    memTuned = true;
                    if (autoMode)
                    {
                        // The nearest key may lie on another band, so auto mode uses it only if
                        // the US band plan puts it in console_rx1Band; f is converted back to MHz
                        // for that test.
                        if (freq_is_in_current_band(f * 1E-06, console_rx1Band)) // freq_mhz
                        {
                            tmem = (TuneMemory)((Hashtable)antennaProfiles[currentProfileName])[f];
                            FWC_SetATUEnable(true);
                            callSetL(tmem.min_l);
                            callSetC(tmem.min_c);
                            FWC_SetHiZ(tmem.hi_z_at_min);
                            last_tune_result = "TuneAutoModeTune";
                            return;
                        }
                        else
                        {
                            // The nearest memory is on another band: report bypass and return
                            // without touching the hardware or saving.
                            last_tune_result = "TuneAutoModeBypass";
                            return;
                        }
                    }
                }
                else
                {
                    memTuned = false;
                    f = -1;
                }
            }
        }
        else
        {
            memTuned = false;
            f = -1;
        }

        // Default outcome; every later branch that ends the run overwrites it.
        last_tune_result = "TuneFailedHighSWR";	// pessimism

        // Cut tune power, wait OFF_SLEEP, switch relays, wait, then restore TUN_LVL; this order is
        // repeated before most relay changes below. Here the ATU is disabled and Hi-Z cleared so
        // that the first reading is the bypass baseline.
        console_atu_tuning = true;
        setconsole_TunePower(0);
        Thread.Sleep(OFF_SLEEP);
        FWC_SetATUEnable(false);
        FWC_SetHiZ(false);
        tx_hiz = false;
        Thread.Sleep(50);
        setlblHiZ_Visible(tx_hiz);
        setconsole_TunePower(TUN_LVL);

        // Turn TUN on and wait 200 ms before the first SWR reading.
        setconsole_TUN(true);
        tuning = true;
        Thread.Sleep(200);

        if (abort)
            last_tune_result = "TuneAborted";
        else // Bypass Tune Quickie
        {
            // This reading, taken with the ATU disabled, becomes the bypass baseline: byp_swr,
            // byp_fwd_pow and byp_ref_pow are copied from it. last_min_swr also starts here, so on
            // the SWR test a tuned point must beat bypass to count as a new minimum.
            tun_swr = callgetSWR();
            byp_fwd_pow = tun_fwd_pow;
            byp_ref_pow = tun_ref_pow;
            byp_swr = tun_swr;
            last_min_swr = tun_swr;

            // Bypass the tuner if the swr is high

            if (byp_fwd_pow < 1.0)
            {
                // These early checks run in order, and the first one that holds ends the run in
                // bypass: forward power under 1.0, bypass SWR already under swr_thresh, bypass SWR
                // over high_swr unless high_swr_no_limit is set, forward power lost, then abort.
                // Example: byp_swr 1.3 with swr_thresh 1.5 gives TunerNotNeeded.
                setrdBypass_Checked(true);
                last_tune_result = "TuneFailedNoRF";
            }
            else if ((byp_swr < swr_thresh)) // 2014-03-15 better bypass logic -- what is the hw limit on the ATU?
            {
                setrdBypass_Checked(true);
                last_tune_result = "TunerNotNeeded";
            }
            else if ((byp_swr > high_swr) && (!high_swr_no_limit))
            {
                setrdBypass_Checked(true);
                last_tune_result = "TuneFailedHighSWR";
            }
            else if (tun_fwd_pow < 1.0)
            {
                setrdBypass_Checked(true);
                last_tune_result = "TuneFailedLostRF";
            }
            else if (abort)
                last_tune_result = "TuneAborted";
            else
            {
                // t is the search stage: 1 is a coarse sweep, 2 a ±25° refine around degrees_now,
                // 3 repeats that refine with rho_Mag 0.1 smaller while last_min_swr exceeds 3, 4 a
                // ±10° refine in 5° steps, and 5 a shrinking-magnitude pass. Stage blocks rewrite
                // t, and the loop's t++ runs after each sweep. So setting t = 2 re-enters stage 3,
                // t = 4 re-enters stage 5, and t = 10 ends the loop.
                int t = 1;

                // In auto mode without force_retune the body never runs, so control reaches the
                // final apply with min_l and min_c at 0 and now_hiZ false.
                for (; t <= 6 && (!autoMode || force_retune); t++)
                {
                    if (t == 1)
                    {

                        if (memTuned)
                        {
                            // With memory, stage one sweeps a full circle that ends at the stored
                            // phase, starting from the stored magnitude. Example: rho_phase 120
                            // gives a window from 120 down to just above -240.
                            tmem = (TuneMemory)((Hashtable)antennaProfiles[currentProfileName])[f];

                            degrees_end = tmem.rho_phase;
                            rho_Mag = tmem.rho_mag;
                            degrees_start = degrees_end - 360.0;
                            // A tune was saved before, so its L, C and Hi-Z are applied first and
                            // accepted at once if SWR is under swr_retune_target and under bypass,
                            // after a 500 ms wait for the meter. The saved min_swr, magnitude and
                            // phase are copied so that end2 stores them again.
                            if (tmem.attempts >= 1)
                            {
                                // Try first guessing the best L and C that was seen before -- tmem.min_l, tmem.min_c, tmem.hi_z_at_min
                                setconsole_TunePower(0);
                                Thread.Sleep(OFF_SLEEP);
                                FWC_SetATUEnable(true);
                                callSetL(tmem.min_l);
                                callSetC(tmem.min_c);
                                FWC_SetHiZ(tmem.hi_z_at_min);
                                Thread.Sleep(OFF_SLEEP);
                                setconsole_TunePower(TUN_LVL);
                                Thread.Sleep(500);
                                tun_swr = callgetSWR();
                                if ((tun_swr < swr_retune_target) && (tun_swr < byp_swr))
                                {
                                    last_tune_result = "TuneSuccessful";
                                    min_l = tmem.min_l;
                                    min_c = tmem.min_c;
                                    last_min_swr = tmem.min_swr;
                                    min_rho_mag = tmem.rho_mag;
                                    degrees_now = tmem.rho_phase;
                                    now_hiZ = tmem.hi_z_at_min;
                                    goto end2;
                                }
                                else if(!(((Hashtable)antennaProfiles[currentProfileName]).ContainsValue(quantizeFreq_Hz(console_VFOAfreq))))
                                {
                                    memTuned = false; // Look to retune whatever is the first MemTune thing as a starting point
                                }
                            }
                            else // 2014-04-19 Fix no_tunedFreq not cutting power sometimes --> what if tun_fwd_power is < 1.0 ? then quit and put to Bypass
                            {
                                // For an entry with zero attempts, the enabled ATU is measured at
                                // L = 0 and C = 0, and that is accepted when it already beats both
                                // the retune target and bypass.
                                setconsole_TunePower(0);
                                Thread.Sleep(OFF_SLEEP);
                                FWC_SetATUEnable(true);
                                callSetL(0);
                                callSetC(0);
                                Thread.Sleep(OFF_SLEEP);
                                setconsole_TunePower(TUN_LVL);
                                Thread.Sleep(200);
                                start_swr = callgetSWR();
                                if ((start_swr < swr_retune_target) && (start_swr < byp_swr))
                                {
                                    setrdTune_Checked(false);
                                    tun_swr = start_swr;
                                    last_tune_result = "TuneSuccessful";
                                    goto end2;
                                }
                            }
                        }
                        // Fresh estimate: the enabled ATU is measured at L = 0 and C = 0, and
                        // rho_Mag = sqrt(Pref / Pfwd) is taken from whichever of this reading or
                        // the bypass one has the lower SWR. Example: 10 forward and 1 reflected
                        // give rho_Mag 0.316, an SWR near 1.92.
                        if (!memTuned)
                        {
                            // Check start_swr & ref_power with the ATU (not on) for an estimate on where to begin the phase and mag guesses to save time
                            // Check for VFO offset? Big deal? What if 600m Magloop is off -- it fucks up the L+C needed dramatically!
                            setconsole_TunePower(0);

                            Thread.Sleep(OFF_SLEEP);
                            FWC_SetATUEnable(true);
                            callSetL(0);
                            callSetC(0);
                            Thread.Sleep(OFF_SLEEP);
                            setconsole_TunePower(TUN_LVL);
                            Thread.Sleep(200);
                            start_swr = callgetSWR();

                            if (start_swr < byp_swr)
                            {
                                rho_Mag = Sqrt(tun_ref_pow / tun_fwd_pow);
                                LogMessageToFile("Using non-bypass SWR for estimation", version);
                            }
                            else
                            {
                                rho_Mag = Sqrt(byp_ref_pow / byp_fwd_pow);
                                LogMessageToFile("Using bypass SWR for estimation", version);
                            }
                            
                            // If zero L and C is already below swr_thresh, the run ends:
                            // TuneSuccessful if that beats bypass, otherwise TuneOK, which end2
                            // may still turn into bypass.
                            if (start_swr < swr_thresh) // Can't cut if in bypass...
                            {
                                if (start_swr < byp_swr) // If no change, stay bypassed
                                {
                                    setrdTune_Checked(false);
                                    tun_swr = start_swr;
                                    last_tune_result = "TuneSuccessful";
                                    goto end2;
                                }
                                tun_swr = start_swr;
                                last_tune_result = "TuneOK"; // Presumes only if bypassed...? 2014-05-7 ->> Now can keep the TUNE on if SWR < swr_retune_target
                                goto end2;
                            }
                            // Without memory, the coarse window runs from 360 down to just above
                            // 25 degrees.
                            degrees_start = 25.0; // 2014-04-05
                            degrees_end = 360.0;
                        }
                        // Coarse step. With 45° steps, a fresh window tries 360, 315 and so on
                        // down to 45, eight points. When start_swr exceeds 5, the window opens
                        // down to 10° with 10° steps and tries 360 down to 20, thirty-five points.
                        degrees_step = 45;

                        if (start_swr > 5.0) // Did this because very low degrees_start for really bad SWR (> 6 ) was causing the ATU to favor a Hi-Z network at L=0, C=2 all the time
                        {
                            if (!memTuned)
                                degrees_start = 10.0;
                            degrees_step = 10; // Tighter resolution for start search
                        }
                    }

                    // Stage two: a ±25° window in 10° steps tries degrees_now +25, +15, +5, -5 and
                    // -15, five points, because the lower bound is excluded.
                    if (t == 2) 
                    {
                        //Resolve
                        degrees_start = degrees_now - 25.0;
                        degrees_end = degrees_now + 25.0;
                        degrees_step = 10.0;

                        // With a poor starting SWR, stage two moves straight into stage three
                        // within the same pass.
                        if (start_swr > 5.0) // Did this because very low degrees_start for really bad SWR (> 6 ) was causing the ATU to favor a Hi-Z network at L=0, C=2 all the time
                        {
                            t++;
                        }
                    }

                    if (t == 3)
                    {
                        // Stage three reruns the stage-two window with rho_Mag 0.1 lower, by
                        // setting t back to 2, while the best SWR stays above 3. Once rho_Mag
                        // drops below -1, or the SWR reaches 3 or less, it falls through to stage
                        // four. From rho_Mag 0.5 that allows about fifteen repeats. A negative
                        // magnitude is the same as a positive one turned 180°.
                        if (last_min_swr > 3.0) { degrees_start = degrees_now - 25.0; degrees_end = degrees_now + 25.0; degrees_step = 10.0; rho_Mag -= 0.1; t = 2; count++; if (rho_Mag < -1.0) t = 4; }
                        else t = 4;
                    }
                    //Rho Check
                    if (t == 4)
                    {
                        // Stage four: ±10° in 5° steps tries degrees_now +10, +5, 0 and -5.
                        degrees_start = degrees_now - 10.0;
                        degrees_end = degrees_now + 10.0;
                        degrees_step = 5.0;
                    }

                    //End Check?? to not excess the average powers needed for to tune out reactances?
                    if (t == 5)
                    {
                        // Stage five: the window ends at degrees_now and starts 10° below it, so
                        // 4° steps try degrees_now, -4 and -8, with rho_Mag 0.05 smaller on each
                        // pass.
                        degrees_start = degrees_now - 10.0;
                        degrees_end = degrees_start + 10.0;
                        degrees_step = 4.0;
                        rho_Mag -= 0.05;

                        // Stop when the magnitude is used up or three passes in a row found no new
                        // minimum; the result then depends on last_min_swr against the retune
                        // target and bypass. With t = 10 the sweep below still runs once before
                        // the loop exits.
                        if ((rho_Mag < -1.0) || (no_new_min_count > 2))
                        {
                            if (last_min_swr < swr_retune_target)
                            {
                                if (last_min_swr < byp_swr)
                                {
                                    tun_swr = last_min_swr;
                                    last_tune_result = "TuneSuccessful";
                                }
                                else
                                {
                                    tun_swr = last_min_swr;
                                    last_tune_result = "TuneOK";
                                }

                            }
                            else
                                last_tune_result = "TuneFailedHighSWR";

                            t = 10;
                        }
                        else
                        {
                            // Otherwise go round again; t = 4 here becomes 5 again after the
                            // loop's t++.
                            sweep_count++;
                            no_new_min_count++;
                            t = 4;
                        }
                    }

                    // Points are tried from the top of the window downward, and abort is checked
                    // before every point.
                    for (double degrees = degrees_end; degrees > degrees_start; degrees -= degrees_step)
                    {
                        if (abort)
                        {
                            last_tune_result = "TuneAborted";
                            goto end2;
                        }

                        // Polar to Cartesian, with degrees converted to radians.
                        rho_Imag = rho_Mag * Sin(degrees * PI / 180.0);
                        rho_Real = rho_Mag * Cos(degrees * PI / 180.0);
                        LogMessageToFile("Phase:" + degrees + " rho_mag: " + rho_Mag + " Rho_Imag:" + rho_Imag + " rho_Real:" + rho_Real, version);
						// Converts with Z = 50(1 + Γ)/(1 − Γ), split into resistance and
						// reactance, and the admittance scaled by 0.02 S. Example: Γ = j0.5 gives
						// R = 30, X = 40 and conductance 0.012 S.
						load_resistance_guess = rho2LoadResistance(rho_Real, rho_Imag);
						load_conductance_guess = rho2LoadConductance(rho_Real, rho_Imag);
						load_reactance_guess = rho2LoadReactance(rho_Real, rho_Imag);

                        // The Lo-Z branch runs when resistance is under 50 with negative rho_Imag,
                        // or conductance is over 0.02 S. The Hi-Z branch runs when conductance is
                        // under 0.02 S with positive rho_Imag, or resistance is over 50. The Γ =
                        // j0.5 example fails the first test and takes Hi-Z; a point meeting
                        // neither test is skipped without measuring.
                        if ((load_resistance_guess < 50 && rho_Imag < 0.0) || load_conductance_guess > 0.02)
                        {
                            //-- LoZ Tx Match "Tx_Hi_Z == False"
                            if(tx_hiz == true)
                            {
                                setconsole_TunePower(0);
                                Thread.Sleep(OFF_SLEEP);
                                FWC_SetHiZ(false);
                                tx_hiz = false;
                                Thread.Sleep(OFF_SLEEP);
                            }
                            // Both values must be positive for the point to be applied. A
                            // calculator returns -1 when its result is not positive, including
                            // when the square root inside it is NaN.
                            match_networkL_nH = calculateLoZMatch_L(source_resistance, source_reactance, load_resistance_guess, load_reactance_guess, console_VFOAfreq * 1000000.0);
                            match_networkC_pF = calculateLoZMatch_C(source_resistance, source_reactance, load_resistance_guess, load_reactance_guess, console_VFOAfreq * 1000000.0);
                            if (match_networkC_pF > 0.0 && match_networkL_nH > 0.0)
                            {
                                // SetL2 and SetC2 round nH and pF to table indices. If both
                                // indices equal those already applied, the point is skipped with
                                // no measurement.
                                if (Lvalue_decimal != SetL2((int)match_networkL_nH) || Cvalue_decimal != SetC2((int)match_networkC_pF))
                                {
                                    setconsole_TunePower(0);
                                    Thread.Sleep(OFF_SLEEP);
                                    Lvalue_decimal = SetL2((int)match_networkL_nH);
                                    Cvalue_decimal = SetC2((int)match_networkC_pF);
                                    callSetL(Lvalue_decimal);
                                    callSetC(Cvalue_decimal);
                                    Thread.Sleep(OFF_SLEEP);
                                    setconsole_TunePower(TUN_LVL);


                                    // Only the very first point of the coarse sweep waits an extra
                                    // 350 ms before reading.
                                    if (t == 1 && degrees == degrees_end)
                                        Thread.Sleep(350);

                                    tun_swr = callgetSWR();

                                    // A point is the new best when its reflected power beats the
                                    // best so far, or its SWR beats the best and is under 8. The
                                    // point's L, C, phase and network type are recorded, and the
                                    // stagnation counter resets.
                                    if (tun_ref_pow < curr_ref_pow || (tun_swr < last_min_swr && tun_swr < 8.0))
                                    {
                                        min_l = Lvalue_decimal;
                                        min_c = Cvalue_decimal;
                                        last_min_swr = tun_swr;
                                        curr_ref_pow = tun_ref_pow;
                                        degrees_now = degrees;
                                        now_hiZ = false;
                                        no_new_min_count = 0;
                                    }

                                    // Any point under swr_thresh ends the search at once; to count
                                    // as success it must also beat bypass.
                                    if (tun_swr < swr_thresh)
                                    {
                                        if (tun_swr < byp_swr)
                                        {
                                            last_tune_result = "TuneSuccessful";
                                            goto end2;
                                        }
                                        else
                                        {
                                            last_tune_result = "TuneOK";
                                            goto end2;
                                        }
                                    }
                                    else
                                    {
                                        // curr_min_ref_pow is reset to 99 after every phase point,
                                        // so last_ref_pow is the previous point's reflected power.
                                        if (tun_ref_pow < curr_min_ref_pow)
                                            curr_min_ref_pow = tun_ref_pow; // use this to see if stuck in similar regions of Ref Power
                                        // In stage five, when the previous point's lowest
                                        // reflected power is above this point's, both the sweep
                                        // and the stage loop end.
                                        if (t == 5 && last_ref_pow > curr_min_ref_pow)
                                        {
                                            t = 10;
                                            break; // facilitates end of t=5
                                        }
                                        // After a bad start (SWR above 6), reaching an SWR under 3
                                        // stops the coarse sweep early and moves on to stage two.
                                        if (t == 1 && start_swr > 6.0 && last_min_swr < 3.0)
                                            break;
                                    }
                                }
                            }
                        }
                        else if ((load_conductance_guess < 0.02 && rho_Imag > 0.0) || (load_resistance_guess > 50)) 
                        {
                            //-- Hi_Z Tx Match "Tx_Hi_Z == True"
                            if (!tx_hiz)
                            {
                                // Entering Hi-Z: cut power, set the relay, restore power and wait
                                // 100 ms.
                                setconsole_TunePower(0);
                                Thread.Sleep(OFF_SLEEP);
                                FWC_SetHiZ(true);
                                tx_hiz = true;
                                Thread.Sleep(OFF_SLEEP);
                                setconsole_TunePower(TUN_LVL);
                                Thread.Sleep(100);
                            }
                            // Hi-Z network from the same guesses; here the calculators treat the
                            // 50-ohm source as the lower resistance.
                            match_networkL_nH = calculateHiZMatch_L(source_resistance, source_reactance, load_resistance_guess, load_reactance_guess, console_VFOAfreq * 1000000.0);
                            match_networkC_pF = calculateHiZMatch_C(source_resistance, source_reactance, load_resistance_guess, load_reactance_guess, console_VFOAfreq * 1000000.0);
                            if (match_networkC_pF > 0.0 && match_networkL_nH > 0.0)
                            {
                                if (Lvalue_decimal != SetL2((int)match_networkL_nH) || Cvalue_decimal != SetC2((int)match_networkC_pF))
                                {
                                    setconsole_TunePower(0);
                                    Thread.Sleep(OFF_SLEEP);
                                    Lvalue_decimal = SetL2((int)match_networkL_nH);
                                    Cvalue_decimal = SetC2((int)match_networkC_pF);
                                    callSetL(Lvalue_decimal);
                                    callSetC(Cvalue_decimal);
                                    Thread.Sleep(OFF_SLEEP);
                                    setconsole_TunePower(TUN_LVL);


                                    if (t == 1 && degrees == degrees_end)
                                        Thread.Sleep(350);

                                    tun_swr = callgetSWR();

                                    // Same new-best rule as the Lo-Z branch, also recording
                                    // rho_Mag and now_hiZ = true.
                                    if (tun_ref_pow < curr_ref_pow || (tun_swr < last_min_swr && tun_swr < 8.0))
                                    {
                                        min_l = Lvalue_decimal;
                                        min_c = Cvalue_decimal;
                                        last_min_swr = tun_swr;
                                        curr_ref_pow = tun_ref_pow;
                                        degrees_now = degrees;
                                        min_rho_mag = rho_Mag;
                                        now_hiZ = true;
                                        no_new_min_count = 0;
                                    }

                                    // Here the stage-five stop test runs before the swr_thresh
                                    // test, the reverse of the order in the Lo-Z branch.
                                    if (tun_ref_pow < curr_min_ref_pow)
                                        curr_min_ref_pow = tun_ref_pow; // use this to see if stuck in similar regions of Ref Power
                                    if (t == 5 && last_ref_pow > curr_min_ref_pow)
                                    {
                                        t = 10;
                                        break; // facilitates end of t=5
                                    }

                                    if (tun_swr < swr_thresh)
                                    {
                                        if (tun_swr < byp_swr)
                                        {
                                            last_tune_result = "TuneSuccessful";
                                            goto end2;
                                        }
                                        else
                                        {
                                            last_tune_result = "TuneOK";
                                            goto end2;
                                        }
                                    }
                                    else if (t == 1 && start_swr > 6.0 && last_min_swr < 3.0)
                                        break;
                                }
                            }
                        }

                        last_ref_pow = curr_min_ref_pow;
                        curr_min_ref_pow = 99.0;
                    }

                    // Logged once per stage pass, with t as left by the stage blocks and the
                    // sweep.
                    LogMessageToFile("-ITERATION +" + t + " END-", version);
                }
                // After the loop, the best L, C and network type are applied with power cut, then
                // measured again; that reading alone decides the final result against
                // swr_retune_target and bypass.
                setconsole_TunePower(0);
                Thread.Sleep(OFF_SLEEP);
                if (now_hiZ)
                    FWC_SetHiZ(true);
                else FWC_SetHiZ(false);
                callSetL(min_l);
                callSetC(min_c);
                Thread.Sleep(OFF_SLEEP);
                setconsole_TunePower(TUN_LVL);
                // Waits 500 ms when the last reflected power is over 10, otherwise 200 ms.
                if (tun_ref_pow > 10.0) Thread.Sleep(500); // wait for high power level with bad load to meter
                else Thread.Sleep(200);
                tun_swr = callgetSWR();

                if (tun_swr < swr_retune_target)
                {
                    if (tun_swr < byp_swr)
                        last_tune_result = "TuneSuccessful";
                    else
                        last_tune_result = "TuneOK";
                }
                else
                    last_tune_result = "TuneFailedHighSWR";
            }
        }
    // Every path after the early returns meets here, and the blocks below act on last_tune_result
    // before Exit saves.
    end2:
        if (last_tune_result == "TuneAborted")
        {
            // After an abort, the best point is kept and remembered only if it beats both the
            // retune target and bypass; otherwise bypass is selected and the ATU disabled.
            if ((last_min_swr < swr_retune_target) && (last_min_swr < byp_swr))
            {
                setconsole_TunePower(0);
                Thread.Sleep(OFF_SLEEP);
                callSetC(min_c);
                callSetL(min_l);
                Thread.Sleep(500);
                LogMessageToFile("Tune Aborted! Set to min_l, min_c", version);
                // Save tune thing
                save_ATU_memory(console_VFOAfreq, currentProfileName, now_hiZ, min_l, min_c, last_min_swr, min_rho_mag, degrees_now);
                Thread.Sleep(OFF_SLEEP);
                setconsole_TunePower(TUN_LVL);
                Thread.Sleep(500);
                tun_swr = callgetSWR();
            }
            else // Bypass if abort and still can't match??
            {
                setrdBypass_Checked(true); // this doesn't turn on tune?!
                setconsole_TunePower(0);
                Thread.Sleep(OFF_SLEEP);
                FWC_SetATUEnable(false);
                Thread.Sleep(OFF_SLEEP);
                setconsole_TunePower(TUN_LVL);
                LogMessageToFile("Tune Aborted! Set to Bypass mode", version);
            }
        }
        else if (last_tune_result == "TuneSuccessful")
        {
            // Only TuneSuccessful and a kept abort call save_ATU_memory; TuneOK and failures add
            // nothing to memory.
            save_ATU_memory(console_VFOAfreq, currentProfileName, now_hiZ, min_l, min_c, last_min_swr, min_rho_mag, degrees_now);
        }
        else if (last_tune_result == "TuneOK")
        {
            // check for improvements over bypass now? Just because SWR was under the threshold doesn't mean the path to the antenna is more sane

            if (tun_swr > byp_swr || tun_swr > start_swr)
            {
                // TuneOK is demoted to TunerNotNeeded, and the ATU disabled, when the tuned SWR is
                // worse than bypass or worse than the zero-L/C reading.
                last_tune_result = "TunerNotNeeded";
                setrdBypass_Checked(true);
                setconsole_TunePower(0);
                Thread.Sleep(OFF_SLEEP);
                FWC_SetATUEnable(false);
                Thread.Sleep(200);
                LogMessageToFile("Bypass mode set", version);
                Thread.Sleep(OFF_SLEEP);
                setconsole_TunePower(TUN_LVL);
                Thread.Sleep(500);
                tun_swr = callgetSWR();
                LogMessageToFile("**Tune has been bypassed!**", version);
            }
        }
        // Persists antennaProfiles through SaveVars and Update on every path that reaches end2;
        // the auto-mode returns above skip this.
        Exit(deletedProfileList, ref currentProfileName, high_swr, high_swr_no_limit, swr_thresh, swr_retune_target);
    }

    /// <summary>
    /// Rounds to the nearest multiple of 10 kHz. Math.Round sends halves to even, so 7,065,000
    /// gives 7,060,000 and 7,075,000 gives 7,080,000, while 7,074,000 gives 7,070,000.
    /// </summary>
    private int quantizeFreq_Hz(double freq_Hz)
    {
        return (int) ((Math.Round(freq_Hz / 10000.0)) * 10000.0);
    }

    /// <summary>
    /// Linear search for the key closest to freq_Hz. On a tie, the key the Hashtable enumerates
    /// first is kept, and an empty table returns -1. Keys must be boxed ints, as Init and
    /// save_ATU_memory store them.
    /// </summary>
    private int get_nearest_key(double freq_Hz, Hashtable TunedHashTable)
    {
        double test;
        double closest = Double.MaxValue;
        int closest_key = -1;
        int tmp_key = 0;
        foreach (DictionaryEntry de in TunedHashTable)
        {
            tmp_key = (int)de.Key;
            test = System.Math.Abs(freq_Hz - tmp_key);
            if (test < closest)
            {
                closest_key = tmp_key;
                closest = test;
            }
        }
        return closest_key;
    }

    /// <summary>
    /// Reverses the bit order: each pass shifts the output left and moves in the input's lowest
    /// bit, so 0x01 becomes 0x80 and 0x06 becomes 0x60.
    /// </summary>
    private byte SwapBits(byte b)
    {
        byte incoming = b;
        byte outgoing = 0;

        for (int i = 0; i < 8; i++)
        {
            outgoing <<= 1;
            if ((incoming & 0x01) == 0x01)
                outgoing++;
            incoming >>= 1;
        }
        return outgoing;
    }

    /// <summary>
    /// Returns the index of the table entry nearest the request, with ties going to the lower
    /// index. Example: for 60 nH the first larger entry is 72 at index 3, and since 60 − 53 = 7 is
    /// closer than 72 − 60 = 12, it returns 2. A request of 0 returns 0. A request at or above the
    /// last entry, 6543, finds no larger entry and returns -1, as does any negative request.
    /// </summary>
    private int SetL2(int Lvalue_nH_desired)
    {
        if (Lvalue_nH_desired < 0)
            return -1;

        // Ascending inductance in nH for each of the 256 indices; the nearest-value search relies
        // on that order.
        int[] nH_readings_0_255 = new int[256] { 0, 19, 53, 72, 103, 122, 156, 175, 205, 224, 258, 277, 308, 327, 361, 380, 412, 431, 465, 484, 515, 534, 568, 587, 617, 636, 670, 689, 720, 739, 773, 792, 821, 840, 874, 893, 924, 943, 977, 996, 1026, 1045, 1079, 1098, 1129, 1148, 1182, 1201, 1233, 1252, 1286, 1305, 1336, 1355, 1389, 1408, 1438, 1457, 1491, 1510, 1541, 1560, 1594, 1613, 1650, 1669, 1703, 1722, 1753, 1772, 1806, 1825, 1855, 1874, 1908, 1927, 1958, 1977, 2011, 2030, 2062, 2081, 2115, 2134, 2165, 2184, 2218, 2237, 2267, 2286, 2320, 2339, 2370, 2389, 2423, 2442, 2471, 2490, 2524, 2543, 2574, 2593, 2627, 2646, 2676, 2695, 2729, 2748, 2779, 2798, 2832, 2851, 2883, 2902, 2936, 2955, 2986, 3005, 3039, 3058, 3088, 3107, 3141, 3160, 3191, 3210, 3244, 3263, 3280, 3299, 3333, 3352, 3383, 3402, 3436, 3455, 3485, 3504, 3538, 3557, 3588, 3607, 3641, 3660, 3692, 3711, 3745, 3764, 3795, 3814, 3848, 3867, 3897, 3916, 3950, 3969, 4000, 4019, 4053, 4072, 4101, 4120, 4154, 4173, 4204, 4223, 4257, 4276, 4306, 4325, 4359, 4378, 4409, 4428, 4462, 4481, 4513, 4532, 4566, 4585, 4616, 4635, 4669, 4688, 4718, 4737, 4771, 4790, 4821, 4840, 4874, 4893, 4930, 4949, 4983, 5002, 5033, 5052, 5086, 5105, 5135, 5154, 5188, 5207, 5238, 5257, 5291, 5310, 5342, 5361, 5395, 5414, 5445, 5464, 5498, 5517, 5547, 5566, 5600, 5619, 5650, 5669, 5703, 5722, 5751, 5770, 5804, 5823, 5854, 5873, 5907, 5926, 5956, 5975, 6009, 6028, 6059, 6078, 6112, 6131, 6163, 6182, 6216, 6235, 6266, 6285, 6319, 6338, 6368, 6387, 6421, 6440, 6471, 6490, 6524, 6543 };

        for (int i = 0; i < 256; i++)
        {
            if (nH_readings_0_255[i] > Lvalue_nH_desired)
            {
                if (i > 0)
                {
                    if (nH_readings_0_255[i] - Lvalue_nH_desired < (Lvalue_nH_desired - nH_readings_0_255[i - 1]))
                        return i;
                    else
                        return i - 1;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Same nearest-index rule over a 128-entry capacitance table in pF. Example: for 150 pF the
    /// first larger entry is 164 at index 8; 164 − 150 = 14 beats 150 − 134 = 16, so it returns 8.
    /// Any request above 2430 or below 0 returns -1.
    /// </summary>
    private int SetC2(int Cvalue_pF_desired)
    {
        if (Cvalue_pF_desired < 0)
            return -1;

        //0 pF minimum C -- just the minimum indices
        int[] C_values_pF = new int[128] {  0,   20,   36,   56,   78,
            98,  114,  134,  164,  184,  200,  220,  242,  262,  278,
            298,  302,  322,  338,  358,  380,  400,  416,  436,  466,
            486,  502,  522,  544,  564,  580,  600,  610,  630,  646,
            666,  688,  708,  724,  744,  774,  794,  810,  830,  852,
            872,  888,  908,  912,  932,  948,  968,  990, 1010, 1026,
            1046, 1076, 1096, 1112, 1132, 1154, 1174, 1190, 1210, 1220,
            1240, 1256, 1276, 1298, 1318, 1334, 1354, 1384, 1404, 1420,
            1440, 1462, 1482, 1498, 1518, 1522, 1542, 1558, 1578, 1600,
            1620, 1636, 1656, 1686, 1706, 1722, 1742, 1764, 1784, 1800,
            1820, 1830, 1850, 1866, 1886, 1908, 1928, 1944, 1964, 1994,
            2014, 2030, 2050, 2072, 2092, 2108, 2128, 2132, 2152, 2168,
            2188, 2210, 2230, 2246, 2266, 2296, 2316, 2332, 2352, 2374,
            2394, 2410, 2430};

        for (int i = 0; i < 128; i++)
        {
            if (C_values_pF[i] > Cvalue_pF_desired)
            {
                if (i > 0)
                {
                    if (C_values_pF[i] - Cvalue_pF_desired < (Cvalue_pF_desired - C_values_pF[i - 1]))
                        return i;
                    else
                        return i - 1;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Turns each character into its digit, so "305" gives {3, 0, 5}. An empty string gives an
    /// empty array, and a non-digit character throws FormatException.
    /// </summary>
    private int[] StringToIntArray(string s)
    {
        int[] digit_array = new int[s.Length];
        for (int i = 0; i < s.Length; i++)
        {
            digit_array[i] = Convert.ToInt32(s.Substring(i, 1));
        }
        return digit_array;
    }

    /// <summary>
    /// Real part of 50(1 + Γ)/(1 − Γ), which is 50(1 − |Γ|²)/|1 − Γ|². Γ = 0 gives 50; Γ = 1 gives
    /// zero over zero.
    /// </summary>
    private double rho2LoadResistance(double rho_Real, double rho_Imag)
    {
        return ((1.0 - rho_Real * rho_Real - rho_Imag * rho_Imag) / ((1.0 - rho_Real) * (1.0 - rho_Real) + rho_Imag * rho_Imag)) * 50.0;
    }

    /// <summary>
    /// Imaginary part, 50·2·Im Γ/|1 − Γ|², which is positive when Im Γ is positive. Example: Γ =
    /// j0.5 gives 40 ohms.
    /// </summary>
    private double rho2LoadReactance(double rho_Real, double rho_Imag)
    {
        return ((2.0 * rho_Imag) / ((1.0 - rho_Real) * (1.0 - rho_Real) + rho_Imag * rho_Imag)) * 50.0; //not sign changed with Z, only with Y 
    }

    /// <summary>
    /// Load conductance in siemens, 0.02(1 − |Γ|²) divided by the expanded squared term. Example: Γ
    /// = −0.5 gives 0.02 · 0.75/0.25 = 0.06 S.
    /// </summary>
    private double rho2LoadConductance(double rho_Real, double rho_Imag)
    {
        // should (1 + rho_Real)^2 = 1.0 + rho_Real*rho_Real = (1.0 + 2.0*rho_Real + rho_Real*rho_Real) 
        return ((1 - rho_Real * rho_Real - rho_Imag * rho_Imag) / (1.0 + rho_Real * rho_Real + 2.0 * rho_Real + rho_Imag * rho_Imag)) * 0.02;
    }

    /// <summary>
    /// Inductance for a load resistance R below R1: Q2 = sqrt(R1/R − 1), and the result is the
    /// series value Q2·R/ω minus the load's own reactance over ω, converted from henries to nH.
    /// Example: a 50-ohm source, a 10 + j0 load and 7 MHz give Q2 = 2, ω ≈ 43.98e6 and 454 nH. If R
    /// exceeds R1 the root is NaN and -1 is returned.
    /// </summary>
    private int calculateLoZMatch_L(double sourceResistance, double sourceReactance, double loadResistance, double loadReactance, double freq_Hz)
    {
        double Rloss = loadResistance;
        double w = 2 * PI * freq_Hz;

        double G1 = -sourceReactance / sourceResistance; // susceptance
        double R1 = sourceResistance * (1.0 + G1 * G1);

        double Q1 = G1 / R1 / w;
        double L = loadReactance / w;

        double tst = R1 / Rloss - 1.0;

        double Q2 = Sqrt(tst);

        double Xser = Q2 / R1 / w;
        double Rser = Q2 * Rloss / w;

        //Nominally using 9 for conversion from Farads to nH   

        // Rser adds L_required, whilst C_required tunes out source_reactance 

        // Xser tunes out load_reactance, whilst L_required tunes out source_reactance

        double match_network_L_nH = (Rser - L) * Pow(10.0, 9.0);

        if (match_network_L_nH > 0.0)
        {
            return (int)match_network_L_nH;
        }
        return -1;
    }

    /// <summary>
    /// Capacitance for the same network: Q2/(R1·ω) minus Q1, converted from farads to pF. The
    /// 10-ohm, 7 MHz example gives 909 pF, and SetC2 then picks index 47, 908 pF.
    /// </summary>
    private int calculateLoZMatch_C(double sourceResistance, double sourceReactance, double loadResistance, double loadReactance, double freq_Hz)
    {
        double Rloss = loadResistance;
        double w = 2 * PI * freq_Hz;

        double G1 = -sourceReactance / sourceResistance; // susceptance
        double R1 = sourceResistance * (1.0 + G1 * G1);

        double Q1 = G1 / R1 / w;
        double L = loadReactance / w;

        double tst = R1 / Rloss - 1.0;

        double Q2 = Sqrt(tst);

        double Xser = Q2 / R1 / w;
        double Rser = Q2 * Rloss / w;

        //Nominally using 9 for conversion from Farads to nH    

        // Rser adds L_required, whilst C_required tunes out source_reactance 

        // Xser tunes out load_reactance, whilst L_required tunes out source_reactance

        double match_network_C_pF = (Xser - Q1) * Pow(10.0, 12.0);

        if (match_network_C_pF > 0.0)
        {
            return (int)match_network_C_pF;
        }
        return -1;
    }

    /// <summary>
    /// Inductance when the load is the higher side. The load becomes its parallel equivalent R1 =
    /// (R² + X²)/R, Q2 = sqrt(R1/50 − 1), and the result is Q2·50/ω minus the source reactance
    /// term, in nH. Example: 200 + j0 at 7 MHz gives Q2 ≈ 1.732 and 1969 nH; with R1 under 50 the
    /// root is NaN and -1 comes back.
    /// </summary>
    private int calculateHiZMatch_L(double sourceResistance, double sourceReactance, double loadResistance, double loadReactance, double freq_Hz)
    {
        double Rloss = sourceResistance;
        double w = 2 * PI * freq_Hz;
        double G1 = -loadReactance / loadResistance; // susceptance
        double R1 = loadResistance * (1.0 + G1 * G1);

        double Q1 = G1 / R1 / w;
        double L = sourceReactance / w;

        double tst = R1 / Rloss - 1.0;

        double Q2 = Sqrt(tst);

        double Xser = Q2 / R1 / w;
        double Rser = Q2 * Rloss / w;

        //Nominally using 9 for conversion from Farads to nH

        // Rser adds L_required, whilst C_required tunes out source_reactance 

        // Xser tunes out load_reactance, whilst L_required tunes out source_reactance

        double match_network_L_nH = (Rser - L) * Pow(10.0, 9.0);

        if (match_network_L_nH > 0.0)
        {
            return (int)match_network_L_nH;
        }
        return -1;
    }

    /// <summary>
    /// Capacitance for the same network: Q2/(R1·ω) minus Q1 = G1/(R1·ω), converted to pF. The
    /// 200-ohm, 7 MHz example gives about 196 pF.
    /// </summary>
    private int calculateHiZMatch_C(double sourceResistance, double sourceReactance, double loadResistance, double loadReactance, double freq_Hz)
    {
        double Rloss = sourceResistance;
        double w = 2 * PI * freq_Hz;
        double G1 = -loadReactance / loadResistance; // susceptance
        double R1 = loadResistance * (1.0 + G1 * G1);

        double Q1 = G1 / R1 / w;
        double L = sourceReactance / w;

        double tst = R1 / Rloss - 1.0;

        double Q2 = Sqrt(tst);

        double Xser = Q2 / R1 / w;
        double Rser = Q2 * Rloss / w;

        //Nominally using 9 for conversion from Farads to nH

        // Rser adds L_required, whilst C_required tunes out source_reactance 

        // Xser tunes out load_reactance, whilst L_required tunes out source_reactance

        double match_network_L_nH = (Rser - L) * Pow(10.0, 9.0);
        double match_network_C_pF = (Xser - Q1) * Pow(10.0, 12.0);

        if (match_network_L_nH > 0.0)
        {
            return (int)match_network_C_pF;
        }
        return -1;
    }

    /// <summary>
    /// Appends one line to ATU.log: a timestamp in general date/time format, the message and a
    /// period. The file is opened and closed on each call, and the folder must already exist, which
    /// Init makes sure of before DoWork logs.
    /// </summary>
    public void LogMessageToFile(string message, string version)
    {
        app_data_path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MiroLix Systems\\";
        StreamWriter tw = File.AppendText(app_data_path + "ATU.log");
        try
        {
            string logLine = String.Format("{0:G}: {1}.", System.DateTime.Now, message);
            tw.WriteLine(logLine);
        }
        finally
        {
            tw.Close();
        }
    }

    /// <summary>
    /// Reloads ds from ATUdatabase.xml, or starts an empty one, and rebuilds antennaProfiles from
    /// the "atu_memory" row as Exit writes it:
    /// "atu_memory/profileLast_&lt;name&gt;|high|no_limit|thresh|target|Profile_&lt;name&gt;|freqHz_&lt;Hz&gt;|mag|phase|swr|attempts|L|C|hiZ|…".
    /// Returns the names of every profile it read.
    /// </summary>
    public ArrayList Init(string version, ref string currentProfileName, bool initialLoading, ref double high_swr, ref bool high_swr_no_limit, ref double swr_thresh, ref double swr_retune_target)
    {
        ArrayList deletedProfileList = new ArrayList();

        app_data_path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MiroLix Systems\\";

        if (!Directory.Exists(app_data_path))
        {
            Directory.CreateDirectory(app_data_path);
        }

        if (File.Exists(app_data_path + "\\ATUdatabase.xml"))
        {
            ds = new DataSet("Data");
            ds.ReadXml(app_data_path + "\\ATUdatabase.xml");
        }
        else
        {
            ds = new DataSet("Data");
        }

        antennaProfiles.Clear();
        ArrayList mems = ATUClass.GetVars("State");
        mems.Sort();

        foreach (string mem in mems)
        {
            // Rows come back as "key/value"; anything after a second '/' is joined back onto the
            // value so that values containing '/' survive.
            string[] s = mem.Split(new char[] { '/' });
            if (s.Length > 2)
            {
                for (int i = 2; i < s.Length; i++)
                    s[1] += "/" + s[i];
            }

            string key = s[0];
            string val = s[1];

            Hashtable tmpHashTable = new Hashtable();
            // Only rows whose key starts with "atu_memory" carry tune data; all others are passed
            // over.
            if ((key.StartsWith("atu_memory")))
            {
                string[] atu_memory_array = val.Split(new char[] { '|' });
                string profileName;
                for (int i = 0; i < atu_memory_array.Length; i++)
                {
                    // Only on initial loading are the last profile and the four SWR settings read,
                    // from the four fields after the 12-character profileLast_ marker. Contains is
                    // case-sensitive, so "profileLast_" never matches the "Profile_" test below.
                    if (((atu_memory_array[i].Contains("profileLast_")) && (initialLoading)))
                    {
                        currentProfileName = atu_memory_array[i].Substring(12);
                        high_swr = Double.Parse(atu_memory_array[i + 1]);
                        high_swr_no_limit = Boolean.Parse(atu_memory_array[i + 2]);
                        swr_thresh = Double.Parse(atu_memory_array[i + 3]);
                        swr_retune_target = Double.Parse(atu_memory_array[i + 4]);
                    }

                    // Scans one profile's entries until the next "Profile_"; stepping i back by
                    // one lets the outer loop's i++ land on that marker. A profile with no freqHz_
                    // entries is never added to antennaProfiles.
                    if (atu_memory_array[i].Contains("Profile_"))
                    {
                        profileName = atu_memory_array[i].Substring(8);
                        deletedProfileList.Add(profileName);
                        i++;
                        for (; i < atu_memory_array.Length; i++)
                        {
                            if (atu_memory_array[i].Contains("Profile_"))
                            {
                                i--;
                                tmpHashTable = new Hashtable();
                                break;
                            }

                            if (atu_memory_array[i].Contains("freqHz_"))
                            {
                                // Each 7-character freqHz_ marker is followed by seven fields in
                                // TuneMemory.ToString order. The inner loop then steps over those
                                // fields, since numbers and booleans contain neither marker.
                                TuneMemory tmem = new TuneMemory();
                                tmem.rho_mag = Double.Parse(atu_memory_array[i + 1]);
                                tmem.rho_phase = Double.Parse(atu_memory_array[i + 2]);
                                tmem.min_swr = Double.Parse(atu_memory_array[i + 3]);
                                tmem.attempts = Int32.Parse(atu_memory_array[i + 4]);
                                tmem.min_l = Int32.Parse(atu_memory_array[i + 5]);
                                tmem.min_c = Int32.Parse(atu_memory_array[i + 6]);
                                tmem.hi_z_at_min = Boolean.Parse(atu_memory_array[i + 7]);
                                tmpHashTable[Int32.Parse(atu_memory_array[i].Substring(7))] = tmem;
                                antennaProfiles[profileName] = tmpHashTable;
                            }
                        }
                    }
                }
            }
        }

        return deletedProfileList;
    }

    /// <summary>
    /// Asks for confirmation, then deletes only the XML file; antennaProfiles and ds keep their
    /// contents in memory. Returns false if the user answers No, otherwise true.
    /// </summary>
    public bool resetATUdatabase(string version)
    {
        DialogResult reset = MessageBox.Show("This will reset all Antenna Profiles and ATU settings.\nAre you sure you want to reset the database?", "Reset Database?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (reset == DialogResult.No)
        {
            return false;
        }

        //Initialize -- Don't touch in here
        app_data_path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MiroLix Systems\\";

        if (!Directory.Exists(app_data_path))
        {
            Directory.CreateDirectory(app_data_path);
        }

        if (File.Exists(app_data_path + "\\ATUdatabase.xml"))
        {
            File.Delete(app_data_path + "\\ATUdatabase.xml");
        }

        return true;
    }

    // Update XML
    public void Update()
    {
        // Write data to XML file
        try
        {
            // Writes ds with its schema so the Key and Value columns reload as strings. A failure
            // is shown in a message box rather than thrown.
            ds.WriteXml(app_data_path + "\\ATUdatabase.xml", XmlWriteMode.WriteSchema);
        }
        catch (Exception ex)
        {
            MessageBox.Show("An ATU database write to file operation failed.  The exception error was:\n\n"
                + ex.Message, "ERROR: ATU Database Write Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Builds the single atu_memory string from the head and every profile not named in
    /// deletedProfileList, stores it in the State table, writes the file and drops ds. Example:
    /// "atu_memory/profileLast_Dipole|3.0|False|1.5|2.0|Profile_Dipole|freqHz_7070000|0.3|120|1.4|2|18|47|False".
    /// Hashtable order is unspecified, and Init does not depend on it.
    /// </summary>
    public void Exit(ArrayList deletedProfileList, ref string currentProfileName, double high_swr, bool high_swr_no_limit, double swr_thresh, double swr_retune_target)
    {
        ArrayList mems = new ArrayList();
        string tuneMemory = atu_memory_head(currentProfileName, high_swr, high_swr_no_limit, swr_thresh, swr_retune_target);
        foreach (DictionaryEntry de in antennaProfiles)
        {
            if (!deletedProfileList.Contains(de.Key.ToString()))
            {
                tuneMemory += "|Profile_";
                tuneMemory += de.Key;
                foreach (DictionaryEntry de2 in (Hashtable)(antennaProfiles[de.Key.ToString()]))
                {
                    tuneMemory += "|freqHz_";
                    tuneMemory += de2.Key;
                    tuneMemory += "|";
                    // TuneMemory.ToString supplies the seven pipe-separated fields that Init reads
                    // after each freqHz_ key.
                    tuneMemory += de2.Value.ToString();
                }
            }
        }

        mems.Add(tuneMemory);
        SaveVars("State", ref mems);
        Update();
        ds = null;
    }

    /// <summary>
    /// Writes the old key's entries under newName in the saved text only. The in-memory table keeps
    /// the old key. The SWR settings follow profileLast_ as Exit writes them, and a current profile
    /// named oldName becomes newName.
    /// </summary>
    public void Rename(string oldName, string newName, ref string currentProfileName, double high_swr, bool high_swr_no_limit, double swr_thresh, double swr_retune_target)
    {
        // Unlike Exit, this writes every profile, with no deleted-list filter.
        ArrayList mems = new ArrayList();
        if (currentProfileName == oldName)
            currentProfileName = newName;
        string tuneMemory = atu_memory_head(currentProfileName, high_swr, high_swr_no_limit, swr_thresh, swr_retune_target);
        foreach (DictionaryEntry de in antennaProfiles)
        {
            tuneMemory += "|Profile_";
            // Keys are cast to string here, so every profile key must be a string, as Init and
            // save_ATU_memory store them.
            if ((string)de.Key == oldName)
            {
                tuneMemory += newName;
            }
            else
            {
                tuneMemory += de.Key;
            }
            foreach (DictionaryEntry de2 in (Hashtable)(antennaProfiles[de.Key.ToString()]))
            {
                tuneMemory += "|freqHz_";
                tuneMemory += de2.Key;
                tuneMemory += "|";
                tuneMemory += de2.Value.ToString();
            }
        }

        mems.Add(tuneMemory);
        SaveVars("State", ref mems);
        Update();
        ds = null;
    }

    /// <summary>
    /// The start of the atu_memory row that Exit and Rename write: the last profile and the four SWR
    /// settings, in the order Init reads them.
    /// </summary>
    private string atu_memory_head(string currentProfileName, double high_swr, bool high_swr_no_limit, double swr_thresh, double swr_retune_target)
    {
        string tuneMemory = "atu_memory/";
        tuneMemory += "profileLast_" + currentProfileName;
        // "f1" keeps one decimal, so a swr_thresh of 1.36 is saved as "1.4" and reloads as 1.4.
        tuneMemory += "|" + high_swr.ToString("f1");
        tuneMemory += "|" + high_swr_no_limit.ToString();
        tuneMemory += "|" + swr_thresh.ToString("f1");
        tuneMemory += "|" + swr_retune_target.ToString("f1");
        return tuneMemory;
    }

    // Save Form Data
    public static void SaveVars(string tableName, ref System.Collections.ArrayList list)
    {
        // Each list entry is "key/value". A key with no row adds one, a single matching row has
        // its Value replaced, and more than one match is left untouched. ds must already exist.
        if (!ds.Tables.Contains(tableName))
            AddFormTable(tableName);

        foreach (string mem in list)
        {
            string[] s = mem.Split(new char[] { '/' });
            if (s.Length > 2)
            {
                for (int i = 2; i < s.Length; i++)
                    s[1] += "/" + s[i];
            }

            DataRow[] foundRows;
            // Single quotes in the key are doubled so the Select filter string stays well formed.
            foundRows = ds.Tables[tableName].Select("Key = '" + s[0].Replace("'", "''") + "'");

            if (foundRows.Length == 0)
            {
                DataRow r = ds.Tables[tableName].NewRow();
                r[0] = s[0];
                r[1] = s[1];
                ds.Tables[tableName].Rows.Add(r);
            }
            else if (foundRows.Length == 1)
                foundRows[0][1] = s[1];
        }
    }

    // Get Form Data
    public static System.Collections.ArrayList GetVars(string tableName)
    {
        // Returns each row as "key/value" from columns 0 and 1, or an empty list when the table is
        // missing; ds must not be null.
        System.Collections.ArrayList list = new System.Collections.ArrayList();
        if (!ds.Tables.Contains(tableName))
            return list;

        DataTable t = ds.Tables[tableName];

        for (int i = 0; i < t.Rows.Count; i++)
            list.Add(t.Rows[i][0].ToString() + "/" + t.Rows[i][1].ToString());

        return list;
    }

    public void DllExists()
    {
    }

    static void AddFormTable(string name)
    {
        // Columns are added as Key then Value, because SaveVars writes them by index 0 and 1 and
        // filters on "Key".
        ds.Tables.Add(name);
        ds.Tables[name].Columns.Add("Key", typeof(string));
        ds.Tables[name].Columns.Add("Value", typeof(string));
    }
	
	/// <summary>
	/// Best result remembered for one profile and frequency: the magnitude and phase in degrees of
	/// the winning reflection guess, its SWR, how many times it has been saved, the L and C step
	/// indices, and whether the Hi-Z network was on.
	/// </summary>
	public class TuneMemory
    {
        public double rho_mag;
        public double rho_phase;
        public double min_swr;
        public int attempts;
        public int min_l;
        public int min_c;

        public bool hi_z_at_min;

        public TuneMemory(double mag, double phase, double swr, int tries, int L, int C, bool hi_z_at_minimum)
        {
            this.rho_mag = mag;
            this.rho_phase = phase;
            this.min_swr = swr;
            this.attempts = tries;
            this.min_l = L;
            this.min_c = C;
            this.hi_z_at_min = hi_z_at_minimum;
        }

        /// <summary>
        /// Zero attempts marks an entry that DoWork treats as never tuned, measuring at L = 0 and C
        /// = 0 instead of applying it.
        /// </summary>
        public TuneMemory()
        {
            this.rho_mag = 0.0;
            this.rho_phase = 0.0;
            this.min_swr = 0.0;
            this.attempts = 0;
            this.min_l = 0;
            this.min_c = 0;
            this.hi_z_at_min = false;
        }

        public override string ToString()
        {
            // The field order here must match the i+1 to i+7 offsets that Init parses.
            return rho_mag + "|" + rho_phase + "|" + min_swr + "|" + attempts + "|" + min_l + "|" + min_c + "|" + hi_z_at_min;
        }
    };

    public void save_ATU_memory(double console_VFOAFreq, string profileName, bool hi_z_at_min, int min_l, int min_c, double min_swr, double min_rho_Mag, double min_phase_degrees)
    {
        // The MHz value is truncated to whole Hz and then rounded to 10 kHz, so a frequency of
        // about 7.0745 MHz is keyed 7,070,000.
        int freq_Hz = (int)(console_VFOAFreq * 1000000.0);
        int quant_Freq_Hz = quantizeFreq_Hz(freq_Hz);
        TuneMemory newTune = new TuneMemory();
        Hashtable tmpHashTable = new Hashtable();

        newTune.rho_mag = min_rho_Mag;
        newTune.rho_phase = min_phase_degrees;
        newTune.min_swr = min_swr;
        newTune.min_l = min_l;
        newTune.min_c = min_c;
        newTune.hi_z_at_min = hi_z_at_min;

        // attempts is one more than that of the entry being replaced, otherwise 1. A missing
        // profile gets a new table. Only memory changes here; Exit writes it out.
        if (antennaProfiles.ContainsKey(profileName))
        {
            tmpHashTable = (Hashtable)(antennaProfiles[profileName]);
            if (tmpHashTable.ContainsKey(quant_Freq_Hz))
            {
                newTune.attempts = ((TuneMemory)tmpHashTable[quant_Freq_Hz]).attempts + 1;
            }
            else
            {
                newTune.attempts = 1;
            }
        }
        else
        {
            newTune.attempts = 1;
        }

        tmpHashTable[quant_Freq_Hz] = newTune;
        antennaProfiles[profileName] = tmpHashTable;
    }

    /// <summary>
    /// FIRST and LAST bound the range; VHF0 to VHF13 are the values BandByFreq returns for
    /// transverter indices 0 to 13.
    /// </summary>
    public enum Band
    {
        FIRST = -1,
        GEN = 0,
        B160M = 1,
        B80M = 2,
        B60M = 3,
        B40M = 4,
        B30M = 5,
        B20M = 6,
        B17M = 7,
        B15M = 8,
        B12M = 9,
        B10M = 10,
        B6M = 11,
        B2M = 12,
        WWV = 13,
        VHF0 = 14,
        VHF1 = 15,
        VHF2 = 16,
        VHF3 = 17,
        VHF4 = 18,
        VHF5 = 19,
        VHF6 = 20,
        VHF7 = 21,
        VHF8 = 22,
        VHF9 = 23,
        VHF10 = 24,
        VHF11 = 25,
        VHF12 = 26,
        VHF13 = 27,
        LAST = 28
    }

    /// <summary>
    /// Selects the band plan inside BandByFreq; FIRST and LAST bound the range, and a value without
    /// a block there yields GEN.
    /// </summary>
    public enum FRSRegion
    {
        FIRST = -1,
        US = 0,
        Spain_UK = 1,
        Europe = 2,
        UK_Plus = 3,
        Italy_Plus = 4,
        Norway = 5,
        Denmark = 6,
        Latvia = 7,
        Slovakia = 8,
        Bulgaria = 9,
        Greece = 10,
        Hungary = 11,
        Netherlands = 12,
        France = 13,
        Russia = 14,
        Sweden = 15,
        Region_3 = 16,
        Japan = 17,
        LAST = 18
    }
	
	/// <summary>
	/// Ranges are in MHz and inclusive at both ends. Within a region the first matching range wins,
	/// then the exact WWV frequencies, else GEN. A non-negative transverter index skips the plans
	/// entirely: index 3 gives VHF3 (17).
	/// </summary>
	public Band BandByFreq(double freq, int xvtr_index, bool tx, FRSRegion region)
    {
        // NB: just some value in VHF-UHF range
        if (xvtr_index >= 0) return (Band)((int)Band.VHF0 + xvtr_index);

        // use standard US band plan
        if (region == FRSRegion.US)
        {
            // US plan: 60 m spans 5.10 to 5.50, so 5.000 falls through to WWV, and 13.000 matches
            // nothing and gives GEN. WWV matches only on exact equality with these double values.
            if ((freq >= 1.800) && (freq <= 2.000))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 4.000))
                return Band.B80M;
            else if ((freq >= 5.10) && (freq <= 5.50))
                return Band.B60M;
            else if ((freq >= 7.00) && (freq <= 7.300))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 50.000) && (freq <= 54.000))
                return Band.B6M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.Spain_UK)
        {
            // No 60 m range in this plan, so 5.3 gives GEN; 80 m ends at 3.800 and 40 m at 7.200.
            if ((freq >= 1.810) && (freq <= 2.000))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.800))
                return Band.B80M;
            else if ((freq >= 7.000) && (freq <= 7.200))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 50.000) && (freq <= 54.000))
                return Band.B6M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.Europe)
        {
            // Same as the previous plan except 6 m, which is only 50.080 to 51.000.
            if ((freq >= 1.810) && (freq <= 2.000))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.800))
                return Band.B80M;
            else if ((freq >= 7.000) && (freq <= 7.200))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 50.080) && (freq <= 51.000))
                return Band.B6M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.UK_Plus)
        {
            // Adds 60 m from 5.250 to 5.410; 160 m starts at 1.800 and 6 m ends at 52.000.
            if ((freq >= 1.800) && (freq <= 2.000))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.800))
                return Band.B80M;
            else if ((freq >= 5.250) && (freq <= 5.410))
                return Band.B60M;
            else if ((freq >= 7.000) && (freq <= 7.200))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 50.00) && (freq <= 52.000))
                return Band.B6M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.Italy_Plus)
        {
            // 160 m is only 1.830 to 1.850, 40 m starts at 6.975, and there is no 60 m.
            if ((freq >= 1.830) && (freq <= 1.850))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.800))
                return Band.B80M;
            else if ((freq >= 6.975) && (freq <= 7.200))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 50.000) && (freq <= 51.000))
                return Band.B6M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.Norway)
        {
            // 60 m runs from 5.250 to 5.450, and 6 m ends at 52.000.
            if ((freq >= 1.810) && (freq <= 2.000))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.800))
                return Band.B80M;
            else if ((freq >= 5.250) && (freq <= 5.450))
                return Band.B60M;
            else if ((freq >= 7.000) && (freq <= 7.200))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 50.000) && (freq <= 52.000))
                return Band.B6M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.Denmark)
        {
            // Same ranges as the Norway plan.
            if ((freq >= 1.810) && (freq <= 2.000))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.800))
                return Band.B80M;
            else if ((freq >= 5.250) && (freq <= 5.450))
                return Band.B60M;
            else if ((freq >= 7.000) && (freq <= 7.200))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 50.000) && (freq <= 52.000))
                return Band.B6M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.Latvia)
        {
            // No 60 m, and 6 m is 50.000 to 51.000.
            if ((freq >= 1.810) && (freq <= 2.000))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.800))
                return Band.B80M;
            else if ((freq >= 7.000) && (freq <= 7.200))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 50.000) && (freq <= 51.000))
                return Band.B6M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.Slovakia)
        {
            // No 60 m, and 6 m ends at 52.000.
            if ((freq >= 1.810) && (freq <= 2.000))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.800))
                return Band.B80M;
            else if ((freq >= 7.000) && (freq <= 7.200))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 50.000) && (freq <= 52.000))
                return Band.B6M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.Bulgaria)
        {
            // 160 m ends at 1.850, and 6 m is only 50.050 to 50.200.
            if ((freq >= 1.810) && (freq <= 1.850))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.800))
                return Band.B80M;
            else if ((freq >= 7.000) && (freq <= 7.200))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 50.050) && (freq <= 50.200))
                return Band.B6M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.Greece)
        {
            // No 60 m and no 6 m range, so 50.1 gives GEN.
            if ((freq >= 1.810) && (freq <= 1.850))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.800))
                return Band.B80M;
            else if ((freq >= 7.000) && (freq <= 7.200))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.Hungary)
        {
            // 40 m ends at 7.100, so 7.150 gives GEN.
            if ((freq >= 1.810) && (freq <= 2.000))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.800))
                return Band.B80M;
            else if ((freq >= 7.000) && (freq <= 7.100))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 50.000) && (freq <= 52.000))
                return Band.B6M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.Netherlands)
        {
            // 160 m ends at 1.880.
            if ((freq >= 1.810) && (freq <= 1.880))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.800))
                return Band.B80M;
            else if ((freq >= 7.000) && (freq <= 7.200))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 50.000) && (freq <= 52.000))
                return Band.B6M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.France)
        {
            // Same ranges as the Slovakia plan.
            if ((freq >= 1.810) && (freq <= 2.000))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.800))
                return Band.B80M;
            else if ((freq >= 7.000) && (freq <= 7.200))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 50.000) && (freq <= 52.000))
                return Band.B6M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.Russia)
        {
            // 12 m extends to 25.140 and 10 m starts at 26.970, with no 60 m or 6 m range.
            if ((freq >= 1.810) && (freq <= 2.000))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.800))
                return Band.B80M;
            else if ((freq >= 7.000) && (freq <= 7.200))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 25.140))
                return Band.B12M;
            else if ((freq >= 26.970) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.Sweden)
        {
            // 60 m spans 5.310 to 5.930.
            if ((freq >= 1.810) && (freq <= 2.000))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.800))
                return Band.B80M;
            else if ((freq >= 5.310) && (freq <= 5.930))
                return Band.B60M;
            else if ((freq >= 7.000) && (freq <= 7.200))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 50.000) && (freq <= 52.000))
                return Band.B6M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.Region_3)
        {
            // 80 m runs to 3.900, 40 m to 7.300, and 6 m spans 50 to 54.
            if ((freq >= 1.800) && (freq <= 2.000))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.900))
                return Band.B80M;
            else if ((freq >= 7.000) && (freq <= 7.300))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 50.000) && (freq <= 54.000))
                return Band.B6M;
            else if ((freq >= 144.000) && (freq <= 148.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }
        else if (region == FRSRegion.Japan)
        {
            // 160 m ends at 1.9125, 80 m at 3.805, and 2 m at 146.000.
            if ((freq >= 1.810) && (freq <= 1.9125))
                return Band.B160M;
            else if ((freq >= 3.500) && (freq <= 3.805))
                return Band.B80M;
            else if ((freq >= 7.000) && (freq <= 7.200))
                return Band.B40M;
            else if ((freq >= 10.10) && (freq <= 10.150))
                return Band.B30M;
            else if ((freq >= 14.000) && (freq <= 14.350))
                return Band.B20M;
            else if ((freq >= 18.068) && (freq <= 18.168))
                return Band.B17M;
            else if ((freq >= 21.000) && (freq <= 21.450))
                return Band.B15M;
            else if ((freq >= 24.890) && (freq <= 24.990))
                return Band.B12M;
            else if ((freq >= 28.000) && (freq <= 29.700))
                return Band.B10M;
            else if ((freq >= 50.000) && (freq <= 54.000))
                return Band.B6M;
            else if ((freq >= 144.000) && (freq <= 146.000))
                return Band.B2M;
            else if ((freq == 2.500) || (freq == 5.000) || (freq == 10.000) || (freq == 15.000) || (freq == 20.000) || (freq == 3.330) || (freq == 7.850) || (freq == 14.670))
                return Band.WWV;
            else return Band.GEN;
        }

        // Regions without a block above, including FIRST and LAST, end up here.
        return Band.GEN;
    }

    /// <summary>
    /// Always uses the US plan with no transverter, then compares the band's int value with
    /// current_band. Example: 7.07 MHz is B40M (4), so the result is true only for current_band 4.
    /// A frequency outside every US range gives GEN (0) and matches a current_band of 0.
    /// </summary>
    private bool freq_is_in_current_band(double freq_mhz, int current_band)
    {
        int band = (int)BandByFreq(freq_mhz, -1, false, FRSRegion.US);
        if (band == current_band)
            return true;
        else return false;
    }

}
