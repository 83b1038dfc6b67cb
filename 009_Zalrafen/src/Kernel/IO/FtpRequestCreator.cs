using System;
using System.Net;

namespace Zalrafen.Kernel.IO
{
  public class  FtpRequestCreator : System.Net.IWebRequestCreate
  {
    //*************************************************************************
    public FtpRequestCreator()
    {}
    
    //*************************************************************************
    public System.Net.WebRequest Create( Uri Url )
    {
      // Every call returns a new request for the given URI; nothing is shared between requests.
      return new FtpWebRequest( Url );
    }
  }
}
