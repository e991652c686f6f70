/*
 * Drives a Launchie through checking, release notes, size, download, extract and finish against
 * the served example site, where version 1.0 has a 1.1 patch under the folder 1.0_1.1. Each test
 * runs in a fresh current folder from FolderTest, so the __patch folder, updater.jar and
 * crafty_error.txt it inspects belong to that test alone. Create routes errors and progress into
 * two lists, and many tests assert that no error reached them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using Xunit;

namespace Launchie.Tests
{
    public class UpdateTests : FolderTest
    {
        private List<Exception> errors = new List<Exception>();
        private List<double> progress = new List<double>();

        // A launcher's Launchie, recording errors and progress.
        private Launchie Create(string url, string version, bool debug = false)
        {
            Launchie launchie = new Launchie(url, version, debug);
            launchie.setOnError(this.errors.Add);
            launchie.setOnProgress(this.progress.Add);
            return launchie;
        }

        [Fact]
        public void Check_AnswersWhetherANewerVersionIsListed()
        {
            Launchie launchie = this.Create(Site, "1.0");
            Assert.Equal(1, launchie.Check());
            Assert.Equal("1.1", launchie.getAvailableVersion());

            // 0.9 gives 0 even though it is older than 1.1, so the answer is not a plain version
            // comparison.
            Assert.Equal(0, this.Create(Site, "0.9").Check());

            ManualResetEventSlim done = new ManualResetEventSlim();
            launchie = this.Create(Site, "1.0");
            launchie.setOnDone(done.Set);
            // Completion of this call is signalled through the done handler, and the wait allows
            // it 10 seconds.
            launchie.Check(true, true);
            Assert.True(done.Wait(10000));
            Assert.Empty(this.errors);
        }

        [Fact]
        public void Check_MissingVersionsFile_ErrorsAndLogsInDebug()
        {
            // A base URL with no versions file gives -1. In debug mode the 404 WebException goes
            // to the error handler and is also written into crafty_error.txt.
            Assert.Equal(-1, this.Create(Site + "/missing", "1.0", true).Check());

            Assert.IsType<WebException>(Assert.Single(this.errors));
            Assert.Contains("404", File.ReadAllText("crafty_error.txt"));

            // With no error handler the error is dropped
            Assert.Equal(-1, new Launchie(Site + "/missing", "1.0").Check());
        }

        [Fact]
        public void Timeout_FiresOnTimeoutAndNoError()
        {
            // Listen with a null answer reads the request but never replies, so only Timeout can
            // end the check. The check then gives -1 and calls the timeout handler, not the error
            // handler.
            Launchie launchie = this.Create(Listen(null, new BlockingCollection<string>()), "1.0");
            bool timedOut = false;
            launchie.setOnTimeout(() => timedOut = true);
            launchie.Timeout = 300;

            Assert.Equal(-1, launchie.Check());
            Assert.True(timedOut);
            Assert.Empty(this.errors);
        }

        [Fact]
        public void HttpHeaders_AreSentUntilRemoved()
        {
            BlockingCollection<string> heads = new BlockingCollection<string>();
            // Every request gets the same empty 200 reply, and only the request heads matter here.
            Launchie launchie = this.Create(Listen("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", heads), "1.0");

            launchie.AddHttpHeader("X-Launcher", "test");
            launchie.Check();
            Assert.Contains("X-Launcher: test", heads.Take());

            launchie.RemoveHttpHeader("X-Launcher");
            // ForceCheck sends a new request, and the header removed before it must be absent from
            // that request's head.
            launchie.ForceCheck();
            Assert.DoesNotContain("X-Launcher", heads.Take());
        }

        [Fact]
        public void ReleaseNotes_AreDownloaded()
        {
            Launchie launchie = this.Create(Site, "1.0");
            launchie.Check();

            // The notes come from the 1.0_1.1 folder that Check selected for version 1.1.
            Assert.Equal(File.ReadAllText(Path.Combine(SiteFolder, "1.0_1.1", "release_notes.txt")), launchie.DownloadReleaseNotes());
        }

        [Fact]
        public void Size_IsTheContentLength()
        {
            Launchie launchie = this.Create(Site, "1.0");
            launchie.Check();
            // The size is the byte length of the served patch.zip, which the test server reports
            // as Content-Length.
            Assert.Equal(new FileInfo(Path.Combine(SiteFolder, "1.0_1.1", "patch.zip")).Length, launchie.getSize());

            // A reply with no Content-Length gives -1, reported as a single progress value of 100
            // and no error.
            launchie = this.Create(Listen("HTTP/1.1 200 OK\r\nConnection: close\r\n\r\n", new BlockingCollection<string>()), "1.0");
            Assert.Equal(-1, launchie.getSize());
            Assert.Equal(100, Assert.Single(this.progress));
            Assert.Empty(this.errors);
        }

        [Fact]
        public void Download_SavesThePatch()
        {
            Launchie launchie = this.Create(Site, "1.0");
            launchie.Check();
            int done = 0;
            launchie.setOnDone(() => done++);

            launchie.Download();

            // The patch is saved byte for byte as __patch/0/patch.zip under the current folder.
            Assert.Equal(File.ReadAllBytes(Path.Combine(SiteFolder, "1.0_1.1", "patch.zip")), File.ReadAllBytes("__patch/0/patch.zip"));
            // The last progress value is 100, and the done handler fires exactly once for the
            // download.
            Assert.Equal(100, this.progress[this.progress.Count - 1]);
            Assert.Equal(1, done);

            // With no progress handler the download still completes
            launchie = new Launchie(Site, "1.0");
            launchie.setOnError(this.errors.Add);
            launchie.Check();
            launchie.Download();
            Assert.Empty(this.errors);
            Assert.Equal(File.ReadAllBytes(Path.Combine(SiteFolder, "1.0_1.1", "patch.zip")), File.ReadAllBytes("__patch/0/patch.zip"));
        }

        [Fact]
        public void Extract_UnpacksThePatchOncePerVersionAndRefusesEntriesOutside()
        {
            Launchie launchie = this.Create(Site, "1.0");
            launchie.Check();
            launchie.Download();
            int done = 0;
            launchie.setOnDone(() => done++);

            // Extract unpacks into __patch/0 beside the zip and then deletes the zip. The site's
            // patch holds levels/level2.txt, version.txt and a saves folder.
            launchie.Extract();

            Assert.Equal("Level 2\n", File.ReadAllText("__patch/0/levels/level2.txt"));
            Assert.True(File.Exists("__patch/0/version.txt"));
            Assert.True(Directory.Exists("__patch/0/saves"));
            Assert.False(File.Exists("__patch/0/patch.zip"));
            Assert.Equal(100, this.progress[this.progress.Count - 1]);
            Assert.Equal(1, done);

            // A next patch, laid as Download leaves it, holding an entry outside its folder
            Directory.CreateDirectory("__patch/1");
            // Extracting this entry's ../ path would place outside.txt directly in __patch.
            using (ZipArchive zip = ZipFile.Open("__patch/1/patch.zip", ZipArchiveMode.Create))
                zip.CreateEntry("../outside.txt");

            // A second Extract while the version is still 1.0 leaves __patch/1 unread, so no error
            // arises yet.
            launchie.Extract();
            Assert.Empty(this.errors);

            // Once the version moves to 1.1, __patch/1 is extracted. The outside entry fails with
            // exactly one IOException, and no file is written above __patch/1.
            launchie.setCurrentVersion("1.1");
            launchie.Extract();
            Assert.IsType<IOException>(Assert.Single(this.errors));
            Assert.False(File.Exists("__patch/outside.txt"));
        }

        [Fact]
        public void Finish_StartsTheUpdater()
        {
            Launchie launchie = this.Create(Site, "1.0");
            launchie.Check();
            launchie.Download();
            launchie.Extract();
            bool done = false;
            launchie.setOnDone(() => done = true);

            // Finish leaves a non-empty updater.jar in the current folder and calls the done
            // handler.
            launchie.Finish();

            Assert.NotEqual(0, new FileInfo("updater.jar").Length);
            Assert.True(done);
            Assert.Empty(this.errors);
        }

        [Fact]
        public void New_RemovesAPreviousUpdate()
        {
            // Leftovers of an earlier update are planted first. Create makes no other call, so
            // building the Launchie alone must remove them.
            Directory.CreateDirectory("__patch/0");
            File.WriteAllText("__patch/0/version.txt", "");
            File.WriteAllText("updater.jar", "");

            this.Create(Site, "1.0");

            Assert.False(Directory.Exists("__patch"));
            Assert.False(File.Exists("updater.jar"));
        }
    }
}
