using System;

namespace albeBex.MeetingNetworking.ServiceBus
{
    /// <summary>
    /// Service bus event args.
    /// </summary>
    public class ServiceBusEventArgs : EventArgs
    {
        /// <summary>
        /// Common base so every model fits EventHandler&lt;ServiceBusEventArgs&gt;.
        /// </summary>
        public ServiceBusEventArgs() : base()
        { }
    }
}
