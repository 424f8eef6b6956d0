using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

/// <summary>
/// Saves hold System.Type values (JobType). The runtime's BinaryFormatter does not write a Type, so the save
/// formatter writes each one as its assembly-qualified name, which reads back as the Type.
/// </summary>
public sealed class TypeSerializationSurrogate : ISerializationSurrogate
{
    public static BinaryFormatter CreateFormatter()
    {
        var selector = new SurrogateSelector();
        selector.AddSurrogate(typeof(Type).GetType(), new StreamingContext(StreamingContextStates.All), new TypeSerializationSurrogate());
        return new BinaryFormatter { SurrogateSelector = selector };
    }

    public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
    {
        info.SetType(typeof(TypeName));
        info.AddValue("name", ((Type)obj).AssemblyQualifiedName);
    }

    public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
    {
        throw new NotSupportedException();
    }

    [Serializable]
    private sealed class TypeName : IObjectReference, ISerializable
    {
        private readonly string m_name;

        private TypeName(SerializationInfo info, StreamingContext context)
        {
            m_name = info.GetString("name");
        }

        public object GetRealObject(StreamingContext context)
        {
            return Type.GetType(m_name);
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("name", m_name);
        }
    }
}
