/*
 * Tests the reset command, which opens a Windows Forms dialog and blocks until a button is
 * clicked. A Forms timer finds the dialog's button by its text and clicks it. The constructor
 * first tunes at 14.2 MHz so that the database holds an entry.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

public class ResetTests : TempAppData
{
    private readonly AtuHost host = new AtuHost(new StringWriter());

    public ResetTests()
    {
        host.Start();
        host.Command("antenna 12.5 0");
        host.Command("tune 14.2");
    }

    /// <summary>
    /// The file is read again on each use, so it shows its contents at that moment.
    /// </summary>
    private string Database => File.ReadAllText(Path.Combine(DataFolder, "ATUdatabase.xml"));

    /// <summary>Runs the reset command and clicks the dialog's button once it is open.</summary>
    private string Reset(string button)
    {
        var output = new StringWriter();
        // A fresh writer makes the returned text contain only the reset's output.
        host.output = output;
        // A Forms timer's Tick runs from the thread's message loop, which here is the dialog's own
        // loop inside the blocking reset command; it checks every 200 ms.
        using (var timer = new Timer { Interval = 200 })
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms)
                    foreach (Control control in form.Controls)
                        if (control is Button && control.Text.Replace("&", "") == button)
                        {
                            // The timer stops before the click so a later tick cannot click a
                            // second time.
                            timer.Stop();
                            ((Button)control).PerformClick();
                            return;
                        }
            };
            timer.Start();
            host.Command("reset");
        }
        return output.ToString();
    }

    [Fact]
    public void ResetAnsweredNoKeepsTheDatabase()
    {
        Assert.Contains("Reset: False", Reset("No"));
        Assert.Contains("freqHz_14200000|", Database);
    }

    [Fact]
    public void ResetAnsweredYesForgetsTheProfilesOfTheRunningHost()
    {
        Assert.Contains("Reset: True", Reset("Yes"));
        Assert.False(File.Exists(Path.Combine(DataFolder, "ATUdatabase.xml")));

        // A new tune must write a database without the 14.2 MHz entry, so the reset also cleared
        // the running host's memories.
        host.Command("tune 7.1");
        Assert.Contains("freqHz_7100000|", Database);
        Assert.DoesNotContain("freqHz_14200000", Database);
    }
}
