// Plain stand-in for the Kactus application server: serves the project's contract IKBpPrcraWCF on
// 127.0.0.1:PORT over net.tcp (.NET message framing, binary session encoding), one KBpPrcraService,
// that is one session, per connection. Usage: KBpPrcraServer PORT PROVIDERS (comma-separated).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using KBpPrcraBD.ServiceReference;

namespace KBpPrcraServer
{
    public class Server
    {
        const string Ns = "http://kactus";
        static readonly Type[] KnownTypes = { typeof(object[]) };
        readonly string providers;
        readonly TextWriter log;
        readonly List<TcpClient> connections = new List<TcpClient>();
        TcpListener listener;

        public int Port { get; private set; }

        public Server(string providers, TextWriter log)
        {
            this.providers = providers;
            this.log = TextWriter.Synchronized(log);
        }

        public static void Main(string[] args)
        {
            Server server = new Server(args[1], Console.Out);
            server.Start(int.Parse(args[0]));
            Console.WriteLine("KBpPrcraServer on 127.0.0.1:" + server.Port + ", providers " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        // Listens on port (0: a free one, see Port).
        public void Start(int port)
        {
            TcpListener own = listener = new TcpListener(IPAddress.Loopback, port);
            own.Start();
            Port = ((IPEndPoint)own.LocalEndpoint).Port;
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await own.AcceptTcpClientAsync();
                    client.NoDelay = true;
                    lock (connections) connections.Add(client);
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        // Stops listening and closes the live connections.
        public void Stop()
        {
            listener.Stop();
            lock (connections)
            {
                foreach (TcpClient client in connections) client.Close();
                connections.Clear();
            }
        }

        void Serve(TcpClient client)
        {
            try
            {
                Stream stream = client.GetStream();
                MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                KBpPrcraService service = new KBpPrcraService(providers);
                while (true)
                {
                    int record = stream.ReadByte();
                    // Preamble records are skipped by their length alone, so the version, mode,
                    // via and encoding are never checked; a .NET message framing receiver can
                    // instead reject them with a fault record.
                    if (record == 0x00) ReadBytes(stream, 2);                          // version
                    else if (record == 0x01 || record == 0x03) ReadBytes(stream, 1);  // mode, known encoding
                    else if (record == 0x02) ReadBytes(stream, ReadSize(stream));      // via
                    else if (record == 0x0C) stream.WriteByte(0x0B);                   // preamble end: ack
                    else if (record == 0x06)                                           // sized envelope
                    {
                        byte[] reply = Dispatch(encoder, service, ReadBytes(stream, ReadSize(stream)));
                        stream.WriteByte(0x06);
                        WriteSize(stream, reply.Length);
                        stream.Write(reply);
                    }
                    else                                                               // end, or closed
                    {
                        // Any other record ends the connection. That includes the unsized envelope
                        // that the framing protocol uses for streamed transfer, and the -1 of a
                        // closed stream. Only the end record 0x07 is answered with 0x07 first.
                        if (record == 0x07) stream.WriteByte(0x07);
                        return;
                    }
                }
            }
            finally
            {
                lock (connections) connections.Remove(client);
                client.Close();
            }
        }

        byte[] Dispatch(MessageEncoder encoder, KBpPrcraService service, byte[] data)
        {
            BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
            Message request = encoder.ReadMessage(new ArraySegment<byte>(data), buffers);
            MethodInfo method = typeof(IKBpPrcraWCF).GetMethods()
                .First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == request.Headers.Action);
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            using (XmlDictionaryReader body = request.GetReaderAtBodyContents())
            {
                body.ReadStartElement(method.Name, Ns);
                for (int i = 0; i < parameters.Length; i++)
                    if (!parameters[i].IsOut) args[i] = Serializer(parameters[i].ParameterType, parameters[i].Name).ReadObject(body);
            }
            log.WriteLine(method.Name + " " + Show(args));
            Message reply;
            try
            {
                object result = method.Invoke(service, args);
                reply = Message.CreateMessage(encoder.MessageVersion, method.GetCustomAttribute<OperationContractAttribute>().ReplyAction,
                    new ReplyBody(method, result, args));
            }
            catch (TargetInvocationException e)
            {
                // Any other error of the service is an internal service fault: it faults the client's session.
                FaultException fault = e.InnerException as FaultException ?? new FaultException(new FaultReason(e.InnerException.Message),
                    new FaultCode("Receiver", new FaultCode("InternalServiceFault", "http://schemas.microsoft.com/net/2005/12/windowscommunicationfoundation/dispatcher")), null);
                log.WriteLine("  fault: " + fault.Message);
                reply = Message.CreateMessage(encoder.MessageVersion, fault.Code, fault.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return encoder.WriteMessage(reply, int.MaxValue, buffers).ToArray();
        }

        static DataContractSerializer Serializer(Type type, string name)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Ns, KnownTypes);
        }

        static string Show(object[] values)
        {
            return string.Join(" ", values.Select(v => v is object[] ? "[" + Show((object[])v) + "]" : Convert.ToString(v)));
        }

        // <OpResponse>: <OpResult> (if not void), then the out/ref parameters in order.
        class ReplyBody : BodyWriter
        {
            readonly MethodInfo method;
            readonly object result;
            readonly object[] args;

            public ReplyBody(MethodInfo method, object result, object[] args) : base(true)
            {
                this.method = method;
                this.result = result;
                this.args = args;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(method.Name + "Response", Ns);
                if (method.ReturnType != typeof(void)) Serializer(method.ReturnType, method.Name + "Result").WriteObject(writer, result);
                ParameterInfo[] parameters = method.GetParameters();
                for (int i = 0; i < parameters.Length; i++)
                    if (parameters[i].ParameterType.IsByRef) Serializer(parameters[i].ParameterType, parameters[i].Name).WriteObject(writer, args[i]);
                writer.WriteEndElement();
            }
        }

        static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = stream.ReadByte();
                size |= (b & 0x7F) << shift;
                if (b < 0x80) return size;
            }
        }

        static void WriteSize(Stream stream, int size)
        {
            for (; size >= 0x80; size >>= 7) stream.WriteByte((byte)(size | 0x80));
            stream.WriteByte((byte)size);
        }

        static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] data = new byte[count];
            stream.ReadExactly(data);
            return data;
        }
    }
}
