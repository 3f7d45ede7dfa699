/*
 * Marks the types that Connection sends and that SendableBinder lets the formatter create.
 */
using System.Runtime.Serialization;

namespace GalbeTra.ClientServer
{
  public interface ISendable : ISerializable
  {
    new void GetObjectData(SerializationInfo info, StreamingContext context);
  }
}
