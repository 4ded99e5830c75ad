/*
 * Stand-in for the host's API (in-memory host): plays the point-of-sale front for the plugin. It
 * keeps products, orders, users and removal types, applies order changes (directly or from edit
 * sessions, all or none), raises the three notifications, keeps the plugin's buttons, and creates
 * and disposes the plugin. Test code plays the cashier through its public methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory;

/// <summary>
/// An in-memory point-of-sale front that implements the host's services.
/// </summary>
public sealed class FrontHost : IOperationService, INotificationService, IDisposable
{
    private readonly object _lock = new();
    private readonly List<IProduct> _products = new();
    private readonly List<OrderRecord> _orders = new();
    private readonly Dictionary<string, Credentials> _users = new();
    private readonly List<IRemovalType> _removalTypes = new();
    private readonly List<(string Caption, Action<(IOrder, IOperationService, IViewManager)> Callback)> _orderEditButtons = new();
    private readonly List<(string Caption, Action<(IViewManager, IReceiptPrinter)> Callback)> _pluginsMenuButtons = new();
    private readonly HostNotification<EntityChangedEventArgs<IOrder>> _orderChanged;
    private readonly HostNotification<(IOrder, IPointOfSale, IOperationService, IViewManager,
        INavigatingToPaymentScreenOperationContext)> _navigatingToPaymentScreen;
    private readonly BarcodeScannedNotification _barcodeScanned;
    private readonly HeadlessUi _ui = new();
    private int _lastOrderNumber;
    private IFrontPlugin _plugin;

    /// <summary>
    /// Creates a host. Missing ids are generated; the folders are created if absent.
    /// </summary>
    public FrontHost(string configurationFolder, string dataFolder, Guid? terminalId = null,
        Guid? terminalGroupId = null, Guid? restaurantDepartmentId = null, string restaurantName = "Restaurant")
    {
        ConfigurationFolder = Path.GetFullPath(configurationFolder ?? throw new ArgumentNullException(nameof(configurationFolder)));
        DataFolder = Path.GetFullPath(dataFolder ?? throw new ArgumentNullException(nameof(dataFolder)));
        Directory.CreateDirectory(ConfigurationFolder);
        Directory.CreateDirectory(DataFolder);
        Restaurant = new Restaurant(Guid.NewGuid(), restaurantName, restaurantDepartmentId,
            terminalGroupId ?? Guid.NewGuid(), terminalId ?? Guid.NewGuid());
        PointOfSale = new PointOfSale(Guid.NewGuid(), "Cash register 1");
        _orderChanged = new();
        _navigatingToPaymentScreen = new();
        _barcodeScanned = new();
    }

    #region Identity and folders

    /// <summary>Folder of the plugin's configuration files.</summary>
    public string ConfigurationFolder { get; }

    /// <summary>Folder of the plugin's data.</summary>
    public string DataFolder { get; }

    /// <summary>The restaurant and terminal identity.</summary>
    public IRestaurant Restaurant { get; }

    /// <summary>Terminal id.</summary>
    public Guid TerminalId => Restaurant.TerminalId;

    /// <summary>The point of sale passed with the payment screen notification.</summary>
    public IPointOfSale PointOfSale { get; }

    /// <inheritdoc />
    public IRestaurant GetHostRestaurant() => Restaurant;

    #endregion

    #region Set-up: products, users, removal types

    /// <summary>Adds a product; with size names it gets a scale whose first size is the default.</summary>
    public IProduct AddProduct(Guid id, string number, string name, params string[] sizeNames)
    {
        var scale = sizeNames is { Length: > 0 } ? new ProductScale(sizeNames) : null;
        var product = new Product(id, number, name, scale);
        lock (_lock)
        {
            if (_products.Any(p => p.Id == id))
                throw new InvalidOperationException($"Product {id} exists already.");
            _products.Add(product);
        }

        return product;
    }

    /// <summary>Adds a product with a new id.</summary>
    public IProduct AddProduct(string number, string name) => AddProduct(Guid.NewGuid(), number, name);

    /// <summary>Adds a user who signs in with this PIN and returns the user's credentials.</summary>
    public ICredentials AddUser(string pin, string userName)
    {
        if (string.IsNullOrEmpty(pin)) throw new ArgumentException("The PIN is empty.", nameof(pin));
        var credentials = new Credentials(userName);
        lock (_lock) _users[pin] = credentials;
        return credentials;
    }

    /// <summary>Adds an active removal type.</summary>
    public IRemovalType AddRemovalType(string name)
    {
        var removalType = new RemovalType(Guid.NewGuid(), name);
        lock (_lock) _removalTypes.Add(removalType);
        return removalType;
    }

    /// <inheritdoc />
    public ICredentials GetCredentials(string pin)
    {
        lock (_lock)
        {
            if (pin != null && _users.TryGetValue(pin, out var credentials))
                return credentials;
        }

        throw new UnauthorizedAccessException("Wrong PIN.");
    }

    /// <inheritdoc />
    public IProduct GetProductById(Guid productId)
    {
        lock (_lock) return _products.FirstOrDefault(p => p.Id == productId);
    }

    /// <inheritdoc />
    public IReadOnlyList<IProduct> GetAllProducts()
    {
        lock (_lock) return _products.ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<IRemovalType> GetActiveRemovalTypes()
    {
        lock (_lock) return _removalTypes.ToList();
    }

    #endregion

    #region Cashier: orders

    /// <summary>Opens an order with these guests (one guest when none are named).</summary>
    public IOrder CreateOrder(params string[] guestNames)
    {
        IOrder snapshot;
        lock (_lock)
        {
            var record = new OrderRecord
            {
                Id = Guid.NewGuid(),
                Number = ++_lastOrderNumber,
                OpenTime = DateTime.Now,
                Status = OrderStatus.New
            };
            var names = guestNames is { Length: > 0 } ? guestNames : new[] { "Guest 1" };
            record.Guests.AddRange(names.Select(n => (IGuest)new Guest(Guid.NewGuid(), n)));
            _orders.Add(record);
            snapshot = record.Snapshot();
        }

        RaiseOrderChanged(snapshot);
        return snapshot;
    }

    /// <inheritdoc />
    public IOrder TryGetOrderById(Guid orderId)
    {
        lock (_lock) return _orders.FirstOrDefault(o => o.Id == orderId)?.Snapshot();
    }

    /// <summary>The cashier adds a product item (default size).</summary>
    public IOrderProductItem AddItem(IOrder order, IProduct product, decimal amount, IGuest guest = null)
    {
        var id = Guid.NewGuid();
        var snapshot = Change(order, o => AddItemCore(o, id, amount, product, guest, null, false));
        return (IOrderProductItem)snapshot.Items.First(i => i.Id == id);
    }

    /// <summary>The cashier adds a compound item whose primary component is this product.</summary>
    public IOrderCompoundItem AddCompoundItem(IOrder order, IProduct primaryProduct, decimal amount, IGuest guest = null)
    {
        var id = Guid.NewGuid();
        var snapshot = Change(order, o => AddItemCore(o, id, amount, primaryProduct, guest, null, true));
        return (IOrderCompoundItem)snapshot.Items.First(i => i.Id == id);
    }

    /// <summary>Prints the order's unprinted items (their status leaves Added).</summary>
    public void PrintItems(IOrder order) =>
        Change(order, o =>
        {
            foreach (var item in o.Items.Where(i => !i.Deleted && i.Status == OrderItemStatus.Added))
                item.Status = OrderItemStatus.Printed;
        });

    /// <summary>Closes the order and raises OrderChanged.</summary>
    public void CloseOrder(IOrder order) => Change(order, o => o.Status = OrderStatus.Closed);

    /// <inheritdoc />
    public string TryGetOrderExternalData(IOrder order, string key)
    {
        lock (_lock)
        {
            var record = GetRecord(order);
            return key != null && record.ExternalData.TryGetValue(key, out var data) ? data.Value : null;
        }
    }

    /// <summary>Every key and value stored on the order.</summary>
    public IReadOnlyDictionary<string, string> GetOrderExternalData(IOrder order)
    {
        lock (_lock) return GetRecord(order).ExternalData.ToDictionary(x => x.Key, x => x.Value.Value);
    }

    #endregion

    #region Operation service: changes

    /// <inheritdoc />
    public IEditSession CreateEditSession() => new EditSession(this);

    /// <inheritdoc />
    public void SubmitChanges(IEditSession editSession, ICredentials credentials)
    {
        if (editSession is not EditSession session || session.Host != this)
            throw new ArgumentException("The edit session was not created by this host.", nameof(editSession));

        var changed = new List<IOrder>();
        lock (_lock)
        {
            CheckCredentials(credentials);
            if (session.Submitted) throw new InvalidOperationException("The edit session was already submitted.");

            var touched = new Dictionary<Guid, (OrderRecord Record, OrderRecord Backup)>();
            try
            {
                foreach (var (orderId, apply) in session.Changes)
                {
                    if (!touched.TryGetValue(orderId, out var entry))
                    {
                        var record = _orders.FirstOrDefault(o => o.Id == orderId)
                                     ?? throw new ArgumentException($"Order {orderId} does not exist.");
                        CheckEditable(record);
                        entry = (record, record.Clone());
                        touched[orderId] = entry;
                    }

                    apply(entry.Record);
                }
            }
            catch
            {
                foreach (var (record, backup) in touched.Values)
                    _orders[_orders.IndexOf(record)] = backup;
                throw;
            }

            session.Submitted = true;
            changed.AddRange(touched.Values.Select(x => x.Record.Snapshot()));
        }

        foreach (var order in changed)
            RaiseOrderChanged(order);
    }

    /// <inheritdoc />
    public IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IGuest guest,
        IProductSize size, ICredentials credentials)
    {
        var id = Guid.NewGuid();
        var snapshot = Change(order, o => AddItemCore(o, id, amount, product, guest, size, false), credentials, true);
        return (IOrderProductItem)snapshot.Items.First(i => i.Id == id);
    }

    /// <inheritdoc />
    public void ChangeOrderItemComment(string comment, IOrder order, IOrderRootItem item, ICredentials credentials)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        Change(order, o => GetLiveItem(o, item.Id).Comment = comment, credentials, true);
    }

    /// <inheritdoc />
    public void DeleteOrderItem(IOrder order, IOrderRootItem item, ICredentials credentials)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        Change(order, o => DeleteItemCore(o, item.Id), credentials, true);
    }

    /// <inheritdoc />
    public void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order,
        IEnumerable<IOrderRootItem> items, ICredentials credentials)
    {
        if (items == null) throw new ArgumentNullException(nameof(items));
        var ids = items.Select(i => i.Id).ToList();
        Change(order, o =>
        {
            if (writeoffOptions?.RemovalType == null || !_removalTypes.Any(r => r.Id == writeoffOptions.RemovalType.Id))
                throw new InvalidOperationException("Deleting printed items needs an active removal type.");
            var records = ids.Select(id => GetLiveItem(o, id)).ToList();
            if (records.Any(r => r.Status == OrderItemStatus.Added))
                throw new InvalidOperationException("Only printed items can be deleted this way.");
            foreach (var record in records)
                record.Deleted = true;
        }, credentials, true);
    }

    internal void AddItemCore(OrderRecord order, Guid itemId, decimal amount, IProduct product, IGuest guest,
        IProductSize size, bool compound)
    {
        if (amount <= 0) throw new ArgumentException("The amount must be positive.", nameof(amount));
        var known = _products.FirstOrDefault(p => p.Id == product?.Id)
                    ?? throw new ArgumentException("Unknown product.", nameof(product));
        if (guest != null && order.Guests.All(g => g.Id != guest.Id))
            throw new ArgumentException("The guest is not in the order.", nameof(guest));
        if (known.Scale == null && size != null)
            throw new ArgumentException("The product has no sizes.", nameof(size));
        if (known.Scale != null)
        {
            size ??= known.Scale.DefaultSize ?? throw new ArgumentException("The product needs a size.", nameof(size));
            if (known.Scale.Sizes.All(s => s.Id != size.Id))
                throw new ArgumentException("The size is not in the product's scale.", nameof(size));
        }

        order.Items.Add(new ItemRecord
        {
            Id = itemId,
            Product = known,
            Size = size,
            Compound = compound,
            Amount = amount,
            Status = OrderItemStatus.Added
        });
    }

    internal void DeleteItemCore(OrderRecord order, Guid itemId)
    {
        var record = GetLiveItem(order, itemId);
        if (record.Status != OrderItemStatus.Added)
            throw new InvalidOperationException("A printed item needs a removal type to be deleted.");
        order.Items.Remove(record);
    }

    #endregion

    #region Buttons

    /// <inheritdoc />
    public IDisposable AddButtonToOrderEditScreen(string caption,
        Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback)
    {
        if (callback == null) throw new ArgumentNullException(nameof(callback));
        var entry = (caption, new Action<(IOrder, IOperationService, IViewManager)>(a => callback(a)));
        lock (_lock) _orderEditButtons.Add(entry);
        return Disposable.Create(() =>
        {
            lock (_lock) _orderEditButtons.Remove(entry);
        });
    }

    /// <inheritdoc />
    public IDisposable AddButtonToPluginsMenu(string caption,
        Action<(IViewManager viewManager, IReceiptPrinter printer)> callback)
    {
        if (callback == null) throw new ArgumentNullException(nameof(callback));
        var entry = (caption, new Action<(IViewManager, IReceiptPrinter)>(a => callback(a)));
        lock (_lock) _pluginsMenuButtons.Add(entry);
        return Disposable.Create(() =>
        {
            lock (_lock) _pluginsMenuButtons.Remove(entry);
        });
    }

    /// <summary>Captions of the buttons on the order edit screen.</summary>
    public IReadOnlyList<string> OrderEditButtons
    {
        get { lock (_lock) return _orderEditButtons.Select(b => b.Caption).ToList(); }
    }

    /// <summary>Captions of the buttons in the plugins menu.</summary>
    public IReadOnlyList<string> PluginsMenuButtons
    {
        get { lock (_lock) return _pluginsMenuButtons.Select(b => b.Caption).ToList(); }
    }

    /// <summary>Presses an order edit screen button with the order's current state; exceptions reach the caller.</summary>
    public void PressOrderEditButton(string caption, IOrder order)
    {
        Action<(IOrder, IOperationService, IViewManager)> callback;
        IOrder current;
        lock (_lock)
        {
            callback = _orderEditButtons.FirstOrDefault(b => b.Caption == caption).Callback
                       ?? throw new InvalidOperationException($"No order edit button '{caption}'.");
            current = GetRecord(order).Snapshot();
        }

        callback((current, this, _ui));
    }

    /// <summary>Presses a plugins menu button; exceptions reach the caller.</summary>
    public void PressPluginsMenuButton(string caption)
    {
        Action<(IViewManager, IReceiptPrinter)> callback;
        lock (_lock)
        {
            callback = _pluginsMenuButtons.FirstOrDefault(b => b.Caption == caption).Callback
                       ?? throw new InvalidOperationException($"No plugins menu button '{caption}'.");
        }

        callback((_ui, _ui));
    }

    #endregion

    #region Notifications

    /// <inheritdoc />
    public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;

    /// <inheritdoc />
    public IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager,
        INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => _navigatingToPaymentScreen;

    /// <inheritdoc />
    public IBarcodeScannedNotification OrderEditBarcodeScanned => _barcodeScanned;

    /// <summary>Active subscriptions to <see cref="OrderChanged"/>.</summary>
    public int OrderChangedSubscriptionCount => _orderChanged.Count;

    /// <summary>Active subscriptions to <see cref="NavigatingToPaymentScreen"/>.</summary>
    public int NavigatingToPaymentScreenSubscriptionCount => _navigatingToPaymentScreen.Count;

    /// <summary>Active subscriptions to <see cref="OrderEditBarcodeScanned"/>.</summary>
    public int OrderEditBarcodeScannedSubscriptionCount => _barcodeScanned.Count;

    /// <summary>A barcode is scanned on the order screen; true if a handler took it.</summary>
    public bool ScanBarcode(string code, IOrder order)
    {
        IOrder current;
        lock (_lock) current = GetRecord(order).Snapshot();
        return _barcodeScanned.Raise((code, current, this, _ui));
    }

    /// <summary>The cashier moves the order to the payment screen.</summary>
    public void NavigateToPayment(IOrder order)
    {
        IOrder current;
        lock (_lock) current = GetRecord(order).Snapshot();
        _navigatingToPaymentScreen.Raise((current, PointOfSale, this, _ui, _ui));
    }

    private void RaiseOrderChanged(IOrder order) =>
        _orderChanged.Raise(new EntityChangedEventArgs<IOrder>(order));

    #endregion

    #region Plugin

    /// <summary>The loaded plugin, or null.</summary>
    public IFrontPlugin Plugin => _plugin;

    /// <summary>Fills <see cref="PluginContext"/> with this host's services and folders.</summary>
    public void SetAsCurrent()
    {
        PluginContext.Operations = this;
        PluginContext.Notifications = this;
        PluginContext.ConfigurationFolder = ConfigurationFolder;
        PluginContext.DataFolder = DataFolder;
    }

    /// <summary>Sets the plugin context and creates the plugin with its parameterless constructor.</summary>
    public IFrontPlugin LoadPlugin(Type pluginType)
    {
        if (pluginType == null) throw new ArgumentNullException(nameof(pluginType));
        if (!typeof(IFrontPlugin).IsAssignableFrom(pluginType))
            throw new ArgumentException($"{pluginType} does not implement {nameof(IFrontPlugin)}.", nameof(pluginType));
        if (_plugin != null) throw new InvalidOperationException("A plugin is loaded already.");

        SetAsCurrent();
        try
        {
            _plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }

        return _plugin;
    }

    /// <summary>Disposes the loaded plugin, if any.</summary>
    public void UnloadPlugin()
    {
        var plugin = _plugin;
        _plugin = null;
        plugin?.Dispose();
    }

    /// <summary>Unloads the plugin.</summary>
    public void Dispose() => UnloadPlugin();

    #endregion

    #region Helpers

    private IOrder Change(IOrder order, Action<OrderRecord> apply, ICredentials credentials = null, bool checkCredentials = false)
    {
        IOrder snapshot;
        lock (_lock)
        {
            if (checkCredentials) CheckCredentials(credentials);
            var record = GetRecord(order);
            CheckEditable(record);
            var backup = record.Clone();
            try
            {
                apply(record);
            }
            catch
            {
                _orders[_orders.IndexOf(record)] = backup;
                throw;
            }

            snapshot = record.Snapshot();
        }

        RaiseOrderChanged(snapshot);
        return snapshot;
    }

    private OrderRecord GetRecord(IOrder order)
    {
        if (order == null) throw new ArgumentNullException(nameof(order));
        return _orders.FirstOrDefault(o => o.Id == order.Id)
               ?? throw new ArgumentException($"Order {order.Id} does not exist.", nameof(order));
    }

    private static void CheckEditable(OrderRecord record)
    {
        if (record.Status == OrderStatus.Closed)
            throw new InvalidOperationException($"Order {record.Number} is closed.");
    }

    private static ItemRecord GetLiveItem(OrderRecord order, Guid itemId) =>
        order.Items.FirstOrDefault(i => i.Id == itemId && !i.Deleted)
        ?? throw new ArgumentException($"Item {itemId} is not in order {order.Number} or was deleted.");

    private void CheckCredentials(ICredentials credentials)
    {
        if (credentials is not Credentials known || !_users.ContainsValue(known))
            throw new UnauthorizedAccessException("The credentials were not issued by this host.");
    }

    #endregion
}
