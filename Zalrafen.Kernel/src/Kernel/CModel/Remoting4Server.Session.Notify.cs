using Zalrafen.Remoting4;

namespace Zalrafen.Kernel.CModel
{
    public partial class Remoting4Server
    {
        internal partial class Session
        {
            /// <summary>Tells the client that its request could not be taken, and logs it.</summary>
            void Notify(Request request, string message)
            {
                VLog.Warning("Remoting4", string.Format("{0}: {1}", request.Address, message), VPopup.Never);
                AddResponse(new ErrorResponse(request.ID, ServerErrorCode.RequestError, message));
            }
        }
    }
}
