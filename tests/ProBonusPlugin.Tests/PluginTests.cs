/*
 * Runs the plug-in inside the scripted host and checks guest linking, bonus payments, accrual on
 * close, registration and mapping of menu items to loyalty codes. Scripts are newline-separated
 * host commands and answers to prompts: after "button" a phone number is typed, and for a found
 * guest "1" chooses to redeem bonus while "2" does not. Results are read from the host's orders,
 * messages and printed output, from the plug-in's Storage and from data.json and plugin.log.
 * Storage is null once the host is disposed, so tests that inspect it read it before calling
 * Dispose.
 */
using System;
using System.IO;
using System.Linq;
using HostStandIn;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.ProBonusPlugin.Helpers;
using Resto.Front.Api.ProBonusPlugin.Properties;
using Xunit;
using Plugin = Resto.Front.Api.ProBonusPlugin.ProBonusPlugin;

namespace ProBonusPlugin.Tests
{
    public class PluginTests : LoyaltyTestBase
    {
        [Fact]
        public void StartRegistersAndDisposeReleases()
        {
            var host = StartHost("exit\n", new StringWriter());
            // Start registers one button and one payment processor keyed to the loyalty payment
            // type; Dispose must remove both.
            Assert.Contains("ProBonus", host.Buttons.Keys);
            Assert.Equal(Host.LoyaltyPaymentName, host.Processors.Single().PaymentSystemKey);
            host.Dispose();
            Assert.Empty(host.Buttons);
            Assert.Empty(host.Processors);
            Assert.Null(Plugin.Storage);
        }

        [Fact]
        public void ButtonLinksFoundGuestAndPaymentIsAddedPaidAndCashbackNotified()
        {
            // Menu prices implied by these tests: soup 350, tea 150, steak 1200.
            var (host, output) = Run("order soup 2 steak 1 water 1\nbutton\n+79001112233\n1\npayscreen\naddpay\npay\nclose\nexit\n");
            var order = host.Orders.Single();
            // Check sum 1900 (water has no code): 30% is 570, the balance of 300 caps it.
            Assert.Equal(300m, order.Payments.Single(p => p.Type.Name == Host.LoyaltyPaymentName).Sum);
            // The expected 160 equals the 10% CashbackPercent of the 1600 left after the 300
            // bonus.
            Assert.Contains(host.Messages, m => m.Contains("Начислено 160"));
            // Paying and closing must not each send an accrual: exactly one message is expected.
            Assert.Equal(1, host.Messages.Count(m => m.Contains("Начислено")));
        }

        [Fact]
        public void PaymentScreenAddsBonusCappedByPercentOnlyWhenRedeemIsChosen()
        {
            var (host, _) = Run("order tea 1\nbutton\n+79001112233\n1\npayscreen\norder tea 1\nbutton\n+79001112233\n2\npayscreen\nexit\n");
            // 30% of 150 is 45, below the balance of 300.
            Assert.Equal(45m, host.Orders[0].Payments.Single().Sum);
            Assert.Empty(host.Orders[1].Payments);
        }

        [Fact]
        public void WeighedAndEmptyLinesCountBySumAndAmount()
        {
            var (host, output) = Run("order soup 0.6 tea 0\nbutton\n+79001112233\n1\npayscreen\nexit\n");
            // 0.6 of 350 is 210 and the empty tea line adds nothing: 30% of 210 is 63.
            Assert.Equal(63m, host.Current.Payments.Single().Sum);
            // The amount available is also printed to the cashier with two decimals.
            Assert.Contains("Доступно к списанию: 63.00", output);
        }

        [Fact]
        public void BonusPaymentWithNoWorkedOutSumIsRefused()
        {
            // Answer "2" links the guest without working out a bonus sum, which the direct payment
            // call below relies on.
            var host = StartHost("order tea 1\nbutton\n+79001112233\n2\nexit\n", new StringWriter());
            host.Run();
            var type = host.PaymentTypes.Single(t => t.Name == Host.LoyaltyPaymentName);
            // Adding a bonus payment of 10 by hand, with no worked-out sum, must fail with
            // PaymentActionFailedException.
            Assert.Throws<PaymentActionFailedException>(() => host.Processors.Single()
                .OnPaymentAdded(host.Current, new PaymentItem(type, 10), null, host, null, host, null));
            host.Dispose();
        }

        [Fact]
        public void UnknownGuestIsRegisteredWithWelcomeBonus()
        {
            // After an unknown phone, "1" agrees to register, the two names follow, and "2"
            // declines to redeem.
            var (host, output) = Run("order tea 1\nbutton\n+79990000000\n1\nИван\nПетров\n2\nexit\n");
            Assert.Contains("Начислено 100 приветственных баллов", output);
            Assert.Contains(host.Messages, m => m.Contains("Иван Петров. Баланс: 100"));
        }

        [Fact]
        public void TakenPhoneOnRegistrationRetriesTheLookup()
        {
            var output = new StringWriter();
            // The script stops at "exit"; the remaining names and "1" are left to answer the
            // prompts of RegisterGuest below.
            var host = StartHost("order tea 1\nexit\nАнна\nИванова\n1\n", output);
            host.Run();
            Plugin.RegisterGuest("+79001112233", host.Current, host, host);
            Assert.Contains("Гость с таким телефоном уже зарегистрирован", output.ToString());
            // After the service reports the phone as taken, the lookup is repeated and links
            // seeded account 1 with its balance of 300.
            Assert.Equal(1, Plugin.Storage.GetData(host.Current.Id).account.id);
            Assert.Contains(host.Messages, m => m.Contains("Анна Иванова. Баланс: 300"));
            host.Dispose();
        }

