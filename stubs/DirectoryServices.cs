// Stand-in for System.DirectoryServices on the stand-in Windows host (see WinHost.cs): IIS://<server>/<path>
// entries of the IIS metabase. Changes are held by the entry, its children and properties until
// CommitChanges saves them.
using System.Collections;
using System.Linq;
using System.Management;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private string server;
        private Metabase metabase;
        internal string MetaPath;

        public DirectoryEntry()
        {
        }

        public DirectoryEntry(string path)
        {
            string[] parts = path.Substring("IIS://".Length).Split(new[] { '/' }, 2);
            server = parts[0];
            MetaPath = parts.Length > 1 ? parts[1] : "";
        }

        internal DirectoryEntry(Metabase metabase, string path)
        {
            this.metabase = metabase;
            MetaPath = path;
        }

        internal Metabase Metabase
        {
            get { return metabase ?? (metabase = WinHost.Metabase(server)); }
        }

        internal MetaNode Node
        {
            get
            {
                MetaNode node = Metabase.Get(MetaPath);
                if (node == null) throw new Runtime.InteropServices.COMException("The system cannot find the path specified: " + MetaPath);
                return node;
            }
        }

        public string Name
        {
            get { return Node.Path.Substring(Node.Path.LastIndexOf('/') + 1); }
        }

        public string SchemaClassName
        {
            get { return Node.SchemaClass; }
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(Node); }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        public object Invoke(string methodName, params object[] args)
        {
            if (WinHost.Same(methodName, "Delete"))
                Metabase.Remove(Node.Path + "/" + args[1]);
            else if (WinHost.Same(methodName, "AppCreate"))
            {
                Node.Properties["AppRoot"] = "/LM/" + Node.Path;
                Node.Properties["AppIsolated"] = Convert.ToString(args[0]);
            }
            else
                throw new NotSupportedException(methodName);
            // Invoke gives null here, unlike the framework, which returns the ADSI method's
            // result.
            return null;
        }

        public void CommitChanges()
        {
            Metabase.Save();
        }

        public void RefreshCache()
        {
            metabase = null;
        }

        /// <summary>
        /// Close does nothing in this stub, while the framework class releases the underlying ADSI
        /// object.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        private DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        public IEnumerator GetEnumerator()
        {
            return parent.Metabase.Children(parent.Node.Path).Select(n => new DirectoryEntry(parent.Metabase, n.Path)).ToList().GetEnumerator();
        }

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            return new DirectoryEntry(parent.Metabase, parent.Metabase.Add(parent.Node.Path + "/" + name, schemaClassName).Path);
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            DirectoryEntry entry = new DirectoryEntry(parent.Metabase, parent.Node.Path + "/" + name);
            if (!WinHost.Same(entry.SchemaClassName, schemaClassName))
                throw new Runtime.InteropServices.COMException("No " + schemaClassName + " named " + name);
            return entry;
        }

        public void Remove(DirectoryEntry entry)
        {
            parent.Metabase.Remove(entry.Node.Path);
        }
    }

    public class PropertyCollection
    {
        private MetaNode node;

        internal PropertyCollection(MetaNode node)
        {
            this.node = node;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(node, propertyName); }
        }
    }

    // Each metabase property here holds one value.
    public class PropertyValueCollection
    {
        private MetaNode node;
        private string name;

        internal PropertyValueCollection(MetaNode node, string name)
        {
            this.node = node;
            this.name = name;
        }

        public object Value
        {
            get { string value; return node.Properties.TryGetValue(name, out value) ? value : null; }
            // Stored as a string here, so it reads back as a string, not as the object the
            // framework would keep.
            set { node.Properties[name] = Convert.ToString(value); }
        }

        /// <summary>
        /// The index is ignored here, so any index reaches the one value; the framework throws for
        /// one out of range.
        /// </summary>
        public object this[int index]
        {
            get { return Value; }
            set { Value = value; }
        }
    }
}
