using System;
using System.Linq;
using System.Threading;
using GalveVio;
using GalveVio.Stubs;
using Xunit;

namespace GalveVio.Tests
{
    /// <summary>
    /// One stand-in host on 127.0.0.1:8082 for the run; the tests of this one class do not run in parallel.
    /// </summary>
    public class HostFixture : IDisposable
    {
        /// <summary>
        /// Public so that tests can stop and restart the shared host to cut every connection.
        /// </summary>
        public readonly SimHost Host = new SimHost();
        public HostFixture() { Host.Start(); }
        public void Dispose() { Host.Stop(); }
    }

    public class SDKLibTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture fixture;

        public SDKLibTests(HostFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// Events arrive on other threads, so conditions are polled for up to 5000 ms; if the
        /// condition never holds, the test fails rather than hangs.
        /// </summary>
        private static void Until(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, 5000));
        }

        private static GalbeRiaConnect Connect()
        {
            GalbeRiaConnect connection = new GalbeRiaConnect();
            connection.Connect();
            // getFailures stays empty until the host pushes its failure list after the connection
            // subscribes, so this waits for that push before the test uses it.
            Until(() => connection.getFailures().Any());
            return connection;
        }

        /// <summary>
        /// Resets what a test armed, so that later connections are not pushed it.
        /// </summary>
        private static void Reset(ArmedFailure armed)
        {
            armed.Reset();
            // Reset only sends the request; the test waits until isAlive turns false before it
            // counts the failure as gone.
            Until(() => !armed.isAlive);
        }

        [Fact]
        public void Connect_RaisesOnConnect_AndThrowsWhereNoHostListens()
        {
            using GalbeRiaConnect connection = new GalbeRiaConnect();
            bool connected = false;
            connection.onConnect += () => connected = true;
            connection.Connect();
            Assert.True(connection.isConnected);
            Assert.True(connected);

            using GalbeRiaConnect nowhere = new GalbeRiaConnect();
            Assert.Throws<NotConnectedException>(() => nowhere.Connect("127.0.0.2"));
            Assert.False(nowhere.isConnected);
        }

        [Fact]
        public void Guard_ConnectsOnItsOwn_AndReconnectsAfterTheHostComesBack()
        {
            using GalbeRiaConnect connection = new GalbeRiaConnect();
            // With the second argument false, the test does not expect the connection at once and
            // instead polls isConnected for up to 1.5 s.
            connection.Connect("127.0.0.1", false);
            Assert.True(SpinWait.SpinUntil(() => connection.isConnected, 1500));
            DataRef<double> altitude = new DataRef<double>("sim/altitude", 100, connection);
            bool disconnected = false, reconnected = false, updated = false;
            connection.onDisconnect += () => disconnected = true;
            connection.onConnect += () => reconnected = true;

            // Stopping the host aborts its sessions, which raises onDisconnect; after Start, the
            // connection must reconnect on its own for onConnect to fire.
            fixture.Host.Stop();
            Until(() => disconnected);
            fixture.Host.Start();
            Until(() => reconnected);
            // This handler is attached only after reconnecting, so an update proves that the
            // DataRef receives values again from the restarted host.
            altitude.onDataChange += d => updated = true;
            Until(() => updated);
            // 1500.0 is the host's starting altitude, which no test can change because
            // sim/altitude is read-only.
            Assert.Equal(1500.0, altitude.value);
        }

        [Fact]
        public void ReadDataRef_ReturnsTheHostsValue_AndThrowsForAnUnknownName()
        {
            using GalbeRiaConnect connection = Connect();
            Assert.Equal(1500.0, connection.ReadDataRef("sim/altitude"));
            Assert.Throws<DataRefNotFoundException>(() => connection.ReadDataRef("sim/nothing"));
        }

        [Fact]
        public void CallsWithoutAConnection_ThrowNotConnected()
        {
            using GalbeRiaConnect connection = new GalbeRiaConnect();
            Assert.Throws<NotConnectedException>(() => connection.ReadDataRef("sim/altitude"));
            Assert.Throws<NotConnectedException>(() => connection.getDataRefDescriptions());
            Assert.Throws<NotConnectedException>(() => connection.getFailures());
            DataRef waiting = new DataRef("sim/altitude", connection);
            // A DataRef with no connection fails on reading its value with DataRefNotReady, not
            // NotConnectedException.
            Assert.Throws<DataRefNotReady>(() => waiting.value);
        }

        [Fact]
        public void DataRef_TurnsValid_ReceivesUpdates_AndStopsAfterDispose()
        {
            using GalbeRiaConnect connection = Connect();
            DataRef plain = new DataRef("sim/altitude", 100, connection);
            DataRef<double> typed = new DataRef<double>("sim/altitude", 100, connection);
            DataRef unknown = new DataRef("sim/nothing", connection);
            // The states are checked right after construction, so the constructors have already
            // settled registration by this point.
            Assert.Equal(DataRefStateEnum.Valid, plain.DataRefState);
            // The host refuses to register a name it does not hold, which leaves this ref in
            // Error.
            Assert.Equal(DataRefStateEnum.Error, unknown.DataRefState);
            int updates = 0;
            typed.onDataChange += d => updates++;
            Until(() => updates > 0);
            Assert.Equal(1500.0, typed.value);
            Assert.Equal(1500.0, plain.value);

            // After Dispose, 500 ms without a change in the count shows that typed gets no more
            // updates, even though plain, on the same name, stays registered.
            typed.Dispose();
            int seen = updates;
            Thread.Sleep(500);
            Assert.Equal(seen, updates);
        }

        [Fact]
        public void WritingValue_IsStoredByTheHost_AndReadOnlyThrowsInvalidData()
        {
            using GalbeRiaConnect connection = Connect();
            DataRef<string> callsign = new DataRef<string>("sim/callsign", connection);
            callsign.value = "TEST42";
            // Reading the value back through the connection shows that the host stored the write.
            Assert.Equal("TEST42", connection.ReadDataRef("sim/callsign"));

            DataRef<double> altitude = new DataRef<double>("sim/altitude", connection);
            // The host rejects writes to the read-only altitude, and the write surfaces as
            // InvalidData.
            Assert.Throws<InvalidData>(() => altitude.value = 0.0);

            bool disconnected = false;
            connection.onDisconnect += () => disconnected = true;
            fixture.Host.Stop();
            Until(() => disconnected);
            // Once the host is gone, a write to a writable ref also throws InvalidData; the host
            // is restarted for the tests that follow.
            Assert.Throws<InvalidData>(() => callsign.value = "LOST");
            fixture.Host.Start();
        }

        [Fact]
        public void GetDataRefDescriptions_ListsTheHostsValues()
        {
            using GalbeRiaConnect connection = Connect();
            DataRefDescription altitude = connection.getDataRefDescriptions().Single(d => d.Name == "sim/altitude");
            Assert.False(altitude.CanWrite);
            // DataType is the runtime type name of the host's value, so 1500.0 gives "Double".
            Assert.Equal("Double", altitude.DataType);
            Assert.Contains(connection.getDataRefDescriptions(), d => d.Name == "sim/paused" && d.CanWrite);
        }

        [Fact]
        public void GetFailures_ListsTheHostsFailures()
        {
            using GalbeRiaConnect connection = Connect();
            Failure fire = connection.getFailures().Single(f => f.id == "ENG1_FIRE");
            Assert.Equal("Engine 1 fire", fire.name);
            // The host's table holds exactly three failures.
            Assert.Equal(3, connection.getFailures().Count());
        }

        [Fact]
        public void Create_WithATimeCondition_IsNewOnce_AndTriggers()
        {
            using GalbeRiaConnect connection = Connect();
            Failure gear = connection.getFailures().Single(f => f.id == "GEAR_JAM");
            int news = 0;
            // Connections of earlier tests may still see the push; their failures are other objects.
            ArmedFailureEventDelegate onNew = a => { if (a.failures.Contains(gear)) news++; };
            ArmedFailure.onNew += onNew;
            try
            {
                // The failure is set to trigger two seconds ahead, so it is still inactive right
                // after creation.
                ArmedFailure armed = ArmedFailure.create(new FailureCondition { time = DateTime.Now.AddSeconds(2) }, gear);
                bool triggered = false;
                armed.onTrigger += a => triggered = true;
                Assert.Contains(armed, connection.getArmedFailures());
                Assert.False(armed.isActive);
                Until(() => triggered);
                // The host pushes the armed list both on creation and on trigger, yet onNew must
                // fire only once for this failure.
                Assert.Equal(1, news);
                Assert.Equal(new[] { gear }, armed.failures);
                Reset(armed);
            }
            finally
            {
                // In finally, so the static handler stops counting even if an assertion above
                // fails.
                ArmedFailure.onNew -= onNew;
            }
            // Creating an armed failure from an empty array throws ArgumentException.
            Assert.Throws<ArgumentException>(() => ArmedFailure.create(new Failure[0]));
        }

        [Fact]
        public void Activate_ArmsThatFailure_AndTheHostTriggersIt()
        {
            using GalbeRiaConnect connection = Connect();
            Failure hydraulics = connection.getFailures().Single(f => f.id == "HYD_A");
            ArmedFailure armed = hydraulics.Activate();
            Assert.Equal("HYD_A", Assert.Single(armed.failures).id);
            // Activate carries no condition to wait for, so isActive is polled until the host
            // reports the failure triggered.
            Until(() => armed.isActive);
            Reset(armed);
        }

        [Fact]
        public void Reset_RemovesTheArmedFailure()
        {
            using GalbeRiaConnect connection = Connect();
            ArmedFailure armed = ArmedFailure.create(new FailureCondition { altitude = 10000 }, connection.getFailures().ToArray());
            bool removed = false;
            armed.onRemove += a => removed = true;
            armed.Reset();
            Until(() => removed);
            // Once onRemove has fired, the failure is no longer alive and no longer among the
            // connection's armed failures.
            Assert.False(armed.isAlive);
            Assert.DoesNotContain(armed, connection.getArmedFailures());
        }
    }
}
