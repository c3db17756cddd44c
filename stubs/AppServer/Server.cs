// Stand-in for the application server: it serves the project's IKNmPcoseWCF contract on loopback
// over net.tcp as NetTcpBinding(SecurityMode.None) speaks it, with one Session object per
// connection and one shared SQLite in-memory database.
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
using System.Xml;
using KNmPcoseBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AppServer
{
    public class Server
    {
        const string Ns = "http://kactus";
        TcpListener listener;
        SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        internal string User, Password;
        int idleSeconds;

        public Server(int port, string user, string password, int idleSeconds = 600)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            User = user;
            Password = password;
            this.idleSeconds = idleSeconds;
            db.Open();
            Query("create table salidas(usuario, empresa, programa, fecha)");
            Query("create table programas(codigo, ruta)");
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        /// <summary>
        /// Runs sql with values bound as ?1, ?2, ... and returns the rows it reads (at most count
        /// when count is not negative), each an object[] with database nulls as null.
        /// </summary>
        internal object[][] Query(string sql, object[] values = null, int count = -1)
        {
            lock (db)
            {
                var command = db.CreateCommand();
                command.CommandText = sql;
                for (int i = 0; values != null && i < values.Length; i++)
                    command.Parameters.AddWithValue("?" + (i + 1), values[i] ?? DBNull.Value);
                var rows = new List<object[]>();
                using (var reader = command.ExecuteReader())
                {
                    while ((count < 0 || rows.Count < count) && reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                            row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        rows.Add(row);
                    }
                }
                return rows.ToArray();
            }
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // Stop() ends the listener.
            }
        }

        /// <summary>
        /// One connection: the preamble records, then one message per sized envelope until the
        /// end record, the client's close or idleSeconds without a byte.
        /// </summary>
        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    stream.ReadTimeout = idleSeconds * 1000;
                    int record;
                    while ((record = stream.ReadByte()) != 0x0C)
                    {
                        if (record == 0x00) Read(stream, 2); // version
                        else if (record == 0x01 || record == 0x03) Read(stream, 1); // mode, known encoding
                        else if (record == 0x02) Read(stream, ReadSize(stream)); // via
                        else return;
                    }
                    stream.WriteByte(0x0B);
                    var encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                    var buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
                    var session = new Session(this);
                    while ((record = stream.ReadByte()) == 0x06)
                    {
                        // No size limit is checked here, unlike WCF's NetTcpBinding, whose
                        // MaxReceivedMessageSize defaults to 65536 bytes.
                        var request = encoder.ReadMessage(new ArraySegment<byte>(Read(stream, ReadSize(stream))), buffers);
                        var reply = Dispatch(session, request);
                        reply.Headers.RelatesTo = request.Headers.MessageId;
                        var bytes = encoder.WriteMessage(reply, int.MaxValue, buffers);
                        stream.WriteByte(0x06);
                        WriteSize(stream, bytes.Count);
                        stream.Write(bytes.Array, bytes.Offset, bytes.Count);
                    }
                    if (record == 0x07)
                        stream.WriteByte(0x07);
                }
                catch (Exception)
                {
                    // Idle for too long, the client went away, or it sent what this can't read.
                }
            }
        }

        /// <summary>
        /// Calls the contract's operation whose Action the request names on the session, and
        /// returns its reply, or a SOAP fault with the text of what it threw.
        /// </summary>
        Message Dispatch(Session session, Message request)
        {
            try
            {
                // An unknown Action faults with InvalidOperationException's text. A WCF service
                // answers an unknown Action with an ActionNotSupported fault instead.
                var method = typeof(IKNmPcoseWCF).GetMethods().First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == request.Headers.Action);
                var operation = method.GetCustomAttribute<OperationContractAttribute>();
                if (session.User == null && method.Name != "ProgramLogin")
                    throw new FaultException("Debe ingresar con ProgramLogin antes de usar el servidor");
                var parameters = method.GetParameters();
                var args = new object[parameters.Length];
                var body = request.GetReaderAtBodyContents();
                body.ReadStartElement();
                while (body.IsStartElement())
                {
                    var parameter = parameters.First(p => p.Name == body.LocalName);
                    args[parameter.Position] = Serializer(parameter.ParameterType, parameter.Name).ReadObject(body);
                }
                var result = method.Invoke(session, BindingFlags.DoNotWrapExceptions, null, args, null);
                return Message.CreateMessage(request.Version, operation.ReplyAction, new Body(method.Name + "Response", writer =>
                {
                    if (method.ReturnType != typeof(void))
                        Serializer(method.ReturnType, method.Name + "Result").WriteObject(writer, result);
                    foreach (var parameter in parameters.Where(p => p.ParameterType.IsByRef))
                        Serializer(parameter.ParameterType, parameter.Name).WriteObject(writer, args[parameter.Position]);
                }));
            }
            catch (Exception ex)
            {
                // Every exception's text becomes the fault reason. A WCF service with default
                // settings passes on only FaultException text and gives a generic reason
                // otherwise.
                return Message.CreateMessage(request.Version, new FaultCode("Sender"), ex.Message, (ex as FaultException)?.Action);
            }
        }

        static DataContractSerializer Serializer(Type type, string name)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Ns, new[] { typeof(object[]) });
        }

        static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = stream.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                size |= (b & 0x7F) << shift;
                if (b < 0x80) return size;
            }
        }

        static void WriteSize(Stream stream, int size)
        {
            for (; size >= 0x80; size >>= 7)
                stream.WriteByte((byte)(size | 0x80));
            stream.WriteByte((byte)size);
        }

        static byte[] Read(Stream stream, int count)
        {
            var bytes = new byte[count];
            stream.ReadExactly(bytes);
            return bytes;
        }

        class Body : BodyWriter
        {
            string name;
            Action<XmlDictionaryWriter> write;

            public Body(string name, Action<XmlDictionaryWriter> write) : base(true)
            {
                this.name = name;
                this.write = write;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(name, Ns);
                write(writer);
                writer.WriteEndElement();
            }
        }
    }
}
