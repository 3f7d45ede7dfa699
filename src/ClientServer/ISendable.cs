using System.Runtime.Serialization;

namespace GalbeTra.ClientServer
{
  public interface ISendable
  {
    void GetObjectData(SerializationInfo info, StreamingContext context);
  }
}
