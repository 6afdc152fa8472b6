/*
 * Stand-in of the point-of-sale host program, not a rebuild of it: it does the host's part for the
 * plug-in and no more. It sets PluginContext with in-memory orders, payment types, edit sessions
 * and notifications, creates the plug-in as the host does, and plays the cashier's acts as typed
 * commands. Dialogs print their text and read the answer from the same input as the commands.
 * It checks no licence and grants none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Plugin = Resto.Front.Api.ProBonusPlugin.ProBonusPlugin;

namespace HostStandIn
{
    public class Host : IOperationService, INotificationService, IIntegrationService, IRestaurant, ICurrency, IViewManager, ICredentials, IDisposable
    {
        public const string LoyaltyPaymentName = "ProBonusLoyalty";

        public static readonly Dictionary<string, Product> Menu = new[]
        {
            new Product("soup", "0b7a1c1e-0000-4000-8000-000000000001", "Борщ", 350m),
            new Product("steak", "0b7a1c1e-0000-4000-8000-000000000002", "Стейк", 1200m),
            new Product("tea", "0b7a1c1e-0000-4000-8000-000000000003", "Чай", 150m),
            new Product("water", "0b7a1c1e-0000-4000-8000-000000000004", "Вода", 100m),
        }.ToDictionary(p => p.Key);

        public readonly List<Order> Orders = new List<Order>();
        public readonly List<string> Messages = new List<string>();
        public readonly Dictionary<string, Action<(IOrder order, IOperationService os, IViewManager vm)>> Buttons =
            new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();
        public readonly List<IPaymentProcessor> Processors = new List<IPaymentProcessor>();
        public readonly PaymentType[] PaymentTypes = { new PaymentType("Наличные"), new PaymentType(LoyaltyPaymentName) };

        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> navigatingToPaymentScreen =
            new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        private readonly string configsDirectory;
        private readonly string dataDirectory;
        private readonly TextReader input;
        private readonly TextWriter output;
        private Plugin plugin;

        public Host(string configsDirectory, string dataDirectory, TextReader input, TextWriter output)
        {
            this.configsDirectory = configsDirectory;
            this.dataDirectory = dataDirectory;
            this.input = input;
            this.output = output;
            Directory.CreateDirectory(configsDirectory);
            Directory.CreateDirectory(dataDirectory);
        }

        public Order Current => Orders.LastOrDefault();

        /// <summary>
        /// Sets the plug-in context and creates the plug-in, as the host does on start.
        /// </summary>
        public void Start()
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            plugin = new Plugin();
        }

        public void Dispose()
        {
            plugin?.Dispose();
            plugin = null;
        }

        /// <summary>
        /// Reads and runs commands until exit or the end of the input.
        /// </summary>
        public void Run()
        {
            output.WriteLine("Commands: order PRODUCT AMOUNT [...], show, button, payscreen, addpay, cash SUM, pay, close, exit");
            output.WriteLine("Products: " + string.Join(", ", Menu.Values.Select(p => $"{p.Key} ({p.Name} {p.Price})")));
            string line;
            while ((line = Ask("> ")) != null && line.Trim() != "exit")
            {
                try
                {
                    Execute(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception e) when (e is PaymentActionFailedException || e is PaymentActionCancelledException || e is InvalidOperationException || e is FormatException || e is KeyNotFoundException)
                {
                    output.WriteLine($"{e.GetType().Name}: {e.Message}");
                }
            }
        }

        private void Execute(string[] words)
        {
            if (words.Length == 0)
            {
                return;
            }

            var order = words[0] == "order" ? null : Current ?? throw new InvalidOperationException("No order yet: use 'order' first");
            switch (words[0])
            {
                case "order":
                    order = new Order(Orders.Count + 1);
                    for (var i = 1; i + 1 < words.Length; i += 2)
                    {
                        order.Items.Add(new OrderItem(Menu[words[i]], decimal.Parse(words[i + 1], System.Globalization.CultureInfo.InvariantCulture)));
                    }

                    Orders.Add(order);
                    Changed(order);
                    Show(order);
                    break;
                case "show":
                    Show(order);
                    output.WriteLine("Notifications:" + string.Concat(Messages.Select(m => Environment.NewLine + "  " + m)));
                    break;
                case "button":
                    Buttons["ProBonus"]((order, this, this));
                    break;
                case "payscreen":
                    // The point of sale and the operation context go out as null here, while the
                    // host fills them in when it raises this event, so a subscriber that reads
                    // them gets null in this stub.
                    navigatingToPaymentScreen.OnNext((order, null, this, this, null));
                    Show(order);
                    break;
                case "addpay":
                    var type = PaymentTypes.Single(t => t.Name == LoyaltyPaymentName);
                    var processor = Processors.Single(p => p.PaymentSystemKey == type.Name);
                    // CollectData, OnPaymentAdded below and Pay further on get null for several
                    // arguments, where the host passes its own objects for them.
                    processor.CollectData(order.Id, type.Id, null, null, this, null);
                    var item = order.PaymentList.FirstOrDefault(p => p.Type == type);
                    if (item == null)
                    {
                        item = new PaymentItem(type, 0);
                        order.PaymentList.Add(item);
                        Changed(order);
                    }

                    try
                    {
                        processor.OnPaymentAdded(order, item, null, this, null, this, null);
                    }
                    catch (PaymentActionFailedException)
                    {
                        // A payment the plug-in refuses is not kept.
                        order.PaymentList.Remove(item);
                        Changed(order);
                        throw;
                    }

                    Show(order);
                    break;
                case "cash":
                    order.PaymentList.Add(new PaymentItem(PaymentTypes[0], decimal.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)));
                    Changed(order);
                    Show(order);
                    break;
                case "pay":
                    var loyalty = order.Payments.First(p => p.Type.Name == LoyaltyPaymentName);
                    Processors.Single(p => p.PaymentSystemKey == LoyaltyPaymentName)
                        .Pay(loyalty.Sum, order, loyalty, Guid.NewGuid(), null, null, this, null, this, null);
                    output.WriteLine($"Paid {loyalty.Sum} with {LoyaltyPaymentName}");
                    break;
                case "close":
                    order.Status = OrderStatus.Closed;
                    Changed(order);
                    Show(order);
                    break;
                default:
                    output.WriteLine($"Unknown command '{words[0]}'");
                    break;
            }
        }

        private void Show(Order order)
        {
            output.WriteLine($"Order #{order.Number} {order.Status}, sum {order.ResultSum}");
            foreach (var item in order.Items)
            {
                output.WriteLine($"  {item.Product.Name} x {item.Amount} = {item.ResultSum}");
            }

            foreach (var payment in order.Payments)
            {
                output.WriteLine($"  payment {payment.Type.Name}: {payment.Sum}");
            }
        }

        private void Changed(Order order) => orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));

        // IOperationService

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string name) => PaymentTypes.Where(t => t.Name == name).ToList();

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)
        {
            Buttons.Add(caption, callback);
            return new Registration(() => Buttons.Remove(caption));
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool silent, FiscalPaymentTypeGroup group)
        {
            Processors.Add(paymentProcessor);
            return new Registration(() => Processors.Remove(paymentProcessor));
        }

        public IReadOnlyList<IOrder> GetOrders() => Orders;

        public IOrder GetOrderById(Guid orderId) => Find(orderId);

        public IRestaurant GetHostRestaurant() => this;

        public ICurrency Currency => this;

        public decimal MinimumDenomination => 0.01m;

        public void AddNotificationMessage(string message, string source)
        {
            Messages.Add($"{source}: {message}");
            output.WriteLine($"[notification] {source}: {message}");
        }

        public IEditSession CreateEditSession() => new EditSession(this);

        public void SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            Authorize(credentials);
            var session = (EditSession)editSession;
            session.Changes.ForEach(change => change());
            session.Orders.Distinct().ToList().ForEach(Changed);
        }

        public ICredentials GetDefaultCredentials() => this;

        public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            Authorize(credentials);
            FindPayment(order, paymentItem).Sum = sum;
            Changed(Find(order.Id));
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            Authorize(credentials);
            Find(order.Id).PaymentList.Remove(FindPayment(order, paymentItem));
            Changed(Find(order.Id));
        }

        /// <summary>
        /// Any non-null credentials pass here and no user or permission is looked at, unlike the
        /// host, which checks the cashier's rights before it applies a change.
        /// </summary>
        private static void Authorize(ICredentials credentials)
        {
            if (credentials == null)
            {
                throw new UnauthorizedAccessException("Order changes need the cashier's credentials");
            }
        }

        private Order Find(Guid orderId) => Orders.Single(o => o.Id == orderId);

        private PaymentItem FindPayment(IOrder order, IPaymentItem item) => Find(order.Id).PaymentList.Single(p => p.Id == item.Id);

        // INotificationService

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;

        public IObservable<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => navigatingToPaymentScreen;

        // IIntegrationService

        public string GetConfigsDirectoryPath() => configsDirectory;

        public string GetDataStorageDirectoryPath() => dataDirectory;

        // IViewManager: each dialog prints its text and reads the answer as a line.

        public object ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings, string okButtonText, string cancelButtonText)
        {
            // Only a phone can be typed in this stub, so the result is a PhoneInputDialogResult or
            // null, while the host's dialog also offers its other input tabs and can give their
            // kinds of result.
            var phone = Ask($"[{title}] {message} ({settings.TabTitlePhone}; empty line: {cancelButtonText}): ");
            return string.IsNullOrWhiteSpace(phone) ? null : new PhoneInputDialogResult(phone.Trim());
        }

        public bool ShowYesNoPopup(string title, string message, string yesButtonText = null, string noButtonText = null)
        {
            return Ask($"[{title}] {message}{Environment.NewLine}1 = {yesButtonText ?? "Да"}, 2 = {noButtonText ?? "Нет"}: ")?.Trim() == "1";
        }

        public bool? ShowYesNoCancelPopup(string title, string message, string yesButtonText, string noButtonText, string cancelButtonText)
        {
            var answer = Ask($"[{title}] {message}{Environment.NewLine}1 = {yesButtonText}, 2 = {noButtonText}, 3 = {cancelButtonText}: ")?.Trim();
            return answer == "1" ? true : answer == "2" ? (bool?)false : null;
        }

        public void ShowOkPopup(string title, string message) => output.WriteLine($"[{title}] {message}");

        public void ShowErrorPopup(string message) => output.WriteLine($"[error] {message}");

        public string ShowKeyboard(string caption, string initialText)
        {
            // The initialText argument is ignored, so the answer starts empty, unlike the host's
            // keyboard, which opens with that text filled in.
            var text = Ask($"{caption} (empty line cancels): ");
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private string Ask(string text)
        {
            output.Write(text);
            var answer = input.ReadLine();
            // Echoes what was read, so a scripted session reads like a typed one.
            if (input != Console.In)
            {
                output.WriteLine(answer);
            }

            return answer;
        }

        private class Registration : IDisposable
        {
            private Action release;

            public Registration(Action release) => this.release = release;

            public void Dispose()
            {
                release?.Invoke();
                release = null;
            }
        }

        private class EditSession : IEditSession
        {
            private readonly Host host;
            public readonly List<Action> Changes = new List<Action>();
            public readonly List<Order> Orders = new List<Order>();

            public EditSession(Host host) => this.host = host;

            public IPaymentItem AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order)
            {
                var item = new PaymentItem((PaymentType)paymentType, sum);
                Edit(order, o => o.PaymentList.Add(item));
                return item;
            }

            public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order)
            {
                Edit(order, o => o.PaymentList.Single(p => p.Id == paymentItem.Id).Sum = sum);
            }

            public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order)
            {
                Edit(order, o => o.PaymentList.RemoveAll(p => p.Id == paymentItem.Id));
            }

            private void Edit(IOrder order, Action<Order> change)
            {
                var target = host.Find(order.Id);
                Orders.Add(target);
                Changes.Add(() => change(target));
            }
        }
    }

    public class Product : IProduct
    {
        public Product(string key, string id, string name, decimal price)
        {
            Key = key;
            Id = Guid.Parse(id);
            Name = name;
            Price = price;
        }

        public string Key { get; }
        public Guid Id { get; }
        public string Name { get; }
        public decimal Price { get; }
        /// <summary>
        /// Every product is fixed to the dish type here, while the host reports each product's own
        /// type.
        /// </summary>
        public ProductType Type => ProductType.Dish;
    }

    public class OrderItem : IOrderProductItem
    {
        public OrderItem(Product product, decimal amount)
        {
            Product = product;
            Amount = amount;
        }

        /// <summary>
        /// Items here are never deleted and never carry modifiers, while order items in the host
        /// can be deleted and can have modifiers assigned.
        /// </summary>
        public bool Deleted => false;
        public decimal Amount { get; }
        public IProduct Product { get; }
        public decimal ResultSum => ((Product)Product).Price * Amount;
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => new IOrderModifierItem[0];
    }

    public class PaymentType : IPaymentType
    {
        public PaymentType(string name) => Name = name;

        /// <summary>
        /// A payment type gets a new id each time the stub starts, whereas the host's payment types
        /// keep the same id across starts.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
    }

    public class PaymentItem : IPaymentItem
    {
        public PaymentItem(PaymentType type, decimal sum)
        {
            Type = type;
            Sum = sum;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public decimal Sum { get; set; }
        public IPaymentType Type { get; }
    }

    public class Order : IOrder
    {
        public Order(int number) => Number = number;

        public readonly List<OrderItem> Items = new List<OrderItem>();
        public readonly List<PaymentItem> PaymentList = new List<PaymentItem>();

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; }
        public OrderStatus Status { get; set; }
        public decimal FullSum => Items.Sum(i => i.ResultSum);
        /// <summary>
        /// ResultSum always equals FullSum here, as this stub has no discounts or surcharges, which
        /// the host takes into the result sum.
        /// </summary>
        public decimal ResultSum => FullSum;
        IReadOnlyList<IOrderItem> IOrder.Items => Items;
        /// <summary>
        /// A copy, so a plug-in can go through the payments while it changes them.
        /// </summary>
        public IReadOnlyList<IPaymentItem> Payments => PaymentList.ToArray();
    }
}
