// Part of the stand-in for Microsoft.SharePoint.Client (see ClientContext.cs): the objects that
// Load fills. Each one knows its web and its address below that web's /_api/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Microsoft.SharePoint.Client
{
    public abstract class ClientObject
    {
        internal ClientObject(Web web, string path)
        {
            Web = web ?? (Web)this;
            Path = path;
        }

        internal Web Web { get; private set; }
        internal ClientContext Context { get { return Web.WebContext; } }
        internal string Path { get; private set; }

        internal abstract void Fill(object data);

        internal static string Query(string name, string value)
        {
            return name + "=" + Uri.EscapeDataString(value);
        }
    }

    /// <summary>
    /// Makes an item of each entry of the answer with create, then fills it from that entry.
    /// </summary>
    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject
    {
        private readonly Func<IDictionary<string, object>, T> m_create;
        private List<T> m_items = new List<T>();

        internal ClientObjectCollection(Web web, string path, Func<IDictionary<string, object>, T> create)
            : base(web, path)
        {
            m_create = create;
        }

        internal override void Fill(object data)
        {
            m_items = ((object[])data).Cast<IDictionary<string, object>>().Select(values =>
            {
                T item = m_create(values);
                item.Fill(values);
                return item;
            }).ToList();
        }

        public IEnumerator<T> GetEnumerator() { return m_items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>
    /// This stub has no members, unlike the library's CamlQuery, which carries ViewXml and a folder
    /// URL.
    /// </summary>
    public class CamlQuery { }

    public class SubwebQuery { }

    public class Web : ClientObject
    {
        internal Web(ClientContext context, string url) : base(null, "web")
        {
            WebContext = context;
            Url = url;
            Lists = new ListCollection(this);
        }

        internal ClientContext WebContext { get; private set; }
        internal string Url { get; private set; }
        /// <summary>
        /// This reads null until Fill runs, unlike the library, which throws when a property that
        /// was not loaded is read.
        /// </summary>
        public string Title { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public ListCollection Lists { get; private set; }

        internal override void Fill(object data)
        {
            IDictionary<string, object> values = (IDictionary<string, object>)data;
            Title = (string)values["Title"];
            ServerRelativeUrl = (string)values["ServerRelativeUrl"];
        }

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            return new Folder(this, serverRelativeUrl);
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(this, serverRelativeUrl);
        }

        /// <summary>
        /// The query is ignored in this stub, unlike the library, where SubwebQuery's filters
        /// narrow the subwebs returned.
        /// </summary>
        public WebCollection GetSubwebsForCurrentUser(SubwebQuery query)
        {
            return new WebCollection(this);
        }
    }

    public class WebCollection : ClientObjectCollection<Web>
    {
        internal WebCollection(Web web) : base(web, "webs",
            values => new Web(web.Context, new Uri(new Uri(web.Context.Url), (string)values["ServerRelativeUrl"]).AbsoluteUri))
        { }
    }

    public class List : ClientObject
    {
        internal List(Web web, string title) : base(web, Query("list", title))
        {
            Title = title;
        }

        public string Title { get; private set; }
        public int BaseTemplate { get; private set; }
        public bool EnableVersioning { get; private set; }
        public bool EnableMinorVersions { get; private set; }
        public Folder RootFolder { get; private set; }

        internal override void Fill(object data)
        {
            IDictionary<string, object> values = (IDictionary<string, object>)data;
            Title = (string)values["Title"];
            BaseTemplate = (int)values["BaseTemplate"];
            EnableVersioning = (bool)values["EnableVersioning"];
            EnableMinorVersions = (bool)values["EnableMinorVersions"];
            RootFolder = new Folder(Web, (string)values["RootFolder"]);
        }

        /// <summary>
        /// The query is ignored in this stub, so every item the server lists for this list comes
        /// back, unlike the library, where the CamlQuery's ViewXml selects the items.
        /// </summary>
        public ListItemCollection GetItems(CamlQuery query)
        {
            return new ListItemCollection(Web, Query("items?list", Title));
        }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        internal ListCollection(Web web) : base(web, "lists", values => new List(web, (string)values["Title"]))
        { }

        public List GetByTitle(string title)
        {
            return new List(Web, title);
        }
    }

    public class ListItem : ClientObject
    {
        internal ListItem(Web web) : base(web, null) { }

        public FileSystemObjectType FileSystemObjectType { get; private set; }
        public Dictionary<string, object> FieldValues { get; private set; }

        internal override void Fill(object data)
        {
            FieldValues = new Dictionary<string, object>((IDictionary<string, object>)data);
            FileSystemObjectType = (FileSystemObjectType)(int)FieldValues["FileSystemObjectType"];
        }
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        internal ListItemCollection(Web web, string path) : base(web, path, values => new ListItem(web))
        { }
    }

    public class Folder : ClientObject
    {
        internal Folder(Web web, string url) : base(web, Query("folder?url", url))
        {
            Files = new ClientObjectCollection<File>(web, Query("files?url", url), values => new File(web, (string)values["ServerRelativeUrl"]));
            Folders = new ClientObjectCollection<Folder>(web, Query("folders?url", url), values => new Folder(web, (string)values["ServerRelativeUrl"]));
        }

        public string Name { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public ClientObjectCollection<File> Files { get; private set; }
        public ClientObjectCollection<Folder> Folders { get; private set; }

        internal override void Fill(object data)
        {
            IDictionary<string, object> values = (IDictionary<string, object>)data;
            Name = (string)values["Name"];
            ServerRelativeUrl = (string)values["ServerRelativeUrl"];
        }
    }

    public class FileInformation
    {
        public Stream Stream { get; internal set; }
    }

    public class File : ClientObject
    {
        private readonly string m_url;

        internal File(Web web, string url) : base(web, Query("file?url", url))
        {
            m_url = url;
        }

        public string Name { get; private set; }
        public int MinorVersion { get; private set; }

        internal override void Fill(object data)
        {
            IDictionary<string, object> values = (IDictionary<string, object>)data;
            Name = (string)values["Name"];
            MinorVersion = (int)values["MinorVersion"];
        }

        public void CheckOut()
        {
            Context.Post(Web, Query("checkout?url", m_url));
        }

        public void CheckIn(string comment, CheckinType checkInType)
        {
            Context.Post(Web, Query("checkin?url", m_url) + "&" + Query("comment", comment) + "&type=" + (int)checkInType);
        }

        /// <summary>
        /// overwriteIfExists is ignored in this stub and the PUT is sent the same way either way,
        /// unlike the library, which tells the server whether an existing file may be replaced.
        /// </summary>
        public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists)
        {
            HttpWebRequest request = context.CreateRequest(new Uri(new Uri(context.Url), serverRelativeUrl).AbsoluteUri);
            request.Method = "PUT";
            using (Stream body = request.GetRequestStream())
            {
                stream.CopyTo(body);
            }
            request.GetResponse().Close();
        }

        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            HttpWebRequest request = context.CreateRequest(new Uri(new Uri(context.Url), serverRelativeUrl).AbsoluteUri);
            return new FileInformation { Stream = request.GetResponse().GetResponseStream() };
        }
    }
}
