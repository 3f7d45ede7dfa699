/*
 * A server reply that holds a message, an error flag and string key-value pairs, serialized under
 * the "Message", "IsError" and "ValuePairs" keys. Replies are normal unless built through
 * ErrorResponse, the only shown path that sets the flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;

namespace GalbeTra.ClientServer
{
  [Serializable]
  public class Response : ISendable
  {
    private bool isError;
    private string m;

    public bool Error { get { return isError; } }
    public string Message { get { return m; } }
    private Dictionary<string, string> pairs = new Dictionary<string, string>();
    /// <summary>
    /// Returns the live dictionary, so callers can add or change pairs in place.
    /// </summary>
    public Dictionary<string, string> Values { get { return pairs; } }

    public Response(string message)
    {
      isError = false;
      m = message;
    }
    public Response(string message, Dictionary<string, string> values)
      : this(message)
    {
      // Keeps the caller's dictionary object itself; a null here replaces the empty default.
      pairs = values;
    }
    // Deserialization ctor
    public Response(SerializationInfo info, StreamingContext context)
    {
			m = info.GetString("Message");
      isError = info.GetBoolean("IsError");
      pairs = (Dictionary<string, string>)info.GetValue("ValuePairs", typeof(Dictionary<string, string>));
		}

    // Serialization function
    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue("Message", m);
      info.AddValue("IsError", isError);
      info.AddValue("ValuePairs", pairs);
    }

    public static Response ErrorResponse(string message)
    {
      // So classes can't modify the response without the server going nuts.
      Response r = new Response(message);
      // SetError is private, so this factory is the way to get a response whose Error is true.
      r.SetError();
      return r;
    }
    private void SetError() { isError = true; }
    private void UnsetError() { isError = false; m = ""; }
  }
}
