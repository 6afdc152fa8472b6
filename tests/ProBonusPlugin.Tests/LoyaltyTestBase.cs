using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using HostStandIn;
using LoyaltyService;
using Resto.Front.Api.ProBonusPlugin.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProBonusPlugin.Tests
{
    /// <summary>
    /// Starts the loyalty service replacement on a free port, points the plug-in's settings at it
    /// and runs the host stand-in on scripted input, with a data directory of each test's own.
    /// </summary>
    public abstract class LoyaltyTestBase : IDisposable
    {
        /// <summary>
        /// Disposed in Dispose; tests that need a second service start one themselves with
        /// StartServer.
        /// </summary>
        protected readonly LoyaltyServer server;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a unique directory and stored
        /// data or logs never leak between tests.
        /// </summary>
        protected readonly string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Settings.Default is process-wide and tests overwrite entries such as server, password
        /// and api_key, so every value is reset here; Dispose does not restore them.
        /// </summary>
        protected LoyaltyTestBase()
        {
            server = StartServer(TimeSpan.FromMinutes(15), true, out var port);
            Settings.Default["server"] = $"http://127.0.0.1:{port}";
            Settings.Default["login"] = "cashier";
            Settings.Default["password"] = "secret";
            Settings.Default["api_key"] = "";
            Settings.Default["ProBonusLocationCode"] = "1";
            Settings.Default["CodeMapperFilePath"] = "CodeMapper.json";
            Settings.Default["BonusMaxPercent"] = 30;
            Settings.Default["CashbackPercent"] = 10;
        }

        public virtual void Dispose() => server.Dispose();

        /// <summary>
        /// Binding to port 0 makes the OS choose an unused port, which is read back and released at
        /// once for the caller to bind.
        /// </summary>
        protected static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        protected static LoyaltyServer StartServer(TimeSpan tokenLifetime, bool seeded, out int port)
        {
            port = FreePort();
            // With seeded false the service starts with no accounts, which the accrual-failure
            // test relies on.
            var started = new LoyaltyServer(port, "cashier", "secret", null,
                seeded ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json") : null, tokenLifetime);
            started.Start();
            return started;
        }

        /// <summary>
        /// Creates and starts the host with the plug-in, leaving the script to be run.
        /// </summary>
        protected Host StartHost(string script, StringWriter output)
        {
            // The script is fed to the host as its input; output collects everything the host
            // prints.
            var host = new Host(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configs"), data, new StringReader(script), output);
            host.Start();
            return host;
        }

        /// <summary>
        /// Runs the whole script to its end, then disposes the host; the returned host can still be
        /// inspected for orders and messages.
        /// </summary>
        protected (Host host, string output) Run(string script)
        {
            var output = new StringWriter();
            var host = StartHost(script, output);
            host.Run();
            host.Dispose();
            return (host, output.ToString());
        }

        protected string Log() => File.ReadAllText(Path.Combine(data, "plugin.log"));
    }
}
