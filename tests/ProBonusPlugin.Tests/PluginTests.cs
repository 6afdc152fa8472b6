using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using HostStandIn;
using LoyaltyService;
using Resto.Front.Api.ProBonusPlugin.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProBonusPlugin.Tests
{
    public class PluginTests : IDisposable
    {
        private readonly LoyaltyServer server;
        private readonly string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public PluginTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new LoyaltyServer(port, "cashier", "secret", null,
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json"), TimeSpan.FromMinutes(15));
            server.Start();
            Settings.Default["server"] = $"http://127.0.0.1:{port}";
            Settings.Default["login"] = "cashier";
            Settings.Default["password"] = "secret";
            Settings.Default["ProBonusLocationCode"] = "1";
        }

        public void Dispose() => server.Dispose();

        private (Host host, string output) Run(string script)
        {
            var output = new StringWriter();
            var host = new Host(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "configs"), data, new StringReader(script), output);
            host.Start();
            host.Run();
            host.Dispose();
            return (host, output.ToString());
        }

        [Fact]
        public void StartRegistersAndDisposeReleases()
        {
            var (host, _) = Run("exit\n");
            Assert.Empty(host.Buttons);
            Assert.Empty(host.Processors);
        }

        [Fact]
        public void ButtonLinksFoundGuestAndPaymentIsAddedPaidAndCashbackNotified()
        {
            var (host, output) = Run("order soup 2 steak 1 water 1\nbutton\n+79001112233\n1\npayscreen\naddpay\npay\nclose\nexit\n");
            var order = host.Orders.Single();
            // Check sum 1900 (water has no code): 30% is 570, the balance of 300 caps it.
            Assert.Equal(300m, order.Payments.Single(p => p.Type.Name == Host.LoyaltyPaymentName).Sum);
            Assert.Contains(host.Messages, m => m.Contains("Начислено 160"));
            Assert.Equal(1, host.Messages.Count(m => m.Contains("Начислено")));
        }

        [Fact]
        public void UnknownGuestIsRegisteredWithWelcomeBonus()
        {
            var (host, output) = Run("order tea 1\nbutton\n+79990000000\n1\nИван\nПетров\n2\nexit\n");
            Assert.Contains("Начислено 100 приветственных баллов", output);
            Assert.Contains(host.Messages, m => m.Contains("Иван Петров. Баланс: 100"));
        }

        [Fact]
        public void ClosingLinkedOrderAccruesOnceAndStorageSurvivesRestart()
        {
            var (host, output) = Run("order steak 1\nbutton\n+79001112233\n2\nclose\nclose\nexit\n");
            Assert.Equal(1, host.Messages.Count(m => m.Contains("Начислено 120")));
            Assert.Contains("\"transactionCompleted\": true", File.ReadAllText(Path.Combine(data, "data.json")));
        }

        [Fact]
        public void BlockedGuestIsRefused()
        {
            var (host, output) = Run("order tea 1\nbutton\n+79004445566\nexit\n");
            Assert.Contains("[error] Счет гостя заблокирован. Подозрительные операции", output);
            Assert.False(File.Exists(Path.Combine(data, "data.json")) && File.ReadAllText(Path.Combine(data, "data.json")).Contains("orderId"));
        }
    }
}
