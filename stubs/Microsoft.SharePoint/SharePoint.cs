// A stand-in for SharePoint's server object model, which cannot run here: a plain in-memory site
// collection with only the members that the feature receiver and the example call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint
{
    public enum SPFileLevel { Checkout, Draft, Published }

    public enum SPCheckinType { MajorCheckIn }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
    }

    public class SPFeature
    {
        // The web that a web-scoped feature is activated on.
        public object Parent { get; set; }
    }

    public class SPSite
    {
        /// <summary>
        /// Real SharePoint opens a site collection from a URL or ID. This stub takes neither and
        /// starts with no webs, which BuildSite then adds.
        /// </summary>
        public SPSite()
        {
            AllWebs = new SPWebCollection(this);
        }

        /// <summary>
        /// Each web is one shared object here, while real SharePoint hands out a new SPWeb on each
        /// access, which the caller must dispose.
        /// </summary>
        public SPWebCollection AllWebs { get; }
    }

    // Every web of a site collection, the root web (the first added) first.
    public class SPWebCollection : IEnumerable<SPWeb>
    {
        private readonly SPSite site;
        private readonly List<SPWeb> webs = new List<SPWeb>();

        internal SPWebCollection(SPSite site)
        {
            this.site = site;
        }

        public SPWeb Add(string serverRelativeUrl, int webTemplateId)
        {
            SPWeb web = new SPWeb(site, serverRelativeUrl, webTemplateId);
            webs.Add(web);
            return web;
        }

        public IEnumerator<SPWeb> GetEnumerator() { return webs.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPWeb : IDisposable
    {
        internal SPWeb(SPSite site, string serverRelativeUrl, int webTemplateId)
        {
            Site = site;
            ServerRelativeUrl = serverRelativeUrl;
            WebTemplateId = webTemplateId;
            Lists = new SPListCollection(this);
        }

        public SPSite Site { get; }
        public string ServerRelativeUrl { get; }
        public int WebTemplateId { get; }
        public bool IsRootWeb { get { return Site.AllWebs.First() == this; } }
        public string MasterUrl { get; set; }
        public string CustomMasterUrl { get; set; }
        public SPListCollection Lists { get; }

        internal string UrlWithSlash
        {
            get { return ServerRelativeUrl.EndsWith("/") ? ServerRelativeUrl : ServerRelativeUrl + "/"; }
        }

        // Takes a server-relative URL or one relative to this web.
        public SPFile GetFile(string url)
        {
            if (!url.StartsWith("/")) { url = UrlWithSlash + url; }
            SPFile file = Lists.SelectMany(list => list.items).Select(item => item.File).FirstOrDefault(f => f.Url == url);
            return file ?? new SPFile(null, url, SPFileLevel.Checkout);
        }

        // In memory every change is kept at once.
        public void Update() { }

        /// <summary>
        /// This does nothing here, whereas the real SPWeb frees the resources it holds when it is
        /// disposed.
        /// </summary>
        public void Dispose() { }
    }

    public class SPListCollection : IEnumerable<SPList>
    {
        private readonly SPWeb web;
        internal readonly List<SPList> lists = new List<SPList>();

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        /// <summary>
        /// A missing title throws InvalidOperationException from First here, where real SharePoint
        /// throws ArgumentException.
        /// </summary>
        public SPList this[string title] { get { return lists.First(list => list.Title == title); } }

        // Adds a document library whose folder is url, relative to the web.
        public SPDocumentLibrary Add(string title, string url)
        {
            SPDocumentLibrary library = new SPDocumentLibrary(web, title, url);
            lists.Add(library);
            return library;
        }

        public IEnumerator<SPList> GetEnumerator() { return lists.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPList
    {
        internal readonly List<SPListItem> items = new List<SPListItem>();

        internal SPList(SPWeb web, string title)
        {
            Web = web;
            Title = title;
        }

        internal SPWeb Web { get; }
        public string Title { get; }
        public IEnumerable<SPListItem> Items { get { return items; } }

        public void Delete()
        {
            Web.Lists.lists.Remove(this);
        }
    }

    // A list that holds files, one item each.
    public class SPDocumentLibrary : SPList
    {
        private readonly string url;

        internal SPDocumentLibrary(SPWeb web, string title, string url) : base(web, title)
        {
            this.url = url;
        }

        public bool EnableModeration { get; set; }

        public SPFile Add(string name, SPFileLevel level)
        {
            SPFile file = new SPFile(this, Web.UrlWithSlash + url + "/" + name, level);
            items.Add(new SPListItem(url + "/" + name, file));
            return file;
        }
    }

    public class SPListItem
    {
        internal SPListItem(string url, SPFile file)
        {
            Url = url;
            File = file;
        }

        // Relative to the item's web.
        public string Url { get; }
        internal SPFile File { get; }
    }

    public class SPFile
    {
        private SPFileLevel level;

        internal SPFile(SPDocumentLibrary library, string url, SPFileLevel level)
        {
            DocumentLibrary = library;
            Url = url;
            this.level = level;
        }

        internal string Url { get; }
        public SPDocumentLibrary DocumentLibrary { get; }
        public bool Exists { get { return DocumentLibrary != null; } }
        public SPFileLevel Level { get { return Exists ? level : throw new FileNotFoundException(Url); } }

        /// <summary>
        /// The comment and check-in type are ignored here, unlike SharePoint, which records the
        /// comment with the file's version.
        /// </summary>
        public void CheckIn(string comment, SPCheckinType checkinType)
        {
            if (level == SPFileLevel.Checkout)
            {
                level = DocumentLibrary.EnableModeration ? SPFileLevel.Draft : SPFileLevel.Published;
            }
        }

        // Where the library needs approval, a draft stays a draft awaiting it.
        public void Publish(string comment)
        {
            if (level == SPFileLevel.Draft && !DocumentLibrary.EnableModeration) { level = SPFileLevel.Published; }
        }

        public void Approve(string comment)
        {
            if (!DocumentLibrary.EnableModeration)
            {
                throw new InvalidOperationException("The library of " + Url + " needs no approval.");
            }
            level = SPFileLevel.Published;
        }

        public void Delete()
        {
            if (DocumentLibrary.Web.Site.AllWebs.Any(web => web.MasterUrl == Url || web.CustomMasterUrl == Url))
            {
                throw new InvalidOperationException(Url + " is in use as a master page.");
            }
            DocumentLibrary.items.RemoveAll(item => item.File == this);
        }
    }
}

namespace Microsoft.SharePoint.Security
{
    // Only so that the receiver's using line resolves.
    internal static class Marker { }
}
