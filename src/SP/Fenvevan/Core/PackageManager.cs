/*
 * Brings a SharePoint site in line with a package in three steps, each comparing the site's
 * current state with the configuration: files, then script-link custom actions, then features.
 * Record appends to a list that lives as long as the instance and is never cleared, so later calls
 * add to earlier ones. Callers pass preview on each call, and CreateAnalysis runs all three steps
 * previewed and writes out that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Client;
using NLog;
using SP.Fenvevan.Core.Models;
using Types = SP.Fenvevan.Core.Models.PackageOperation.Types;

namespace SP.Fenvevan.Core
{
    // Each change is recorded as a PackageOperation and, unless previewing, made through SharePointManager.
    public class PackageManager
    {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Any of these characters in a relative file path stops SyncFiles; '/' is absent because
        /// PackageFiles joins folders with it.
        /// </summary>
        static readonly char[] invalidNameChars = "~\"#%&*:<>?\\{|}".ToCharArray();
        readonly PackageConfiguration config;
        readonly List<PackageOperation> operations = new List<PackageOperation>();
        SharePointManager site;

        public PackageManager(PackageConfiguration config) { this.config = config; }

        public bool Preview { get; set; }

        /// <summary>
        /// Copied once, when Site is first built; setting it afterwards has no effect on that
        /// instance.
        /// </summary>
        public int SoothingMs { get; set; } = 10;

        // Made on first use, so that a package without a site URL can still be validated.
        SharePointManager Site => site ?? (site = new SharePointManager(config.TargetSite) { SoothingMs = SoothingMs });

        string SourceRoot => Path.GetFullPath(config.SourceRootPath);

        IEnumerable<PackageConfiguationInjectionScript> Scripts(bool siteCollection) =>
            config.Injection.Where(e => e.SiteCollection == siteCollection).SelectMany(e => e.Scripts);

        public List<PackageOperation> GetOperations() => operations;

        /// <summary>
        /// Collects every problem before returning, logs each as an error, and returns true only
        /// when none were found. A null TargetSite counts as an empty URL, and script files are
        /// checked only once the folder exists.
        /// </summary>
        public bool ValidatePackage()
        {
            var problems = new List<string>();
            if (String.IsNullOrEmpty(config.TargetSite?.Url))
                problems.Add("TargetSite.Url is empty");
            if (!Directory.Exists(config.SourceRootPath))
                problems.Add($"The SourceRootPath folder {config.SourceRootPath} is missing");
            else
                problems.AddRange(Scripts(true).Concat(Scripts(false))
                    .Where(s => !System.IO.File.Exists(Path.Combine(SourceRoot, s.Name)))
                    .Select(s => $"The injected script {s.Name} is not a file under {config.SourceRootPath}"));
            problems.ForEach(p => logger.Error(p));
            return problems.Count == 0;
        }

        public void SyncFiles(bool force, bool skipFilenameValidation, bool preview)
        {
            // All names are checked before any upload, so one bad name aborts the run with the
            // site untouched.
            var names = PackageFiles();
            var invalid = skipFilenameValidation ? null : names.FirstOrDefault(n => n.IndexOfAny(invalidNameChars) >= 0);
            if (invalid != null)
                throw new SPFenvevanException($"The file name {invalid} holds a character that SharePoint does not allow");

            foreach (var name in names)
            {
                var local = new FileInfo(Path.Combine(SourceRoot, name));
                var remote = force ? null : Site.GetFile(name);
                // With force the site is never queried; otherwise each file costs one query.
                // Example: with equal sizes, a local file written at 10:05 UTC and a site copy
                // modified at 10:00 gives "(changed)"; with the same size and a local time no
                // later than the site's, the file is skipped.
                var reason = force ? "(forced)"
                    : remote == null ? "(new)"
                    : remote.Length != local.Length ? "(size changed)"
                    : local.LastWriteTimeUtc > remote.TimeLastModified ? "(changed)"
                    : null;
                if (reason != null)
                    Record(Types.FileUpload, name, config.TargetSite.Url, reason, preview, () => Site.UploadFile(name, local.FullName));
            }
        }

        public void InjectFiles(bool force, bool preview)
        {
            // Site collection first, then web. The actions are read once per scope before any
            // change, so removals and additions are both judged against the starting state.
            // Example: app.js at sequence 100 on the site but 200 in the configuration, so the old
            // action is removed and a new one created. Force removes every package action and adds
            // every script again.
            foreach (var siteCollection in new[] { true, false })
            {
                var scripts = Scripts(siteCollection).ToList();
                var actions = PackageActions(siteCollection);
                Func<UserCustomAction, PackageConfiguationInjectionScript, bool> matches = (a, s) =>
                    a.ScriptSrc == ScriptSrc(s.Name, siteCollection) && a.Sequence == s.Sequence;

                foreach (var action in actions.Where(a => force || !scripts.Any(s => matches(a, s))))
                    RemoveAction(action, siteCollection, preview);
                foreach (var script in scripts.Where(s => force || !actions.Any(a => matches(a, s))))
                {
                    var src = ScriptSrc(script.Name, siteCollection);
                    Record(Types.CreateCustomAction, script.Name, ScopeName(siteCollection), $"{src}, sequence {script.Sequence}", preview,
                        () => Site.AddCustomAction(siteCollection, config.Name, src, script.Sequence));
                }
            }
        }

        public void Uninstall(bool preview, bool purge = false)
        {
            foreach (var siteCollection in new[] { true, false })
                foreach (var action in PackageActions(siteCollection))
                    RemoveAction(action, siteCollection, preview);

            // Purge works from the local files: each one found on the site, at one query apiece,
            // is deleted, while files that exist only on the site stay.
            if (purge)
                foreach (var name in PackageFiles().Where(n => Site.GetFile(n) != null))
                    Record(Types.FileDelete, name, config.TargetSite.Url, "(purge)", preview, () => Site.DeleteFile(name));
        }

        public void DisableEnableFeatures(bool preview)
        {
            // One query per feature; a change is recorded only when the active state differs from
            // Enable, so a second run records nothing.
            foreach (var feature in config.Features.Where(f => Site.IsFeatureActive(f.SiteCollection, f.Id) != f.Enable))
                Record(feature.Enable ? Types.EnableFeature : Types.DisableFeature, feature.Id.ToString(), ScopeName(feature.SiteCollection), "", preview,
                    () => Site.SetFeature(feature.SiteCollection, feature.Id, feature.Enable));
        }

        public void CreateAnalysis(string filename)
        {
            SyncFiles(false, false, true);
            InjectFiles(false, true);
            DisableEnableFeatures(true);
            // Columns are type, site, file name and message, one line per operation recorded on
            // this instance, including those from earlier calls.
            System.IO.File.WriteAllLines(filename, operations.Select(o => String.Join("\t", o.Type, o.SiteName, o.FileName, o.Message)));
        }

        /// <summary>
        /// Example: &lt;root&gt;/SiteAssets/js/app.js gives SiteAssets/js/app.js. The ordinal sort
        /// gives an order that does not depend on culture.
        /// </summary>
        List<string> PackageFiles()
        {
            var root = SourceRoot;
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/'))
                .OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Only actions named after the package and placed as ScriptLink count as its own; any
        /// others on the site are never removed.
        /// </summary>
        List<UserCustomAction> PackageActions(bool siteCollection) =>
            Site.GetCustomActions(siteCollection).Where(a => a.Name == config.Name && a.Location == "ScriptLink").ToList();

        void RemoveAction(UserCustomAction action, bool siteCollection, bool preview) =>
            Record(Types.RemoveCustomAction, action.ScriptSrc, ScopeName(siteCollection), $"sequence {action.Sequence}", preview, () => Site.RemoveCustomAction(action));

        static string ScriptSrc(string name, bool siteCollection) => (siteCollection ? "~sitecollection/" : "~site/") + name;

        static string ScopeName(bool siteCollection) => siteCollection ? "site collection" : "web";

        /// <summary>
        /// The operation is added and logged before the change runs, so if the change throws, it
        /// stays in the list although it was not made.
        /// </summary>
        void Record(Types type, string fileName, string siteName, string message, bool preview, Action change)
        {
            operations.Add(new PackageOperation { Type = type, FileName = fileName, SiteName = siteName, Message = message });
            logger.Info($"{(preview ? "Preview: " : "")}{type} {fileName} on {siteName} {message}");
            if (!preview)
                change();
        }
    }
}
