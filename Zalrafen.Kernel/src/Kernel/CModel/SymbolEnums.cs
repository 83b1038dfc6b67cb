namespace Zalrafen.Kernel.Remoting.Description
{
    /// <summary>What a symbol names: a property read or written, a method or an event.</summary>
    public enum SymbolType
    {
        Reader,
        Writer,
        Method,
        Event,
    }

    /// <summary>How far a reading symbol is seen; the values are Symbol's own scopes.</summary>
    public enum SymbolReaderScope
    {
        Local = 0,
        CloseBy = 10,
        Global = 20,
    }

    /// <summary>How far a writing symbol is seen; the values are Symbol's own scopes.</summary>
    public enum SymbolWriterScope
    {
        Local = 0,
        CloseBy = 10,
        Global = 20,
    }
}
