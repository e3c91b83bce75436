// Stand-in for the simulator host, which cannot be had here: one client connection, read and
// written with the net.tcp framing (preamble, sized envelopes, end) and WCF's binary session encoder.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;

namespace GalveVio.Stubs
{
    class Session
    {
        public const string Ns = "http://tempuri.org/";
        static readonly BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);

        readonly SimHost host;
        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
        public readonly Dictionary<int, string> channels = new Dictionary<int, string>();
        public readonly List<Timer> timers = new List<Timer>();

        public Session(SimHost host, TcpClient client)
        {
            this.host = host;
            this.client = client;
            stream = client.GetStream();
            new Thread(run) { IsBackground = true }.Start();
        }

        private void run()
        {
            try
            {
                // Preamble: version (2 bytes), mode (1), via (sized), known encoding (1), then end 0x0C.
                for (int b; (b = stream.ReadByte()) != 0x0C; )
                {
                    read(b == 0x02 ? readSize() : b == 0x00 ? 2 : 1);
                }
                lock (this) stream.WriteByte(0x0B);

                int record;
                while ((record = stream.ReadByte()) == 0x06)
                {
                    host.Handle(this, encoder.ReadMessage(new ArraySegment<byte>(read(readSize())), buffers));
                }
                if (record == 0x07) lock (this) stream.WriteByte(0x07);
            }
            catch { }
            host.End(this);
            client.Close();
        }

        private byte[] read(int count)
        {
            byte[] bytes = new byte[count];
            stream.ReadExactly(bytes);
            return bytes;
        }

        private int readSize()
        {
            int size = 0, shift = 0, b;
            do
            {
                b = read(1)[0];
                size |= (b & 0x7F) << shift;
                shift += 7;
            } while ((b & 0x80) != 0);
            return size;
        }

        /// <summary>
        /// Reads a request's body: an element named after the operation that holds one element per
        /// parameter of the ISDK method, named as the parameter.
        /// </summary>
        public static Dictionary<string, object> ReadArgs(Message request, MethodInfo method)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            XmlDictionaryReader reader = request.GetReaderAtBodyContents();
            if (reader.IsEmptyElement) return args;
            reader.ReadStartElement();
            foreach (ParameterInfo p in method.GetParameters())
            {
                args[p.Name] = new DataContractSerializer(p.ParameterType, p.Name, Ns).ReadObject(reader);
            }
            return args;
        }

        /// <summary>
        /// Sends a message whose body is an element named op holding param, if any, as a data contract.
        /// </summary>
        public void Send(string op, string param, Type type, object value, Action<MessageHeaders> headers = null)
        {
            Message m = Message.CreateMessage(encoder.MessageVersion, Ns + "ISDK/" + op, new Body(op, param, type, value));
            if (headers != null) headers(m.Headers);
            lock (this)
            {
                try
                {
                    ArraySegment<byte> bytes = encoder.WriteMessage(m, int.MaxValue, buffers);
                    stream.WriteByte(0x06);
                    for (uint size = (uint)bytes.Count; ; size >>= 7)
                    {
                        stream.WriteByte((byte)(size < 0x80 ? size : (size & 0x7F) | 0x80));
                        if (size < 0x80) break;
                    }
                    stream.Write(bytes.Array, bytes.Offset, bytes.Count);
                }
                catch { } // The connection is gone; its reader ends the session.
            }
        }

        /// <summary>
        /// Resets the connection (linger 0), so the client sees the host go away.
        /// </summary>
        public void Abort()
        {
            client.Client.Close(0);
        }

        class Body : BodyWriter
        {
            readonly string op, param;
            readonly Type type;
            readonly object value;

            public Body(string op, string param, Type type, object value) : base(true)
            {
                this.op = op;
                this.param = param;
                this.type = type;
                this.value = value;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(op, Ns);
                if (param != null) new DataContractSerializer(type, param, Ns).WriteObject(writer, value);
                writer.WriteEndElement();
            }
        }
    }
}
