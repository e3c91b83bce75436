// A short example of the library, run against the simulator host (here the stand-in in stubs/SimHost).
// Usage: dotnet run --project example [host address]
using System;
using System.Linq;
using System.Threading;
using GalveVio;

class Example
{
    static void Main(string[] args)
    {
        GalbeRiaConnect connection = new GalbeRiaConnect();
        // With an argument, Connect uses it as the host address; without one, it connects to the
        // default host.
        if (args.Length > 0) connection.Connect(args[0]); else connection.Connect();
        Console.WriteLine("Connected: " + connection.isConnected);

        foreach (DataRefDescription d in connection.getDataRefDescriptions())
        {
            Console.WriteLine("  {0} ({1}, {2}): {3}", d.Name, d.DataType, d.CanWrite ? "writable" : "read-only", d.Description);
        }
        Console.WriteLine("sim/altitude = " + connection.ReadDataRef("sim/altitude"));

        DataRef<double> heading = new DataRef<double>("sim/heading", connection);
        // The handler ignores its argument and reads heading.value, so it prints whatever the
        // DataRef holds when the update arrives.
        heading.onDataChange += d => Console.WriteLine("sim/heading = " + heading.value);
        // Assigning value sends the write to the host; sim/heading is writable there.
        heading.value = 270.0;

        ArmedFailure.onNew += a =>
        {
            Console.WriteLine("onNew: " + string.Join(", ", a.failures.Select(f => f.name)) + (a.isActive ? " (active)" : ""));
            a.onTrigger += t => Console.WriteLine("onTrigger: " + string.Join(", ", t.failures.Select(f => f.name)));
            a.onRemove += r => Console.WriteLine("onRemove: " + string.Join(", ", r.failures.Select(f => f.name)));
        };

        Failure[] failures = connection.getFailures().ToArray();
        foreach (Failure f in failures)
        {
            Console.WriteLine("  failure {0}: {1} ({2}/{3})", f.id, f.name, f.domain, f.groupName);
        }
        // The time condition lies three seconds ahead, so the onTrigger handler attached in onNew
        // prints during the sleep below.
        ArmedFailure.create(new FailureCondition { time = DateTime.Now.AddSeconds(3) }, failures[0]);
        // Indexing needs the host to list at least two failures; Activate arms failures[1] to
        // become active without a condition to wait for.
        failures[1].Activate();

        // Five seconds covers the three-second trigger before everything armed is reset.
        Thread.Sleep(5000);
        foreach (ArmedFailure a in connection.getArmedFailures())
        {
            a.Reset();
        }
        // This pause lets the onRemove messages arrive before the ref and the connection are
        // disposed.
        Thread.Sleep(1000);

        // Disposing the DataRef stops its updates; the connection is disposed last.
        heading.Dispose();
        connection.Dispose();
    }
}
