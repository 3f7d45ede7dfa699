using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using GalbeTra.ClientServer;
using Xunit;

// Logger is one instance for the process and IniFile works in the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalbeTra.Tests;

public class ConnectionTests
{
  static int FreePort()
  {
    var l = new TcpListener(IPAddress.Loopback, 0);
    l.Start();
    int port = ((IPEndPoint)l.LocalEndpoint).Port;
    l.Stop();
    return port;
  }

  [Fact]
  public async Task TcpServerAnswersAClientCommandAndClosesItsSocket()
  {
    int port = FreePort();
    Connection listener = Connection.NewTcpServerConnection("127.0.0.1", port);
    Task server = Task.Run(() =>
    {
      Connection perClient = listener.Connect();
      Command cmd = (Command)perClient.Receive();
      var values = new Dictionary<string, string> { { "first", cmd.Args[0] } };
      perClient.SendAndClose(new Response(cmd.Name + " done", values));
    });

    // An argument larger than a socket's receive buffer comes in several reads, both ways.
    string large = new string('a', 1 << 20);
    Connection client = Connection.NewTcpClientConnection("127.0.0.1", port).Connect();
    client.Send(new Command("echo", new[] { large, "b" }));
    Task<ISendable> reply = Task.Run(() => client.Receive());
    await server.WaitAsync(TimeSpan.FromSeconds(5));
    Response answer = (Response)await reply.WaitAsync(TimeSpan.FromSeconds(5));
    Assert.False(answer.Error);
    Assert.Equal("echo done", answer.Message);
    Assert.Equal(large, answer.Values["first"]);

    // The server's SendAndClose ends the connection, so a further Receive fails at once.
    Task next = Task.Run(() => client.Receive());
    Assert.Same(next, await Task.WhenAny(next, Task.Delay(5000)));
    Assert.True(next.IsFaulted);
    client.Close();

    // Closing the listener frees its port.
    listener.Close();
    new TcpListener(IPAddress.Loopback, port).Start();
  }

  [Fact]
  public async Task PipeCarriesACommandAndAnErrorResponseWithValues()
  {
    string name = "galbetra_" + Guid.NewGuid().ToString("N");
    Connection server = Connection.NewPipeServerConnection(name).Connect();
    Task<ISendable> client = Task.Run(() =>
    {
      Connection c = Connection.NewPipeClientConnection(name).Connect();
      c.Send(new Command("status", new[] { "x" }));
      ISendable r = c.Receive();
      c.Close();
      return r;
    });

    Assert.True(SpinWait.SpinUntil(() => server.IsConnected, 5000));
    Command cmd = (Command)server.Receive();
    Response err = Response.ErrorResponse("unknown " + cmd.Name);
    err.Values["arg"] = cmd.Args[0];
    server.SendAndClose(err);

    Response answer = (Response)await client.WaitAsync(TimeSpan.FromSeconds(5));
    Assert.True(answer.Error);
    Assert.Equal("unknown status", answer.Message);
    Assert.Equal("x", answer.Values["arg"]);
  }

  [Fact]
  public void PipeClientWithNoServerTimesOut()
  {
    Connection client = Connection.NewPipeClientConnection("galbetra_" + Guid.NewGuid().ToString("N"));
    Assert.Throws<TimeoutException>(() => client.Connect());
  }

  // Sends obj, serialized as the library would, from a plain socket to a server's per-client connection.
  static Exception ReceiveRaw(object obj)
  {
    int port = FreePort();
    Connection listener = Connection.NewTcpServerConnection("127.0.0.1", port);
    using (var raw = new TcpClient("127.0.0.1", port))
    {
      var stream = new MemoryStream();
      new BinaryFormatter().Serialize(stream, obj);
      raw.GetStream().Write(stream.ToArray());
      Connection perClient = listener.Connect();
      Exception e = Record.Exception(() => perClient.Receive());
      perClient.Close();
      return e;
    }
  }

  [Fact]
  public void ReceiveRefusesWhatIsNotSendable()
  {
    // The binder refuses a type that is neither sendable nor plain data.
    Exception refused = ReceiveRaw(new System.Collections.Hashtable { { "k", "v" } });
    Assert.IsType<SerializationException>(refused);
    Assert.StartsWith("Type not allowed", refused.Message);

    // A plain string passes the binder, but is not ISendable.
    Exception notSendable = ReceiveRaw("hello");
    Assert.Equal("Non-sendable object received!", notSendable.Message);
  }
}
