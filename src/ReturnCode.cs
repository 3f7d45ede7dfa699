/*
 * An immutable pair of a success flag and a message, returned by the IniFile setters.
 */
namespace GalbeTra
{
  public class ReturnCode
  {
    private string msg;
    private bool success;
    public string Message { get { return msg; } }
    public bool Success { get { return success; } }
    public ReturnCode(bool Success, string Message)
    {
      msg = Message;
      success = Success;
    }
  }
}
