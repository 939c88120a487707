/*
 * Runs a console demo of the update flow: given exactly one URL of an update XML, it checks that
 * host, prints the newest version and its what's-new HTML, asks with a yes/no box, and on Yes
 * downloads the installer while printing progress percentages. The callbacks are nested, so the
 * download starts only from inside the check's callback. Every branch that finishes the work ends
 * the message loop with Application.ExitThread, which is what lets Main return.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Syromex.LiveUpdate
{
    /// <summary>
    /// Plays the product's part: checks the update host, asks, and downloads the update
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono Example.exe URL-of-update.xml");
                return;
            }

            // Installed before any work starts, so work begun below can hand its callbacks back to
            // this thread, whose message loop starts at Application.Run.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            LiveUpdateMgr liveUpdate = new LiveUpdateMgr();
            liveUpdate.CheckUpdate(args[0], delegate (object sender, bool busy, UpdateResponse response)
            {
                // A true busy flag is reported both for an unreachable host and for an aborted
                // check, so response is not read on this path.
                if (busy)
                {
                    MsgBox.ShowWarn("The update host can't be reached: " + args[0]);
                    Application.ExitThread();
                    return;
                }

                Console.WriteLine("Newest version: " + response.NewestVersion);
                Console.WriteLine(response.WhatsNewHtml);
                if (MsgBox.Show("Download version " + response.NewestVersion + " now?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    Application.ExitThread();
                    return;
                }

                liveUpdate.DownloadUpdateFile(
                    delegate (object s, System.Net.DownloadProgressChangedEventArgs e) { Console.WriteLine("Downloaded " + e.ProgressPercentage + "%"); },
                    delegate (object s, System.ComponentModel.AsyncCompletedEventArgs e)
                    {
                        Console.WriteLine(e.Error == null ? "Saved " + liveUpdate.FileName : "Download failed: " + e.Error.Message);
                        Application.ExitThread();
                    });
            });
            // Keeps this thread pumping messages until one of the branches above calls ExitThread.
            Application.Run();
        }
    }
}
