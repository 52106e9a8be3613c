/*
 * Sets up the environment the tests run against: the solution root, a database emptied and
 * refilled from sample SQL files, direct SQL with positional parameters, and a business context
 * with a readable log. LinkModuleStandIn starts a Python module as a child process, learns its URL
 * from its first line of output, and exposes the batch files and state the module writes in its
 * own folder. FlakyFront sits between a client and a local server and forwards each connection
 * byte for byte, except that a connection whose request head matches a drop text is closed
 * unanswered, once per text. Tests run one at a time because they share the database, static
 * connection state, environment variables and the current folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using logger;
using NetworkLayer.Utilitaires;
using Npgsql;
using RepGestionBase;
using RepGestionSQL;
using sydaZo.Parametrages;
using TemplateObjet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// The database of the environment filled with the example's sample data, and a business
    /// context on it whose log the test can read.
    /// </summary>
    internal static class TestSite
    {
        /// <summary>
        /// Computed once, when the class is first used.
        /// </summary>
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the output folder until one holds Backend.sln; examples and stubs are
            // found relative to it.
            while (!File.Exists(Path.Combine(dir.FullName, "Backend.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// Empties every table, then loads the example's sample file, if one is named.
        /// </summary>
        public static void ResetDatabase(string sample = "prestashop_sample.sql")
        {
            // One dynamic TRUNCATE of every table in the public schema, restarting identities and
            // cascading so that foreign keys do not block it and table order does not matter.
            Sql(@"DO $$ BEGIN EXECUTE (SELECT 'TRUNCATE ' || string_agg(tablename, ', ') || ' RESTART IDENTITY CASCADE' FROM pg_tables WHERE schemaname = 'public'); END $$;");
            // Passing null only empties the database.
            if (sample != null)
                Sql(File.ReadAllText(Path.Combine(Root, "examples", sample)));
        }

        public static long Scalar(string sql, params object[] values)
        {
            // Each call takes its own connection and disposes it together with the command.
            using (var connection = (NpgsqlConnection)new RepConfig().CreatePool().GetConnection(null))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                // Values are bound as p0, p1, … in order, so the SQL refers to them as @p0, @p1.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("p" + i, values[i]);
                // Convert.ToInt64 turns a null result, as with no rows, into 0.
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        public static void Sql(string sql, params object[] values)
        {
            using (var connection = (NpgsqlConnection)new RepConfig().CreatePool().GetConnection(null))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                // Same positional naming as in Scalar.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        public static ContexteMetier Context(StringWriter log)
        {
            // The given writer is wrapped down into the context, so what the code logs can be read
            // back from that StringWriter.
            return new ContexteMetier(new RepConfig(), new ProgressTraitment(new UnifiedTraitment(new ULog(log))));
        }

        /// <summary>
        /// Site 1 of the sample: reference store 10 in country 1, stock of stores 10 and 11.
        /// </summary>
        public static PrestaShopWebSiteConfiguration Configuration(string url, string key = LinkModuleStandIn.Key)
        {
            // Site 1 with reference store 10 in country 1, and stock taken from stores 10 and 11.
            var configuration = new PrestaShopWebSiteConfiguration() { NoSite = 1, NoMagasinRef = 10, NoPaysMagRef = 1, NosMagasinStock = new long[] { 10, 11 } };
            // URL and key go into the specific part of the configuration; the key defaults to the
            // module's Key.
            configuration._SpecificConfig.URL = url;
            configuration._SpecificConfig.APIKey = key;
            return configuration;
        }
    }

    /// <summary>
    /// The stand-in of the shop's link module (stubs/linkapi_module.py) on a free port, with a
    /// store folder of its own.
    /// </summary>
    internal sealed class LinkModuleStandIn : IDisposable
    {
        public const string Key = "secret";
        /// <summary>
        /// A fresh folder name for each instance, so instances never read each other's batches or
        /// state.
        /// </summary>
        public readonly string Store = Path.Combine(Path.GetTempPath(), "linkapi-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        private readonly Process _Process;

        public LinkModuleStandIn(int maxUpload = 4000000, string arguments = null)
        {
            // Port 0 lets the module choose a free port; passing arguments replaces the whole
            // command line, script path included.
            arguments = arguments ?? string.Format("\"{0}\" --port 0 --key {1} --store \"{2}\" --max-upload {3}", Path.Combine(TestSite.Root, "stubs", "linkapi_module.py"), Key, Store, maxUpload);
            _Process = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard error is read and thrown away so that the child cannot block on a full
            // pipe.
            _Process.ErrorDataReceived += (sender, e) => { };
            _Process.BeginErrorReadLine();
            // Blocks until the module prints its first line, which holds the URL it listens on.
            var line = _Process.StandardOutput.ReadLine();
            Url = Regex.Match(line, @"http://[^\s)]+").Value;
        }

        /// <summary>
        /// The batches received, in order, of one kind (warehouse, brand, product, stock, promos).
        /// </summary>
        public List<XElement> Batches(string kind)
        {
            var folder = Path.Combine(Store, "batches");
            // The folder may not exist before any batch arrives; the result is then empty.
            if (!Directory.Exists(folder))
                return new List<XElement>();
            // Files named batch_*_<kind>.xml, ordered by file name, each loaded as its root
            // element.
            return Directory.GetFiles(folder, "batch_*_" + kind + ".xml").OrderBy(f => f).Select(f => XDocument.Load(f).Root).ToList();
        }

        public Dictionary<string, object> State()
        {
            // The JSON object in state.json, read as nested dictionaries, arrays and values.
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(Store, "state.json")));
        }

        public void Dispose()
        {
            // Only a running process is killed; the wait makes sure it is gone before the caller
            // goes on.
            if (!_Process.HasExited)
                _Process.Kill();
            _Process.WaitForExit();
        }
    }

    /// <summary>
    /// A front to a server on 127.0.0.1 that drops, once each, the first connection whose request
    /// head holds one of the given texts, as a network failure would, and passes on the others.
    /// </summary>
    internal sealed class FlakyFront : IDisposable
    {
        /// <summary>
        /// Port 0 on the loopback address, so the system picks a free port.
        /// </summary>
        private readonly TcpListener _Listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Drop texts still waiting; connection threads share this list, so it is only touched
        /// under its lock.
        /// </summary>
        private readonly List<string> _Drops;
        public readonly string Url;

        public FlakyFront(string url, params string[] drops)
        {
            var target = new Uri(url);
            _Drops = drops.ToList();
            _Listener.Start();
            // Same path as the target but on this listener's port, so callers use Url in place of
            // the target URL.
            Url = "http://127.0.0.1:" + ((IPEndPoint)_Listener.LocalEndpoint).Port + target.AbsolutePath;
            // The accept loop runs on a background thread, so it never keeps the process alive.
            new Thread(() =>
            {
                try
                {
                    // The loop ends when Stop in Dispose makes AcceptTcpClient throw a
                    // SocketException, which is swallowed.
                    while (true)
                    {
                        var client = _Listener.AcceptTcpClient();
                        // Each connection is handled on the thread pool, so a slow one does not
                        // hold up accepting.
                        ThreadPool.QueueUserWorkItem(_ => Pass(client, target.Port));
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        private void Pass(TcpClient client, int port)
        {
            using (client)
            {
                var stream = client.GetStream();
                var head = new List<byte>();
                int b;
                // Reads byte by byte until the last four bytes are CR LF CR LF, the end of an HTTP
                // head, or the client closes; any body stays in the stream.
                while ((head.Count < 4 || Encoding.ASCII.GetString(head.Skip(head.Count - 4).ToArray()) != "\r\n\r\n") && (b = stream.ReadByte()) >= 0)
                    head.Add((byte)b);
                var text = Encoding.ASCII.GetString(head.ToArray());
                // RemoveAll takes out every drop text this head contains, so each text drops at
                // most one connection; returning disposes the client with no reply.
                lock (_Drops)
                    if (_Drops.RemoveAll(d => text.Contains(d)) > 0)
                        return;
                using (var server = new TcpClient("127.0.0.1", port))
                {
                    var upstream = server.GetStream();
                    // The head already read is sent first, unchanged, so the server sees the whole
                    // request.
                    upstream.Write(head.ToArray(), 0, head.Count);
                    // Client-to-server copying runs on the thread pool while server-to-client runs
                    // here; errors in the background copy are ignored.
                    ThreadPool.QueueUserWorkItem(_ => { try { stream.CopyTo(upstream); } catch (Exception) { } });
                    // Returns when the server closes its side; leaving the usings then closes both
                    // connections.
                    upstream.CopyTo(stream);
                }
            }
        }

        public void Dispose()
        {
            // Stopping the listener ends the accept loop; connections already being passed on are
            // not closed here.
            _Listener.Stop();
        }
    }
}
