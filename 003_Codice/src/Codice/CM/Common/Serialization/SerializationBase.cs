using System.Runtime.Serialization;

using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Base for types that write themselves to and read themselves from the Plastic binary streams.
    /// </summary>
    public abstract class SerializationBase
    {
        protected SerializationBase()
        {
        }

        protected SerializationBase(SerializationInfo info, StreamingContext context)
        {
        }

        /// <summary>
        /// Serialize the object to the given writer.
        /// </summary>
        /// <param name="writer">Output to which the object will be serialized.</param>
        public abstract void Serialize(PlasticBinaryWriter writer);

        /// <summary>
        /// Deserialize the object from the given reader.
        /// </summary>
        /// <param name="reader">Input from which the object will be deserialized.</param>
        public abstract void Deserialize(PlasticBinaryReader reader);

        /// <summary>
        /// Shared by every subclass so all timings go to the one "Serialization" logger.
        /// </summary>
        protected bool mbSerializeOnSink = true;

        protected static readonly ILog mLog = LogManager.GetLogger("Serialization");
    }
}
