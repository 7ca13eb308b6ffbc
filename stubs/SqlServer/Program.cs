// Stand-in for SQL Server (host): listens where the library's connection string points (127.0.0.1, port 1433 or the
// setting FENNETIX_SQLSERVER_PORT), speaks the part of TDS that System.Data.SqlClient sends and runs each statement
// in PostgreSQL (FENNETIX_PG_CONNECTION). With --create it first makes the database anew from T-SQL files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;

namespace Meldavel.StandIn.SqlServer
{
    public static class Program
    {
        private static string Setting(string name, string defaultValue) { return Environment.GetEnvironmentVariable(name) ?? defaultValue; }

        public static int Main(string[] args)
        {
            string connectionString = Setting("FENNETIX_PG_CONNECTION", "Host=127.0.0.1;Username=fennetix;Password=fennetix;Database=fennetix;Include Error Detail=true");
            int port = int.Parse(Setting("FENNETIX_SQLSERVER_PORT", "1433"));
            if (args.Length > 0 && args[0] == "--create")
            {
                try { Create(connectionString, args.Skip(1)); }
                catch (Exception e) { Console.Error.WriteLine(e.Message + (e.InnerException is TSqlException ? "" : "\n" + e.InnerException)); return 1; }
                if (args.Contains("--exit")) { return 0; }
            }
            Functions(connectionString);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, connectionString)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client, string connectionString)
        {
            TSqlRunner runner = new TSqlRunner(connectionString);
            try
            {
                client.NoDelay = true;
                new TdsSession(client.GetStream(), runner).Run();
            }
            catch (Exception e) { Console.Error.WriteLine("connection ended: " + e.Message); }
            finally { runner.Close(); client.Close(); }
        }

        private static void Functions(string connectionString)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "functions.sql")), connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Creates the database anew and runs the T-SQL files in it, batch by batch (GO lines separate batches).</summary>
        private static void Create(string connectionString, IEnumerable<string> files)
        {
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(connectionString);
            string database = builder.Database;
            builder.Database = "postgres";
            using (NpgsqlConnection connection = new NpgsqlConnection(builder.ConnectionString))
            {
                connection.Open();
                using (NpgsqlCommand command = new NpgsqlCommand("drop database if exists \"" + database + "\" with (force)", connection)) { command.ExecuteNonQuery(); }
                using (NpgsqlCommand command = new NpgsqlCommand("create database \"" + database + "\"", connection)) { command.ExecuteNonQuery(); }
            }
            NpgsqlConnection.ClearAllPools();
            Functions(connectionString);
            TSqlRunner runner = new TSqlRunner(connectionString);
            runner.Open();
            foreach (string file in files.Where(f => f != "--exit"))
            {
                // GO counts as a separator only when it stands alone on its line: a GO with a
                // repeat count, which sqlcmd accepts, is not matched and stays inside the batch.
                foreach (string batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length == 0) { continue; }
                    try { runner.Run(batch, new Dictionary<string, SqlValue>(StringComparer.OrdinalIgnoreCase), r => { }); }
                    catch (Exception e) { throw new Exception(file + ": " + e.Message + "\n" + batch.Trim(), e); }
                }
            }
            // Rows given with their ids leave the identity sequences behind: move each past the largest id.
            runner.Sql(@"do $$ declare c record; begin
                for c in select table_name, column_name from information_schema.columns where is_identity = 'YES' and table_schema = 'public' loop
                    execute format('select setval(pg_get_serial_sequence(%L, %L), coalesce((select max(%I) from %I), 0) + 1, false)', c.table_name, c.column_name, c.column_name, c.table_name);
                end loop; end $$");
            runner.Close();
        }
    }
}
