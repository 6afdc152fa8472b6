/*
 * Exercises the plug-in's PaymentApi against the seeded loyalty service. It covers login and
 * refresh, account lookup and creation, registering and returning a check, local validation, the
 * formatting of error bodies, masking of secrets in the log and token renewal. Each call reports
 * failure through an error string and a status code in its out parameters rather than by throwing.
 * One test swaps in a bare HttpListener that answers HTML, to check that non-JSON replies turn
 * into errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Resto.Front.Api.ProBonusPlugin;
using Resto.Front.Api.ProBonusPlugin.Models;
using Resto.Front.Api.ProBonusPlugin.Properties;
using Xunit;

namespace ProBonusPlugin.Tests
{
    public class PaymentApiTests : LoyaltyTestBase
    {
        [Fact]
        public void LoginRefreshAndInfo()
        {
            // The last out parameter is the HTTP status code, ignored where only success matters.
            var token = PaymentApi.Login(out var error, out _);
            Assert.Null(error);
            var refreshed = PaymentApi.RefreshToken(out error, out _);
            Assert.Null(error);
            // A refresh must issue a new access token, not echo the one from login.
            Assert.NotEqual(token.accessToken, refreshed.accessToken);

            var info = PaymentApi.GetInfo(out error, out _);
            Assert.Null(error);
            Assert.False(info.license.valid);
            Assert.Equal("ru", info.settings.application.language);
        }

        [Fact]
        public void SeededGuestIsFoundByCardPhonePartAndId()
        {
            Assert.Equal("Анна", PaymentApi.FindByIdentifier("1001", out var error, out _).fName);
            // Non-digits are stripped from the part.
            var part = PaymentApi.FindByPhonePart("12-23", out error, out _);
            // "12-23" is reduced to "1223", which matches exactly one seeded account.
            Assert.Equal(1, part.count);
            Assert.Equal(1, part.accounts.Single().id);
            Assert.Equal("Иванова", PaymentApi.GetAccount(1, out error, out _).lName);

            // "--" has no digits left, so the part is empty and the service answers 422 with a
            // null result.
            Assert.Null(PaymentApi.FindByPhonePart("--", out error, out var code));
            Assert.Equal(422, code);
        }

        [Fact]
        public void InsertedAccountCheckIsListedAndReturned()
        {
            var account = PaymentApi.Insert(new InsertAccountRequest
            {
                phones = new List<PhoneInput> { new PhoneInput { number = "8 (900) 000-11-22", isPrimary = true } },
                startingBalance = new StartingBalance { sum = 50 }
            }, out var error, out _);
            Assert.Null(error);
            // Only digits are kept and a plus is put in front: "8 (900) 000-11-22" becomes
            // "+89000001122".
            Assert.Equal("+89000001122", account.phones.Single().number);

            var check = new RegisterCheckRequest { accountId = account.id, bonusSpentSum = 1000, bonusAccruedSum = 500, moneySpentSum = 9000 };
            Assert.True(PaymentApi.RegisterCheck(check, out error, out _));
            // RegisterCheck fills checkGuid on the request object it was given, and ReturnCheck
            // needs that guid.
            Assert.False(string.IsNullOrEmpty(check.checkGuid));

            var transactions = PaymentApi.GetTransactions(account.id, 10, null, null, out error, out _);
            // Sorting makes the check independent of the order in which the service lists
            // transactions; ManualRefill comes from the starting balance of 50.
            Assert.Equal(new[] { "ManualRefill", "Reward", "Spent" }, transactions.items.Select(t => t.transactionKind).OrderBy(k => k));
            Assert.Equal(5m, transactions.totalReward);

            Assert.True(PaymentApi.ReturnCheck(new ReturnCheckRequest { checkGuid = check.checkGuid }, out error, out _));
            // Returning the check undoes both the spend and the reward, so the balance is back at
            // the starting 50.
            Assert.Equal(50m, PaymentApi.GetAccount(account.id, out error, out _).bonusBalance);
        }

        [Fact]
        public void NegativeSumIsRefusedBeforeAnyRequest()
        {
            // The service would answer 422; the local check answers 400.
            Assert.False(PaymentApi.RegisterCheck(new RegisterCheckRequest { accountId = 1, discountSum = -1 }, out var error, out var code));
            // 400 marks the local refusal, as opposed to the service's 422.
            Assert.Equal(400, code);
            Assert.StartsWith("InternalValidationException", error);
        }

        [Fact]
        public void ErrorBodiesAreFormatted()
        {
            // No token this service issued is held yet, and a wrong password gets none.
            Settings.Default["password"] = "wrong";
            PaymentApi.GetInfo(out var error, out var code);
            Assert.Equal((401, "Not authenticated"), (code, error));
            // Restored at once, because later calls in this test still log in against the same
            // service.
            Settings.Default["password"] = "secret";

            Assert.Null(PaymentApi.GetAccount(999, out error, out code));
            Assert.Equal((404, "ItemNotFoundException: Account 999 not found"), (code, error));

            PaymentApi.Insert(new InsertAccountRequest(), out error, out code);
            Assert.Equal((422, "value_error.missing: phones: at least one number is required"), (code, error));

            // A 200 answer whose body is not JSON is a failure with an error, not an exception.
            using (var listener = new HttpListener())
            {
                var port = FreePort();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                // Background loop that answers every request with a 200 and an HTML body until the
                // listener stops.
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        var context = listener.GetContext();
                        var body = Encoding.UTF8.GetBytes("<html>ok</html>");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
                Settings.Default["server"] = $"http://127.0.0.1:{port}";
                // Login fails on the body it cannot parse and reports 500.
                Assert.Null(PaymentApi.Login(out error, out code));
                Assert.Equal(500, code);
                // With an api_key set, GetInfo and Insert still reach the stub and must fail on
                // its HTML reply.
                Settings.Default["api_key"] = "key";
                Assert.Null(PaymentApi.GetInfo(out error, out code));
                Assert.NotNull(error);
                Assert.Null(PaymentApi.Insert(new InsertAccountRequest(), out error, out code));
                Assert.Equal(500, code);
            }
        }

        [Fact]
        public void SecretsAreMaskedInTheLog()
        {
            // The host is started so that the plug-in writes plugin.log into this test's data
            // directory.
            var host = StartHost("exit\n", new StringWriter());
            var token = PaymentApi.Login(out _, out _);
            host.Dispose();
            var log = Log();
            // Both JSON bodies and plain text log lines must show "<set>" in place of the value.
            Assert.Contains("\"password\":\"<set>\"", log);
            Assert.Contains("\"accessToken\":\"<set>\"", log);
            Assert.Contains("password: <set>", log);
            Assert.DoesNotContain("secret", log);
            Assert.DoesNotContain(token.accessToken, log);
        }

        [Fact]
        public void StaleTokenLogsInAgainAndExpiringTokenIsRefreshed()
        {
            // Caches a token issued by the first service, which the second service has never seen.
            PaymentApi.Login(out _, out _);
            // A service that never issued the token refuses it with 401; tokens living under the
            // 30-second margin are refreshed before the next call.
            using (StartServer(TimeSpan.FromSeconds(20), true, out var port))
            {
                Settings.Default["server"] = $"http://127.0.0.1:{port}";
                var host = StartHost("exit\n", new StringWriter());
                // First call: the cached token is refused with 401 and the plug-in logs in again,
                // getting a token that lives only 20 seconds.
                Assert.Equal(1, PaymentApi.GetAccount(1, out var error, out _)?.id);
                // Second call: that token is under the 30-second margin, so it is refreshed first.
                Assert.Equal(1, PaymentApi.GetAccount(1, out error, out _)?.id);
                host.Dispose();
            }

            var log = Log();
            // The last refresh coming after the last login shows the second call refreshed instead
            // of logging in again.
            Assert.True(log.LastIndexOf("/api/v0/auth/refresh_token") > log.LastIndexOf("/api/v0/auth/login"));
        }
    }
}
