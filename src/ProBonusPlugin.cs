/*
 * Links a guest to an order through the ProBonus service, can register new guests, and stores the
 * link per order in a JSON-backed store. From that link it adds a bonus payment when the cashier
 * opens the payment screen, and it registers the check and credits cashback when the order closes.
 * The constructor wires the UI button, the payment system and two notification streams, and it
 * seeds the last-known order statuses. The order button drives the guest lookup and the redeem
 * flag. The payment-screen hook reads that flag to size the bonus payment, and the closed-order
 * handler reads the same stored record to register the check once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.ProBonusPlugin.Models;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.Plugins.Common.Helpers;
using Resto.Front.Api.Plugins.Common.Storage.Models;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.UI;
using Resto.Front.Api.ProBonusPlugin.Properties;
using Resto.Front.Api.OperationContexts;

namespace Resto.Front.Api.ProBonusPlugin
{
    /// <summary>
    /// Implements the plugin entry point and observes order changes. The static Storage and helper
    /// methods are shared with the payment processor and dialogs, so they stay usable without an
    /// instance.
    /// </summary>
    [PluginLicenseModuleId(ProgramModuleId)]
    public class ProBonusPlugin : IFrontPlugin, IDisposable, IObserver<EntityChangedEventArgs<IOrder>>
    {
        /// <summary>
        /// Holds one record per order (guest account, phone, redeem and accrual flags). It is null
        /// after Dispose, and the static members that use it are not null-guarded.
        /// </summary>
        public static ProBonusStorage Storage { get; private set; }
        /// <summary>
        /// Keeps every registration the constructor makes so that Dispose can release them in
        /// reverse order.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        /// <summary>
        /// Holds the last status seen per order, so a Closed status triggers accrual only on the
        /// transition into Closed and not on every later change event.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, OrderStatus> lastOrderStatus = new ConcurrentDictionary<Guid, OrderStatus>();
        /// <summary>
        /// Serializes accrual so two change events for closed orders cannot register checks
        /// concurrently.
        /// </summary>
        private readonly object paymentSync = new object();

        private static readonly PluginLogger _logger = new PluginLogger("ProBonusPlugin");

        /// <summary>
        /// Looks up the payment type on every access and yields null when no active type with that
        /// name exists.
        /// </summary>
        public static IPaymentType PaymentType => PluginContext.Operations.GetActivePaymentTypes("ProBonusLoyalty").FirstOrDefault();

        private const int ProgramModuleId = 21149718;
        /// <summary>
        /// Each setup step is wrapped so a failure is logged instead of stopping the plugin from
        /// loading. Settings are logged even when setup fails part-way.
        /// </summary>
        public ProBonusPlugin()
        {
            try
            {
                Storage = new ProBonusStorage(new FileListJsonStorageOptions("data.json"));
                // Seeds statuses before subscribing, so orders already closed at startup are not
                // treated as newly closed by their next change event.
                WarmUpOrderStatuses();
                var paymentProcessor = new ProBonusPaymentProcessor();
                subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen("ProBonus", OnProBonusButton));
                // The processor instance is handed to the host here, and the returned handle is
                // kept so the registration is undone on Dispose.
                subscriptions.Push(
                    PluginContext.Operations.RegisterPaymentSystem(paymentProcessor, false, FiscalPaymentTypeGroup.Cash)
                );
                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigatingToPaymentScreen));
            }
            catch (Exception e)
            {
                _logger.Error("Error on plugin initialization", e);
            }

            LogSettings();
        }

        /// <summary>
        /// Pops registrations in reverse order and disposes each one in its own try, so one failing
        /// handle does not leave the rest registered. The storage is disposed last.
        /// </summary>
        public void Dispose()
        {
            while (subscriptions.Count > 0)
            {
                var subscription = subscriptions.Pop();
                try
                {
                    subscription.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error("Error on subscription dispose", e);
                }
            }

            if (Storage != null)
            {
                try
                {
                    Storage.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error("Error on storage dispose", e);
                }

                // Clearing the static reference is done after disposal even when disposal threw,
                // so later static calls fail on null rather than use a disposed store.
                Storage = null;
            }
        }

        /// <summary>
        /// A failure here only logs. Statuses then stay unseeded, and the first change event for an
        /// already closed order would trigger accrual.
        /// </summary>
        private void WarmUpOrderStatuses()
        {
            try
            {
                foreach (var order in PluginContext.Operations.GetOrders())
                {
                    lastOrderStatus[order.Id] = order.Status;
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error on load order statuses", e);
            }
        }

        private static void LogSettings()
        {
            try
            {
                _logger.Info(
                    $"Current settings: server: {Settings.Default.server}; api_key: {MaskSecret(Settings.Default.api_key)}; login: {MaskSecret(Settings.Default.login)}; password: {MaskSecret(Settings.Default.password)}; ProBonusLocationCode: {Settings.Default.ProBonusLocationCode}; {nameof(Settings.Default.accountGroupId)}: {Settings.Default.accountGroupId}; {nameof(Settings.Default.RkUnitCode)}: {Settings.Default.RkUnitCode}; CodeMapperFilePath: {Settings.Default.CodeMapperFilePath}; {nameof(Settings.Default.BonusMaxPercent)}: {Settings.Default.BonusMaxPercent}; {nameof(Settings.Default.CashbackPercent)}: {Settings.Default.CashbackPercent}");
            }
            catch (Exception e)
            {
                _logger.Error("Error on log settings", e);
            }
        }

        /// <summary>
        /// Reports only whether a secret is set, so credentials never reach the log.
        /// </summary>
        private static string MaskSecret(string value)
        {
            return string.IsNullOrEmpty(value) ? "<empty>" : "<set>";
        }

        /// <summary>
        /// Runs before the payment screen opens. It acts only for orders with a stored guest whose
        /// redeem flag is set, and it adds or updates the bonus payment item.
        /// </summary>
        private void NavigatingToPaymentScreen((IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context) ctx)
        {
            _logger.InfoOrder("NavigatingToPaymentScreen", ctx.order, nameof(NavigatingToPaymentScreen));
            try
            {
                var data = Storage.GetData(ctx.order.Id);
                if (data == null)
                {
                    return;
                }

                if (data.redeem)
                {
                    var order = ctx.order;
                    var items = ProBonusPaymentProcessor.BuildCheckItems(order);
                    // Joins the dish codes of the eligible items into one comma-separated argument
                    // for the service, or sends null when no item qualifies.
                    var dishCodes = items.Count == 0
                        ? null
                        : string.Join(",", items.Select(x => x.dish_code));
                    // Item prices are in hundredths of the currency unit. For example, a price×qty
                    // total of 250000 gives a check sum of 2500.00.
                    var sum = items.Sum(x => x.price * x.qty) / 100m;
                    _logger.InfoOrder($"Check sum {sum}", order, nameof(NavigatingToPaymentScreen));
                    // The sum is truncated to whole units for the request. The error outputs are
                    // not read here, so a failed call surfaces only through the exception handler
                    // below.
                    var balance = PaymentApi.GetAvailableBonuses(data.account.id, (int)sum, dishCodes, out string error, out int errorCode);
                    // The payable share is capped twice. With a sum of 2500, BonusMaxPercent 30
                    // and a service limit of 500, min(750, 500) gives 500, which is both the
                    // preset amount and the upper bound.
                    var bonusSum = Math.Min(sum * Settings.Default.BonusMaxPercent / 100m, balance.maxPaySum);
                    SetType(PaymentType, ctx.order.Id,
                        bonusSum,
                        0,
                        bonusSum,
                        ctx.os);
                }
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error on navigating to payment screen", ctx.order, e);
            }
        }

        /// <summary>
        /// Brings the order's payment item of the given type to the given sum. A zero sum deletes
        /// an existing item, a non-zero sum adds or resizes it with min and max bounds, and a zero
        /// sum with no item changes nothing.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max,
            IOperationService operations)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            var session = operations.CreateEditSession();
            var pt = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            // Derives rounding digits from the smallest coin. For example, 0.01 gives log10 = -2
            // and so 2 decimals, while 1 gives 0 decimals.
            var decimals = -(int)Math.Log10((double)PluginContext.Operations.GetHostRestaurant().Currency.MinimumDenomination);
            sum = Math.Round(sum, decimals);
            min = Math.Round(min, decimals);
            max = Math.Round(max, decimals);
            if (pt != null)
            {
                if (sum == 0)
                {
                    _logger.InfoOrder("Delete type " + pt.Type.Name, order, nameof(SetType));
                    session.DeletePaymentItem(pt, order);
                }
                else
                {
                    _logger.InfoOrder("Change type " + pt.Type.Name, order, nameof(SetType));
                    session.ChangePaymentItemSum(sum, min, max, pt, order);
                }

                // One edit session holds the change, and it is submitted with the credentials
                // obtained from the operation service.
                operations.SubmitChanges(session, CredentialsHelper.GetCredentials(operations));
            }
            else if (sum != 0)
            {
                _logger.InfoOrder("Add type " + type.Name, order, nameof(SetType));
                // The item is created with the sum and then resized in the same session, because
                // adding it sets no min and max bounds.
                var newOrderItem = session.AddPaymentItem(sum, null, type, order);
                session.ChangePaymentItemSum(sum, min, max, newOrderItem, order);
                operations.SubmitChanges(session, CredentialsHelper.GetCredentials(operations));
            }
        }

        /// <summary>
        /// A second press on a linked order goes straight to the guest info dialog. Otherwise it
        /// asks for a phone, tries to link a guest, and shows the info only if linking stored a
        /// record.
        /// </summary>
        private void OnProBonusButton((IOrder order, IOperationService os, IViewManager vm) ctx)
        {
            try
            {
                var data = Storage.GetData(ctx.order.Id);
                if (data != null)
                {
                    ShowClientInfo(ctx, data);
                    return;
                }

                var phone =
                    (ctx.vm.ShowExtendedInputDialog("ProBonus", "Введите номер телефона",
                        new ExtendedInputDialogSettings
                        {
                            EnablePhone = true,
                            TabTitlePhone = "Телефон"
                        },
                        "Найти", "Отмена")as PhoneInputDialogResult)?.PhoneNumber;
                // A cancelled dialog or an empty number yields a blank phone, and the method stops
                // without calling the service.
                if (string.IsNullOrWhiteSpace(phone))
                {
                    return;
                }

                AuthorizeGuest(phone, ctx.order, ctx.os, ctx.vm);
                // Re-reads storage because AuthorizeGuest reports nothing back. A stored record is
                // the only sign that linking succeeded.
                data = Storage.GetData(ctx.order.Id);
                if (data == null)
                {
                    return;
                }

                ShowClientInfo(ctx, data);
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error on ProBonus button click", ctx.order, e);
                ctx.vm.ShowErrorPopup(e.Message);
            }
        }

        /// <summary>
        /// Searches the account by phone and links it to the order only when it is found, not
        /// blocked, not a draft, and its balance can be read. Every other outcome shows a popup and
        /// stores nothing.
        /// </summary>
        public static void AuthorizeGuest(string phone, IOrder order, IOperationService os, IViewManager vm)
        {
            var account = PaymentApi.FindByPhone(phone, out string error, out int errorCode);
            if (!string.IsNullOrEmpty(error))
            {
                _logger.ErrorOrder($"Error on find ProBonus account: {error}", order, nameof(AuthorizeGuest));
                vm.ShowErrorPopup(error);
                return;
            }

            // With no match, the user may register the guest. RegisterGuest can call back here
            // when the phone turns out to be taken, so the two methods can alternate as long as
            // the user keeps agreeing.
            if (account == null)
            {
                if (vm.ShowYesNoPopup("ProBonus", "Гость не найден. Зарегистрировать?"))
                {
                    RegisterGuest(phone, order, os, vm);
                }

                return;
            }

            if (account.isBlocked)
            {
                var blockedMessage = "Счет гостя заблокирован";
                if (!string.IsNullOrWhiteSpace(account.blockReason))
                {
                    blockedMessage = $"{blockedMessage}. {account.blockReason}";
                }

                vm.ShowErrorPopup(blockedMessage);
                return;
            }

            if (account.draft)
            {
                vm.ShowOkPopup(
                    "ProBonus",
                    $"{GuestName(account, phone)}. Счет в статусе черновика.");
                return;
            }

            // A balance failure stops linking, unlike registration, where the guest is saved
            // before the balance is read.
            if (!TryGetBalance(account.id, vm, out var balance))
            {
                return;
            }

            NotifyGuest(account, phone, balance);
            SaveGuest(order, account, phone);
        }

        /// <summary>
        /// Offers redeem, close or unlink. Redeem is offered only when the stored balance is
        /// positive. A true or false result is stored as the redeem flag, and a null result unlinks
        /// the guest.
        /// </summary>
        private static void ShowClientInfo((IOrder order, IOperationService os, IViewManager vm) ctx, StorageData data)
        {
            var text = GetClientText(data, ctx.order);
            bool? redeem = null;
            if (data.account.bonusBalance > 0)
            {
                redeem = ctx.vm.ShowYesNoCancelPopup("ProBonus", text, "Списать", "Закрыть", "Отвязать");
            }
            else
            {
                // With no balance, the first button means close without redeeming and the second
                // means unlink.
                var close = ctx.vm.ShowYesNoPopup("ProBonus", text, "Закрыть", "Отвязать");
                if (close)
                {
                    redeem = false;
                }
                else
                {
                    redeem = null;
                }
            }

            // Unlinking removes the record first and then deletes any bonus payment. A failed
            // delete is only logged, so the record is still gone.
            if (!redeem.HasValue)
            {
                Storage.RemoveData(ctx.order.Id);
                try
                {
                    SetType(PaymentType, ctx.order.Id, 0, 0, 0, ctx.os);
                }
                catch (Exception e)
                {
                    _logger.ErrorOrder("Error on delete payment after deauthorize", ctx.order, e);
                }

                return;
            }

            Storage.UpdateData(ctx.order.Id, a => a.redeem = redeem.Value);
            // The flag stays set even when no item qualifies. The popup only warns that the
            // payment-screen step will compute a zero sum.
            if (redeem.Value)
            {
                var items = ProBonusPaymentProcessor.BuildCheckItems(ctx.order);
                var sum = items.Sum(x => x.price * x.qty) / 100m;
                if (sum == 0)
                {
                    ctx.vm.ShowErrorPopup("В заказе нет блюд, участвующих в бонусной программе");
                }
            }
            else
            {
                // Switching redeem off removes a bonus payment added while it was on.
                SetType(PaymentType, ctx.order.Id, 0, 0, 0, ctx.os);
            }
        }

        /// <summary>
        /// Builds the dialog text from the stored account snapshot, not from a fresh balance query.
        /// </summary>
        private static string GetClientText(StorageData data, IOrder order)
        {
            var items = ProBonusPaymentProcessor.BuildCheckItems(order);
            var sum = items.Sum(x => x.price * x.qty) / 100m;
            var text = $"Бонусная система\r\n"
                       + $"ФИО: {data.account.fName} {data.account.mName} {data.account.lName}\r\n"
                       + $"Телефон: {data.phone}\r\n";
            // The redeemable amount is min(balance, sum×BonusMaxPercent/100). For example, a
            // balance of 300 against 2500 at 30% shows 300.00.
            text += "\r\nБонусы\r\n"
                    + $"Баланс бонусов: {data.account.bonusBalance}\r\n"
                    + $"Доступно к списанию: {Math.Min(data.account.bonusBalance, sum * Settings.Default.BonusMaxPercent / 100m).ToString("0.00")}\r\n"
                    ;
            return text;
        }

        /// <summary>
        /// Asks for first and last name, creates the account, and links it to the order. A null
        /// keyboard result counts as a cancel and stops before any service call.
        /// </summary>
        public static void RegisterGuest(string phone, IOrder order, IOperationService os, IViewManager vm)
        {
            var fName = vm.ShowKeyboard("Введите имя", "");
            if (fName == null)
            {
                return;
            }

            var lName = vm.ShowKeyboard("Введите фамилию", "");
            if (lName == null)
            {
                return;
            }

            // Blank names are sent as null, and other names are trimmed. The entered phone becomes
            // the primary identifying phone.
            var account = PaymentApi.InsertByTemplate(new InsertByTemplateRequest
            {
                phones = new List<PhoneInput>
                {
                    new PhoneInput
                    {
                        number = phone,
                        isPrimary = true,
                        isIdentifier = true
                    }
                },
                identifiers = new List<object>(),
                draft = false,
                fName = string.IsNullOrWhiteSpace(fName) ? null : fName.Trim(),
                lName = string.IsNullOrWhiteSpace(lName) ? null : lName.Trim()
            }, out string error, out int errorCode);
            // A uniqueness error means the phone already exists, so the user may rerun the lookup
            // instead of seeing a generic failure.
            if (IsUniqueException(error))
            {
                if (vm.ShowYesNoPopup("ProBonus", "Гость с таким телефоном уже зарегистрирован. Повторить поиск?"))
                {
                    AuthorizeGuest(phone, order, os, vm);
                }

                return;
            }

            if (!string.IsNullOrEmpty(error) || account == null)
            {
                _logger.ErrorOrder(
                    $"Error on create ProBonus account: {error ?? "insert_by_template returned null"}",
                    order,
                    nameof(RegisterGuest));
                vm.ShowErrorPopup("Не удалось создать счет");
                return;
            }

            // The guest is saved before the balance query, so a balance failure still leaves the
            // new account linked to the order.
            vm.ShowOkPopup("ProBonus", "Счет создан. Начислено 100 приветственных баллов!");
            SaveGuest(order, account, phone);
            if (!TryGetBalance(account.id, vm, out var balance))
            {
                return;
            }

            NotifyGuest(account, phone, balance);
        }

        /// <summary>
        /// Matches the error name anywhere in the message and ignores case.
        /// </summary>
        private static bool IsUniqueException(string error)
        {
            return !string.IsNullOrEmpty(error)
                   && error.IndexOf("UniqueException", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns false and shows an error popup on any error text or null result. On success, the
        /// balance is the sum of all returned records.
        /// </summary>
        private static bool TryGetBalance(int accountId, IViewManager vm, out decimal balance)
        {
            balance = 0;
            var records = PaymentApi.GetBalanceExtended(accountId, out string error, out int errorCode);
            if (!string.IsNullOrEmpty(error) || records == null)
            {
                _logger.Error(
                    $"Error on get ProBonus balance, account id {accountId}: {error ?? "get_balance_extended returned null"}");
                vm.ShowErrorPopup("Ошибка получения баланса");
                return false;
            }

            balance = records.Sum(x => x.sum);
            return true;
        }

        /// <summary>
        /// Shows a host notification with the guest name, balance and account group name, and uses
        /// a default status text when the group name is blank.
        /// </summary>
        private static void NotifyGuest(Account account, string phone, decimal balance)
        {
            var status = string.IsNullOrWhiteSpace(account.accountGroup?.name)
                ? "Активен"
                : account.accountGroup.name;
            _logger.Info($"ProBonus guest notification, account id {account.id}, balance {balance}");
            PluginContext.Operations.AddNotificationMessage(
                $"{GuestName(account, phone)}. Баланс: {balance.ToString()} баллов. Статус: {status}", "ProBonus");
        }

        /// <summary>
        /// Stores a new record with only order id, phone and account set, so any earlier record for
        /// the order is not merged.
        /// </summary>
        private static void SaveGuest(IOrder order, Account account, string phone)
        {
            Storage.AddOrReplace(new StorageData
            {
                orderId = order.Id,
                phone = phone,
                account = account
            });
        }

        /// <summary>
        /// Picks the first non-blank label. For example, fName "Anna" with a null lName gives
        /// "Anna". Without names it falls back to the primary phone, then the first phone, then the
        /// entered phone, then a generic word.
        /// </summary>
        private static string GuestName(Account account, string phone)
        {
            var name = string.Join(" ", new[] { account?.fName, account?.lName }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            var accountPhone = account?.phones?.FirstOrDefault(x => x.isPrimary)?.number
                               ?? account?.phones?.FirstOrDefault()?.number;
            if (!string.IsNullOrWhiteSpace(accountPhone))
            {
                return accountPhone;
            }

            return string.IsNullOrWhiteSpace(phone) ? "Гость" : phone;
        }

        /// <summary>
        /// Records every status and starts accrual when an order is Closed and was not Closed at
        /// its last seen status, or when no status was known for it.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> args)
        {
            try
            {
                var order = args.Entity;
                if (order == null)
                {
                    return;
                }

                // The previous value must be read before it is overwritten, because the comparison
                // below depends on it.
                var hadPreviousStatus = lastOrderStatus.TryGetValue(order.Id, out var previousStatus);
                lastOrderStatus[order.Id] = order.Status;
                _logger.InfoOrder(
                    $"Order status changed to {order.Status}, previous {(hadPreviousStatus ? previousStatus.ToString() : "none")}",
                    order,
                    nameof(OnNext));

                if (order.Status == OrderStatus.Closed)
                {
                    if (!hadPreviousStatus || previousStatus != OrderStatus.Closed)
                    {
                        HandlePayment(order);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error on order changed", e);
            }
        }

        public void OnError(Exception error)
        {
            _logger.Error("Error on order changed subscription", error);
        }

        public void OnCompleted()
        {
        }

        /// <summary>
        /// Registers the check for a closed, linked order at most once. The transactionCompleted
        /// and accrualFailed flags in storage block any further attempts.
        /// </summary>
        private void HandlePayment(IOrder order)
        {
            lock (paymentSync)
            {
                _logger.InfoOrder("Payment accrual", order, nameof(HandlePayment));
                var data = Storage.GetData(order.Id);
                if (data == null)
                {
                    _logger.InfoOrder("Guest is not checked in, skip accrual", order, nameof(HandlePayment));
                    return;
                }

                if (data.transactionCompleted || data.accrualFailed)
                {
                    _logger.InfoOrder("Accrual already processed", order, nameof(HandlePayment));
                    return;
                }

                // The check id is stored before the request, so a retry after a failed call sends
                // the same id for this order.
                var checkGuid = data.accrualCheckGuid;
                if (string.IsNullOrEmpty(checkGuid))
                {
                    checkGuid = Guid.NewGuid().ToString("D");
                    Storage.UpdateData(order.Id, a => a.accrualCheckGuid = checkGuid);
                }

                var items = ProBonusPaymentProcessor.BuildCheckItems(order);
                // Cashback stays in hundredths. For example, an item total of 250000 at
                // CashbackPercent 5 gives 12500, sent truncated to an int, and 125 points are
                // announced.
                var cash = items.Sum(x => x.price * x.qty) * Settings.Default.CashbackPercent / 100m;
                if (!PaymentApi.RegisterCheck(new RegisterCheckRequest
                {
                    checkGuid = checkGuid,
                    accountId = data.account.id,
                    externalCheck = order.Number,
                    bonusSpentSum = 0,
                    discountSum = (int)((order.FullSum - order.ResultSum) * 100m),
                    bonusAccruedSum = (int)cash,
                    moneySpentSum = (int)(order.ResultSum * 100m),
                    checkData = PaymentApi.BuildCheckData(items)
                }, out string error, out int errorCode))
                {
                    _logger.ErrorOrder(
                        $"Error on register ProBonus check: {error ?? "register_check failed"}",
                        order,
                        nameof(HandlePayment));
                    // Only a not-found error marks the order as failed permanently. Other errors
                    // leave both flags clear, so a later transition into Closed tries again.
                    if (!string.IsNullOrEmpty(error) && error.IndexOf("ItemNotFoundException", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Storage.UpdateData(order.Id, a => a.accrualFailed = true);
                    }
                    return;
                }
                var points = cash / 100m;
                // The balance after accrual is only logged, and a failure here does not undo or
                // block completion.
                var balance = PaymentApi.GetBalanceExtended(data.account.id, out var balanceError, out var balanceErrorCode);
                if (!string.IsNullOrEmpty(balanceError) || balance == null)
                {
                    _logger.ErrorOrder(
                        $"Error on get ProBonus balance after accrual: {balanceError ?? "get_balance_extended failed"}",
                        order,
                        nameof(HandlePayment));
                }
                else
                {
                    _logger.InfoOrder($"Balance after accrual: {balance.Sum(x => x.sum)}", order, nameof(HandlePayment));
                }

                PluginContext.Operations.AddNotificationMessage(
                    $"Начислено {Math.Round(points, 2).ToString()} баллов ({Settings.Default.CashbackPercent}% от рублевой оплаты)", "ProBonus");
                // Both values are written in one update after the notification, which marks the
                // accrual as done for this order.
                Storage.UpdateData(order.Id, a =>
                {
                    a.cashbackEarned = points;
                    a.transactionCompleted = true;
                });
            }
        }
    }
}
