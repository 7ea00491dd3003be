/*
 * Runs whole command-line jobs through Package.Provsioning, each test on a fresh Package. The
 * tests check the printed output and the resulting site state, read through p.Site and p.Actions.
 * They cover deploy (normal, quiet and forced), preview, uninstall with and without /preview, init
 * in JSON and XML, and a deploy that stops early.
 */
using System.IO;
using SP.Fenvevan.Core.Models;
using Xunit;

namespace SP.Fenvevan.Tests
{
    public class ProvsioningJobs
    {
        [Fact]
        public void DeployUploadsAndInjects()
        {
            var p = new Package();
            var output = p.Provsioning("deploy", "/config=package.json").Output;
            Assert.Contains("sp-fenvevan> ------ Deploy started using package.json ------", output);
            Assert.Contains(">>> Deploy", output);
            // The summary line must report two uploads and one injection; duration and query count
            // may vary.
            Assert.Matches(@"sp-fenvevan> ========== Deploy completed after .*\. 2 files uploaded, 0 files deleted, 1 injections, 0 removed injections - \d+ queries executed ==========", output);
            Assert.True(File.Exists(p.Site("SiteAssets/css/app.css")));
            Assert.Contains("ScriptLink", p.Actions());

            // /quiet drops the ">>> Deploy" header. /force uploads both files again and replaces
            // the existing injection, which is why one removed injection is expected.
            output = p.Provsioning("deploy", "/config=package.json", "/quiet", "/force").Output;
            Assert.DoesNotContain(">>> Deploy", output);
            Assert.Contains("2 files uploaded, 0 files deleted, 1 injections, 1 removed injections", output);
        }

        [Fact]
        public void PreviewListsOperationsWithoutChangingTheSite()
        {
            var p = new Package();
            var output = p.Provsioning("preview", "/config=package.json").Output;
            Assert.Contains(">>> Listing identified operations", output);
            Assert.Contains("`UPLOAD` file SiteAssets/js/app.js", output);
            Assert.Contains("«INJECT« script SiteAssets/js/app.js", output);
            // Preview never creates the site folder, so nothing was written.
            Assert.False(Directory.Exists(p.Site()));
        }

        [Fact]
        public void UninstallRemovesInjections()
        {
            var p = new Package();
            p.Provsioning("deploy", "/config=package.json");
            Assert.Contains("«UNINJECT« script ~sitecollection/SiteAssets/js/app.js", p.Provsioning("uninstall", "/config=package.json", "/preview").Output);
            // Uninstall with /preview only lists the action; the ScriptLink stays until the real
            // uninstall.
            Assert.Contains("ScriptLink", p.Actions());
            Assert.Contains("1 removed injections", p.Provsioning("uninstall", "/config=package.json").Output);
            Assert.DoesNotContain("ScriptLink", p.Actions());
        }

        [Fact]
        public void InitWritesAConfigurationInEitherFormat()
        {
            var p = new Package();
            p.Provsioning("init", "/config=new.json", "/packageFolder=files", "/site", "/username=u", "/password=p", "/domain=d");
            var pc = PackageConfiguration.Load(Path.Combine(p.Dir, "new.json"));
            // /site with no value gives an empty URL, and the name comes from the package folder.
            Assert.Equal(("files", "files", "", "u", "p", "d"), (pc.Name, pc.SourceRootPath, pc.TargetSite.Url, pc.TargetSite.Username, pc.TargetSite.Password, pc.TargetSite.Domain));
            Assert.True(Assert.Single(pc.Injection).SiteCollection);

            p.Provsioning("init", "/config=new.xml", "/packageFolder=files");
            Assert.StartsWith("<?xml", File.ReadAllText(Path.Combine(p.Dir, "new.xml")));
            // The XML configuration's single injection has SiteCollection false, unlike the JSON
            // one.
            Assert.False(Assert.Single(PackageConfiguration.Load(Path.Combine(p.Dir, "new.xml")).Injection).SiteCollection);
        }

        [Fact]
        public void DeployStopsOnAMissingScript()
        {
            var p = new Package();
            File.Delete(Path.Combine(p.Dir, "files/SiteAssets/js/app.js"));
            var output = p.Provsioning("deploy", "/config=package.json").Output;
            Assert.Contains("is not a file under files", output);
            Assert.DoesNotContain("completed", output);
            // The missing script stops the job before any upload, so the site folder is never
            // created.
            Assert.False(Directory.Exists(p.Site()));
        }
    }
}
