/*
 * Runs the command-line tool as a separate process on a fresh copy of the example package. It
 * checks exit codes, console output, and the files the site folder holds afterwards. Each test
 * makes its own Package, so site state never carries over from one test to another. ErrorCode
 * works out to 13816 & 0xFF = 248.
 */
using System.IO;
using SP.Fenvevan.Core.Models;
using Xunit;

namespace SP.Fenvevan.Tests
{
    public class CmdJobs
    {
        // Main exits with 13816; on Linux a process's exit code keeps its low 8 bits.
        const int ErrorCode = 13816 & 0xFF;

        /// <summary>
        /// The example gives two files to upload, one site-collection script and one feature. The
        /// second run finds nothing to do. Force uploads every file, then removes the action and
        /// creates it again.
        /// </summary>
        [Fact]
        public void InstallUploadsAndInjectsOnceUnlessForced()
        {
            var p = new Package();
            var (code, output) = p.Cmd("install", "/config=package.json");
            Assert.Equal(0, code);
            Assert.Matches(@"Operation completed after .*\. 2 files uploaded\. 1 CustomActions created - \d+ queries executed", output);
            Assert.True(File.Exists(p.Site("SiteAssets/js/app.js")));
            Assert.Contains("ScriptSrc=\"~sitecollection/SiteAssets/js/app.js\"", p.Actions());

            Assert.DoesNotMatch("uploaded|created", p.Cmd("install", "/config=package.json").Output);
            Assert.Contains("2 files uploaded. 1 CustomActions created. 1 CustomActions removed", p.Cmd("install", "/config=package.json", "/force").Output);
            output = p.Cmd("install", "/config=package.json", "/skipUpload", "/skipInject").Output;
            Assert.Contains("Skipping FileSync operations (/skipUpload)", output);
            Assert.Contains("Skipping CustomAction operations (/skipInject)", output);
        }

        /// <summary>
        /// '#' is one of the characters SyncFiles refuses, and the check runs before any upload, so
        /// the site folder is never created. With the check skipped, the file lands at the site
        /// root. A deleted script file fails validation the same way, before the site is touched.
        /// </summary>
        [Fact]
        public void InstallStopsOnAForbiddenFileNameOrAMissingScript()
        {
            var p = new Package();
            p.Write("files/a#b.txt", "x");
            var (code, output) = p.Cmd("install", "/config=package.json");
            Assert.Equal(ErrorCode, code);
            Assert.Contains("An application error occured: The file name a#b.txt", output);
            Assert.False(Directory.Exists(p.Site()));

            p.Cmd("install", "/config=package.json", "/skipFilenameValidation");
            Assert.True(File.Exists(p.Site("a#b.txt")));

            var q = new Package();
            File.Delete(Path.Combine(q.Dir, "files/SiteAssets/js/app.js"));
            Assert.Contains("The injected script SiteAssets/js/app.js is not a file under files", q.Cmd("install", "/config=package.json").Output);
            Assert.False(Directory.Exists(q.Site()));
        }

        /// <summary>
        /// Preview still queries the site but never writes, so no site folder appears.
        /// </summary>
        [Fact]
        public void InstallPreviewCountsWithoutChangingTheSite()
        {
            var p = new Package();
            Assert.Contains("Preview completed after", p.Cmd("install", "/config=package.json", "/preview").Output);
            Assert.False(Directory.Exists(p.Site()));
        }

        /// <summary>
        /// Four lines: two uploads, one action and one feature to enable. Once install and features
        /// have run, analysis records nothing, so the report is empty.
        /// </summary>
        [Fact]
        public void AnalyzeListsWhatInstallWouldDo()
        {
            var p = new Package();
            p.Cmd("analyze", "/config=package.json", "/filename=report.txt");
            Assert.Equal(4, File.ReadAllLines(Path.Combine(p.Dir, "report.txt")).Length);

            p.Cmd("install", "/config=package.json");
            p.Cmd("features", "/config=package.json");
            p.Cmd("analyze", "/config=package.json", "/filename=report.txt");
            Assert.Empty(File.ReadAllText(Path.Combine(p.Dir, "report.txt")));
        }

        /// <summary>
        /// A previewed purge changes nothing; a plain uninstall removes the action but keeps the
        /// files; only a real purge deletes them.
        /// </summary>
        [Fact]
        public void UninstallRemovesActionsAndWithPurgeFiles()
        {
            var p = new Package();
            p.Cmd("install", "/config=package.json");
            p.Cmd("uninstall", "/config=package.json", "/purge", "/preview");
            Assert.Contains("ScriptLink", p.Actions());
            Assert.True(File.Exists(p.Site("SiteAssets/js/app.js")));

            var output = p.Cmd("uninstall", "/config=package.json", "/soothing=500").Output;
            Assert.Contains("1 CustomActions removed", output);
            // Uninstall alone makes three queries here, reading actions in both scopes and
            // removing one, so 500 ms after each gives at least 1.5 s.
            Assert.Matches(@"completed after 00:00:0[1-9]", output);
            Assert.DoesNotContain("ScriptLink", p.Actions());
            Assert.True(File.Exists(p.Site("SiteAssets/js/app.js")));

            p.Cmd("uninstall", "/config=package.json", "/purge");
            Assert.False(File.Exists(p.Site("SiteAssets/js/app.js")));
        }

        [Fact]
        public void FeaturesActivatesOnce()
        {
            var p = new Package();
            Assert.Contains("1 Features activated", p.Cmd("features", "/config=package.json").Output);
            Assert.DoesNotContain("Features activated", p.Cmd("features", "/config=package.json").Output);
        }

        /// <summary>
        /// The XML copy must install like the JSON original, and converting back must keep the site
        /// URL. A format other than xml or json, or a missing /config, fails.
        /// </summary>
        [Fact]
        public void CopyConfigConvertsBetweenXmlAndJson()
        {
            var p = new Package();
            p.Cmd("copyconfig", "/config=package.json", "/filename=package.xml", "/format=xml");
            Assert.Contains("2 files uploaded", p.Cmd("install", "/config=package.xml").Output);
            p.Cmd("copyconfig", "/config=package.xml", "/filename=copy.json", "/format=json");
            Assert.Equal("http://localhost/sites/example", PackageConfiguration.Load(Path.Combine(p.Dir, "copy.json")).TargetSite.Url);

            var (code, output) = p.Cmd("copyconfig", "/config=package.json", "/filename=x", "/format=yaml");
            Assert.Equal(ErrorCode, code);
            Assert.Contains("/format must be xml or json", output);
            Assert.Contains("/config must be specified", p.Cmd("copyconfig", "/filename=x", "/format=xml").Output);
        }

        [Fact]
        public void LogFileGetsTheRunWithTraceLines()
        {
            var p = new Package();
            p.Cmd("install", "/config=package.json", "/logFile=run.log");
            var log = File.ReadAllText(Path.Combine(p.Dir, "run.log"));
            Assert.Contains("TRACE", log);
            Assert.Contains("Operation completed", log);
        }

        [Fact]
        public void UnknownCommandFails()
        {
            var (code, output) = new Package().Cmd("frobnicate");
            Assert.Equal(ErrorCode, code);
            Assert.Contains("frobnicate", output);
        }
    }
}
