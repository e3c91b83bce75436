// Stand-in for the simulator host, which cannot be had here. It serves the library's ISDK contract
// at net.tcp://127.0.0.1:8082/SDK from a small table of values and failures. It flies no aircraft:
// a failure condition's altitude and speed are kept and sent back but trigger nothing; only its
// seconds do.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace GalveVio.Stubs
{
    public class SimHost
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<string, DataRefDescription> descriptions = new Dictionary<string, DataRefDescription>();
        private readonly Failure[] failures =
        {
            new Failure { id = "ENG1_FIRE", name = "Engine 1 fire", description = "Fire in engine 1", domain = "Engines", groupName = "Engine 1", groupMember = "Fire" },
            new Failure { id = "HYD_A", name = "Hydraulics A loss", description = "System A loses pressure", domain = "Hydraulics", groupName = "System A", groupMember = "Pressure" },
            new Failure { id = "GEAR_JAM", name = "Gear jammed", description = "Landing gear does not move", domain = "Gear", groupName = "Gear", groupMember = "Actuator" },
        };
        private readonly List<ArmedFailureData> armed = new List<ArmedFailureData>();
        private readonly List<Session> sessions = new List<Session>();
        private int lastArmedId;
        private TcpListener listener;

        public SimHost()
        {
            add("sim/altitude", "Altitude above sea level, feet", 1500.0, false);
            add("sim/heading", "Magnetic heading, degrees", 90.0, true);
            add("sim/callsign", "Flight callsign", "GV123", true);
            add("sim/paused", "Whether the simulation is paused", false, true);
        }

        private void add(string name, string description, object value, bool canWrite)
        {
            values[name] = value;
            descriptions[name] = new DataRefDescription { Name = name, Description = description, CanRead = true, CanWrite = canWrite, DataType = value.GetType().Name };
        }

        public static void Main()
        {
            SimHost host = new SimHost();
            host.Start();
            Console.WriteLine("Stand-in simulator host at net.tcp://127.0.0.1:8082/SDK; Enter or Ctrl+C stops it.");
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            // Without a console (input at its end), only Ctrl+C stops it.
            new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
            stop.WaitOne();
            host.Stop();
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, 8082);
            listener.Start();
            TcpListener l = listener;
            new Thread(() =>
            {
                try
                {
                    while (true) new Session(this, l.AcceptTcpClient());
                }
                catch (SocketException) { } // stopped
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (sessions)
            {
                foreach (Session s in sessions.ToArray()) s.Abort();
            }
        }

        internal void End(Session session)
        {
            lock (sessions) sessions.Remove(session);
            lock (session) session.timers.ForEach(t => t.Dispose());
        }

        internal void Handle(Session session, Message request)
        {
            string op = request.Headers.Action.Substring((Session.Ns + "ISDK/").Length);
            MethodInfo method = typeof(ISDK).GetMethod(op);
            if (method == null) return; // The client's replies to UpdateDataRefValue.
            Dictionary<string, object> args = Session.ReadArgs(request, method);
            Type type = null;
            object result = null;
            lock (values)
            {
                switch (op)
                {
                    case "Subscribe":
                        lock (sessions) sessions.Add(session);
                        session.Send("pushAllFailures", "failures", typeof(Failure[]), failures);
                        session.Send("PushArmedFailures", "failure", typeof(ArmedFailureData[]), armed.ToArray());
                        break;
                    case "ReadDataRef":
                        type = typeof(object);
                        values.TryGetValue((string)args["name"], out result);
                        break;
                    case "RegisterDataRef":
                        type = typeof(bool);
                        result = register(session, (string)args["name"], (int)args["channel"], (int)args["interval"]);
                        break;
                    case "WriteDataRef":
                        type = typeof(bool);
                        result = write(session, (int)args["channel"], args["value"]);
                        break;
                    case "getAllDescriptions":
                        type = typeof(DataRefDescription[]);
                        result = descriptions.Values.ToArray();
                        break;
                    case "createArmedFailure":
                        type = typeof(int);
                        result = arm((string[])args["failure"], (FailureCondition)args["failureCondition"]);
                        break;
                    case "resetArmedFailure":
                        armed.RemoveAll(a => a.id == (int)args["p"]);
                        pushArmed();
                        return;
                }
            }
            session.Send(op + "Response", type == null ? null : op + "Result", type, result, h => h.RelatesTo = request.Headers.MessageId);
        }

        private bool register(Session session, string name, int channel, int interval)
        {
            if (!values.ContainsKey(name)) return false;
            lock (session)
            {
                session.channels[channel] = name;
                session.timers.Add(new Timer(_ =>
                {
                    Dictionary<int, object> update;
                    lock (values) update = new Dictionary<int, object> { { channel, values[name] } };
                    session.Send("UpdateDataRefValue", "updates", typeof(Dictionary<int, object>), update, h =>
                    {
                        h.MessageId = new UniqueId();
                        h.ReplyTo = new EndpointAddress(EndpointAddress.AnonymousUri);
                    });
                }, null, interval, interval));
            }
            return true;
        }

        private bool write(Session session, int channel, object value)
        {
            string name;
            lock (session)
            {
                if (!session.channels.TryGetValue(channel, out name)) return false;
            }
            if (!descriptions[name].CanWrite || value == null || value.GetType() != values[name].GetType()) return false;
            values[name] = value;
            return true;
        }

        private int arm(string[] ids, FailureCondition condition)
        {
            ArmedFailureData entry = new ArmedFailureData { id = ++lastArmedId, failures = ids, triggered = condition == null, condition = condition };
            armed.Add(entry);
            if (condition != null && condition.seconds != null)
            {
                Task.Delay(TimeSpan.FromSeconds(Math.Max(0, (int)condition.seconds))).ContinueWith(_ =>
                {
                    lock (values)
                    {
                        entry.triggered = true;
                        pushArmed();
                    }
                });
            }
            pushArmed();
            return entry.id;
        }

        private void pushArmed()
        {
            ArmedFailureData[] list = armed.ToArray();
            lock (sessions)
            {
                foreach (Session s in sessions) s.Send("PushArmedFailures", "failure", typeof(ArmedFailureData[]), list);
            }
        }
    }
}
