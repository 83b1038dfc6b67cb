// Stand-in for ChromiumFX's remote layer (Chromium.Remote, Chromium.Remote.Event, Chromium.WebBrowser):
// the V8 objects of a render process and the event that announces one. No render process is ever
// started by the stand-in, so nothing raises these events; the V8 values made here only hold their value.
using System;
using Chromium.Remote.Event;

namespace Chromium.Remote
{
    public class CfrBaseLibrary : IDisposable
    {
        public virtual void Dispose() { }
    }

    public class CfrFrame : CfrBaseLibrary
    {
        public long Identifier { get; set; }
    }

    public class CfrBrowser : CfrBaseLibrary
    {
        public int Identifier { get; set; }
    }

    public class CfrV8Context : CfrBaseLibrary
    {
        [ThreadStatic] static CfrV8Context current;

        public CfrV8Value Global { get; } = CfrV8Value.CreateObject(null, null);
        public CfrFrame Frame { get; set; }

        public static CfrV8Context GetCurrentContext() => current;
        public bool Enter() { current = this; return true; }
        /// <summary>
        /// Exit only clears the current context, so after entering one context inside another and
        /// exiting the inner one, none is current here, where V8 returns to the outer context.
        /// </summary>
        public bool Exit() { if (current == this) current = null; return true; }
    }

    /// <summary>A V8 value: holds a number, flag, string, object or function.</summary>
    public class CfrV8Value : CfrBaseLibrary
    {
        object value;

        public static CfrV8Value CreateInt(int v) => new CfrV8Value { value = v };
        public static CfrV8Value CreateBool(bool v) => new CfrV8Value { value = v };
        public static CfrV8Value CreateDouble(double v) => new CfrV8Value { value = v };
        public static CfrV8Value CreateString(string v) => new CfrV8Value { value = v };
        /// <summary>
        /// The accessor is ignored; only the interceptor is kept.
        /// </summary>
        public static CfrV8Value CreateObject(CfrV8Accessor accessor, CfrV8Interceptor interceptor) => new CfrV8Value { Interceptor = interceptor };
        public static CfrV8Value CreateFunction(string name, CfrV8Handler handler) => new CfrV8Value { value = name, Handler = handler };

        public CfrV8Interceptor Interceptor { get; private set; }
        public CfrV8Handler Handler { get; private set; }

        public bool IsInt => value is int;
        public int IntValue => value is int i ? i : value is double d ? (int)d : 0;
        public bool BoolValue => value is bool b && b;
        public double DoubleValue => value is double d ? d : value is int i ? i : 0;
        public string StringValue => value as string;

        /// <summary>
        /// Stores nothing and always returns true, so Global never holds what is set on it;
        /// ChromiumFX sets the property on the render process's object.
        /// </summary>
        public bool SetValue(string key, CfrV8Value v, CfxV8PropertyAttribute attribute) => true;
    }

    public class CfrV8Accessor : CfrBaseLibrary { }

    public class CfrV8Handler : CfrBaseLibrary
    {
        public event EventHandler<CfrV8HandlerExecuteEventArgs> Execute;
    }

    public class CfrV8Interceptor : CfrBaseLibrary
    {
        public event EventHandler<CfrGetByNameEventArgs> GetByName;
        public event EventHandler<CfrSetByNameEventArgs> SetByName;
    }

    public class CfrRenderProcessHandler : CfrBaseLibrary
    {
        public event EventHandler<CfrOnContextCreatedEventArgs> OnContextCreated;
        public event EventHandler<CfrOnContextReleasedEventArgs> OnContextReleased;
    }
}

namespace Chromium.Remote.Event
{
    public class CfrEventArgs : EventArgs { }

    public class CfrReturnEventArgs<T> : CfrEventArgs
    {
        public T ReturnValue { get; private set; }
        public void SetReturnValue(T value) { ReturnValue = value; }
    }

    public class CfrOnContextCreatedEventArgs : CfrEventArgs
    {
        public CfrBrowser Browser { get; set; }
        public CfrV8Context Context { get; set; }
    }

    public class CfrOnContextReleasedEventArgs : CfrEventArgs
    {
        public CfrBrowser Browser { get; set; }
        public CfrV8Context Context { get; set; }
    }

    public class CfrGetByNameEventArgs : CfrReturnEventArgs<bool>
    {
        public string Name { get; set; }
        public CfrV8Value Retval { get; set; }
    }

    public class CfrSetByNameEventArgs : CfrReturnEventArgs<bool>
    {
        public string Name { get; set; }
        public CfrV8Value Value { get; set; }
    }

    public class CfrV8HandlerExecuteEventArgs : CfrReturnEventArgs<bool>
    {
        public string Name { get; set; }
        public CfrV8Value[] Arguments { get; set; } = new CfrV8Value[0];
    }
}

namespace Chromium.WebBrowser.Event
{
    public class RemoteProcessCreatedEventArgs : EventArgs
    {
        public Chromium.Remote.CfrRenderProcessHandler RenderProcessHandler { get; } = new Chromium.Remote.CfrRenderProcessHandler();
    }

    public delegate void RemoteProcessCreatedEventHandler(RemoteProcessCreatedEventArgs e);
}

namespace Chromium.WebBrowser
{
    /// <summary>The browser control's static side: the event raised when a render process starts (never, here).</summary>
    public class ChromiumWebBrowser : System.Windows.Forms.Control
    {
        public static event Chromium.WebBrowser.Event.RemoteProcessCreatedEventHandler RemoteProcessCreated;
    }
}
