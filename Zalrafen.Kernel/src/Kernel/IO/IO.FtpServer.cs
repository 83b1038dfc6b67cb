/*
 * Numbers FTP command kinds 1 to 4: control, data receive, data send and unsupported.
 */
using System.Net.Sockets;

using Zalrafen.Kernel.Tools;

namespace Zalrafen.Kernel.IO
{
  #region FTP Support

  public enum FtpCommandType
  {
    FtpControlCommand = 1,
    FtpDataReceiveCommand = 2,
    FtpDataSendCommand = 3,
    FtpCommandNotSupported = 4
  }

  #endregion
}
