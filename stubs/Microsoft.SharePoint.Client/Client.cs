// Stand-in for the SharePoint server and its CSOM client library (not served here), with just the
// members SharePointManager calls. The site lives in a folder: http://host/path is <root>/host/path,
// root being SP_STANDIN_ROOT, else sp-standin in the temp folder. Files are files there; custom
// actions and active features of site collection and web are XML files under its _vti_pvt folder.
// Changes are queued and carried out by ExecuteQuery. It asks for no sign-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum FeatureDefinitionScope { None, Farm, Site, Web }

    public abstract class ClientObject
    {
        protected ClientObject(ClientContext context) { Context = context; }

        public ClientContext Context { get; }

        internal virtual void Refresh() { }
    }

    public class ClientContext
    {
        readonly List<Action> pending = new List<Action>();
        readonly string sitePath;

        public ClientContext(string url)
        {
            var uri = new Uri(url);
            var root = Environment.GetEnvironmentVariable("SP_STANDIN_ROOT");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Path.GetTempPath(), "sp-standin");
            var path = uri.AbsolutePath.TrimEnd('/');
            sitePath = Path.Combine(root, uri.Host + path);
            Web = new Web(this, path);
            Site = new Site(this);
        }

        public ICredentials Credentials { get; set; }
        public Web Web { get; }
        public Site Site { get; }

        public void Load<T>(T clientObject) where T : ClientObject => Queue(clientObject.Refresh);

        public void ExecuteQuery()
        {
            var todo = pending.ToArray();
            pending.Clear();
            foreach (var action in todo)
                action();
        }

        internal void Queue(Action action) => pending.Add(action);

        internal string LocalPath(string serverRelativeUrl) => Path.Combine(sitePath, serverRelativeUrl.Substring(Web.ServerRelativeUrl.Length).TrimStart('/'));

        string StorePath(string store) => Path.Combine(sitePath, "_vti_pvt", store + ".xml");

        internal List<XElement> Items(string store)
        {
            var path = StorePath(store);
            return System.IO.File.Exists(path) ? XElement.Load(path).Elements().ToList() : new List<XElement>();
        }

        internal void Change(string store, Action<List<XElement>> edit) => Queue(() =>
        {
            var items = Items(store);
            edit(items);
            var path = StorePath(store);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new XElement("items", items).Save(path);
        });
    }

    public class Site : ClientObject
    {
        internal Site(ClientContext context) : base(context)
        {
            UserCustomActions = new UserCustomActionCollection(context, "site-actions");
            Features = new FeatureCollection(context, "site-features");
        }

        public UserCustomActionCollection UserCustomActions { get; }
        public FeatureCollection Features { get; }
    }

    public class Web : ClientObject
    {
        internal Web(ClientContext context, string serverRelativeUrl) : base(context)
        {
            ServerRelativeUrl = serverRelativeUrl;
            UserCustomActions = new UserCustomActionCollection(context, "web-actions");
            Features = new FeatureCollection(context, "web-features");
            Folders = new FolderCollection(context);
        }

        public string ServerRelativeUrl { get; }
        public UserCustomActionCollection UserCustomActions { get; }
        public FeatureCollection Features { get; }
        public FolderCollection Folders { get; }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl) => new File(Context, serverRelativeUrl);

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl) => new Folder(Context, serverRelativeUrl);
    }

    public class FolderCollection : ClientObject
    {
        internal FolderCollection(ClientContext context) : base(context) { }

        public void Add(string url) => Context.Queue(() => Directory.CreateDirectory(Context.LocalPath(url)));
    }

    public class Folder : ClientObject
    {
        internal Folder(ClientContext context, string serverRelativeUrl) : base(context) { Files = new FileCollection(context, serverRelativeUrl); }

        public FileCollection Files { get; }
    }

    public class FileCreationInformation
    {
        public string Url { get; set; }
        public byte[] Content { get; set; }
    }

    public class FileCollection : ClientObject
    {
        readonly string folderUrl;

        internal FileCollection(ClientContext context, string folderUrl) : base(context) { this.folderUrl = folderUrl; }

        /// <summary>
        /// Writes over a file that is already there. In CSOM, FileCreationInformation has an
        /// Overwrite flag, false by default, and adding an existing file without it fails.
        /// </summary>
        public File Add(FileCreationInformation info)
        {
            var file = new File(Context, folderUrl + "/" + info.Url);
            Context.Queue(() =>
            {
                if (!Directory.Exists(Path.GetDirectoryName(file.Path)))
                    throw new IOException("Folder not found: " + folderUrl);
                System.IO.File.WriteAllBytes(file.Path, info.Content);
            });
            return file;
        }
    }

    public class File : ClientObject
    {
        internal File(ClientContext context, string serverRelativeUrl) : base(context) { Path = context.LocalPath(serverRelativeUrl); }

        /// <summary>
        /// Before Load and ExecuteQuery these read false, 0 and DateTime.MinValue here, whereas
        /// CSOM throws on reading a property that was not loaded.
        /// </summary>
        public bool Exists { get; private set; }
        public long Length { get; private set; }
        public DateTime TimeLastModified { get; private set; }
        internal string Path { get; }

        public void DeleteObject() => Context.Queue(() => System.IO.File.Delete(Path));

        internal override void Refresh()
        {
            var info = new FileInfo(Path);
            Exists = info.Exists;
            Length = Exists ? info.Length : 0;
            TimeLastModified = info.LastWriteTimeUtc;
        }
    }

    public class UserCustomActionCollection : ClientObject, IEnumerable<UserCustomAction>
    {
        readonly string store;
        List<UserCustomAction> items = new List<UserCustomAction>();

        internal UserCustomActionCollection(ClientContext context, string store) : base(context) { this.store = store; }

        public UserCustomAction Add() => new UserCustomAction(Context, store, new XElement("action", new XAttribute("Id", Guid.NewGuid())));

        /// <summary>
        /// An unloaded collection enumerates as empty here, whereas CSOM throws when a collection
        /// is used before it is loaded.
        /// </summary>
        public IEnumerator<UserCustomAction> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void Refresh() => items = Context.Items(store).Select(e => new UserCustomAction(Context, store, e)).ToList();
    }

    public class UserCustomAction : ClientObject
    {
        readonly string store;

        internal UserCustomAction(ClientContext context, string store, XElement element) : base(context)
        {
            this.store = store;
            Id = (Guid)element.Attribute("Id");
            Name = (string)element.Attribute("Name");
            Location = (string)element.Attribute("Location");
            ScriptSrc = (string)element.Attribute("ScriptSrc");
            Sequence = (int?)element.Attribute("Sequence") ?? 0;
        }

        public Guid Id { get; }
        public string Name { get; set; }
        public string Location { get; set; }
        public string ScriptSrc { get; set; }
        public int Sequence { get; set; }

        public void Update()
        {
            var element = new XElement("action", new XAttribute("Id", Id), new XAttribute("Name", Name ?? ""),
                new XAttribute("Location", Location ?? ""), new XAttribute("ScriptSrc", ScriptSrc ?? ""), new XAttribute("Sequence", Sequence));
            Context.Change(store, items => { items.RemoveAll(IsThis); items.Add(element); });
        }

        public void DeleteObject() => Context.Change(store, items => items.RemoveAll(IsThis));

        bool IsThis(XElement element) => (Guid)element.Attribute("Id") == Id;
    }

    public class Feature
    {
        internal Feature(Guid definitionId) { DefinitionId = definitionId; }

        public Guid DefinitionId { get; }
    }

    public class FeatureCollection : ClientObject, IEnumerable<Feature>
    {
        readonly string store;
        List<Feature> items = new List<Feature>();

        internal FeatureCollection(ClientContext context, string store) : base(context) { this.store = store; }

        /// <summary>
        /// Accepts any id and ignores force and scope, whereas SharePoint fails when no feature
        /// definition with that id is installed.
        /// </summary>
        public void Add(Guid featureId, bool force, FeatureDefinitionScope featdefScope) => Context.Change(store, items =>
        {
            if (!items.Any(e => (Guid)e.Attribute("Id") == featureId))
                items.Add(new XElement("feature", new XAttribute("Id", featureId)));
        });

        public void Remove(Guid featureId, bool force) => Context.Change(store, items => items.RemoveAll(e => (Guid)e.Attribute("Id") == featureId));

        public IEnumerator<Feature> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void Refresh() => items = Context.Items(store).Select(e => new Feature((Guid)e.Attribute("Id"))).ToList();
    }
}
