using System;
using System.Net;

namespace Zalrafen.Kernel.IO
{
  public class  FtpRequestCreator : System.Net.IWebRequestCreate
  {
    static readonly System.Reflection.ConstructorInfo FtpConstructor = typeof( FtpWebRequest ).GetConstructor(
      System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public,
      null, new Type[] { typeof( Uri ) }, null );

    //*************************************************************************
    public FtpRequestCreator()
    {}
    
    //*************************************************************************
    public System.Net.WebRequest Create( Uri Url )
    {
      // Every call returns a new request for the given URI; nothing is shared between requests.
      // The framework's FTP request, made through its constructor (which the framework keeps
      // internal) because WebRequest.Create would come back to this creator.
      return (WebRequest)FtpConstructor.Invoke( new object[] { Url } );
    }
  }
}
