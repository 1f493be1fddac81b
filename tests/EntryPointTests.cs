/*
 * These tests drive EntryPoint through IRabbitMQClient against a RabbitMQ broker on localhost:5672
 * with the guest account. Settings builds the four settings EntryPoint reads, and Create wraps
 * them with a console log. Relay stands between the client and the broker so a test can cut the
 * connection and restore it. The tests cover publishing, fetching, subscribing, failing against a
 * dead port, a missing setting, and the init/start/stop heartbeat cycle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using RabbitMQ.Client.Exceptions;
using vs.com.dalbero.easbg.easbu.dci.ped.itf;
using vs.com.galretro.dds.rabbitmq.client.itf;
using Xunit;

namespace vs.com.galretro.dds.rabbitmq.client.tests
{
    // One class: every EntryPoint's first call deletes and redeclares the same queues on the
    // broker at localhost, so these tests must not run in parallel.
    public class EntryPointTests
    {
        class Configuration : IDCIConfiguration
        {
            public object GlobalParamMap { get; set; }
        }

        class Log : IDCILog
        {
            public void log(LOG_LEVEL level, string message)
            {
                Console.WriteLine("{0}: {1}", level, message);
            }
        }

        // Carries connections to the broker at localhost; Cut() drops them and, until Down is
        // cleared, closes each new one at once, so the broker looks briefly unreachable.
        class Relay
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, which Address reads back.
            /// </summary>
            readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
            readonly List<TcpClient> m_carried = new List<TcpClient>();
            public volatile bool Down;

            public Relay()
            {
                m_listener.Start();
                Task.Run(async () =>
                {
                    while (true)
                    {
                        TcpClient client = await m_listener.AcceptTcpClientAsync();
                        // While Down is set, each accepted connection is closed at once, so
                        // reconnects fail.
                        if (Down) { client.Close(); continue; }
                        // Each client connection gets its own broker connection, and both are kept
                        // so Cut can close them.
                        var broker = new TcpClient("localhost", 5672);
                        lock (m_carried) m_carried.AddRange(new[] { client, broker });
                        // Two copies pump bytes in each direction until a side closes.
                        _ = client.GetStream().CopyToAsync(broker.GetStream());
                        _ = broker.GetStream().CopyToAsync(client.GetStream());
                    }
                });
            }

            public string Address => "amqp://localhost:" + ((IPEndPoint)m_listener.LocalEndpoint).Port + "/";

            public void Cut()
            {
                // Down is set before the close, so a reconnect racing the cut is refused too.
                Down = true;
                // The lock is needed because the accept loop adds to the list on another thread.
                lock (m_carried) { m_carried.ForEach(c => c.Close()); m_carried.Clear(); }
            }
        }

        static Dictionary<string, object> Settings(string address = "amqp://localhost:5672/")
        {
            return new Dictionary<string, object>
            {
                { "rabbitmq.server.address", address },
                { "rabbitmq.server.account", "guest" },
                { "rabbitmq.server.password", "guest" },
                { "rabbitmq.message.default.encoding", "utf-8" },
            };
        }

        static EntryPoint Create(Dictionary<string, object> settings)
        {
            return new EntryPoint(new Configuration { GlobalParamMap = settings }, new Log());
        }

        [Fact]
        public void PublishedTextsAreFetchedFromTheBoundQueues()
        {
            IRabbitMQClient client = Create(Settings());
            // The asserts below expect exg1/Forward-RK1 to reach que11 and que12, and
            // exg2/Backward-RK1 to reach que21 and que12. The non-ASCII text checks the utf-8
            // round trip.
            client.BasicPublishString("exg1", "Forward-RK1", "héllo ✓ 1");
            client.BasicPublishString("exg2", "Backward-RK1", "back 2");

            Assert.Equal("héllo ✓ 1", client.BasicGetString("que11"));
            Assert.Equal("back 2", client.BasicGetString("que21"));
            Assert.Equal("héllo ✓ 1", client.BasicGetString("que12"));
            // que12 returns its two texts in publish order.
            Assert.Equal("back 2", client.BasicGetString("que12"));
            // The single text in que11 is already taken, so a get on the empty queue gives null.
            Assert.Null(client.BasicGetString("que11"));
        }

        [Fact]
        public void QueuedTextsOutlastABrieflyUnreachableBroker()
        {
            var relay = new Relay();
            IRabbitMQClient client = Create(Settings(relay.Address));
            client.BasicPublishString("exg1", "Forward-RK1", "kept");
            // Only que12 is drained here, so "kept" stays in que11 across the outage.
            Assert.Equal("kept", client.BasicGetString("que12"));

            relay.Cut();
            // Publishing is retried until a failure wraps BrokerUnreachableException, which shows
            // a reconnect was tried and refused. Other outcomes keep it spinning for up to 10
            // seconds.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try { client.BasicPublishString("exg1", "Forward-RK1", "lost"); return false; }
                catch (Exception e) { return e.InnerException is BrokerUnreachableException; }
            }, TimeSpan.FromSeconds(10)));
            relay.Down = false;
            // With the relay open again, the client reaches the broker and still finds "kept" in
            // que11.
            Assert.Equal("kept", client.BasicGetString("que11"));
        }

        [Fact]
        public void SubscriberReceivesTextsPublishedAfterwards()
        {
            IRabbitMQClient client = Create(Settings());
            var received = new BlockingCollection<string>();
            // received.Add serves as the callback. A non-null tag means the subscription exists.
            string tag = client.BasicGetStringAsync("que12", null, received.Add);
            Assert.NotNull(tag);

            client.BasicPublishString("exg1", "Forward-RK1", "to subscriber");
            string text;
            // Delivery may come on another thread, so TryTake waits up to 10 seconds.
            Assert.True(received.TryTake(out text, TimeSpan.FromSeconds(10)));
            Assert.Equal("to subscriber", text);
        }

        [Fact]
        public void UnreachableBrokerFailsEachCallItsOwnWay()
        {
            // Nothing listens on port 1, so every connection attempt fails.
            IRabbitMQClient client = Create(Settings("amqp://localhost:1/"));
            Exception e = Assert.ThrowsAny<Exception>(() => client.BasicPublishString("exg1", "Forward-RK1", "lost"));
            Assert.EndsWith("hostname = localhost", e.Message);
            Assert.Null(client.BasicGetString("que11"));
            Assert.Null(client.BasicGetStringAsync("que12", null, s => { }));
        }

        [Fact]
        public void MissingSettingThrowsAtConstruction()
        {
            var settings = Settings();
            settings.Remove("rabbitmq.server.password");
            // The throw comes from Create, so the settings are read in the constructor, not on
            // first use.
            Assert.Throws<KeyNotFoundException>(() => Create(settings));
        }

        [Fact]
        public void StartHeartBeatsUntilStopped()
        {
            EntryPoint app = Create(Settings());
            Assert.True(app.init());
            bool started = false;
            var host = new Thread(() => started = app.start());
            host.Start();

            // The heartbeat count rising shows start is running.
            Assert.True(SpinWait.SpinUntil(() => app.DCIProcessLife.HeartBeats > 0, TimeSpan.FromSeconds(5)));
            app.stop();
            // Join succeeding shows start returned after stop, and started shows it returned true.
            Assert.True(host.Join(TimeSpan.FromSeconds(10)));
            Assert.True(started);
        }
    }
}
