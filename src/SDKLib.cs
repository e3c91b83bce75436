/*
 * Connects to a host over a duplex WCF net.tcp channel on port 8082 and mirrors its data
 * references and armed failures locally. The host calls back through ISDKCallback, and the
 * data-ref and armed-failure callbacks only queue their payloads and signal a background guard
 * thread. That thread rebuilds the channel after a fault, then applies the queued data to the
 * registered DataRef objects and to the armed-failure table. DataRef instances register with a
 * connection when they are built and are registered with the host again on each reconnect.
 * ArmedFailure objects come from the host's create call or from pushed snapshots, and events
 * announce new, triggered and removed items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Runtime.Serialization;

namespace GalveVio
{
    /// <summary>
    /// Callbacks are not marshalled to a captured synchronization context such as a UI thread; the
    /// two queueing callbacks just enqueue and signal the guard thread.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false)]
    public class GalbeRiaConnect : IDisposable, ISDKCallback
    {
        /// <summary>
        /// Registered DataRefs keyed by the channel number that Register assigns. It is locked on
        /// itself because the guard thread, doConnect and user threads all touch it.
        /// </summary>
        private Dictionary<int, DataRef> dataRefs = new Dictionary<int,DataRef>();
        /// <summary>
        /// Armed failures keyed by host id. It is filled by createArmedFailure and by pushed
        /// snapshots, and locked on itself.
        /// </summary>
        private Dictionary<int, ArmedFailure> armedFailures = new Dictionary<int, ArmedFailure>();
        /// <summary>
        /// Snapshots pushed by the host. Only the newest queued snapshot is applied, and older ones
        /// are discarded.
        /// </summary>
        private Queue<ArmedFailureData[]> newArmedFailuresQueue = new Queue<ArmedFailureData[]>();
        /// <summary>
        /// Failure catalogue as last pushed by the host. It starts empty, so the filtering in
        /// processNewArmedFailures works before any push.
        /// </summary>
        private Failure[] failures = new Failure[] { };
        private bool disposed;
        private Thread guardThread;
        /// <summary>
        /// Set by callbacks so the guard thread wakes before its 500 ms timeout.
        /// </summary>
        private AutoResetEvent workSignal = new AutoResetEvent(false);
        /// <summary>
        /// Null until Connect is first called, and the guard thread makes no connection attempt
        /// while it is null.
        /// </summary>
        private string connectURL;
        /// <summary>
        /// Held by Connect and by the guard thread's reconnect, so doConnect never runs on two
        /// threads at once.
        /// </summary>
        private Object connectLock = new Object();

        private ISDK host;
        private Queue<Dictionary<int, Object>> dataRefUpdates = new Queue<Dictionary<int, object>>();

        /// <summary>
        /// Set true at the end of doConnect and false by the Faulted handler. Several methods read
        /// it without a lock.
        /// </summary>
        public bool isConnected { get; private set; }

        public delegate void connectionChangedDelegate();

        public event connectionChangedDelegate onConnect;
        public event connectionChangedDelegate onDisconnect;

        
        /// <summary>
        /// The thread starts at once but idles until Connect supplies a URL. As a background thread
        /// it does not keep the process alive.
        /// </summary>
        public GalbeRiaConnect()
        {          
            guardThread = new Thread(guard);
            guardThread.IsBackground = true;
            guardThread.Name = "GalberiaConnect guard";
            guardThread.Start();
        }

        private int nextChannel = 0;
        

        public void Connect()
        {
            Connect("127.0.0.1", true);
        }

        public void Connect(string host, bool synchronous = true)
        {
            lock (connectLock)
            {
                connectURL = "net.tcp://" + host + ":8082/SDK";

                if (synchronous)
                {
                    try
                    {
                        doConnect();
                    }
                    catch (Exception e)
                    {
                        throw new NotConnectedException(e);
                    }
                }
            }
        }

        /// <summary>
        /// Each pass reconnects if needed, then waits up to 500 ms or until a callback sets
        /// workSignal, then drains both callback queues.
        /// </summary>
        private void guard()
        {
            while (!disposed)
            {
                lock (connectLock)
                {
                    // Reconnect errors are swallowed and retried on the next pass.
                    if (!isConnected && connectURL != null)
                    {
                        try
                        {
                            doConnect();
                        }
                        catch { }
                    }
                }


                workSignal.WaitOne(500);

                // Armed-failure snapshots are applied before data-ref updates on each pass.
                processNewArmedFailures();
                processDataRefUpdates();
            }
        }

        /// <summary>
        /// Builds a fresh channel each time, so a faulted channel is replaced and not reopened.
        /// Subscribe is the first call on it. The Faulted handler is attached after Subscribe,
        /// every known DataRef is registered again, and only then is isConnected set and onConnect
        /// raised.
        /// </summary>
        private void doConnect()
        {
            var b = new NetTcpBinding(SecurityMode.None);
            // Caps one incoming message at 512000 bytes. The array and per-read quotas are lifted
            // so large description lists or update batches pass the reader.
            b.MaxReceivedMessageSize = 512000;
            b.ReceiveTimeout = TimeSpan.MaxValue; //Set receive timeout to "infitite"
            b.ReaderQuotas.MaxArrayLength = int.MaxValue;
            b.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            // The InstanceContext wraps this object, so the host's ISDKCallback calls land on
            // UpdateDataRefValue, PushArmedFailures and pushAllFailures.
            host = new DuplexChannelFactory<ISDK>(new InstanceContext(this), b, new EndpointAddress(connectURL)).CreateChannel();
            host.Subscribe();
            ((ICommunicationObject)host).Faulted += faulted;
            // Replays registrations made while offline or before a fault, so DataRefs keep their
            // channel numbers across reconnects.
            lock (dataRefs)
            {
                foreach (DataRef d in dataRefs.Values)
                {
                    registerAtHost(d);
                }

            }
            isConnected = true;
            

            // Runs while connectLock is held, on the guard thread or on the thread that called
            // Connect.
            if (onConnect != null) onConnect();
        }

        /// <summary>
        /// Clearing isConnected lets the guard thread rebuild the channel on its next pass.
        /// onDisconnect runs on whatever thread raised Faulted.
        /// </summary>
        private void faulted(object sender, EventArgs e)
        {
            isConnected = false;
            if (onDisconnect != null) onDisconnect();
        }

        public void Dispose()
        {
            // Stops the guard loop, which notices at its next check, up to 500 ms later, and closes
            // the channel, which ends the host session and its socket.
            disposed = true;
            if (host != null)
            {
                try { ((ICommunicationObject)host).Close(); }
                catch { ((ICommunicationObject)host).Abort(); }
            }
        }

        /// <summary>
        /// Channel numbers come from a counter that only rises, so the first DataRef gets 0, the
        /// next 1, and numbers freed by unRegister are not reused. While offline, host registration
        /// waits for doConnect.
        /// </summary>
        internal void Register(DataRef dataRef)
        {
            lock (dataRefs)
            {
                dataRef.channel = nextChannel++;
                dataRefs[dataRef.channel] = dataRef;
            }

            if (isConnected)
            {
                registerAtHost(dataRef);
            }
        }

        /// <summary>
        /// Maps the host's boolean answer to Valid or Error. If the call throws, the state stays as
        /// it was, which is Initializing for a new DataRef.
        /// </summary>
        private bool registerAtHost(DataRef dataRef)
        {
            try
            {
                dataRef.DataRefState = host.RegisterDataRef(dataRef.name, dataRef.channel, dataRef.interval) ? DataRefStateEnum.Valid : DataRefStateEnum.Error;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Removes the DataRef only locally and makes no host call, so later updates for that
        /// channel are dropped by the lookup in processDataRefUpdates.
        /// </summary>
        internal void unRegister(DataRef dataRef)
        {
            lock (dataRefs)
            {
                dataRefs.Remove(dataRef.channel);
            }
        }

        /// <summary>
        /// A one-off read that needs no registration. A host exception and a null value both
        /// surface as DataRefNotFoundException.
        /// </summary>
        public object ReadDataRef(string name)
        {
            if (!isConnected)
            {
                throw new NotConnectedException();
            }

            Object value = null;

            try
            {
                value = host.ReadDataRef(name);
            }
            catch { }


            if (value == null)
            {
                throw new DataRefNotFoundException();
            }

            return value;
        }


        /// <summary>
        /// Host callback carrying a batch that maps channel numbers to new values. It is queued so
        /// the callback returns without waiting for handlers.
        /// </summary>
        public void UpdateDataRefValue(Dictionary<int, Object> updates)
        {

            lock (dataRefUpdates)
            {
                dataRefUpdates.Enqueue(updates);
            }

            workSignal.Set();
        }


        /// <summary>
        /// Empties the queue under its lock and applies the batches in arrival order outside it, so
        /// callbacks are not blocked while handlers run. Unknown channels, such as one disposed
        /// after the host sent it, are skipped. onDataChange therefore runs on the guard thread.
        /// </summary>
        private void processDataRefUpdates()
        {
            Dictionary<int, Object>[] drus;

            lock (dataRefUpdates)
            {
                drus = dataRefUpdates.ToArray();
                dataRefUpdates.Clear();
            }

            foreach (Dictionary<int, Object> d in drus) {
                foreach (var kvp in d) {
                    DataRef dataRef;
                    lock (dataRefs)
                    {
                        dataRefs.TryGetValue(kvp.Key, out dataRef);
                    }
                    if (dataRef != null) dataRef.updateFromSystem(kvp.Value);
                }

            }
        }

        /// <summary>
        /// Reports host errors as false instead of throwing, and the DataRef.value setter turns
        /// false into InvalidData.
        /// </summary>
        internal bool writeDataRef(int channel, object value)
        {
            try
            {
                return host.WriteDataRef(channel, value);
            }
            catch { }

            return false;
        }


        /// <summary>
        /// A host error is reported as NotConnectedException, the same as being offline.
        /// </summary>
        public IEnumerable<DataRefDescription> getDataRefDescriptions()
        {
            if (isConnected)
            {
                try
                {
                    return host.getAllDescriptions();
                }
                catch { }
            }

            throw new NotConnectedException();
        }

        public IEnumerable<Failure> getFailures()
        {
            if (isConnected)
            {
                // Returns the stored catalogue array itself, not a copy.
                return failures;
            }

            throw new NotConnectedException();
        }

        /// <summary>
        /// Returns a copy so callers can iterate while the guard thread changes the table.
        /// </summary>
        public IEnumerable<ArmedFailure> getArmedFailures()
        {
            lock (armedFailures)
            {
                return armedFailures.Values.ToArray();
            }
        }

        /// <summary>
        /// Treats the newest snapshot as the full set of armed failures. If the table holds 3 and 5
        /// and the snapshot has 5 and 7, then 7 is created and announced through onNew. Entry 5
        /// gets its triggered flag and failure list refreshed, and 3 is removed and raises
        /// onRemove.
        /// </summary>
        private void processNewArmedFailures()
        {

            if (newArmedFailuresQueue.Count == 0) return;

            ArmedFailureData[] afds;
            lock (newArmedFailuresQueue)
            {
                // Last is used instead of dequeuing, because each snapshot replaces the ones
                // before it.
                afds = newArmedFailuresQueue.Last();
                newArmedFailuresQueue.Clear();
            }


            int[] newKeys = afds.Select(d => d.id).ToArray();


            List<ArmedFailure> newAF = new List<ArmedFailure>();
            List<ArmedFailure> removed = new List<ArmedFailure>();

            foreach (ArmedFailureData a in afds)
            {

                

                lock (armedFailures)
                {
                    // Resolves the string ids against the catalogue, and ids missing from it are
                    // dropped.
                    Failure[] failures = this.failures.Where(f => a.failures.Contains(f.id)).ToArray();
                    if (!armedFailures.ContainsKey(a.id))
                    {
                        ArmedFailure af = armedFailures[a.id] = new ArmedFailure(a.id, this, a.condition, a.triggered);
                        af.failures = failures;
                        newAF.Add(af);
                    }
                    else
                    {
                        // A false-to-true change here raises onTrigger.
                        armedFailures[a.id].isActive = a.triggered;
                        armedFailures[a.id].failures = failures;
                    }
                }
            }

            lock (armedFailures)
            {
                int[] remove = armedFailures.Keys.Where(k => !newKeys.Contains(k)).ToArray();

                foreach (int k in remove)
                {
                    removed.Add(armedFailures[k]);
                    armedFailures.Remove(k);
                }

            }


            // Events fire after all locks are released, so handlers may call back into this
            // connection.
            foreach (ArmedFailure af in newAF)
            {
                af.notify();
            }

            foreach (ArmedFailure af in removed)
            {
                af.doRemove();
            }
        }

        public void PushArmedFailures(ArmedFailureData[] data)
        {
            lock (newArmedFailuresQueue)
            {
                newArmedFailuresQueue.Enqueue(data);
            }

            workSignal.Set();
        }

        /// <summary>
        /// Host callback that replaces the whole catalogue. Each Failure gets a back-reference so
        /// Activate and ArmedFailure.create can reach the host.
        /// </summary>
        public void pushAllFailures(Failure[] failures)
        {
            foreach (Failure f in failures)
            {
                f.connection = this;
            }

            this.failures = failures;
        }

        /// <summary>
        /// An absolute condition time is turned into seconds from now before sending. If a pushed
        /// snapshot already created the returned id, that object is returned and onNew is not
        /// raised again.
        /// </summary>
        internal ArmedFailure createArmedFailure(FailureCondition condition, Failure[] failures)
        {
            if (!isConnected)
            {
                throw new NotConnectedException();
            }

            if (condition != null)
            {
                condition.setSeconds();
            }

            int id = host.createArmedFailure(failures.Select(f => f.id).ToArray(), condition);


            ArmedFailure newItem = null, result;
            lock (armedFailures)
            {
                if (!armedFailures.ContainsKey(id))
                {
                    newItem = armedFailures[id] = new ArmedFailure(id, this, condition, false);
                    armedFailures[id].failures = failures;
                }
                result = armedFailures[id];
            }

            if (newItem != null)
            {
                newItem.notify();
            }

            return result;
        }

        /// <summary>
        /// The host call is one-way, so no result or host-side error comes back here.
        /// </summary>
        internal void resetArmedFailure(ArmedFailure armedFailure)
        {
            if (!isConnected)
            {
                throw new NotConnectedException();
            }

            host.resetArmedFailure(armedFailure.id);
        }

    }

    /// <summary>
    /// Root of this library's exceptions, none of which carry a message.
    /// </summary>
    class GalbeRiaException : Exception
    {
        public GalbeRiaException() : base() { }
        public GalbeRiaException(Exception inner) : base(null, inner) { }
    }

    class NotConnectedException : GalbeRiaException
    {
        internal NotConnectedException() : base() { }
        internal NotConnectedException(Exception inner) : base(inner) { }
    }

    class DataRefNotFoundException : GalbeRiaException
    {
        public DataRefNotFoundException() : base() { }
    }

    class DataRefNotReady : GalbeRiaException
    {
        public DataRefNotReady() : base() { }
    }

    class InvalidData : GalbeRiaException
    {
        public InvalidData() : base() { }
    }

    /// <summary>
    /// One failure as described by the host. Its id is a plain field but is still serialized as a
    /// data member.
    /// </summary>
    [DataContract]
    public class Failure
    {
        [DataMember]
        public string name { get; set; }

        [DataMember]
        public string description { get; set; }

        [DataMember]
        public string id;

        [DataMember]
        public string domain { get; set; }

        [DataMember]
        public string groupName { get; set; }

        [DataMember]
        public string groupMember { get; set; }

        /// <summary>
        /// Not serialized. pushAllFailures sets it, and Activate needs it to reach the host.
        /// </summary>
        internal GalbeRiaConnect connection;


        public ArmedFailure Activate()
        {

            return ArmedFailure.create(this);
        }
    }

    /// <summary>
    /// Every limit is nullable, so a condition may set any mix of altitude, speed and time.
    /// </summary>
    [DataContract]
    public class FailureCondition
    {
        public enum ThresholdTypeEnum { Below, Above }

        [DataMember]
        public ThresholdTypeEnum altitudeThreshold;
        [DataMember]
        public int? altitude;
        [DataMember]
        public int? speed;
        [DataMember]
        public DateTime? time;
        [DataMember]
        public int? seconds;

        /// <summary>
        /// A time 90 s ahead gives seconds = 90. The fraction is truncated, and a past time gives a
        /// negative value.
        /// </summary>
        internal void setSeconds()
        {
            if (time != null)
            {
                seconds = (int)((DateTime)time).Subtract(DateTime.Now).TotalSeconds;
            }
        }
    }

    [DataContract]
    public class ArmedFailureData
    {
        [DataMember]
        public int id;

        [DataMember]
        public string[] failures;

        [DataMember]
        public bool triggered;

        [DataMember]
        public FailureCondition condition;

    }


    public delegate void ArmedFailureEventDelegate(ArmedFailure armedFailure);

    /// <summary>
    /// Local handle for one host-side armed failure, identified by the host id.
    /// </summary>
    public class ArmedFailure
    {


        private GalbeRiaConnect connection;

        internal int id;
        
        public event ArmedFailureEventDelegate onRemove;
        public event ArmedFailureEventDelegate onTrigger;
        /// <summary>
        /// Static, so one handler sees every new armed failure from every connection.
        /// </summary>
        public static event ArmedFailureEventDelegate onNew;

        internal void doRemove()
        {
            isAlive = false;
            if (onRemove != null) onRemove(this);
        }

        private bool _isTriggered;

        public bool isAlive { get; private set; }
        public FailureCondition condition { get; private set; }

        /// <summary>
        /// onTrigger fires before the backing field changes, so a handler reading isActive still
        /// sees false.
        /// </summary>
        public bool isActive
        {
            get { return _isTriggered; }
            internal set {
                if ( value == _isTriggered ) return;
                if ( value && onTrigger != null ) onTrigger(this);
                _isTriggered = value;
            }

            
        }

        public Failure[] failures;

        /// <summary>
        /// All failures are sent through the first one's connection. At least one failure is
        /// required, and a null or empty array throws ArgumentException.
        /// </summary>
        public static ArmedFailure create(FailureCondition condition, Failure[] failures)
        {
            if (failures == null || failures.Length == 0)
            {
                throw new ArgumentException("List of failures should contain at least one failure.");
            }
            return failures[0].connection.createArmedFailure(condition, failures);
        }

        public static ArmedFailure create(FailureCondition condition, Failure failure)
        {
            return create(condition, new Failure[] { failure });
        }


        /// <summary>
        /// isActive is set through the property before any handler can attach, so no onTrigger
        /// fires. A relative seconds value becomes a local absolute time, so seconds = 90 sets time
        /// to now plus 90 s.
        /// </summary>
        internal ArmedFailure(int id, GalbeRiaConnect connection, FailureCondition condition, bool isActive)
        {
            this.id = id;
            this.condition = condition;
            this.isActive = isActive;
            this.isAlive = true;
            this.connection = connection;

            if (condition != null && condition.seconds != null)
            {
                condition.time = DateTime.Now.AddSeconds((double)condition.seconds);
            }
        }

        public static ArmedFailure create(Failure[] failures)
        {
            return create(null, failures);
        }


        public static ArmedFailure create(Failure failure)
        {
            return create(null, new Failure[] { failure });
        }

        public void Reset()
        {
            connection.resetArmedFailure(this);
        }


        internal void notify()
        {
            if (onNew != null) onNew(this);
        }

    }

    public enum DataRefStateEnum { Initializing, Error, Valid }

    /// <summary>
    /// Sessions are required, so each channel built by doConnect is one host session, and callbacks
    /// return through it.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ISDKCallback))]
    public interface ISDK
    {
        [OperationContract]
        void Subscribe();

        [OperationContract]
        Object ReadDataRef(string name);

        [OperationContract]
        bool RegisterDataRef(string name, int channel, int interval);

        [OperationContract]
        bool WriteDataRef(int channel, object value);

        [OperationContract]
        DataRefDescription[] getAllDescriptions();

        [OperationContract]
        int createArmedFailure(string[] failure, FailureCondition failureCondition);

        [OperationContract(IsOneWay=true)]
        void resetArmedFailure(int p);
    }


    public interface ISDKCallback
    {
        [OperationContract]
        void UpdateDataRefValue(Dictionary<int, Object> updates);

        [OperationContract(IsOneWay=true)]
        void PushArmedFailures(ArmedFailureData[] failure);

        [OperationContract(IsOneWay=true)]
        void pushAllFailures(Failure[] failures);
    }

    [DataContract]
    public class DataRefDescription
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public Boolean CanRead { get; set; }
        [DataMember]
        public Boolean CanWrite { get; set; }
        [DataMember]
        public string DataType { get; set; }
    }

    /// <summary>
    /// Local mirror of one named host value. The interval, 1000 by default, is passed to the host
    /// at registration.
    /// </summary>
    public class DataRef : IDisposable
    {
        public delegate void onDataChangeDelegate(DataRef dataRef);
        private Object _value;
        protected GalbeRiaConnect connection;
        public event onDataChangeDelegate onDataChange;

        internal int channel;

        public Object value
        {
            get
            {

                // Reading throws until the host has accepted the registration.
                if (DataRefState != DataRefStateEnum.Valid)
                {
                    throw new DataRefNotReady();
                }

                return _value;
            }

            // The local copy and onDataChange are updated before the host write. A rejected or
            // failed write throws InvalidData, but the local value has already changed.
            set
            {
                updateFromSystem(value);
                if (!connection.writeDataRef(channel, value))
                {
                    throw new InvalidData();
                }
            }
        }

        internal void updateFromSystem(Object newValue)
        {
            _value = newValue;
            if (onDataChange != null) onDataChange(this);
        }

        public DataRefStateEnum DataRefState { get; internal set; }

        public string name { get; set; }

        public int interval { get; private set; }

        public DataRef(string name, GalbeRiaConnect connection) : this(name, 1000, connection) { }
        public DataRef(string name, int interval, GalbeRiaConnect connection)
        {
            this.name = name;
            this.connection = connection;
            this.interval = interval;

            DataRefState = DataRefStateEnum.Initializing;
            // Registering here assigns the channel, so updates keep arriving until Dispose
            // unregisters the object.
            connection.Register(this);

        }

        public void Dispose()
        {
            connection.unRegister(this);
        }

    }

    /// <summary>
    /// Typed view over DataRef. A host value of another type throws InvalidCastException on read.
    /// </summary>
    public class DataRef<T> : DataRef
    {
        public DataRef(string name, GalbeRiaConnect connection) : base(name, connection) { }
        public DataRef(string name, int interval, GalbeRiaConnect connection) : base(name, interval, connection) { }
        public new T value { 
            get { return (T)base.value; }
            set { base.value = value; }
        }
    }


}
