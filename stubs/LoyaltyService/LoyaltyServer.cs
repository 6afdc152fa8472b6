/*
 * Replacement of the loyalty (bonus) HTTP service, for running the plug-in here: the outside
 * service can't be had, so this one answers the paths the plug-in's PaymentApi calls, with JSON of
 * the shapes its models read. Accounts, checks and tokens live in memory. Sums on checks come in
 * hundredths and balances are kept in whole bonus units, as the plug-in sends and reads them.
 * Errors answer 4xx with a JSON body: {"detail":[{type,msg}]} for bad input, [{code,message}] for
 * refused operations, {"message"} for the rest.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LoyaltyService
{
    public class LoyaltyServer : IDisposable
    {
        private const decimal WelcomeBonus = 100m;
        private const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";

        private readonly HttpListener listener = new HttpListener();
        private readonly string login;
        private readonly string password;
        private readonly string apiKey;
        private readonly TimeSpan tokenLifetime;
        private readonly List<Account> accounts = new List<Account>();
        private readonly Dictionary<string, Check> checks = new Dictionary<string, Check>();
        private readonly Dictionary<string, DateTime> accessTokens = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, Func<NameValueCollection, JObject, object>> routes;
        private Thread thread;

        public LoyaltyServer(int port, string login, string password, string apiKey, string seedFile, TimeSpan tokenLifetime)
        {
            this.login = login;
            this.password = password;
            this.apiKey = apiKey;
            this.tokenLifetime = tokenLifetime;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            routes = new Dictionary<string, Func<NameValueCollection, JObject, object>>
            {
                ["POST /api/v0/auth/login"] = Login,
                ["POST /api/v0/auth/refresh_token"] = RefreshToken,
                ["GET /api/v0/auth/info"] = Info,
                ["GET /api/v0/accounts/find_by_phone"] = FindByPhone,
                ["GET /api/v0/accounts/find_by_identifier"] = (q, b) => accounts.FirstOrDefault(a => a.Cards.Contains(Required(q, "code")))?.ToJson(),
                ["GET /api/v0/accounts/find_by_phone_part"] = FindByPhonePart,
                ["GET /api/v0/accounts/get"] = (q, b) => FindAccount(IntArg(q, "id")).ToJson(),
                ["GET /api/v0/accounts/get_balance_extended"] = GetBalanceExtended,
                ["GET /api/v0/accounts/get_available_bonuses"] = GetAvailableBonuses,
                ["GET /api/v0/accounts/transactions"] = GetTransactions,
                ["POST /api/v0/accounts/insert_by_template"] = (q, b) => Insert(b, (int?)b["accountGroupId"] ?? 0, WelcomeBonus),
                ["POST /api/v0/accounts/insert"] = (q, b) => Insert(b, (int?)b["accountGroup"]?["id"] ?? 0, (decimal?)b["startingBalance"]?["sum"] ?? 0m),
                ["POST /api/v0/external/register_check"] = RegisterCheck,
                ["POST /api/v0/external/return_check"] = ReturnCheck,
            };

            if (!string.IsNullOrEmpty(seedFile))
            {
                foreach (var seed in JArray.Parse(File.ReadAllText(seedFile)))
                {
                    var account = AddAccount((string)seed["fName"], (string)seed["lName"], new[] { (string)seed["phone"] },
                        0, (bool?)seed["draft"] ?? false, (decimal?)seed["balance"] ?? 0m);
                    account.IsBlocked = (bool?)seed["isBlocked"] ?? false;
                    account.BlockReason = (string)seed["blockReason"];
                    if (seed["card"] != null)
                    {
                        account.Cards.Add((string)seed["card"]);
                    }
                }
            }
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            listener.Close();
            thread?.Join();
        }

        /// <summary>
        /// Answers one request at a time, so the state needs no lock.
        /// </summary>
        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                var request = context.Request;
                int status;
                object result;
                try
                {
                    var route = request.HttpMethod + " " + request.Url.AbsolutePath;
                    if (!routes.TryGetValue(route, out var handler))
                    {
                        throw new ApiException(404, new JObject { ["message"] = $"No path {route}" });
                    }

                    if (!route.Contains("/auth/login") && !route.Contains("/auth/refresh_token") && !Authorized(request))
                    {
                        throw new ApiException(401, new JObject { ["message"] = "Not authenticated" });
                    }

                    string body;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }

                    JObject json;
                    try
                    {
                        json = request.HttpMethod == "POST" ? JObject.Parse(body) : null;
                    }
                    catch (JsonException e)
                    {
                        throw Invalid("value_error.jsondecode", e.Message);
                    }

                    result = handler(request.QueryString, json);
                    status = 200;
                }
                catch (ApiException e)
                {
                    status = e.Status;
                    result = e.Body;
                }
                catch (Exception e)
                {
                    status = 500;
                    result = new JObject { ["message"] = e.Message };
                }

                Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.PathAndQuery} -> {status}");
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private bool Authorized(HttpListenerRequest request)
        {
            if (!string.IsNullOrEmpty(apiKey) && request.Headers["X-API-Key"] == apiKey)
            {
                return true;
            }

            var header = request.Headers["Authorization"] ?? "";
            return header.StartsWith("Bearer ")
                   && accessTokens.TryGetValue(header.Substring(7), out var expires)
                   && DateTime.Now < expires;
        }

        private object Login(NameValueCollection query, JObject body)
        {
            if ((string)body["login"] != login || (string)body["password"] != password)
            {
                throw Refused(401, "AuthenticationException", "Wrong login or password");
            }

            return IssueTokens();
        }

        /// <summary>
        /// Takes the pair that was issued together; the old pair stops working.
        /// </summary>
        private object RefreshToken(NameValueCollection query, JObject body)
        {
            var refresh = (string)body["refreshToken"] ?? "";
            if (!refreshTokens.TryGetValue(refresh, out var access) || access != (string)body["accessToken"])
            {
                throw Refused(401, "AuthenticationException", "Unknown refresh token");
            }

            refreshTokens.Remove(refresh);
            accessTokens.Remove(access);
            return IssueTokens();
        }

        private JObject IssueTokens()
        {
            var access = Guid.NewGuid().ToString("N");
            var refresh = Guid.NewGuid().ToString("N");
            var expires = DateTime.Now.Add(tokenLifetime);
            accessTokens[access] = expires;
            refreshTokens[refresh] = access;
            return new JObject
            {
                ["accessToken"] = access,
                ["refreshToken"] = refresh,
                ["expire"] = expires.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
                ["tokenType"] = "bearer"
            };
        }

        /// <summary>
        /// This replacement holds no licence of the real service and says so.
        /// </summary>
        private object Info(NameValueCollection query, JObject body)
        {
            return new JObject
            {
                ["license"] = new JObject { ["online"] = true, ["valid"] = false, ["status"] = "none", ["message"] = "Replacement service: no licence" },
                ["settings"] = new JObject
                {
                    ["application"] = new JObject { ["requirePhone"] = true, ["language"] = "ru", ["configOnly"] = false },
                    ["user"] = new JObject { ["login"] = login, ["accounts"] = accounts.Count }
                }
            };
        }

        private object FindByPhone(NameValueCollection query, JObject body)
        {
            var phone = Digits(Required(query, "phone"));
            IntArg(query, "restaurant_code");
            return accounts.FirstOrDefault(a => a.Phones.Any(p => Digits(p) == phone))?.ToJson();
        }

        private object FindByPhonePart(NameValueCollection query, JObject body)
        {
            var part = Digits(Required(query, "phone_part"));
            var found = accounts.Where(a => a.Phones.Any(p => Digits(p).Contains(part))).ToList();
            return new JObject
            {
                ["count"] = found.Count,
                ["accounts"] = new JArray(found.Select(a => new JObject
                {
                    ["id"] = a.Id,
                    ["fio"] = a.FullName,
                    ["phone"] = a.Phones.FirstOrDefault(),
                    ["systemId"] = a.Id.ToString()
                }))
            };
        }

        private object GetBalanceExtended(NameValueCollection query, JObject body)
        {
            var account = FindAccount(IntArg(query, "id"));
            return new JArray(new JObject
            {
                ["sum"] = account.Balance,
                ["dateStart"] = account.Created.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
                ["dateStop"] = null
            });
        }

        /// <summary>
        /// Up to the whole check may be paid, as far as the balance goes; a blocked or draft
        /// account may pay nothing.
        /// </summary>
        private object GetAvailableBonuses(NameValueCollection query, JObject body)
        {
            var account = FindAccount(IntArg(query, "account_id"));
            var checkSum = IntArg(query, "check_sum");
            var payable = account.IsBlocked || account.Draft ? 0m : Math.Max(0m, Math.Min(account.Balance, checkSum));
            return new JObject { ["balance"] = account.Balance, ["maxPaySum"] = payable };
        }

        /// <summary>
        /// Newest first, within the given dates (the end date counts whole), at most limit items.
        /// </summary>
        private object GetTransactions(NameValueCollection query, JObject body)
        {
            var account = FindAccount(IntArg(query, "account_id"));
            var start = DateArg(query, "date_start") ?? DateTime.MinValue;
            var end = DateArg(query, "date_end")?.AddDays(1) ?? DateTime.MaxValue;
            var items = account.Transactions.Where(t => t.Time >= start && t.Time < end)
                .OrderByDescending(t => t.Time)
                .Take(query["limit"] == null ? int.MaxValue : IntArg(query, "limit"))
                .ToList();
            decimal Total(string kind) => items.Where(t => t.Kind == kind).Sum(t => t.Sum);
            return new JObject
            {
                ["accountOwnerFullName"] = account.FullName,
                ["dateBegin"] = query["date_start"],
                ["dateEnd"] = query["date_end"],
                ["isDraft"] = account.Draft,
                ["totalMoney"] = Total("Money"),
                ["totalDiscount"] = Total("Discount"),
                ["totalReward"] = Total("Reward"),
                ["totalSpent"] = -Total("Spent"),
                ["totalManualRefill"] = Total("ManualRefill"),
                ["items"] = new JArray(items.Where(t => t.Kind != "Money" && t.Kind != "Discount").Select(t => new JObject
                {
                    ["accountId"] = account.Id,
                    ["accountOwner"] = account.FullName,
                    ["accountGroupId"] = account.GroupId,
                    ["dateTime"] = t.Time.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
                    ["transactionKind"] = t.Kind,
                    ["transactionName"] = t.Name,
                    ["transactionSum"] = t.Sum,
                    ["checkId"] = t.CheckGuid,
                    ["rkCheck"] = t.ExternalCheck,
                    ["isExternal"] = t.CheckGuid != null
                }))
            };
        }

        private object Insert(JObject body, int groupId, decimal startingBalance)
        {
            var phones = (body["phones"] as JArray ?? new JArray()).Select(p => (string)p["number"])
                .Where(p => !string.IsNullOrEmpty(Digits(p))).ToList();
            if (phones.Count == 0)
            {
                throw Invalid("value_error.missing", "phones: at least one number is required");
            }

            var taken = phones.FirstOrDefault(p => accounts.Any(a => a.Phones.Any(x => Digits(x) == Digits(p))));
            if (taken != null)
            {
                throw Refused(400, "UniqueException", $"Phone {taken} is already registered");
            }

            var account = AddAccount((string)body["fName"], (string)body["lName"], phones, groupId,
                (bool?)body["draft"] ?? false, startingBalance);
            foreach (var identifier in body["identifiers"] as JArray ?? new JArray())
            {
                if (identifier is JObject && identifier["code"] != null)
                {
                    account.Cards.Add((string)identifier["code"]);
                }
            }

            return account.ToJson();
        }

        private Account AddAccount(string firstName, string lastName, IEnumerable<string> phones, int groupId, bool draft, decimal balance)
        {
            var account = new Account
            {
                Id = accounts.Count + 1,
                FirstName = firstName,
                LastName = lastName,
                Phones = phones.ToList(),
                GroupId = groupId,
                Draft = draft,
                Created = DateTime.Now
            };
            account.Apply("ManualRefill", "Starting balance", balance, null);
            accounts.Add(account);
            return account;
        }

        /// <summary>
        /// Spends and credits the check's bonuses once: the same check id again changes nothing.
        /// </summary>
        private object RegisterCheck(NameValueCollection query, JObject body)
        {
            var check = body.ToObject<Check>();
            if (string.IsNullOrEmpty(check.CheckGuid))
            {
                throw Invalid("value_error.missing", "checkGuid: field required");
            }

            if (new[] { check.BonusSpentSum, check.BonusAccruedSum, check.DiscountSum, check.MoneySpentSum }.Any(x => x < 0))
            {
                throw Invalid("value_error.number.not_ge", "sums must be >= 0");
            }

            if (checks.TryGetValue(check.CheckGuid, out var registered))
            {
                return CheckResult(registered);
            }

            var account = FindAccount(check.AccountId);
            if (account.IsBlocked)
            {
                throw Refused(400, "AccountBlockedException", $"Account {account.Id} is blocked");
            }

            if (check.BonusSpentSum / 100m > account.Balance)
            {
                throw Refused(400, "NotEnoughBonusesException", $"Balance {account.Balance} is less than {check.BonusSpentSum / 100m}");
            }

            checks[check.CheckGuid] = check;
            Book(check, account, 1);
            return CheckResult(check);
        }

        private object ReturnCheck(NameValueCollection query, JObject body)
        {
            var guid = (string)body["checkGuid"] ?? "";
            if (!checks.TryGetValue(guid, out var check) || check.Returned || check.RestCode != (string)body["restCode"])
            {
                throw Refused(404, "ItemNotFoundException", $"Check {guid} not found");
            }

            check.Returned = true;
            Book(check, FindAccount(check.AccountId), -1);
            return CheckResult(check);
        }

        /// <summary>
        /// Records the check on the account; sign -1 undoes what sign 1 did.
        /// </summary>
        private static void Book(Check check, Account account, int sign)
        {
            var name = (sign > 0 ? "Check " : "Return of check ") + check.ExternalCheck;
            account.Apply("Spent", name, -sign * check.BonusSpentSum / 100m, check);
            account.Apply("Reward", name, sign * check.BonusAccruedSum / 100m, check);
            account.Apply("Money", name, sign * check.MoneySpentSum / 100m, check);
            account.Apply("Discount", name, sign * check.DiscountSum / 100m, check);
        }

        private JObject CheckResult(Check check)
        {
            return new JObject { ["checkGuid"] = check.CheckGuid, ["bonusBalance"] = FindAccount(check.AccountId).Balance };
        }

        private Account FindAccount(int id)
        {
            return accounts.FirstOrDefault(a => a.Id == id)
                   ?? throw Refused(404, "ItemNotFoundException", $"Account {id} not found");
        }

        private static string Required(NameValueCollection query, string name)
        {
            var value = query[name];
            if (string.IsNullOrEmpty(value))
            {
                throw Invalid("value_error.missing", $"{name}: field required");
            }

            return value;
        }

        private static int IntArg(NameValueCollection query, string name)
        {
            if (!int.TryParse(Required(query, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                throw Invalid("type_error.integer", $"{name}: value is not a valid integer");
            }

            return value;
        }

        private static DateTime? DateArg(NameValueCollection query, string name)
        {
            if (query[name] == null)
            {
                return null;
            }

            if (!DateTime.TryParse(query[name], CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
            {
                throw Invalid("type_error.datetime", $"{name}: invalid datetime format");
            }

            return value;
        }

        private static string Digits(string value) => new string((value ?? "").Where(char.IsDigit).ToArray());

        private static ApiException Invalid(string type, string message)
        {
            return new ApiException(422, new JObject { ["detail"] = new JArray(new JObject { ["type"] = type, ["msg"] = message }) });
        }

        private static ApiException Refused(int status, string code, string message)
        {
            return new ApiException(status, new JArray(new JObject { ["code"] = code, ["message"] = message }));
        }

        private class ApiException : Exception
        {
            public ApiException(int status, JToken body)
            {
                Status = status;
                Body = body;
            }

            public int Status { get; }
            public JToken Body { get; }
        }

        private class Account
        {
            public int Id;
            public string FirstName;
            public string LastName;
            public List<string> Phones;
            public readonly List<string> Cards = new List<string>();
            public int GroupId;
            public bool Draft;
            public bool IsBlocked;
            public string BlockReason;
            public DateTime Created;
            public decimal Balance;
            public readonly List<Transaction> Transactions = new List<Transaction>();

            public string FullName => string.Join(" ", new[] { FirstName, LastName }.Where(x => !string.IsNullOrEmpty(x)));

            /// <summary>
            /// Bonus kinds move the balance by their signed sum; Money and Discount only count what
            /// the guest paid.
            /// </summary>
            public void Apply(string kind, string name, decimal sum, Check check)
            {
                if (sum == 0)
                {
                    return;
                }

                if (kind != "Money" && kind != "Discount")
                {
                    Balance += sum;
                }

                Transactions.Add(new Transaction
                {
                    Time = DateTime.Now, Kind = kind, Name = name, Sum = sum,
                    CheckGuid = check?.CheckGuid, ExternalCheck = check?.ExternalCheck.ToString()
                });
            }

            public JObject ToJson()
            {
                return new JObject
                {
                    ["id"] = Id,
                    ["fName"] = FirstName,
                    ["lName"] = LastName,
                    ["draft"] = Draft,
                    ["isBlocked"] = IsBlocked,
                    ["blockReason"] = BlockReason,
                    ["bonusBalance"] = Balance,
                    ["accountGroup"] = new JObject { ["id"] = GroupId },
                    ["phones"] = new JArray(Phones.Select((p, i) => new JObject
                    {
                        ["isPrimary"] = i == 0, ["text"] = p, ["isIdentifier"] = true, ["number"] = p
                    })),
                    ["identifiers"] = new JArray(Cards.Select(c => new JObject { ["code"] = c })),
                    ["createDatetime"] = Created.ToString(DateTimeFormat, CultureInfo.InvariantCulture)
                };
            }
        }

        private class Transaction
        {
            public DateTime Time;
            public string Kind;
            public string Name;
            public decimal Sum;
            public string CheckGuid;
            public string ExternalCheck;
        }

        private class Check
        {
            [JsonProperty("restCode")] public string RestCode { get; set; }
            [JsonProperty("checkGuid")] public string CheckGuid { get; set; }
            [JsonProperty("accountId")] public int AccountId { get; set; }
            [JsonProperty("externalCheck")] public int ExternalCheck { get; set; }
            [JsonProperty("bonusSpentSum")] public int BonusSpentSum { get; set; }
            [JsonProperty("discountSum")] public int DiscountSum { get; set; }
            [JsonProperty("bonusAccruedSum")] public int BonusAccruedSum { get; set; }
            [JsonProperty("moneySpentSum")] public int MoneySpentSum { get; set; }
            public bool Returned;
        }
    }
}
