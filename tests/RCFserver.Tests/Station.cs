using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

// Auth, Protocol and the servers share static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RCFserver.Tests
{
    /// <summary>
    /// A station as the start builds it: a new database file from the shipped schema, a profile,
    /// the stand-in radio and a RadioServer.
    /// </summary>
    public class Station
    {
        public string DatabaseFile = Path.Combine(Path.GetTempPath(), "rcf-" + Guid.NewGuid().ToString("N") + ".db");
        public RCF.Database Db;
        public RalsaRex.Profile Profile = new RalsaRex.Profile();
        public RCF.Radio Radio = new RCF.Radio(Path.Combine(AppContext.BaseDirectory, "radio.txt"));
        public RadioServer Server;

        public Station()
        {
            Db = Program.OpenDatabase(DatabaseFile, Path.Combine(AppContext.BaseDirectory, "schema.sql"));
            Server = new RadioServer(Db, Profile, Radio);
            Protocol.ExtraOtherSecurity = null;
        }

        public void Sql(string sql)
        {
            Sql(DatabaseFile, sql);
        }

        public static void Sql(string databaseFile, string sql)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + databaseFile))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        public RadioClient Join(string name)
        {
            RadioClient client = new RadioClient(null, null);
            client.Name = name;
            client.IPAddress = "127.0.0.2";
            Server.AddClient(client);
            return client;
        }

        /// <summary>
        /// The refusal's message, or null when the command is allowed.
        /// </summary>
        public string Check(RadioClient client, string command)
        {
            string message;
            return Auth.CanUseCommand(Db, Profile, Server, Server.clients, client, command, out message) ? null : message;
        }
    }
}
