// Stand-in for the Windows machine that ObnoTixInstaller runs on (see stubs/winhost): its state lives in
// plain files under the folder named by WINHOST_DIR, one row a line, columns separated by tabs:
// metabase.txt (IIS metabase: path, schema class, name=value...), shares.txt (name, path, who may use it),
// services.txt (name, status, program).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace System.Management
{
    internal static class WinHost
    {
        private static string FilePath(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("WINHOST_DIR") ?? "winhost", name);
        }

        internal static List<string[]> Read(string name)
        {
            string path = FilePath(name);
            if (!File.Exists(path)) return new List<string[]>();
            return File.ReadAllLines(path).Where(l => l != "").Select(l => l.Split('\t')).ToList();
        }

        internal static void Write(string name, IEnumerable<string[]> rows)
        {
            File.WriteAllLines(FilePath(name), rows.Select(r => string.Join("\t", r)));
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // The IIS metabase of a server, which must be this machine with its IIS stand-in laid out.
        internal static Metabase Metabase(string server)
        {
            bool local = new[] { "localhost", "127.0.0.1", ".", Environment.MachineName, Dns.GetHostName() }.Any(n => Same(n, server));
            if (!local || !File.Exists(FilePath("metabase.txt")))
                throw new COMException("The RPC server is unavailable: " + server);
            return new Metabase(Read("metabase.txt"));
        }
    }

    internal class MetaNode
    {
        public string Path;
        public string SchemaClass;
        public Dictionary<string, string> Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    internal class Metabase
    {
        internal List<MetaNode> Nodes = new List<MetaNode>();

        internal Metabase(List<string[]> rows)
        {
            foreach (string[] row in rows)
            {
                MetaNode node = Add(row[0], row[1]);
                foreach (string pair in row.Skip(2))
                    node.Properties[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
            }
        }

        internal MetaNode Get(string path)
        {
            return Nodes.Find(n => WinHost.Same(n.Path, path.Trim('/')));
        }

        internal MetaNode Add(string path, string schemaClass)
        {
            MetaNode node = new MetaNode { Path = path.Trim('/'), SchemaClass = schemaClass };
            Nodes.Add(node);
            return node;
        }

        internal IEnumerable<MetaNode> Children(string path)
        {
            return Nodes.Where(n => WinHost.Same(n.Path.Substring(0, Math.Max(0, n.Path.LastIndexOf('/'))), path.Trim('/')));
        }

        internal void Remove(string path)
        {
            MetaNode node = Get(path);
            Nodes.RemoveAll(n => n == node || n.Path.StartsWith(node.Path + "/", StringComparison.OrdinalIgnoreCase));
        }

        internal void Save()
        {
            WinHost.Write("metabase.txt", Nodes.Select(n => new[] { n.Path, n.SchemaClass }.Concat(n.Properties.Select(p => p.Key + "=" + p.Value)).ToArray()));
        }
    }
}
