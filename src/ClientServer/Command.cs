/*
 * A named command with an ordered list of string arguments that travels between client and server.
 * The public constructors build it locally, and the serialization constructor and GetObjectData
 * write and rebuild it under the "Name" and "Args" keys so the formatter can carry it.
 */
using System;
using System.Collections.Generic;

using System.Runtime.Serialization;

namespace GalbeTra.ClientServer
{
  [Serializable]
  public class Command : ISendable
  {
    private string n;
    private List<string> arglist;

    public string Name { get { return n; } }
    /// <summary>
    /// Returns a fresh array each call, so changing it does not change the stored arguments; use
    /// AddArgument to append.
    /// </summary>
    public string[] Args { get { return arglist.ToArray(); } }

    public Command(string name)
    {
      n = name;
      arglist = new List<string>();
    }

    public Command(string name, string[] args)
    {
      n = name;
      arglist = new List<string>();
      // A null args array leaves the argument list empty.
      if (args != null)
        arglist.AddRange(args);
    }

    // Deserialization ctor
    public Command(SerializationInfo info, StreamingContext context)
    {
      n = (string)info.GetValue("Name", typeof(string));
      string[] a = (string[])info.GetValue("Args", typeof(string[]));
      arglist = new List<string>();
      arglist.AddRange(a);
    }

		// Serialization function
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("Name", n);
			info.AddValue("Args", arglist.ToArray());
      info.AddValue("ReturnList", arglist.ToArray());
    }

    public void AddArgument(string arg)
    {
      arglist.Add(arg);
    }

    public override string ToString()
    {
      return "Command: \"" + n + "\" Args: [\"" + string.Join("\", \"", arglist) + "\"]";
    }
	}
}
