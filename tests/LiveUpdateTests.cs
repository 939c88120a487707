/*
 * Tests LiveUpdateMgr against a local TestHost. Each test serves an update.xml built from a body
 * fragment, runs a check on a Windows Forms message loop, and asserts the parsed UpdateResponse,
 * the what's-new HTML, the reset after a failed check, aborting, and the downloaded installer
 * file. Check and Download each run their own loop through RunLoop and end it from the completion
 * callback, so the manager's asynchronous callbacks are awaited without polling. Checked performs
 * a successful check first, so later steps start from a filled response.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Syromex.LiveUpdate.Tests
{
    public class LiveUpdateTests
    {
        /// <summary>
        /// Body of every installer path, compared with what Download reads back to prove the served
        /// file was written.
        /// </summary>
        private const string Installer = "installer of version 5.2.0";

        /// <summary>
        /// Newest item first; tests expect NewestVersion to be the first item's version and each
        /// newline in Text to become its own list entry.
        /// </summary>
        private const string TwoVersions = "<WhatNews>"
            + "<Item><Version>5.2.0</Version><Text>Backs up contacts\nShows the battery level</Text></Item>"
            + "<Item><Version>5.1.3</Version><Text>Fixes a crash on unplugging</Text></Item>"
            + "</WhatNews>";

        /// <summary>
        /// A host serving /update.xml with the body given (HOST/ stands for its own URL) and the installer at / and /MobileGoSetup.exe
        /// </summary>
        private static TestHost Host(string body)
        {
            Dictionary<string, string> files = new Dictionary<string, string>();
            TestHost host = new TestHost(files);
            files["/update.xml"] = "<LiveUpdate>" + body.Replace("HOST/", host.Url) + "</LiveUpdate>";
            files["/MobileGoSetup.exe"] = Installer;
            // The root path also serves the installer, for an ExeTrialUrl of HOST/ that has no
            // file name.
            files["/"] = Installer;
            return host;
        }

        /// <summary>
        /// Starts the work on a Windows Forms message loop, as the product's UI thread does, and runs the loop until the work calls Application.ExitThread
        /// </summary>
        private static void RunLoop(Action start)
        {
            // Set on the test thread each time, so callbacks arrive on this loop as they would on
            // the product's UI thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            bool timedOut = false;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
            {
                // Ten-second guard: if no callback ever calls ExitThread, the tick ends the loop
                // and the assertion below fails instead of the test hanging.
                timer.Interval = 10000;
                timer.Tick += delegate
                {
                    timedOut = true;
                    Application.ExitThread();
                };
                timer.Start();
                // Work starts before Application.Run, so whatever it posts waits in the queue
                // until the loop begins pumping.
                start();
                Application.Run();
            }
            Assert.False(timedOut, "the work did not end");
        }

        /// <summary>
        /// Checks for an update, aborting it at once if asked; returns the busy flag that done was called with
        /// </summary>
        private static bool Check(LiveUpdateMgr liveUpdate, string url, bool abort = false)
        {
            bool doneBusy = false;
            RunLoop(delegate
            {
                liveUpdate.CheckUpdate(url, delegate (object sender, bool busy, UpdateResponse response)
                {
                    doneBusy = busy;
                    Application.ExitThread();
                });
                if (abort)
                {
                    // Called right after CheckUpdate returns, while the request is still pending;
                    // with a host that never answers, the check can end only through this abort.
                    liveUpdate.Abort();
                }
            });
            return doneBusy;
        }

        /// <summary>
        /// A manager that has checked the host's update.xml
        /// </summary>
        private static LiveUpdateMgr Checked(TestHost host)
        {
            LiveUpdateMgr liveUpdate = new LiveUpdateMgr();
            // False means the check finished normally rather than failing or being aborted.
            Assert.False(Check(liveUpdate, host.Url + "update.xml"));
            return liveUpdate;
        }

        /// <summary>
        /// Downloads the update after a check and returns what was written to FileName
        /// </summary>
        private static string Download(LiveUpdateMgr liveUpdate)
        {
            int progress = 0;
            Exception error = null;
            // Progress is only counted, not checked by value; any raise shows the progress handler
            // was invoked.
            RunLoop(() => liveUpdate.DownloadUpdateFile((sender, e) => progress++, delegate (object sender, AsyncCompletedEventArgs e)
            {
                error = e.Error;
                Application.ExitThread();
            }));
            Assert.Null(error);
            Assert.True(progress > 0, "no progress was raised");
            // The file is deleted after reading so the shared temp folder keeps no leftover for
            // the next test.
            string text = File.ReadAllText(liveUpdate.FileName);
            File.Delete(liveUpdate.FileName);
            return text;
        }

        [Fact]
        public void CheckUpdateReadsTheHostsXml()
        {
            using (TestHost host = Host("<ExeUrl_x64>HOST/MobileGoSetup.exe</ExeUrl_x64><ExeTrialUrl>HOST/trial.exe</ExeTrialUrl>"
                + "<BuyUrl>HOST/buy</BuyUrl><RegkeyCode>R-1</RegkeyCode><Confirm>1</Confirm>" + TwoVersions))
            {
                LiveUpdateMgr liveUpdate = Checked(host);

                UpdateResponse response = liveUpdate.UpdateResponse;
                Assert.Equal(host.Url + "MobileGoSetup.exe", response.ExeUrl);
                Assert.Equal(host.Url + "trial.exe", response.ExeTrialUrl);
                Assert.Equal(host.Url + "buy", response.BuyUrl);
                Assert.Equal("R-1", response.RegKeyCode);
                Assert.Equal("1", response.Confirm);
                Assert.Equal("5.2.0", response.NewestVersion);
                // Version list order follows the XML, newest first.
                Assert.Equal(new[] { "5.2.0", "5.1.3" }, response.VersionList.ConvertAll(item => item.Version));
                Assert.Equal("Fixes a crash on unplugging", response.VersionList[1].Text);
            }
        }

        [Fact]
        public void UnreachableHostEndsBusyWithTheResponseReset()
        {
            using (TestHost host = Host("<ExeUrl_x64>HOST/MobileGoSetup.exe</ExeUrl_x64><BuyUrl>HOST/buy</BuyUrl>" + TwoVersions))
            {
                LiveUpdateMgr liveUpdate = Checked(host);

                // A second check against a port nothing listens on must end busy and reset the
                // fields filled by the first check to empty strings, not null and not the earlier
                // values.
                Assert.True(Check(liveUpdate, "http://127.0.0.1:" + TestHost.FreePort() + "/update.xml"));
                Assert.Equal(string.Empty, liveUpdate.UpdateResponse.ExeUrl);
                Assert.Equal(string.Empty, liveUpdate.UpdateResponse.BuyUrl);
                Assert.Equal(string.Empty, liveUpdate.UpdateResponse.NewestVersion);
            }
        }

        [Fact]
        public void AbortEndsTheCheckBusy()
        {
            // With null files the listener accepts connections but never answers, so the check
            // stays pending until aborted.
            using (TestHost host = new TestHost(null))
            {
                Assert.True(Check(new LiveUpdateMgr(), host.Url + "update.xml", abort: true));
            }
        }

        [Fact]
        public void WhatsNewHtmlListsEachVersionAndFoldsTheOlder()
        {
            using (TestHost host = Host(TwoVersions))
            {
                LiveUpdateMgr liveUpdate = Checked(host);

                string html = liveUpdate.UpdateResponse.WhatsNewHtml;
                Assert.Contains("Found new versions, What's new:", html);
                Assert.Contains("Version 5.2.0:", html);
                Assert.Contains("<li style='font-size:13px'>Backs up contacts</li>", html);
                Assert.Contains("<li style='font-size:13px'>Shows the battery level</li>", html);
                Assert.Contains("Read more version", html);
                // The older version's entries must come after the Read more version marker, which
                // is how older versions are folded.
                Assert.True(html.IndexOf("Read more version") < html.IndexOf("<li style='font-size:13px'>Fixes a crash on unplugging</li>"));
            }
        }

        [Fact]
        public void VersionsComeFromBuyWhatNewsWhenWhatNewsHoldsNone()
        {
            // An empty WhatNews falls back to BuyWhatNews; with one version the heading is
            // singular and no fold marker appears.
            using (TestHost host = Host("<WhatNews></WhatNews><BuyWhatNews><Item><Version>4.0.1</Version><Text>Unlocks the full version</Text></Item></BuyWhatNews>"))
            {
                LiveUpdateMgr liveUpdate = Checked(host);

                Assert.Equal("4.0.1", liveUpdate.UpdateResponse.NewestVersion);
                string html = liveUpdate.UpdateResponse.WhatsNewHtml;
                Assert.Contains("Found new version, What's new:", html);
                Assert.Contains("<li style='font-size:13px'>Unlocks the full version</li>", html);
                Assert.DoesNotContain("Read more version", html);
            }
        }

        /// <summary>
        /// ExeUrl_x64 is expected to win over ExeTrialUrl, since trial.exe is not served; its last
        /// segment names the file. A URL ending in a slash has no name, so
        /// MobileGoUpdateTempFile.exe is used.
        /// </summary>
        [Theory]
        [InlineData("<ExeUrl_x64>HOST/MobileGoSetup.exe</ExeUrl_x64><ExeTrialUrl>HOST/trial.exe</ExeTrialUrl>", "MobileGoSetup.exe")]
        [InlineData("<ExeTrialUrl>HOST/</ExeTrialUrl>", "MobileGoUpdateTempFile.exe")]
        public void DownloadUpdateFileWritesTheInstallerToTheTempFolder(string urls, string fileName)
        {
            using (TestHost host = Host(urls + TwoVersions))
            {
                LiveUpdateMgr liveUpdate = Checked(host);

                Assert.Equal(Installer, Download(liveUpdate));
                Assert.Equal(Path.Combine(Path.GetTempPath(), fileName), liveUpdate.FileName);
            }
        }

        [Fact]
        public void DownloadUpdateFileWithNoUrlDoesNothing()
        {
            LiveUpdateMgr liveUpdate = new LiveUpdateMgr();
            // With no check done there is no URL, so the call returns without touching the null
            // handlers and FileName stays null.
            liveUpdate.DownloadUpdateFile(null, null);
            Assert.Null(liveUpdate.FileName);
        }
    }
}
