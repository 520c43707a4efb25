// The in-memory host (a stand-in, not the real host): it serves the API in Api.cs with real state, and
// lets a driver (the start program, the tests) do the host's part. Everything it does is written to the console.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Security.Authentication;
using System.Threading;
using System.Xml.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    public sealed class FrontHost : INotificationService, IPluginIntegrationService, IServiceProvider, IDisposable
    {
        const string ManagerPin = "PIN_PLACEHOLDER";

        readonly object sync = new object();
        readonly string configsDirectory;
        readonly Terminal terminal;
        readonly Restaurant restaurant = new Restaurant { Name = "Demo restaurant", DepartmentCode = "001" };
        readonly Printer printer = new Printer { Name = "Receipt printer" };
        readonly Dictionary<Guid, Order> orders = new Dictionary<Guid, Order>();
        readonly List<PaymentType> paymentTypes = new List<PaymentType>();
        readonly List<Employee> employees = new List<Employee>();
        readonly List<KitchenOrder> kitchenOrders = new List<KitchenOrder>();
        readonly List<string> buttons = new List<string>();
        readonly List<string> errors = new List<string>(), warnings = new List<string>(), notifications = new List<string>();
        readonly List<XElement> printed = new List<XElement>();
        readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        readonly Subject<(PaymentScreenUpdatedContext, IViewManager)> paymentScreenUpdated = new Subject<(PaymentScreenUpdatedContext, IViewManager)>();
        readonly Queue<Action> queue = new Queue<Action>();
        readonly Thread pump;
        int pending, lastNumber;
        bool stopped;
        Guid? editorOrderId;

        /// <summary>Makes a host with the given configs directory (created if missing), a manager
        /// (PIN "PIN_PLACEHOLDER") and a cashier (PIN "1111"), and the payment types "Cash",
        /// "Click КЦ", "PayMe КЦ", "Click" (key "clickpay") and "PayMe" (key "paymepay").</summary>
        public FrontHost(string configsDirectory, Guid? terminalId = null)
        {
            this.configsDirectory = Path.GetFullPath(configsDirectory);
            Directory.CreateDirectory(this.configsDirectory);
            terminal = new Terminal { Id = terminalId ?? Guid.NewGuid(), Name = "Terminal 1" };
            AddEmployee(ManagerPin);
            AddEmployee("1111");
            AddPaymentType("Cash");
            AddPaymentType("Click КЦ");
            AddPaymentType("PayMe КЦ");
            AddPaymentType("Click", "clickpay");
            AddPaymentType("PayMe", "paymepay");
            Operations = new Ops(this, false);
            EditorOperations = new Ops(this, true);
            pump = new Thread(Pump) { IsBackground = true, Name = "host notifications" };
            pump.Start();
        }

        public HostLog Log { get; } = new HostLog();
        public HostViewManager ViewManager { get; } = new HostViewManager();
        /// <summary>The operation service given to the plug-in: it cannot change the order open in the editor.</summary>
        public IOperationService Operations { get; }
        /// <summary>The operation service of the cashier's editor: its SubmitChanges may change the open order.</summary>
        public IOperationService EditorOperations { get; }
        public IReceiptPrinter ReceiptPrinter => printer;

        /// <summary>Sets PluginContext's Log, Operations, Notifications, Integration and Services to this host.</summary>
        public FrontHost Install()
        {
            PluginContext.Log = Log;
            PluginContext.Operations = Operations;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            PluginContext.Services = this;
            return this;
        }

        // ---- the driver's part ----

        void AddEmployee(string pin) { lock (sync) employees.Add(new Employee { Pin = pin }); }

        void AddPaymentType(string name, string paymentSystemKey = null) { lock (sync) paymentTypes.Add(new PaymentType { Name = name, Key = paymentSystemKey }); }

        public IPaymentType PaymentType(string name)
        {
            lock (sync) return paymentTypes.First(t => t.Name == name);
        }

        /// <summary>Adds a hall order of ProductItem, CompoundItem and ServiceItem objects; raises OrderChanged.</summary>
        public IOrder AddOrder(params IOrderRootItem[] items) => Add(new Order(), items);

        /// <summary>Adds a delivery order; raises OrderChanged.</summary>
        public IDeliveryOrder AddDeliveryOrder(string phone, params IOrderRootItem[] items) => (IDeliveryOrder)Add(new DeliveryOrder { Phone = phone }, items);

        Order Add(Order order, IOrderRootItem[] items)
        {
            if (items.Any(i => !(i is CookingItem || i is ServiceItem)))
                throw new ArgumentException("Items must be ProductItem, CompoundItem or ServiceItem objects.");
            order.Id = Guid.NewGuid();
            order.ItemList.AddRange(items);
            lock (sync)
            {
                order.Number = ++lastNumber;
                orders.Add(order.Id, order);
                Post(() => orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order)));
            }
            Console.WriteLine($"[host] order {order.Number} added ({(order is DeliveryOrder ? "delivery" : "hall")}, {order.ResultSum})");
            return order;
        }

        /// <summary>The cashier adds a payment; raises OrderChanged.</summary>
        public IPaymentItem AddPayment(Guid orderId, IPaymentType type, decimal sum)
        {
            var item = new PaymentItem { Type = type, Sum = sum };
            lock (sync)
            {
                if (!paymentTypes.Contains(type)) throw new ArgumentException("Unknown payment type.");
                Commit(new (Guid, Action<Order>)[] { (orderId, o => o.PaymentList.Add(item)) }, true);
            }
            Console.WriteLine($"[host] payment {type.Name} {sum} added to order {orderId}");
            return item;
        }

        /// <summary>The cashier removes a payment; raises OrderChanged.</summary>
        public void RemovePayment(Guid orderId, Guid paymentItemId)
        {
            Commit(new (Guid, Action<Order>)[] { (orderId, o =>
            {
                if (o.PaymentList.RemoveAll(p => p.Id == paymentItemId) == 0) throw new InvalidOperationException("No such payment.");
            }) }, true);
            Console.WriteLine($"[host] payment {paymentItemId} removed from order {orderId}");
        }

        /// <summary>Opens the order in the cashier's editor (one at a time): while it is open, SubmitChanges
        /// through Operations throws EntityAlreadyInUseException for it.</summary>
        public void OpenInEditor(Guid orderId)
        {
            lock (sync) editorOrderId = orders.ContainsKey(orderId) ? orderId : throw new ArgumentException("Unknown order.");
        }

        public IReadOnlyList<string> ButtonNames { get { lock (sync) return buttons.ToList(); } }

        /// <summary>Makes the kitchen order of an order from its product and compound items.</summary>
        public IKitchenOrder AddKitchenOrder(Guid orderId)
        {
            KitchenModifier[] Mods(IEnumerable<IOrderModifierItem> ms) =>
                ms.Select(m => new KitchenModifier { Id = Guid.NewGuid(), IsSeparate = (m as ModifierItem)?.IsSeparate == true }).ToArray();
            lock (sync)
            {
                var items = Get(orderId).ItemList.Select(i =>
                    i is IOrderProductItem p ? new KitchenProduct { Id = p.Id, Modifiers = Mods(p.AssignedModifiers) }
                    : i is IOrderCompoundItem c ? new KitchenCompound
                    {
                        Id = c.Id, CommonModifiers = Mods(c.CommonModifiers),
                        PrimaryComponent = new KitchenComponent { Modifiers = Mods(c.PrimaryComponent.Modifiers) },
                        SecondaryComponent = new KitchenComponent { Modifiers = Mods(c.SecondaryComponent.Modifiers) },
                    }
                    : (KitchenItem)null).Where(i => i != null).ToList<IKitchenOrderItem>();
                var kitchenOrder = new KitchenOrder { BaseOrderId = orderId, Items = items };
                kitchenOrders.Add(kitchenOrder);
                return kitchenOrder;
            }
        }

        public IReadOnlyDictionary<string, string> ExternalData(Guid orderId) { lock (sync) return new Dictionary<string, string>(Get(orderId).ExternalData); }
        public IReadOnlyList<string> Errors { get { lock (sync) return errors.ToList(); } }
        public IReadOnlyList<string> Warnings { get { lock (sync) return warnings.ToList(); } }
        public IReadOnlyList<string> Notifications { get { lock (sync) return notifications.ToList(); } }
        public IReadOnlyList<XElement> Printed { get { lock (sync) return printed.ToList(); } }

        /// <summary>Waits until every queued notification has been handled (also those queued meanwhile).
        /// False on timeout. Must not be called from a notification handler.</summary>
        public bool WaitForNotifications(int timeoutMilliseconds = Timeout.Infinite)
        {
            if (Thread.CurrentThread == pump) throw new InvalidOperationException("Called from a notification handler.");
            var watch = Stopwatch.StartNew();
            lock (queue)
                while (pending > 0)
                {
                    var left = timeoutMilliseconds == Timeout.Infinite ? Timeout.Infinite : timeoutMilliseconds - (int)watch.ElapsedMilliseconds;
                    if (timeoutMilliseconds != Timeout.Infinite && left <= 0) return false;
                    Monitor.Wait(queue, left);
                }
            return true;
        }

        /// <summary>Stops the notification thread once the queue is empty.</summary>
        public void Dispose()
        {
            lock (queue) { stopped = true; Monitor.PulseAll(queue); }
        }

        // ---- notifications: delivered in order on one background thread, outside the host's lock ----

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;
        public IObservable<(PaymentScreenUpdatedContext context, IViewManager viewManager)> PaymentScreenUpdated => paymentScreenUpdated;

        void Post(Action action)
        {
            lock (queue) { queue.Enqueue(action); pending++; Monitor.PulseAll(queue); }
        }

        void Pump()
        {
            while (true)
            {
                Action action;
                lock (queue)
                {
                    while (queue.Count == 0 && !stopped) Monitor.Wait(queue);
                    if (queue.Count == 0) return;
                    action = queue.Dequeue();
                }
                try { action(); }
                catch (Exception e) { Log.Error("A notification handler failed: " + e.Message, e); }
                lock (queue) { pending--; Monitor.PulseAll(queue); }
            }
        }

        // ---- the host's services ----

        public string GetConfigsDirectoryPath() => configsDirectory;

        public object GetService(Type serviceType) => new object[] { Operations, this, Log }.FirstOrDefault(serviceType.IsInstanceOfType);

        internal static FrontHost Of(IOperationService operations) =>
            (operations as Ops)?.Host ?? throw new NotSupportedException("Not an operation service of the in-memory host.");

        internal void EditCurrentOrder(Action<(IOrder, IOperationService)> edit)
        {
            IOrder order;
            lock (sync) order = editorOrderId is Guid id ? orders[id] : null;
            if (order == null) throw new NotSupportedException("No order is open in the cashier's editor.");
            edit((order, EditorOperations));
        }

        internal string GetExternalData(Guid orderId, string key)
        {
            lock (sync) return Get(orderId).ExternalData.TryGetValue(key, out var value) ? value : null;
        }

        Order Get(Guid orderId) => orders.TryGetValue(orderId, out var order) ? order : throw new InvalidOperationException($"Order {orderId} not found.");

        void CheckCredentials(ICredentials credentials)
        {
            lock (sync)
                if (!(credentials is Employee e && employees.Contains(e))) throw new AuthenticationException("Unknown credentials.");
        }

        /// <summary>Applies the changes to copies of their orders, all or none, replaces the orders by the
        /// copies and queues OrderChanged for each. Only the editor may change the order open in it.</summary>
        ISubmittedEntities Commit(IEnumerable<(Guid id, Action<Order> change)> changes, bool editor)
        {
            lock (sync)
            {
                var copies = new Dictionary<Guid, Order>();
                foreach (var (id, change) in changes)
                {
                    if (!copies.TryGetValue(id, out var copy))
                    {
                        var current = Get(id);
                        if (id == editorOrderId && !editor)
                            throw new EntityAlreadyInUseException($"Order {current.Number} is open in the cashier's editor.");
                        copies.Add(id, copy = current.Copy());
                    }
                    change(copy);
                }
                foreach (var copy in copies.Values)
                {
                    orders[copy.Id] = copy;
                    Post(() => orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(copy)));
                }
                return new SubmittedEntities();
            }
        }

        void AddMessage(List<string> list, string kind, string message, string sender)
        {
            lock (sync) list.Add(message);
            Console.WriteLine($"[host] {kind} message from {sender}: {message}");
        }

        void ChangeItems(ICredentials credentials, IOrder order, IEnumerable<IOrderCookingItem> items, string what, Action<CookingItem> change)
        {
            CheckCredentials(credentials);
            var list = items.ToList();
            Commit(list.Select(i => (order.Id, (Action<Order>)(o => o.ChangeItem(i.Id, change)))).ToList(), false);
            Console.WriteLine($"[host] order {order.Number}: {list.Count} item(s) {what}");
        }

        sealed class Ops : IOperationService
        {
            readonly bool editor;
            public Ops(FrontHost host, bool editor) { Host = host; this.editor = editor; }
            public FrontHost Host { get; }

            public IHostTerminal GetHostTerminal() => Host.terminal;
            public IRestaurant GetHostRestaurant() => Host.restaurant;

            public ICredentials AuthenticateByPin(string pin)
            {
                lock (Host.sync) return Host.employees.FirstOrDefault(e => e.Pin == pin) ?? throw new AuthenticationException("Unknown PIN.");
            }

            /// <summary>
            /// Both flags are ignored, so every order is returned, deleted and closed ones
            /// included; the real operation service leaves out deleted and closed orders unless the
            /// flags ask for them.
            /// </summary>
            public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeClosed = false) { lock (Host.sync) return Host.orders.Values.ToList<IOrder>(); }
            public IOrder GetOrderById(Guid orderId) { lock (Host.sync) return Host.Get(orderId); }
            public IReadOnlyList<IPaymentType> GetPaymentTypes() { lock (Host.sync) return Host.paymentTypes.ToList<IPaymentType>(); }

            public string GetPaymentSystemKey(IPaymentType paymentType)
            {
                lock (Host.sync) return Host.paymentTypes.FirstOrDefault(t => t.Id == paymentType.Id)?.Key ?? throw new ArgumentException("Unknown payment type.");
            }

            /// <summary>
            /// The processor is never registered: the call always throws
            /// LicenseRestrictionException, while the real service registers the payment system and
            /// returns a disposable that removes it again.
            /// </summary>
            public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool allowReturnWithoutOrder = false) =>
                throw new LicenseRestrictionException($"The plug-in's licence module is not granted: payment system '{paymentProcessor?.PaymentSystemKey}' is not registered.");

            public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
            {
                lock (Host.sync)
                {
                    if (Host.buttons.Contains(caption)) throw new ArgumentException($"A button '{caption}' exists already.");
                    Host.buttons.Add(caption);
                }
                return Disposable.Create(() => { lock (Host.sync) Host.buttons.Remove(caption); });
            }

            /// <summary>
            /// These three messages are only kept in the host's lists and written to the console,
            /// and the timeout argument is ignored; the real service shows the message on the
            /// cashier's screen for that time.
            /// </summary>
            public void AddErrorMessage(string message, string sender, TimeSpan? timeout) => Host.AddMessage(Host.errors, "error", message, sender);
            public void AddWarningMessage(string message, string sender, TimeSpan? timeout) => Host.AddMessage(Host.warnings, "warning", message, sender);
            public void AddNotificationMessage(string message, string sender, TimeSpan? timeout) => Host.AddMessage(Host.notifications, "notification", message, sender);

            /// <summary>
            /// The section argument is ignored and the one receipt printer is always returned,
            /// never null; the real service gives the printer set up for that section, or null
            /// where there is none.
            /// </summary>
            public IDocumentPrinter TryGetDocumentPrinter(IRestaurantSection section) => Host.printer;

            public void Print(IDocumentPrinter printer, Document document)
            {
                if (printer == null) throw new ArgumentNullException(nameof(printer));
                var markup = document?.Markup ?? throw new ArgumentException("The document has no markup.");
                lock (Host.sync) Host.printed.Add(markup);
                Console.WriteLine($"[host] printed on {printer.Name}:\n{markup}");
            }

            public IEditSession CreateEditSession() => new Session();

            public ISubmittedEntities SubmitChanges(ICredentials credentials, IEditSession editSession)
            {
                Host.CheckCredentials(credentials);
                var session = editSession as Session ?? throw new ArgumentException("Not an edit session of this host.");
                lock (Host.sync)
                {
                    if (session.Submitted) throw new InvalidOperationException("The edit session was submitted already.");
                    var result = Host.Commit(session.Changes, editor);
                    session.Submitted = true;
                    return result;
                }
            }

            /// <summary>
            /// No kitchen ticket is printed: only the copied items' status and print time change,
            /// and the order is committed and notified as for any other change.
            /// </summary>
            public void PrintOrderItems(ICredentials credentials, IOrder order, IEnumerable<IOrderCookingItem> items) =>
                Host.ChangeItems(credentials, order, items, "printed", i =>
                {
                    if (i.Status < OrderItemStatus.PrintedNotCooking) i.Status = OrderItemStatus.PrintedNotCooking;
                    i.PrintTime = DateTime.Now;
                });

            public void StartProductsCooking(ICredentials credentials, IOrder order, IEnumerable<IOrderCookingItem> items) =>
                Host.ChangeItems(credentials, order, items, "started cooking", i =>
                {
                    if (i.PrintTime == null) throw new InvalidOperationException($"Item {i.Id} is not printed.");
                    i.Status = OrderItemStatus.CookingStarted;
                    i.CookingStartTime = DateTime.Now;
                });

            public IReadOnlyList<IKitchenOrder> GetKitchenOrders() { lock (Host.sync) return Host.kitchenOrders.ToList<IKitchenOrder>(); }

            public void ChangeKitchenOrderItemsProcessingStatus(IKitchenOrder kitchenOrder, IEnumerable<IKitchenOrderItem> items,
                IEnumerable<IKitchenOrderModifierItem> modifiers, KitchenOrderItemProcessingStatus status)
            {
                lock (Host.sync)
                {
                    if (!Host.kitchenOrders.Contains(kitchenOrder)) throw new ArgumentException("Unknown kitchen order.");
                    foreach (var item in items.Concat(modifiers).Cast<KitchenItem>()) item.ProcessingStatus = status;
                }
                Console.WriteLine($"[host] kitchen order of {kitchenOrder.BaseOrderId}: items set to {status}");
            }
        }

        sealed class Session : IEditSession
        {
            public readonly List<(Guid, Action<Order>)> Changes = new List<(Guid, Action<Order>)>();
            public bool Submitted;

            void Add(IOrderStub order, Action<Order> change) => Changes.Add(((order ?? throw new ArgumentNullException(nameof(order))).Id, change));
            static DeliveryOrder Delivery(Order o) => o as DeliveryOrder ?? throw new InvalidOperationException($"Order {o.Number} is not a delivery order.");

            public void DeletePaymentItem(IPaymentItem paymentItem, IOrderStub order) => Add(order, o =>
            {
                if (o.PaymentList.RemoveAll(p => p.Id == paymentItem.Id) == 0) throw new InvalidOperationException($"Order {o.Number} has no payment {paymentItem.Id}.");
            });

            public void AddOrderExternalData(string dataKey, string value, bool isCheckExternalData, IOrderStub order) => Add(order, o => o.ExternalData[dataKey] = value);
            public void ChangeDeliveryProblemComment(string comment, IDeliveryOrderStub order) => Add(order, o => Delivery(o).ProblemComment = comment);
            public void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrderStub order) => Add(order, o => Delivery(o).HasProblem = hasProblem);
        }

        sealed class Terminal : IHostTerminal { public Guid Id { get; set; } public string Name { get; set; } }
        sealed class Restaurant : IRestaurant { public string Name { get; set; } public string DepartmentCode { get; set; } }
        sealed class Printer : IDocumentPrinter, IReceiptPrinter { public string Name { get; set; } }
    }

    /// <summary>The host's log: writes each line to the console and keeps it.</summary>
    public sealed class HostLog : ILog
    {
        readonly List<string> lines = new List<string>();
        public IReadOnlyList<string> Lines { get { lock (lines) return lines.ToList(); } }
        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", $"{message} ({exception?.GetType().Name}: {exception?.Message})");

        void Write(string level, string message)
        {
            var line = $"{level} {message}";
            lock (lines) lines.Add(line);
            Console.WriteLine("[log] " + line);
        }
    }

    /// <summary>The cashier's screen: error pop-ups are kept; ShowPasswordPopup answers PasswordAnswer.</summary>
    public sealed class HostViewManager : IViewManager
    {
        readonly List<string> errorPopups = new List<string>(), passwordPrompts = new List<string>();
        /// <summary>What the cashier types at the next password pop-ups; null means cancel.</summary>
        public string PasswordAnswer { get; set; }
        public IReadOnlyList<string> ErrorPopups { get { lock (errorPopups) return errorPopups.ToList(); } }
        public IReadOnlyList<string> PasswordPrompts { get { lock (errorPopups) return passwordPrompts.ToList(); } }

        /// <summary>
        /// The message is only recorded and written to the console; no pop-up blocks anything,
        /// unlike the real cashier's screen.
        /// </summary>
        public void ShowErrorPopup(string message)
        {
            lock (errorPopups) errorPopups.Add(message);
            Console.WriteLine("[host] error pop-up: " + message);
        }

        /// <summary>
        /// No dialog is shown: the title is recorded and the fixed PasswordAnswer is returned at
        /// once, whereas the real pop-up returns what the cashier types, or null when it is
        /// cancelled.
        /// </summary>
        public string ShowPasswordPopup(string title)
        {
            lock (errorPopups) passwordPrompts.Add(title);
            Console.WriteLine($"[host] password pop-up '{title}': {(PasswordAnswer == null ? "cancelled" : "answered")}");
            return PasswordAnswer;
        }
    }
}
