using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Data.Sqlite;

namespace RCFserver
{
    /// <summary>
    /// Starts the radio server on the client port and the policy server on the policy port, and
    /// runs until it is stopped: dotnet run --project src -- [client port] [policy port]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            int clientPort = args.Length > 0 ? Int32.Parse(args[0]) : 4502;
            int policyPort = args.Length > 1 ? Int32.Parse(args[1]) : 943;
            Start(clientPort, policyPort, "rcfserver.db");
            Console.WriteLine("RCFserver: clients on port " + clientPort + ", policy on port " + policyPort + ".");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Opens the database, loads the profile and the devices beside the program, hands them to
        /// RadioJsonDataGenerator and starts both servers.
        /// </summary>
        internal static RadioServer Start(int clientPort, int policyPort, string databaseFile)
        {
            string dir = AppContext.BaseDirectory;
            RCF.Database db = OpenDatabase(databaseFile, Path.Combine(dir, "schema.sql"));
            RalsaRex.Profile profile;
            using (FileStream file = File.OpenRead(Path.Combine(dir, "profile.xml")))
            {
                profile = (RalsaRex.Profile)new XmlSerializer(typeof(RalsaRex.Profile)).Deserialize(file);
            }
            RCF.Radio radio = new RCF.Radio(Path.Combine(dir, "radio.txt"));
            RadioServer server = new RadioServer(db, profile, radio);

            RadioJsonDataGenerator.Profile = profile;
            RadioJsonDataGenerator.Database = db;
            RadioJsonDataGenerator.Server = server;
            RadioJsonDataGenerator.Radio = radio;
            RadioJsonDataGenerator.Amp = LoadDevice(Path.Combine(dir, "amp.txt"));
            RadioJsonDataGenerator.Rotator = LoadDevice(Path.Combine(dir, "rotator.txt"));
            RadioJsonDataGenerator.Switch = LoadDevice(Path.Combine(dir, "switch.txt"));
            RadioJsonDataGenerator.Tuner = LoadDevice(Path.Combine(dir, "tuner.txt"));

            PolicyServer policy = new PolicyServer(false);
            policy.Error += (sender, e) => Console.WriteLine(sender);
            policy.DataRecv += (sender, e) => Console.WriteLine(sender);
            policy.DataSent += (sender, e) => Console.WriteLine(sender);
            policy.FloodAttempt += (sender, e) => Console.WriteLine("Policy flood attempt from " + sender + ".");
            if (!policy.Start(policyPort, null)) Console.WriteLine("Policy server could not listen on port " + policyPort + ".");

            server.Start(clientPort);
            return server;
        }

        /// <summary>
        /// A new database file gets its tables from the schema file.
        /// </summary>
        internal static RCF.Database OpenDatabase(string databaseFile, string schemaFile)
        {
            if (!File.Exists(databaseFile))
            {
                using (SqliteConnection connection = new SqliteConnection("Data Source=" + databaseFile))
                {
                    connection.Open();
                    SqliteCommand create = connection.CreateCommand();
                    create.CommandText = File.ReadAllText(schemaFile);
                    create.ExecuteNonQuery();
                }
            }
            return new RCF.Database(databaseFile);
        }

        private static RCF.Radio LoadDevice(string stateFile)
        {
            return File.Exists(stateFile) ? new RCF.Radio(stateFile) : null;
        }
    }
}
