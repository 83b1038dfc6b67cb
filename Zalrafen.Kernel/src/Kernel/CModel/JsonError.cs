/*
 * Error reply shape for the remoting JSON API: a numeric code, a server error enum, message text,
 * details and the request ID, serialized in the declared member order.
 */
using System.Xml.Serialization;
using System.Runtime.Serialization;
using Zalrafen.Remoting4;

namespace Zalrafen.Kernel.CModel
{
    [DataContract]
    public class JsonError
    {
        [DataMember(Order = 1)]
        public int ErrorCode;
        [DataMember(Order = 2)]
        public ServerErrorCode Error;
        [DataMember(Order = 3)]
        public string Message;
        [DataMember(Order = 4)]
        public string Details;
        [DataMember(Order = 5)]
        public int RequestID;
    }
}
