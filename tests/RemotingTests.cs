using System;
using System.Collections.Generic;
using Xunit;
using Weldatix.Remoting;

namespace Weldatix.Tests
{
    /// <summary>
    /// A server object that lives in a second application domain and raises both kinds of event.
    /// </summary>
    public class RemoteServer : MarshalByRefObject
    {
        public event RemoteEmptyEventHandler Empty;
        public event EventHandler Changed;

        /// <summary>
        /// Raise runs in the server domain and calls both events without a null check, so both need
        /// a handler first.
        /// </summary>
        public string Raise()
        {
            Empty();
            Changed(this, EventArgs.Empty);
            return AppDomain.CurrentDomain.FriendlyName;
        }
    }

    public class RemotingTests
    {
        [Fact]
        public void EventsRelayAcrossApplicationDomains()
        {
            AppDomainSetup setup = new AppDomainSetup();
            // The second domain shares this base directory so it can load the test assembly.
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
            AppDomain other = AppDomain.CreateDomain("server", null, setup);
            try
            {
                RemoteServer server = (RemoteServer)other.CreateInstanceFromAndUnwrap(typeof(RemoteServer).Assembly.Location, typeof(RemoteServer).FullName);
                List<string> calls = new List<string>();
                RemoteEmptyEventWrapper wrapper = new RemoteEmptyEventWrapper();
                // The handlers subscribe through the wrapper and EventSink. The recorded domain
                // names must be this domain's, while Raise reports "server".
                wrapper.Event += () => calls.Add("empty in " + AppDomain.CurrentDomain.FriendlyName);
                server.Empty += wrapper.FireEmptyEvent;
                server.Changed += new EventSink((s, e) => calls.Add("changed in " + AppDomain.CurrentDomain.FriendlyName)).CallBack;
                Assert.Equal("server", server.Raise());
                string here = AppDomain.CurrentDomain.FriendlyName;
                Assert.Equal(new[] { "empty in " + here, "changed in " + here }, calls);
            }
            finally
            {
                // Unloading in finally keeps a failed assertion from leaving the domain alive.
                AppDomain.Unload(other);
            }
        }

        [Fact]
        public void SafeFireEventStopsAtTheFirstFailingHandler()
        {
            List<int> calls = new List<int>();
            RemoteEmptyEventHandler handlers = () => calls.Add(1);
            handlers += () => { throw new InvalidOperationException("bad"); };
            handlers += () => calls.Add(3);
            // Handlers run in order, so the third never runs. The error surfaces as Exception with
            // the handler's message.
            Exception e = Assert.Throws<Exception>(() => RemoteEmptyEventWrapper.SafeFireEvent(handlers));
            Assert.Equal("bad", e.Message);
            Assert.Equal(new[] { 1 }, calls);
            // Null and an empty wrapper must both return without throwing.
            RemoteEmptyEventWrapper.SafeFireEvent(null);
            new RemoteEmptyEventWrapper().FireEmptyEvent();
        }
    }
}
