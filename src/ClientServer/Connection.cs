/*
 * Wraps named-pipe and TCP transports behind one Connection type that sends and receives ISendable
 * objects with a BinaryFormatter. A static factory picks the transport and builds the matching
 * IConnectionType wrapper. Connect must run before Send or Receive, and a TCP server's Connect
 * returns a new socket-backed Connection rather than itself. Send and Receive switch on the stored
 * ConnType to reach the right stream, and SendableBinder limits which types the formatter may
 * create while reading. Pipe transports use two one-way pipes, one for each direction.
 */
using System;
using System.IO;
using System.IO.Pipes;

using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace GalbeTra.ClientServer
{
  public class Connection
  {
    /// <summary>
    /// Chooses which stream Send and Receive use; TCPSOCKET marks a Connection built around one
    /// socket accepted by a server, with no wrapper in conn.
    /// </summary>
    public enum ConnType
    {
      PIPESERVER,
      PIPECLIENT,
      TCPCLIENT,
      TCPSERVER,
      TCPSOCKET
    }

    /// <summary>
    /// Transport wrapper set by the factory methods; it stays null for TCPSOCKET connections.
    /// </summary>
    private IConnectionType conn;
    private ConnType t;
    /// <summary>
    /// Set only for TCPSOCKET connections, and closed by Close.
    /// </summary>
    private Socket sock;

    private BinaryFormatter formatter;

    public bool IsConnected
    {
      // I am unsure why this is broken.  sock.Connected is false until you call theinternal .Send() function for some reason.
      get
      {
        if (t == ConnType.TCPSOCKET)
          return true;
        else if (conn != null)
          return conn.IsConnected();
        else
          return false;
      }
    }

    // private constructor
    private Connection(ConnType ct)
    {
      formatter = new BinaryFormatter();
      // Every Connection checks incoming type names through SendableBinder before the formatter
      // creates any object.
      formatter.Binder = new SendableBinder();
      t = ct;
    }
    /// <summary>
    /// Chains to the private constructor first so the formatter and binder exist, then keeps the
    /// accepted socket.
    /// </summary>
    private Connection(Socket s) : this(ConnType.TCPSOCKET)
    {
      sock = s;
    }
    // static constructors
    public static Connection NewPipeServerConnection(string pipeName)
    {
      // Server means it sits there and listens for something connecting.
      Connection c = new Connection(ConnType.PIPESERVER);
      c.conn = new pipeServer(pipeName); // connect through two pipe names, one for client, one for server.
      return c;
    }
    public static Connection NewPipeClientConnection(string pipeName)
    {
      // Client means it connects to the server.
      Connection c = new Connection(ConnType.PIPECLIENT);
      c.conn = new pipeClient(pipeName); // connect through two pipe names, one for client, one for server.
      return c;
    }
    public static Connection NewTcpServerConnection(string ipaddress, int port)
    {
      Connection c = new Connection(ConnType.TCPSERVER);
      // IPAddress.Parse throws on a malformed address, so the factory throws and returns no
      // connection.
      IPAddress ip = IPAddress.Parse(ipaddress);
      // tcpServer starts listening in its constructor, so the port is bound as soon as this
      // returns.
      c.conn = new tcpServer(ip, port);
      return c;
    }
    public static Connection NewTcpClientConnection(string ipaddress, int port)
    {
      Connection c = new Connection(ConnType.TCPCLIENT);
      IPAddress ip = IPAddress.Parse(ipaddress);
      // The client socket is only created here; it connects in Connect or on the first GetSocket
      // call.
      c.conn = new tcpClient(ip, port);
      return c;
    }

    // public functions

    public Connection Connect()
    {
      // Special connect function so when sock.accept is called it will return a new connection in case I do multithreaded stuff later.
      if (t == ConnType.TCPSERVER)
      {
        tcpServer server = conn as tcpServer;
        // When no socket is held, GetSocket blocks in AcceptSocket until a client arrives. The
        // server keeps listening, so each call hands back a Connection for a different client.
        return new Connection(server.GetSocket());
      }
      else
      {
        // Pipe and TCP client connections connect in place and return this same object.
        conn.Connect();
        return this;
      }
    }

    public void SendAndClose(ISendable cmd)
    {
      // Close runs only after Send returns, so a Send that throws leaves the connection open.
      Send(cmd);
      Close();
    }

    public void Send(ISendable cmd)
    {
      switch(t)
      {
        case ConnType.PIPESERVER:
        case ConnType.PIPECLIENT:
          pipeConnection pipe = conn as pipeConnection;
          // Pipe writes go straight to the outgoing pipe stream.
          formatter.Serialize(pipe.GetWriterStream(), cmd);
          break;
        case ConnType.TCPCLIENT:
        case ConnType.TCPSERVER:
        case ConnType.TCPSOCKET:
          // For TCP, the object is serialized into memory first and then sent as one byte array.
          MemoryStream stream = new MemoryStream();
          formatter.Serialize(stream, cmd);
          byte[] bytes = stream.ToArray();

          tcpConnection tcp = conn as tcpConnection;

          // TCPSOCKET uses its own accepted socket; tcp is null in that case because conn is never
          // set.
          if (t == ConnType.TCPSOCKET)
            sock.Send(bytes, bytes.Length, SocketFlags.None);
          else
            tcp.GetSocket().Send(bytes, bytes.Length, SocketFlags.None);
          break;
        default:
          throw new NotImplementedException("Connection Type " + t.ToString() + " not implemented.");
      }
    }

    public ISendable Receive()
    {
      object recv = null;

      switch (t)
      {
        case ConnType.PIPESERVER:
        case ConnType.PIPECLIENT:
          pipeConnection pipe = conn as pipeConnection;
          // Deserialize blocks until a whole object has been read from the incoming pipe.
          recv = formatter.Deserialize(pipe.GetReaderStream());
          break;
        case ConnType.TCPCLIENT:
        case ConnType.TCPSERVER:
          tcpConnection tcp = conn as tcpConnection;
          // GetStream wraps the held socket in a new NetworkStream on every call.
          recv = formatter.Deserialize(tcp.GetStream());
          break;
        case ConnType.TCPSOCKET:
          recv = formatter.Deserialize(new NetworkStream(sock));
          break;
        default:
          throw new NotImplementedException("Connection Type " + t.ToString() + " not implemented.");
      }
      // Any object that is not an ISendable ends in an exception instead of being returned.
      ISendable response = (recv as ISendable);
      if (response == null)
        throw new Exception("Non-sendable object received!");
      return response;
    }

    public void Close()
    {
      // The socket is set only for TCPSOCKET, and conn is null only for TCPSOCKET, so each type
      // closes exactly its own resource.
      if (sock != null)
        sock.Close();
      if (conn == null)
        return;
      conn.Close();
    }
  }

  // Only lets the formatter create sendable types and the plain data they carry.
  class SendableBinder : SerializationBinder
  {
    public override Type BindToType(string assemblyName, string typeName)
    {
      // Resolves the assembly-qualified name, then rejects unknown types and types that IsAllowed
      // refuses, so Deserialize fails with SerializationException before creating them.
      Type type = Type.GetType(typeName + ", " + assemblyName);
      if (type == null || !IsAllowed(type))
        throw new SerializationException("Type not allowed: " + typeName);
      return type;
    }

    /// <summary>
    /// Arrays are judged by their element type. ISendable types, primitives, enums, strings,
    /// decimal, DateTime and TimeSpan pass. Generic types pass only for the listed definitions, and
    /// only when every type argument passes too; for example Dictionary&lt;string, string&gt;,
    /// which Response carries, passes because both arguments are strings.
    /// </summary>
    private static bool IsAllowed(Type type)
    {
      if (type.IsArray)
        return IsAllowed(type.GetElementType());
      if (typeof(ISendable).IsAssignableFrom(type))
        return true;
      if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(TimeSpan))
        return true;
      if (type.IsGenericType)
      {
        Type def = type.GetGenericTypeDefinition();
        // The two comparer definitions are matched by name so the comparer that a serialized
        // Dictionary carries can also be created.
        if (def != typeof(List<>) && def != typeof(Dictionary<,>) && def != typeof(KeyValuePair<,>)
          && def.FullName != "System.Collections.Generic.GenericEqualityComparer`1"
          && def.FullName != "System.Collections.Generic.ObjectEqualityComparer`1")
          return false;
        foreach (Type arg in type.GetGenericArguments())
        {
          if (!IsAllowed(arg))
            return false;
        }
        return true;
      }
      return false;
    }
  }

  /// <summary>
  /// Shared contract for the transport wrappers. Connection calls it for Connect, Close and
  /// IsConnected, and casts to the pipe or TCP interface to reach the streams.
  /// </summary>
  interface IConnectionType
  {
    bool IsConnected();
    void Connect();
    void Close();
  }

  interface pipeConnection : IConnectionType
  {
    Stream GetWriterStream();
    Stream GetReaderStream();
  }
  interface tcpConnection : IConnectionType
  {
    Stream GetStream();
    Socket GetSocket();
  }

  // NamedPipe Server wrapper class
  class pipeServer : pipeConnection
  {
    /// <summary>
    /// Reads from the pipe with the "_server" suffix and writes to the one with "_client";
    /// pipeClient opens the same names the other way round.
    /// </summary>
    NamedPipeServerStream listen;
    NamedPipeServerStream write;
    StreamReader reader;
    StreamWriter writer;

    public bool IsConnected()
    {
      return listen.IsConnected && write.IsConnected;
    }
    public pipeServer(string name)
    {
      // Each pipe allows one instance and is opened for asynchronous use, which
      // BeginWaitForConnection in Connect relies on.
      listen = new NamedPipeServerStream(name + "_server", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
      write = new NamedPipeServerStream(name + "_client", PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
      reader = new StreamReader(listen);
      writer = new StreamWriter(write);
    }

    public void Connect()
    {
      // Returns at once and the waits finish in callbacks, so IsConnected stays false until a
      // client has opened both pipes.
      listen.BeginWaitForConnection((a) => { listen.EndWaitForConnection(a); }, null);
      write.BeginWaitForConnection((a) => { write.EndWaitForConnection(a); }, null);
    }

    /// <summary>
    /// Hands the pipe streams under the reader and writer to Connection, which uses them with the
    /// formatter directly.
    /// </summary>
    public Stream GetReaderStream() { return reader.BaseStream; }
    public Stream GetWriterStream() { return writer.BaseStream; }

    public void Close()
    {
      // Reader and writer are closed first; errors while closing the pipes are logged, not
      // rethrown.
      reader.Close();
      writer.Close();
      try
      {
        listen.Close();
        write.Close();
      }
      catch (Exception e)
      {
        Logger.WriteLine("Unable to close pipeServer sockets: " + e.Message);
      }
    }
  }
  class pipeClient : pipeConnection
  {
    NamedPipeClientStream listen;
    NamedPipeClientStream write;
    StreamReader reader;
    StreamWriter writer;
    public bool IsConnected()
    {
      return listen.IsConnected && write.IsConnected;
    }
    public pipeClient(string name)
    {
      // Opens the opposite roles to pipeServer: this client reads "_client" and writes "_server"
      // on the local machine.
      listen = new NamedPipeClientStream(".", name + "_client", PipeDirection.In);
      write = new NamedPipeClientStream(".", name + "_server", PipeDirection.Out);
      reader = new StreamReader(listen);
      writer = new StreamWriter(write);
    }
    public void Connect()
    {
      try
      {
        // Each connect waits up to 5000 milliseconds, with the write pipe opened first. A failure
        // is logged and then rethrown to the caller.
        write.Connect(5000);
        listen.Connect(5000);
      }
      catch (TimeoutException)
      {
        Logger.WriteLine("pipeClient: Connection timeout");
        throw;
      }
      catch (Exception e)
      {
        Logger.WriteLine("Unable to connect to pipe server: " + e.Message);
        throw;
      }
    }
    public Stream GetReaderStream() { return reader.BaseStream; }
    public Stream GetWriterStream() { return writer.BaseStream; }

    public void Close()
    {
      reader.Close();
      writer.Close();
      try
      {
        listen.Close();
        write.Close();
      }
      catch (Exception e)
      {
        Logger.WriteLine("Unable to close pipeClient sockets: " + e.Message);
      }
    }
  }
  class tcpServer : tcpConnection
  {
    TcpListener listen;
    Socket sock;
    public bool IsConnected() { if (sock == null) { return false; } return sock.Connected; }
    public tcpServer(IPAddress addr, int port)
    {
      // The listener starts at once, so construction throws if the port cannot be bound.
      listen = new TcpListener(addr, port);
      listen.Start();
     }
    /// <summary>
    /// Blocks until a client connects, then keeps that socket for GetStream, GetSocket and Close.
    /// </summary>
    public void Connect() { sock = listen.AcceptSocket(); }
    public Stream GetStream()
    {
      return new NetworkStream(sock);
    }
    public Socket GetSocket()
    {
      // Without a connected socket held, each call accepts a new client and does not store it.
      if (!IsConnected())
        return listen.AcceptSocket();
      return sock;
    }
    /// <summary>
    /// Also stops the listener, so no further clients can be accepted.
    /// </summary>
    public void Close() { if (sock != null) { sock.Close(); } listen.Stop(); }
  }
  class tcpClient : tcpConnection
  {
    Socket sock;
    IPAddress Addr;
    int Port;

    public bool IsConnected() { return sock.Connected; }
    public tcpClient(IPAddress addr, int port)
    {
      // An IPv4 TCP socket that stays unconnected until Connect.
      sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      Addr = addr;
      Port = port;
    }
    public void Connect()
    {
      sock.Connect(Addr, Port);
    }
    public Stream GetStream()
    {
      return new NetworkStream(sock);
    }
    public Socket GetSocket()
    {
      // Connects on first use, so the first Send through a client can open the connection.
      if (!IsConnected()) { Connect(); }
      return sock;
    }
    public void Close() { sock.Close(); }
  }
}
