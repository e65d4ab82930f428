using System;

namespace Weldatix.Remoting
{
    /// <summary>
    /// Relays an event raised remotely to localHandler in the process that created the sink. The
    /// sender side holds only a proxy to this object.
    /// </summary>
    public class EventSink: MarshalByRefObject
    {
        /// <summary>
        ///  This is the handler that will be invoked on the client's object
        ///  when a notification event is sent to the client. An instance of
        ///  the listener (Client) object is passed into the constructor. When
        ///  this class is remoted, its fields are not remoted since 
        ///  MarshalByRefObject is a "reference" type. Instead, this listener
        ///  object is recreated by remoting on the sending end.
        /// </summary>
        private EventHandler localHandler;

        public EventSink(EventHandler localHandler)
        {
            this.localHandler = localHandler;
        }

        public void CallBack(Object sender, EventArgs evt)
        {
            localHandler(sender, evt);
        }

        /// <summary>
        /// A null lease means the sink never expires. Callbacks keep working for the life of its
        /// application domain, with no lease renewal.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            //Returning null will cause the client side client to live forever.
            //Returning a value will cause the proxy for the object to expire.
            //Returning a value will require some proxy maintenance
            //in the form of ILease.Renew or ILease.Register
            return null;
        }
    }
}
