/*
 * Tests PackageManager's sync, validation, injection and feature rules against a local site
 * folder, one fresh site per test. The constructor loads the test package's configuration and
 * points it at a unique site URL. Run builds a manager, lets a test queue work on it, and flattens
 * the resulting operations into "Type FileName" strings so each check can compare plain arrays.
 * Tests call Run twice where needed: the first call sets up site state, and the second shows only
 * the operations that remain.
 */
using System;
using System.IO;
using System.Linq;
using SP.Fenvevan.Core;
using SP.Fenvevan.Core.Models;
using Xunit;

namespace SP.Fenvevan.Tests
{
    public class PackageManagerRules
    {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "sp-fenvevan-tests", "sites");

        static PackageManagerRules() => Environment.SetEnvironmentVariable("SP_STANDIN_ROOT", Root);

        readonly Package p = new Package();
        readonly PackageConfiguration pc;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own GUID and its own site
        /// folder.
        /// </summary>
        readonly string site = Guid.NewGuid().ToString("N");

        public PackageManagerRules()
        {
            pc = PackageConfiguration.Load(Path.Combine(p.Dir, "package.json"));
            // Points the source at the package's files subfolder, which Local resolves names
            // against.
            pc.SourceRootPath = Path.Combine(p.Dir, "files");
            pc.TargetSite.Url = "http://localhost/" + site;
        }

        string Local(string name) => Path.Combine(pc.SourceRootPath, name);

        string[] Run(Action<PackageManager> job)
        {
            var manager = new PackageManager(pc) { SoothingMs = 0 };
            job(manager);
            return manager.GetOperations().Select(o => o.Type + " " + o.FileName).ToArray();
        }

        [Fact]
        public void SyncFilesUploadsNewResizedAndNewerFilesOrAllWhenForced()
        {
            Assert.Equal(2, Run(m => m.SyncFiles(false, false, false)).Length);
            File.AppendAllText(Local("SiteAssets/js/app.js"), "//");
            // app.js now differs in size but is two hours old, so it should be uploaded because it
            // was resized, not because it is newer.
            File.SetLastWriteTimeUtc(Local("SiteAssets/js/app.js"), DateTime.UtcNow.AddHours(-2));
            // Ages the site's copy of app.css, so the unchanged local file counts as newer.
            File.SetLastWriteTimeUtc(Path.Combine(Root, "localhost", site, "SiteAssets/css/app.css"), DateTime.UtcNow.AddHours(-1));
            Assert.Equal(new[] { "FileUpload SiteAssets/css/app.css", "FileUpload SiteAssets/js/app.js" }, Run(m => m.SyncFiles(false, false, false)));
            // With nothing changed since the last sync, no operations remain.
            Assert.Empty(Run(m => m.SyncFiles(false, false, false)));
            // Setting the first argument uploads both files again, even though none changed.
            Assert.Equal(2, Run(m => m.SyncFiles(true, false, false)).Length);
        }

        [Fact]
        public void ValidatePackageNeedsUrlAndFolder()
        {
            Assert.True(new PackageManager(pc).ValidatePackage());
            pc.SourceRootPath = Local("missing");
            Assert.False(new PackageManager(pc).ValidatePackage());
            // Local("") returns the source root itself, so the folder exists again and only the
            // empty URL fails validation.
            pc.SourceRootPath = Local("");
            pc.TargetSite.Url = "";
            Assert.False(new PackageManager(pc).ValidatePackage());
        }

        [Fact]
        public void InjectFilesReplacesAStaleActionAndLeavesOthers()
        {
            Run(m => m.InjectFiles(false, false));
            // Adds an unrelated custom action that the next injection run must leave in place.
            new SharePointManager(pc.TargetSite).AddCustomAction(true, "other", "~sitecollection/x.js", 1);
            // Changing the sequence makes the installed action stale, so the expected result is a
            // remove and then a create, and "other" is not touched.
            pc.Injection[0].Scripts[0].Sequence = 200;
            Assert.Equal(new[] { "RemoveCustomAction ~sitecollection/SiteAssets/js/app.js", "CreateCustomAction SiteAssets/js/app.js" }, Run(m => m.InjectFiles(false, false)));
        }

        [Fact]
        public void FeaturesAreDeactivatedWhenNotEnabled()
        {
            Run(m => m.DisableEnableFeatures(false));
            pc.Features[0].Enable = false;
            Assert.Equal(new[] { "DisableFeature " + pc.Features[0].Id }, Run(m => m.DisableEnableFeatures(false)));
            // The feature is already disabled, so a second run finds nothing to do.
            Assert.Empty(Run(m => m.DisableEnableFeatures(false)));
        }
    }
}
