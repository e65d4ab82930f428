using System;

namespace Weldatix.Remoting
{
    public class RemoteEmptyEventWrapper: MarshalByRefObject
    {
        public void FireEmptyEvent()
        {
            if (Event != null)
                Event();
        }

        /// <summary>
        /// Null lease: the wrapper never expires while remoted.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public event RemoteEmptyEventHandler Event;

        /// <summary>
        /// Handlers run in invocation-list order. The first one that throws stops the rest, and
        /// only its message is rethrown, as a plain Exception.
        /// </summary>
        public static void SafeFireEvent(RemoteEmptyEventHandler Event)
        {
            // SAFE event invocation.
            if (Event != null)
            {
                RemoteEmptyEventHandler badHandler = null;
                foreach (RemoteEmptyEventHandler Handler in Event.GetInvocationList())
                {
                    try
                    {
                        badHandler = Handler;
                        badHandler();
                    }
                    catch (Exception ex)
                    {
                        Event -= badHandler;
                        throw new Exception(ex.Message);
                    }
                }
            }
        }

    }
}
