// Sends a command to a server of its own, over TCP or a named pipe:
//   dotnet run --project example -- tcp|pipe NAME [ARG...]
// Address, port and pipe name come from conf/example.ini, else from the defaults below.
using GalbeTra;
using GalbeTra.ClientServer;

var defaults = new Dictionary<string, string> { { "address", "127.0.0.1" }, { "port", "5050" }, { "pipe", "galbetra_example" } };
var settings = new IniFile("example.ini", defaults);
string address = settings.Get("", "address");
int port = settings.GetInteger("", "port");
string pipe = settings.Get("", "pipe");

bool overPipe = args.Length > 0 && args[0] == "pipe";
var command = new Command(args.Length > 1 ? args[1] : "hello", args.Skip(2).ToArray());

Thread server;
Connection client;
if (overPipe)
{
  Connection listener = Connection.NewPipeServerConnection(pipe).Connect();
  server = new Thread(() => { SpinWait.SpinUntil(() => listener.IsConnected); Answer(listener); });
  server.Start();
  client = Connection.NewPipeClientConnection(pipe).Connect();
}
else
{
  Connection listener = Connection.NewTcpServerConnection(address, port);
  server = new Thread(() => Answer(listener.Connect()));
  server.Start();
  client = Connection.NewTcpClientConnection(address, port).Connect();
}

client.Send(command);
var answer = (Response)client.Receive();
client.Close();
server.Join();
Console.WriteLine("Answer: " + answer.Message + (answer.Error ? " (error)" : ""));
foreach (var pair in answer.Values)
  Console.WriteLine("  " + pair.Key + " = " + pair.Value);

// The server's side: log the command and answer with its arguments as values.
static void Answer(Connection connection)
{
  var received = (Command)connection.Receive();
  Logger.WriteLine("Server received " + received);
  var values = new Dictionary<string, string>();
  for (int i = 0; i < received.Args.Length; i++)
    values["arg" + i] = received.Args[i];
  connection.SendAndClose(new Response("done " + received.Name, values));
}
