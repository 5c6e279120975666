using RenroRix.PlanaryInterface.Model;

namespace RenroRix.PlanaryInterface.Model.Common
{
    /// <summary>
    /// Generic Message type for maiing client-server requests
    /// </summary>
    public class ExternalMessage
    {
        /// <summary>
        /// Tells the receiver which payload type to expect.
        /// </summary>
        public ExternalMessageType MessageType { get; set; }

        /// <summary>
        /// Typed as object, so the receiver must interpret it according to MessageType.
        /// </summary>
        public object Payload { get; set; }

        /// <summary>
        /// Parameterless constructor used when the message is deserialised.
        /// </summary>
        public ExternalMessage()
        {

        }

        /// <summary>
        /// Constructor with parameters
        /// </summary>
        /// <param name="type"></param>
        /// <param name="payload"></param>
        public ExternalMessage(ExternalMessageType type, object payload)
        {
            this.MessageType = type;
            this.Payload = payload;
        }
    }
}