        [Fact]
        public void ClosingLinkedOrderAccruesOnceAndStorageSurvivesRestart()
        {
            // Steak is 1200 and nothing is redeemed, so 10% gives 120; the second close must not
            // accrue again.
            var (host, _) = Run("order steak 1\nbutton\n+79001112233\n2\nclose\nclose\nexit\n");
            Assert.Equal(1, host.Messages.Count(m => m.Contains("Начислено 120")));

            // A new host on the same data directory loads the saved storage; it is read before
            // Dispose clears it.
            var restarted = StartHost("exit\n", new StringWriter());
            var stored = Plugin.Storage.GetData(host.Current.Id);
            restarted.Dispose();
            Assert.Equal(1, stored.account.id);
            Assert.True(stored.transactionCompleted);
        }

        [Fact]
        public void AccrualForAnAccountTheServiceDoesNotKnowIsMarkedFailed()
        {
            // The first Run stops at the first "exit" with the guest linked; the second Run
            // resumes at "close".
            var host = StartHost("order steak 1\nbutton\n+79001112233\n2\nexit\nclose\nexit\n", new StringWriter());
            host.Run();
            // The unseeded service has no account 1, so the accrual on close fails.
            using (var empty = StartServer(TimeSpan.FromMinutes(15), false, out var port))
            {
                Settings.Default["server"] = $"http://127.0.0.1:{port}";
                host.Run();
            }

            var stored = Plugin.Storage.GetData(host.Current.Id);
            host.Dispose();
            Assert.True(stored.accrualFailed);
            Assert.False(stored.transactionCompleted);
            Assert.DoesNotContain(host.Messages, m => m.Contains("Начислено"));
        }

        [Fact]
        public void BlockedDraftUnknownAndEmptyPhonesLinkNothing()
        {
            // Phones in turn: a blocked account, a draft account, an unknown guest not registered
            // ("2"), and an empty number "+"; addpay is then cancelled.
            var (host, output) = Run("order tea 1\nbutton\n+79004445566\nbutton\n+79007778899\nbutton\n+79995550000\n2\nbutton\n+\naddpay\n\nexit\n");
            Assert.Contains("[error] Счет гостя заблокирован. Подозрительные операции", output);
            Assert.Contains("Мария Сидорова. Счет в статусе черновика.", output);
            Assert.Contains("Гость не найден. Зарегистрировать?", output);
            Assert.Contains("[error] value_error: номер телефона пустой", output);
            Assert.Contains("PaymentActionCancelledException", output);
            // None of the lookups linked the order, so its id never reaches data.json.
            Assert.DoesNotContain(host.Current.Id.ToString(), File.ReadAllText(Path.Combine(data, "data.json")));
        }

        [Fact]
        public void EmptyLocationCodeIsRefusedBeforeTheLookup()
        {
            Settings.Default["ProBonusLocationCode"] = "";
            var (_, output) = Run("order tea 1\nbutton\n+79001112233\nexit\n");
            Assert.Contains("[error] ProBonusLocationCode не задан или не является числом", output);
            // The check happens before any request, so the log shows no find_by_phone call.
            Assert.DoesNotContain("find_by_phone", Log());
        }

        [Fact]
        public void BonusPaymentTrimsOtherPaymentsToTheOrderSum()
        {
            var (host, _) = Run("order tea 1\ncash 30\ncash 150\nbutton\n+79001112233\n2\naddpay\nexit\n");
            // The bonus of 45 overpays 180 of cash by 75: the 30 is deleted, the 150 becomes 105.
            var payments = host.Current.Payments;
            Assert.Equal(2, payments.Count);
            Assert.Equal(105m, payments.Single(p => p.Type.Name != Host.LoyaltyPaymentName).Sum);
            Assert.Equal(45m, payments.Single(p => p.Type.Name == Host.LoyaltyPaymentName).Sum);
        }

        [Fact]
        public void CodeMapperKeepsTheLastCodeOfAProductAndSkipsBadEntries()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, "{\"mappings\":["
                + "{\"iikoGuid\":\"0b7a1c1e-0000-4000-8000-000000000001\",\"proBonusCode\":\"101\"},"
                + "{\"iikoGuid\":\"0b7a1c1e-0000-4000-8000-000000000001\",\"proBonusCode\":\"111\"},"
                + "{\"iikoGuid\":\"0b7a1c1e-0000-4000-8000-000000000002\",\"proBonusCode\":\" \"},"
                + "{\"iikoGuid\":\"not a guid\",\"proBonusCode\":\"999\"},"
                + "{\"iikoGuid\":\"0b7a1c1e-0000-4000-8000-000000000003\",\"proBonusCode\":\"301\"}]}");
            Settings.Default["CodeMapperFilePath"] = file;
            var mapper = new CodeMapper();
            // Soup's id appears twice; the later code 111 wins over 101.
            Assert.Equal("111", mapper.Convert(Host.Menu["soup"].Id));
            // Steak's entry has a blank code and is skipped, so it has no mapping.
            Assert.Null(mapper.Convert(Host.Menu["steak"].Id));
            // The entry with an unparsable guid is skipped without stopping the entries after it.
            Assert.Equal("301", mapper.Convert(Host.Menu["tea"].Id));

            Settings.Default["CodeMapperFilePath"] = file + ".missing";
            // A missing mapping file yields an empty mapper instead of an exception.
            Assert.Null(new CodeMapper().Convert(Host.Menu["tea"].Id));
        }
    }
}
