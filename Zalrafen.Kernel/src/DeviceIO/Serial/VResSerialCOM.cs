/*
 * Wraps one serial port as a managed resource. Validity and liveness depend only on whether a port
 * is held. SetPort releases the current port, stores the new one and increments generation. The
 * constructor and later replacements both go through it.
 */
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.DeviceIO.Serial
{
	/// <summary>
	/// Resource for a single serial port
	/// </summary>
	public class VResSerialCOM : VResource
	{
    System.IO.Ports.SerialPort port;
    public override bool IsValid { get { return port != null; } }
    public override bool IsAlive { get { return port != null; } }
    public override object Value { get { return port; } }

    public override ResourceInfo ResourceInformation => new ResourceInfo(ResourceCategories.Data, (ParameterSet as IResourcePSName)?.GetResourcePSName());
    public override ResourceMemoryLoad ResourceMemoryUse
    {
      get
      {
        if (port == null)
          return ResourceMemoryLoad.None;

        // Estimate is the two buffer sizes plus 50, for example 4096 + 2048 + 50 = 6194. unchecked
        // lets the cast wrap instead of throwing.
        var sum = unchecked((uint)(port.ReadBufferSize + port.WriteBufferSize + 50));
        return new ResourceMemoryLoad(new MemoryUsage(sum, true), MemoryUsage.None);
      }
    }

    public System.IO.Ports.SerialPort Port
    {
      get
      {
        return port;
      }
    }

    public void SetPort(System.IO.Ports.SerialPort port)
    {
      // Releases any previously held port before the new one is stored.
      DisposeResource();
      this.port = port;
      generation ++;
    }

    public VResSerialCOM(VResourceManager manager, System.IO.Ports.SerialPort port)
        : base(manager, null)
    {
      SetPort(port);
    }

    protected override void DisposeResourceInternal()
    {
      if (port != null)
      {
        // Errors from Dispose are ignored, and the field is cleared regardless, so IsValid and
        // IsAlive report false afterwards.
        try { port.Dispose(); }
        catch { }
        port = null;
      }
      base.DisposeResourceInternal();
    }

  }


}
