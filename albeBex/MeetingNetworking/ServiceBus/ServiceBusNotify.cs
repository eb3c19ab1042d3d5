/*
 * The generic base for every notifier. Because T is the derived type, SingletonObject<T> supplies
 * one Instance per notifier class. The static Subscribe and Unsubscribe forward to that Instance's
 * Add and Remove. Raise calls every attached handler with the notifier as the sender.
 */
using System;
using albeBex;

namespace albeBex.MeetingNetworking.ServiceBus
{
  [Preserve]
  public class ServiceBusNotify<T> : SingletonObject<T> where T : ServiceBusNotify<T>
  {
    public bool HasSubscriber { get { return _eventHandler != null; } }

    protected ServiceBusNotify() : base()
    { }

    /// <summary>
    /// Occurs when event notify.
    /// </summary>
    protected event EventHandler<ServiceBusEventArgs> _eventHandler;

    public void Add(EventHandler<ServiceBusEventArgs> listener)
    {
      _eventHandler += listener;
    }

    public static void Subscribe(EventHandler<ServiceBusEventArgs> listener)
    {
      Instance.Add(listener);
    }

    public void Remove(EventHandler<ServiceBusEventArgs> listener)
    {
      _eventHandler -= listener;
    }

    public static void Unsubscribe(EventHandler<ServiceBusEventArgs> listener)
    {
      Instance.Remove(listener);
    }

    public void Raise(ServiceBusEventArgs args)
    {
      // With no handler attached the event is null, so this check turns Raise into a no-op instead
      // of a NullReferenceException.
      if (HasSubscriber)
        _eventHandler(this, args);
    }
  }
}
