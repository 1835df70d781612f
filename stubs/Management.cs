// Stand-in for System.Management (WMI) on the stand-in Windows host (see WinHost.cs): the provider
// root\MicrosoftIISV2 (IIsWebService CreateNewSite, IIsWebServer Start, ServerBinding, queries over the
// metabase) and Win32_Share (Create, Delete).
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ConnectionOptions
    {
    }

    public class ObjectQuery
    {
        internal string QueryString;

        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class ManagementPath
    {
        internal string Path;

        public ManagementPath(string path)
        {
            Path = path;
        }
    }

    public class ManagementScope
    {
        internal string Server;

        public ManagementScope(string path, ConnectionOptions options)
        {
            Server = path.TrimStart('\\').Split('\\')[0];
        }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            WinHost.Metabase(Server);
            IsConnected = true;
        }
    }

    public class PropertyData
    {
        private ManagementBaseObject owner;
        private string name;

        internal PropertyData(ManagementBaseObject owner, string name)
        {
            this.owner = owner;
            this.name = name;
        }

        public object Value
        {
            get { return owner[name]; }
            set { owner[name] = value; }
        }
    }

    public class PropertyDataCollection
    {
        private ManagementBaseObject owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            this.owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(owner, propertyName); }
        }
    }

    public class ManagementBaseObject
    {
        private Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // A property that was never set gives null in this stub, unlike System.Management,
            // which throws a ManagementException for a name the object does not have.
            get { object value; return values.TryGetValue(propertyName, out value) ? value : null; }
            set { values[propertyName] = value; }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementScope Scope;
        internal string ClassName;
        private string key;

        public ManagementObject(string path) : this(null, new ManagementPath(path), null)
        {
        }

        public ManagementObject(ManagementScope scope, ManagementPath path, object options)
        {
            Scope = scope;
            string[] parts = path.Path.Split(new[] { '=' }, 2);
            ClassName = parts[0];
            key = parts.Length > 1 ? parts[1].Trim('\'') : null;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        /// <summary>
        /// The args array is ignored in this stub. System.Management passes its items as the
        /// method's in-parameters and writes out-parameters back into it.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            return InvokeMethod(methodName, null, null)["ReturnValue"];
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParams, object options)
        {
            ManagementBaseObject outParams = new ManagementBaseObject();
            outParams["ReturnValue"] = Invoke(ClassName.ToLower() + "." + methodName.ToLower(), inParams);
            return outParams;
        }

        private object Invoke(string method, ManagementBaseObject inParams)
        {
            List<string[]> shares = WinHost.Read("shares.txt");
            Metabase metabase;
            switch (method)
            {
                case "win32_share.create":
                    if (shares.Any(s => WinHost.Same(s[0], (string)inParams["Name"]))) return 22u;
                    if (!Directory.Exists((string)inParams["Path"])) return 24u;
                    shares.Add(new[] { (string)inParams["Name"], (string)inParams["Path"], Access((ManagementBaseObject)inParams["Access"]) });
                    WinHost.Write("shares.txt", shares);
                    return 0u;
                case "win32_share.delete":
                    if (shares.RemoveAll(s => WinHost.Same(s[0], key)) == 0) throw new InvalidOperationException("Not found: " + key);
                    WinHost.Write("shares.txt", shares);
                    return 0u;
                case "iiswebservice.createnewsite":
                    metabase = WinHost.Metabase(Scope.Server);
                    string site = "W3SVC/" + inParams["ServerId"];
                    if (metabase.Get(site) != null) throw new InvalidOperationException("Site exists: " + site);
                    MetaNode server = metabase.Add(site, "IIsWebServer");
                    server.Properties["ServerComment"] = (string)inParams["ServerComment"];
                    server.Properties["ServerBindings"] = string.Join(",", ((ManagementBaseObject[])inParams["ServerBindings"])
                        .Select(b => b["IP"] + ":" + b["Port"] + ":" + b["Hostname"]));
                    metabase.Add(site + "/Root", "IIsWebVirtualDir").Properties["Path"] = (string)inParams["PathOfRootVirtualDir"];
                    metabase.Save();
                    return "IIsWebServer='" + site + "'";
                case "iiswebserver.start":
                    metabase = WinHost.Metabase(Scope.Server);
                    metabase.Get(key).Properties["ServerState"] = "2";
                    metabase.Save();
                    return 0u;
            }
            throw new NotSupportedException(method);
        }

        // Who may use a share: the trustee SID and access mask of each ACE; with no descriptor, Everyone may read.
        private static string Access(ManagementBaseObject descriptor)
        {
            if (descriptor == null) return "S-1-1-0:1179817";
            return string.Join(",", ((object[])descriptor["DACL"]).Cast<ManagementBaseObject>()
                .Select(ace => Sid((byte[])((ManagementBaseObject)ace["Trustee"])["SID"]) + ":" + ace["AccessMask"]));
        }

        private static string Sid(byte[] sid)
        {
            return "S-" + sid[0] + "-" + sid[7] + string.Concat(Enumerable.Range(0, sid[1]).Select(i => "-" + BitConverter.ToUInt32(sid, 8 + 4 * i)));
        }

        /// <summary>
        /// Put saves nothing in this stub, unlike System.Management, where it writes the object's
        /// changed properties back through WMI.
        /// </summary>
        public void Put()
        {
        }
    }

    public class ManagementClass : ManagementObject
    {
        /// <summary>
        /// The scope string is ignored, so Scope stays null here. System.Management binds the class
        /// to the named scope.
        /// </summary>
        public ManagementClass(string scope, string path, object options) : base(path)
        {
        }

        public ManagementClass(ManagementScope scope, ManagementPath path, object options) : base(scope, path, options)
        {
        }

        public ManagementObject CreateInstance()
        {
            return new ManagementObject(Scope, new ManagementPath(ClassName), null);
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObjectSearcher
    {
        private ManagementScope scope;
        private ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only the class name after FROM is read. Any WHERE clause is ignored, and every
            // metabase node of that class is returned, unlike System.Management, which evaluates
            // the whole WQL query.
            string className = query.QueryString.Substring(query.QueryString.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase) + 6).Trim();
            ManagementObjectCollection found = new ManagementObjectCollection();
            foreach (MetaNode node in WinHost.Metabase(scope.Server).Nodes.Where(n => WinHost.Same(n.SchemaClass, className)))
            {
                ManagementObject item = new ManagementObject(scope, new ManagementPath(className + "='" + node.Path + "'"), null);
                item["Name"] = node.Path;
                found.Add(item);
            }
            return found;
        }
    }
}
