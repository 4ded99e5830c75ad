/*
 * Stand-in for the host's API (in-memory host): the notifications' plumbing. Each keeps its
 * subscribers, counts them, and calls them in turn; a subscriber that throws is swallowed, as the
 * host does, and does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory;

/// <summary>An observable the host raises, counting its subscribers.</summary>
internal sealed class HostNotification<T> : IObservable<T>
{
    private readonly object _lock = new();
    private readonly List<IObserver<T>> _observers = new();
    public int Count
    {
        get { lock (_lock) return _observers.Count; }
    }

    public IDisposable Subscribe(IObserver<T> observer)
    {
        if (observer == null) throw new ArgumentNullException(nameof(observer));
        lock (_lock) _observers.Add(observer);
        return Disposable.Create(() =>
        {
            lock (_lock) _observers.Remove(observer);
        });
    }

    public void Raise(T value)
    {
        IObserver<T>[] observers;
        lock (_lock) observers = _observers.ToArray();
        foreach (var observer in observers)
        {
            try
            {
                observer.OnNext(value);
            }
            catch (Exception)
            {
                // The host swallows a handler's exception.
            }
        }
    }
}

/// <summary>The barcode notification: handlers say whether they took the code.</summary>
internal sealed class BarcodeScannedNotification : IBarcodeScannedNotification
{
    private readonly object _lock = new();
    private readonly List<Func<(string, IOrder, IOperationService, IViewManager), bool>> _handlers = new();
    public int Count
    {
        get { lock (_lock) return _handlers.Count; }
    }

    public IDisposable Subscribe(
        Func<(string barcodeData, IOrder order, IOperationService operationService, IViewManager viewManager), bool> handler)
    {
        if (handler == null) throw new ArgumentNullException(nameof(handler));
        Func<(string, IOrder, IOperationService, IViewManager), bool> entry = a => handler(a);
        lock (_lock) _handlers.Add(entry);
        return Disposable.Create(() =>
        {
            lock (_lock) _handlers.Remove(entry);
        });
    }

    /// <summary>Calls the handlers in turn until one returns true.</summary>
    public bool Raise((string, IOrder, IOperationService, IViewManager) args)
    {
        Func<(string, IOrder, IOperationService, IViewManager), bool>[] handlers;
        lock (_lock) handlers = _handlers.ToArray();
        foreach (var handler in handlers)
        {
            try
            {
                if (handler(args)) return true;
            }
            catch (Exception)
            {
                // The host swallows a handler's exception.
            }
        }

        return false;
    }
}
