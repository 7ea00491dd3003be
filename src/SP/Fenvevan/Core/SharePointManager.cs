/*
 * Gives PackageManager file, custom-action and feature operations on one site through a single
 * CSOM ClientContext. Each method queues its requests and sends them in one ExecuteQuery.
 * Credentials are set only when a username is given; otherwise the context keeps its default. The
 * query counter is static, so it totals queries from every instance in the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.SharePoint.Client;
using SP.Fenvevan.Core.Models;

namespace SP.Fenvevan.Core
{
    // Every query goes through ExecuteQuery, which counts it and then waits SoothingMs.
    public class SharePointManager
    {
        /// <summary>
        /// Raised with Interlocked, so counts from concurrent threads are not lost.
        /// </summary>
        static int totalQueries;
        readonly ClientContext context;

        public SharePointManager(PackageConfigurationTargetSite site)
        {
            context = new ClientContext(site.Url);
            if (!String.IsNullOrEmpty(site.Username))
                context.Credentials = new NetworkCredential(site.Username, site.Password, site.Domain);
        }

        public int SoothingMs { get; set; }

        public static int GetTotalQueries() => totalQueries;

        // The file at a path under the web, or null when the site lacks it.
        public File GetFile(string name)
        {
            var file = context.Web.GetFileByServerRelativeUrl(ServerRelativeUrl(name));
            context.Load(file);
            ExecuteQuery();
            return file.Exists ? file : null;
        }

        /// <summary>
        /// Queues one folder creation per parent level, then the file itself, and sends all of them
        /// in one query. Example: SiteAssets/js/app.js under /sites/example queues
        /// /sites/example/SiteAssets and /sites/example/SiteAssets/js, then adds app.js there. The
        /// whole file is read into memory first.
        /// </summary>
        public void UploadFile(string name, string localPath)
        {
            var parts = name.Split('/');
            var folder = context.Web.ServerRelativeUrl;
            foreach (var part in parts.Take(parts.Length - 1))
                context.Web.Folders.Add(folder += "/" + part);
            var info = new FileCreationInformation { Url = parts.Last(), Content = System.IO.File.ReadAllBytes(localPath) };
            context.Web.GetFolderByServerRelativeUrl(folder).Files.Add(info);
            ExecuteQuery();
        }

        public void DeleteFile(string name)
        {
            context.Web.GetFileByServerRelativeUrl(ServerRelativeUrl(name)).DeleteObject();
            ExecuteQuery();
        }

        public List<UserCustomAction> GetCustomActions(bool siteCollection)
        {
            var actions = CustomActions(siteCollection);
            context.Load(actions);
            ExecuteQuery();
            return actions.ToList();
        }

        public void AddCustomAction(bool siteCollection, string name, string scriptSrc, int sequence)
        {
            var action = CustomActions(siteCollection).Add();
            action.Name = name;
            action.Location = "ScriptLink";
            action.ScriptSrc = scriptSrc;
            action.Sequence = sequence;
            action.Update();
            ExecuteQuery();
        }

        public void RemoveCustomAction(UserCustomAction action)
        {
            action.DeleteObject();
            ExecuteQuery();
        }

        /// <summary>
        /// Loads the scope's whole list of active features on each call.
        /// </summary>
        public bool IsFeatureActive(bool siteCollection, Guid id)
        {
            var features = Features(siteCollection);
            context.Load(features);
            ExecuteQuery();
            return features.Any(f => f.DefinitionId == id);
        }

        public void SetFeature(bool siteCollection, Guid id, bool enable)
        {
            if (enable)
                Features(siteCollection).Add(id, true, FeatureDefinitionScope.None);
            else
                Features(siteCollection).Remove(id, true);
            ExecuteQuery();
        }

        /// <summary>
        /// Names are relative to the web and use '/' separators; for example, SiteAssets/js/app.js
        /// under /sites/example gives /sites/example/SiteAssets/js/app.js.
        /// </summary>
        string ServerRelativeUrl(string name) => context.Web.ServerRelativeUrl + "/" + name;

        UserCustomActionCollection CustomActions(bool siteCollection) => siteCollection ? context.Site.UserCustomActions : context.Web.UserCustomActions;

        FeatureCollection Features(bool siteCollection) => siteCollection ? context.Site.Features : context.Web.Features;

        /// <summary>
        /// The count rises only after the query returns, so a failing query is neither counted nor
        /// followed by a wait.
        /// </summary>
        void ExecuteQuery()
        {
            context.ExecuteQuery();
            Interlocked.Increment(ref totalQueries);
            Thread.Sleep(SoothingMs);
        }
    }
}
