// Stand-in for the KNmIndemWCF service, a whole server program that can't be had here. It reads
// .NET Message Framing over a TcpListener on 127.0.0.1, one session per connection, hands each
// SOAP message to its session's KNmIndemService by reflection over IKNmIndemWCF and writes back
// the reply, or a fault carrying the error's message.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using KNmIndemBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KNmIndemServer
{
    public class Program
    {
        private const string Ns = "http://kactus";

        static void Main(string[] args)
        {
            int port = Start(int.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : 600, Console.Out);
            Console.WriteLine("Servidor sustituto de KNmIndemWCF en net.tcp://127.0.0.1:" + port + "/KNmIndemWCF");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 at port (0: any free one), drops a session after idleSeconds
        /// without a record, writes one line a call to log, and returns the port it bound.
        /// </summary>
        public static int Start(int port, int idleSeconds, TextWriter log)
        {
            SqliteConnection database = new SqliteConnection("Data Source=:memory:");
            database.Open();
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    KNmIndemService service = new KNmIndemService(database);
                    new Thread(() => Serve(client, idleSeconds, service, log)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void Serve(TcpClient client, int idleSeconds, KNmIndemService service, TextWriter log)
        {
            using (client)
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = idleSeconds * 1000;
                MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
                try
                {
                    while (true)
                    {
                        switch (stream.ReadByte())
                        {
                            case 0x00:
                                // Version: major, minor.
                                ReadBytes(stream, 2);
                                break;
                            case 0x01:
                            case 0x03:
                                // Mode, known encoding.
                                ReadBytes(stream, 1);
                                break;
                            // This stub reads the via and ignores it, whereas a WCF net.tcp
                            // listener matches the via against the endpoints it hosts and faults
                            // the session when the via is unknown.
                            case 0x02:
                                // Via.
                                ReadBytes(stream, ReadSize(stream));
                                break;
                            case 0x0C:
                                // Preamble end, answered with preamble ack.
                                stream.WriteByte(0x0B);
                                break;
                            case 0x06:
                                // Sized envelope: one message, answered with one.
                                byte[] envelope = ReadBytes(stream, ReadSize(stream));
                                Message request = encoder.ReadMessage(new ArraySegment<byte>(envelope), buffers, encoder.ContentType);
                                ArraySegment<byte> reply = encoder.WriteMessage(Dispatch(request, service, log), int.MaxValue, buffers);
                                stream.WriteByte(0x06);
                                WriteSize(stream, reply.Count);
                                stream.Write(reply.Array, reply.Offset, reply.Count);
                                break;
                            case 0x07:
                                // End.
                                stream.WriteByte(0x07);
                                return;
                            default:
                                return;
                        }
                    }
                }
                catch (IOException)
                {
                    // No record within the idle time, or the client went away: the session ends.
                }
            }
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] data = new byte[count];
            stream.ReadExactly(data);
            return data;
        }

        private static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = ReadBytes(stream, 1)[0];
                size |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return size;
                }
            }
        }

        private static void WriteSize(Stream stream, int size)
        {
            while (size >= 0x80)
            {
                stream.WriteByte((byte)(size | 0x80));
                size >>= 7;
            }
            stream.WriteByte((byte)size);
        }

        private static Message Dispatch(Message request, KNmIndemService service, TextWriter log)
        {
            string action = request.Headers.Action;
            string name = action.Substring(action.LastIndexOf('/') + 1);
            MethodInfo method = typeof(IKNmIndemWCF).GetMethod(name);
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            List<string> shown = new List<string>();
            using (XmlDictionaryReader body = request.GetReaderAtBodyContents())
            {
                body.ReadStartElement(name, Ns);
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (!parameters[i].IsOut)
                    {
                        args[i] = Serializer(parameters[i].ParameterType, parameters[i].Name).ReadObject(body);
                        shown.Add(Format(args[i]));
                    }
                }
            }
            log.WriteLine(service.User + " " + service.Company + " " + name + "(" + string.Join(", ", shown) + ")");
            Message reply;
            try
            {
                if (name != "ProgramLogin" && !service.LoggedIn)
                {
                    throw new InvalidOperationException("Sesión no iniciada");
                }
                object result = method.Invoke(service, args);
                reply = Message.CreateMessage(request.Version, action + "Response", new ReplyBody(method, result, args));
            }
            catch (Exception e)
            {
                string message = e is TargetInvocationException ? e.InnerException.Message : e.Message;
                reply = Message.CreateMessage(request.Version, new FaultCode("Sender"), message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        private static DataContractSerializer Serializer(Type type, string name)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Ns, new[] { typeof(object[]) });
        }

        private static string Format(object value)
        {
            if (value is string)
            {
                return "\"" + value + "\"";
            }
            if (value is object[])
            {
                return "{" + string.Join(", ", Array.ConvertAll((object[])value, Format)) + "}";
            }
            return value == null ? "null" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The body of a reply: the result, unless void, then each ref and out parameter in order.
        /// </summary>
        private class ReplyBody : BodyWriter
        {
            private readonly MethodInfo method;
            private readonly object result;
            private readonly object[] args;

            public ReplyBody(MethodInfo method, object result, object[] args) : base(true)
            {
                this.method = method;
                this.result = result;
                this.args = args;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(method.Name + "Response", Ns);
                if (method.ReturnType != typeof(void))
                {
                    Serializer(method.ReturnType, method.Name + "Result").WriteObject(writer, result);
                }
                ParameterInfo[] parameters = method.GetParameters();
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType.IsByRef)
                    {
                        Serializer(parameters[i].ParameterType, parameters[i].Name).WriteObject(writer, args[i]);
                    }
                }
                writer.WriteEndElement();
            }
        }
    }
}
