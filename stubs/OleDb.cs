// Stand-in for System.Data.OleDb's Jet provider on the stand-in Windows host: the SQL goes on to SQLite
// (Mono.Data.Sqlite) on the connection string's Data Source file, which must exist, as Jet requires.
// These types hide System.Data's in this assembly (warning CS0436).
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        private string file;
        internal SqliteConnection Sqlite;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            file = ((string)builder["Data Source"]).Replace('\\', '/');
            Sqlite = new SqliteConnection("Data Source=" + file);
        }

        public void Open()
        {
            if (!File.Exists(file)) throw new FileNotFoundException("Could not find file '" + file + "'.");
            Sqlite.Open();
        }

        public void Close()
        {
            Sqlite.Close();
        }

        public void Dispose()
        {
            Sqlite.Dispose();
        }
    }

    public class OleDbCommand
    {
        public OleDbConnection Connection { get; set; }
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = Connection.Sqlite.CreateCommand())
            {
                command.CommandText = CommandText;
                return command.ExecuteNonQuery();
            }
        }
    }
}
