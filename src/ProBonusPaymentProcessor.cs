/*
 * Lets a cashier pay part of an order with loyalty bonuses through the host's payment-processor
 * interface. All steps share per-order data in the plugin storage, so the calls must come in
 * order. CollectData first makes sure a guest account is stored for the order, asking for a phone
 * number if none is stored, then asks the payment API for the maximum bonus payment and stores it
 * as maxPaySum. OnPaymentAdded caps that value by a configured percent of the check, sets the
 * payment item to the result, and trims other payments so the total stays within the order sum.
 * Pay registers the receipt with amounts in hundredths, tells the cashier the cashback and marks
 * the stored data complete. BuildCheckItems turns the order into coded check lines, and all three
 * steps use it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Plugins.Common.Helpers;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.ProBonusPlugin.Models;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.ProBonusPlugin
{
    /// <summary>
    /// Holds no state of its own apart from the static logger; what carries between calls is kept
    /// in storage under the order id.
    /// </summary>
    [UsedImplicitly]
    public class ProBonusPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Static so that the static helpers, such as AddMapped, can log through the same logger.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger("ProBonusPaymentProcessor");

        public string PaymentSystemKey => "ProBonusLoyalty";
        public string PaymentSystemName => "ProBonusLoyalty";

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Always false; PaySilently below throws NotSupportedException in any case.
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // A stored account is reused, so the phone dialog appears only when nothing is
                // stored yet for this order.
                var data = ProBonusPlugin.Storage.GetData(orderId);

                if (data == null)
                {
                    var phoneResult = viewManager.ShowExtendedInputDialog("ProBonus", "Введите номер телефона",
                        new ExtendedInputDialogSettings
                        {
                            EnablePhone = true,
                            TabTitlePhone = "Телефон"
                        }, "Найти", "Отмена");
                    // Cancel or any result that is not a phone result casts to null, so it ends
                    // the same way as an empty number.
                    var phone = (phoneResult as Data.View.PhoneInputDialogResult)?.PhoneNumber;
                    if (string.IsNullOrWhiteSpace(phone))
                        throw new PaymentActionCancelledException();

                    ProBonusPlugin.AuthorizeGuest(phone, PluginContext.Operations.GetOrderById(orderId),
                        PluginContext.Operations, viewManager);

                    // The result of authorization is read back from storage rather than from a
                    // return value; if nothing was stored, the payment is cancelled.
                    data = ProBonusPlugin.Storage.GetData(orderId);
                    if (data == null)
                        throw new PaymentActionCancelledException();
                }

                var order = PluginContext.Operations.GetOrderById(orderId);
                var checkItems = BuildCheckItems(order);
                // An empty list sends null rather than an empty string; codes "101" and "205" join
                // to "101,205", and a code that appears twice is kept twice.
                var targetDishCodes = checkItems.Count == 0
                    ? null
                    : string.Join(",", checkItems.Select(x => x.dish_code));

                // Whole currency units, rounded away from zero: 1234.50 becomes 1235. Check item
                // prices elsewhere are in hundredths.
                var sum = (int) decimal.Round(order.ResultSum, 0, MidpointRounding.AwayFromZero);
                string message;
                int statusCode;
                var available = PaymentApi.GetAvailableBonuses(data.account.id, sum, targetDishCodes, out message,
                    out statusCode);
                // A non-empty message counts as failure even when a result came back.
                if (!string.IsNullOrEmpty(message) || available == null)
                    throw new PaymentActionFailedException(
                        string.IsNullOrEmpty(message) ? "Ошибка расчета доступных бонусов" : message, false);

                // maxPaySum is the only value from this step that OnPaymentAdded reads.
                ProBonusPlugin.Storage.UpdateData(orderId, a => { a.maxPaySum = available.maxPaySum; });
                _logger.InfoOrder($"ProBonus max pay sum {available.maxPaySum}", order, nameof(CollectData));
            }
            catch (PaymentActionFailedException)
            {
                // Errors already shaped for the host pass through without being logged or wrapped
                // again.
                throw;
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error on collect ProBonus payment data", PluginContext.Operations.GetOrderById(orderId),
                    e, nameof(CollectData));
                // Any other exception is logged and handed to the host as a failed action with its
                // own message.
                throw new PaymentActionFailedException(e.Message, false);
            }
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            // Emergency cancellation is not implemented, so any call throws.
            throw new NotSupportedException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void OnPaymentAdded(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            try
            {
                var data = ProBonusPlugin.Storage.GetData(order.Id);
                // Needs the maxPaySum written by CollectData.
                if (data == null || !data.maxPaySum.HasValue)
                    throw new PaymentActionFailedException("Не рассчитана сумма бонусов", false);

                var checkItems = BuildCheckItems(order);
                var maxPaySum = data.maxPaySum.Value;

                // Prices are in hundredths, so dividing by 100 gives currency units: two lines of
                // 15050 x 2 give 60200, or 602.00. Products without a code are not in checkItems,
                // so they add nothing to this base.
                var checkSum = checkItems.Sum(x => x.price * x.qty) / 100m;
                _logger.InfoOrder($"Check sum {checkSum}", order, nameof(OnPaymentAdded));

                // With a check sum of 602.00 and BonusMaxPercent 30, the cap is 180.60.
                var maxBonusesByPercent = checkSum * Properties.Settings.Default.BonusMaxPercent / 100m;

                var sum = Math.Min(maxPaySum, maxBonusesByPercent);
                // A denomination of 0.01 gives Log10 -2 and 2 digits; 0.5 gives -0.30, which
                // truncates to 0 digits. Math.Round on a decimal with a digit count rounds
                // midpoints to even.
                var minimumDenominationDigits =
                    -(int) Math.Log10((double) PluginContext.Operations.GetHostRestaurant().Currency.MinimumDenomination);
                sum = Math.Round(sum, minimumDenominationDigits);

                // Taken before this item is changed, so it covers only the other payments.
                var remainingSum = order.Payments.Where(x => x.Id != paymentItem.Id).Sum(x => x.Sum);

                // The item takes the computed amount whatever sum the cashier entered.
                operationService.ChangePaymentItemSum(sum, 0, sum, paymentItem, order,
                    CredentialsHelper.GetCredentials(operationService));

                // Overpayment is removed from the other payments in order. With ResultSum 1000, a
                // cash payment of 1000 and bonuses of 180.60, delta is 180.60 and the cash becomes
                // 819.40. A payment of 50 would be deleted instead, leaving a delta of 130.60 for
                // the next one.
                if (remainingSum + sum > order.ResultSum)
                {
                    var delta = remainingSum + sum - order.ResultSum;

                    foreach (var x in order.Payments.Where(x => x.Id != paymentItem.Id))
                    {
                        if (x.Sum <= delta)
                        {
                            // The order is fetched again for each edit instead of reusing the
                            // order passed in.
                            operationService.DeletePaymentItem(x, PluginContext.Operations.GetOrderById(order.Id),
                                CredentialsHelper.GetCredentials(operationService));
                            delta -= x.Sum;
                        }
                        else
                        {
                            operationService.ChangePaymentItemSum(x.Sum - delta, 0, order.ResultSum, x,
                                PluginContext.Operations.GetOrderById(order.Id),
                                CredentialsHelper.GetCredentials(operationService));
                            break;
                        }

                        // Stops as soon as the overpayment is fully removed.
                        if (delta == 0)
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and handed to the host as a failed action, so the item is not
                // kept with the sum it had when the error came.
                _logger.ErrorOrder("Error on ProBonus payment added", order, e, nameof(OnPaymentAdded));
                throw e as PaymentActionFailedException ?? new PaymentActionFailedException(e.Message, false);
            }
        }

        /// <summary>
        /// Deleting the payment leaves the stored data, including maxPaySum, unchanged.
        /// </summary>
        public void OnPaymentDeleting(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            return false;
        }

        public void Pay(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem,
            Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder($"Pay on sum {sum}", order, nameof(Pay));
            try
            {
                var data = ProBonusPlugin.Storage.GetData(order.Id);
                // Only the stored account is required here; maxPaySum is not checked.
                if (data == null)
                    throw new PaymentActionFailedException("Гость не авторизован", false);

                var checkItems = BuildCheckItems(order);
                // Stays in hundredths here, unlike the check sum in OnPaymentAdded.
                var checkSum = checkItems.Sum(x => x.price * x.qty);
                // Cashback counts only the part not paid with bonuses. Check 60200 minus 180.60 x
                // 100 gives 42140; at a CashbackPercent of 5 that is 2107 hundredths.
                var accruedSum = (checkSum - sum * 100m) * Properties.Settings.Default.CashbackPercent / 100m;

                // Each Pay call makes a new check id.
                var checkGuid = Guid.NewGuid().ToString("D");

                string message;
                int statusCode;
                // Every amount is in hundredths and truncated by the int cast. With ResultSum 1000
                // and bonuses of 180.60, moneySpentSum is 81940. discountSum is FullSum minus
                // ResultSum.
                var registered = PaymentApi.RegisterCheck(new RegisterCheckRequest
                {
                    checkGuid = checkGuid,
                    accountId = data.account.id,
                    externalCheck = order.Number,
                    bonusSpentSum = (int) (sum * 100m),
                    discountSum = (int) ((order.FullSum - order.ResultSum) * 100m),
                    bonusAccruedSum = (int) accruedSum,
                    moneySpentSum = (int) ((order.ResultSum - sum) * 100m),
                    checkData = PaymentApi.BuildCheckData(checkItems)
                }, out message, out statusCode);
                if (!registered)
                    throw new PaymentActionFailedException(
                        string.IsNullOrEmpty(message) ? "Ошибка списания бонусов" : message, false);

                // Uses the accrued value before truncation, so a fractional 2107.5 shows as
                // 21.075, rounded to 21.08, while 2107 is registered.
                var cashback = accruedSum / 100m;

                // The check is already registered, so a failed balance query is only logged and
                // the payment still succeeds.
                var balance = PaymentApi.GetBalanceExtended(data.account.id, out message, out statusCode);
                if (!string.IsNullOrEmpty(message) || balance == null)
                    _logger.ErrorOrder("Error on get ProBonus balance after payment: " + (message ?? "get_balance_extended failed"), order, nameof(Pay));
                else
                    _logger.InfoOrder($"Balance after payment: {balance.Sum(x => x.sum)}", order, nameof(Pay));

                PluginContext.Operations.AddNotificationMessage(
                    $"Начислено {Math.Round(cashback, 2)} баллов ({Properties.Settings.Default.CashbackPercent}% от рублевой оплаты)",
                    "ProBonus");

                // The check id and the completion flag are stored only after registration
                // succeeds.
                ProBonusPlugin.Storage.UpdateData(order.Id, a =>
                {
                    a.checkGuid = checkGuid;
                    a.transactionCompleted = true;
                });
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error on ProBonus pay", order, e, nameof(Pay));
                throw new PaymentActionFailedException(e.Message, false);
            }
        }

        public void PaySilently(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem,
            Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IPaymentDataContext context)
        {
            _logger.InfoOrder($"PaySilently on sum {sum}", order, nameof(PaySilently));
            // Logs the sum, then refuses.
            throw new NotSupportedException();
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            _logger.InfoOrder($"Refund on sum {sum}", orderId, nameof(ReturnPayment));
            // Refunds are not supported; the sum is logged before the throw.
            throw new NotSupportedException();
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.InfoOrder($"ReturnPaymentSilently on sum {sum}", orderId, nameof(ReturnPaymentSilently));
            throw new NotSupportedException();
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            _logger.InfoOrder($"ReturnPaymentWithoutOrder on sum {sum}", orderId, nameof(ReturnPaymentWithoutOrder));
            throw new NotSupportedException();
        }

        /// <summary>
        /// Takes product items that are not deleted and not combos, with their live modifiers, then
        /// compound items with both components and common modifiers. Each line's unit price is its
        /// ResultSum divided by its amount.
        /// </summary>
        internal static List<CheckItem> BuildCheckItems(Data.Orders.IOrder order)
        {
            // A new mapper is made for each build.
            var mapper = new Helpers.CodeMapper();
            var items = new List<CheckItem>();

            foreach (var item in order.Items.OfType<Data.Orders.IOrderProductItem>()
                         .Where(x => !x.Deleted && x.Product != null && x.Product.Type !=
                             Resto.Front.Api.Data.Assortment.ProductType.Combo))
            {
                // A line with ResultSum 301.00 and amount 2 gives a unit price of 150.50.
                AddMapped(items, mapper, item.Product.Id, item.Product.Name, item.Amount,
                    item.ResultSum);
                foreach (var modifier in item.AssignedModifiers.Where(x => !x.Deleted && x.Product != null))
                    AddMapped(items, mapper, modifier.Product.Id, modifier.Product.Name, modifier.Amount,
                        modifier.ResultSum);
            }

            foreach (var item in order.Items.OfType<Data.Orders.IOrderCompoundItem>().Where(x =>
                         !x.Deleted))
            {
                // Both components use the compound item's amount, not an amount of their own.
                AddComponent(items, mapper, item.PrimaryComponent, item.Amount);
                AddComponent(items, mapper, item.SecondaryComponent, item.Amount);
                foreach (var modifier in item.CommonModifiers.Where(x => !x.Deleted && x.Product != null))
                    AddMapped(items, mapper, modifier.Product.Id, modifier.Product.Name, modifier.Amount,
                        modifier.ResultSum);
            }

            return items;
        }

        private static void AddComponent(List<CheckItem> items, Helpers.CodeMapper mapper,
            Data.Orders.IOrderCompoundItemComponent component, decimal amount)
        {
            // A missing component, or one with no product, adds nothing.
            if (component?.Product == null)
                return;

            AddMapped(items, mapper, component.Product.Id, component.Product.Name, amount,
                component.ResultSum);
            foreach (var modifier in component.Modifiers.Where(x => !x.Deleted && x.Product != null))
                AddMapped(items, mapper, modifier.Product.Id, modifier.Product.Name, modifier.Amount,
                    modifier.ResultSum);
        }

        private static void AddMapped(List<CheckItem> items, Helpers.CodeMapper mapper, Guid productId, string name,
            decimal amount, decimal sum)
        {
            // A product without a code is dropped with a log entry, so it is left out of check
            // sums, dish codes and registered check data.
            var code = mapper.Convert(productId);
            if (string.IsNullOrEmpty(code))
            {
                _logger.Info($"CodeMapper: no code for {productId} {name}", nameof(AddMapped));
                return;
            }

            // Quantity is sent as it is, so 0.6 kg at 500.00 (ResultSum 300) is qty 0.6, price
            // 50000. A line with no amount is dropped before the unit price is worked out.
            if (amount <= 0)
                return;
            var price = sum / amount;

            // The price is in hundredths, rounded away from zero: 150.505 becomes 15051.
            items.Add(new CheckItem
            {
                dish_code = code,
                name = name,
                qty = amount,
                price = (int) decimal.Round(price * 100, 0, MidpointRounding.AwayFromZero)
            });
        }
    }
}
