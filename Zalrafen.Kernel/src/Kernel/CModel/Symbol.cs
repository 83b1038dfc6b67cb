/*
 * Describes one named binding point in the model: a property reader or writer, a method, or an
 * event, each with a scope level. Each constructor checks the name with CheckSymbolName in
 * throwing mode and fixes the kind from which constructor was called, so only the member matching
 * that kind is assigned. CouldBind decides whether a value or call can flow from one symbol to
 * another. The serialized form stores the kind first so Deserialize knows which member object to
 * read back.
 */
using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Remoting.Description;

namespace Zalrafen.Kernel.CModel
{
    public sealed class Symbol : IVSerializable
    {
        string name;
        SymbolType symbolType;
        SymbolScope symbolScope;
        VProperty vProperty;
        VMethod vMethod;
        VEvent vEvent;

        public String Name { get { return name; } }
        public VProperty VProperty { get { return vProperty; } }
        public VMethod VMethod { get { return vMethod; } }
        public VEvent VEvent { get { return vEvent; } }

        public SymbolType SymbolType { get { return symbolType; } }
        /// <summary>
        /// Each kind falls into two groups: Reader and Method are readers and Writer and Event are
        /// writers, while Reader and Writer are properties and Event and Method are event-methods;
        /// CouldBind combines these groups.
        /// </summary>
        public Boolean IsReader { get { return symbolType == SymbolType.Reader || symbolType == SymbolType.Method; } }
        public Boolean IsWriter { get { return symbolType == SymbolType.Writer || symbolType == SymbolType.Event; } }
        public Boolean IsProperty { get { return symbolType == SymbolType.Writer || symbolType == SymbolType.Reader; } }
        public Boolean IsEventMethod { get { return symbolType == SymbolType.Event || symbolType == SymbolType.Method; } }

        public Boolean IsLocal { get { return symbolScope == SymbolScope.Local; } }
        public Boolean IsLocalOrBelow { get { return symbolScope == SymbolScope.CloseBy; } }
        public Boolean IsLocalOrAbove { get { return symbolScope == SymbolScope.CloseBy; } }
        public Boolean IsGlobal { get { return symbolScope == SymbolScope.Global; } }

        /// <summary>
        /// The constructors cast SymbolReaderScope and SymbolWriterScope onto this enum by
        /// underlying value, so a scope only matches Local, CloseBy or Global when its number is 0,
        /// 10 or 20; any other number is kept as is and makes every Is* scope test false.
        /// </summary>
        enum SymbolScope
        {
            Local = 0,
            CloseBy = 10,
            Global = 20,
        }

        public Symbol(string name, SymbolReaderScope scope, VProperty vProperty)
        {
            // Passing true makes an invalid name throw ArgumentException instead of returning
            // null, so no symbol is built with a bad name.
            this.name = CheckSymbolName(name, true);
            this.vProperty = vProperty;
            this.symbolType = SymbolType.Reader;
            this.symbolScope = (SymbolScope)scope;
        }

        public Symbol(string name, SymbolWriterScope scope, VProperty vProperty)
        {
            this.name = CheckSymbolName(name, true);
            this.vProperty = vProperty;
            this.symbolType = SymbolType.Writer;
            this.symbolScope = (SymbolScope)scope;
        }

        /// <summary>
        /// A method symbol takes a reader scope and an event symbol takes a writer scope, matching
        /// their place in the reader and writer groups.
        /// </summary>
        public Symbol(string name, SymbolReaderScope scope, VMethod vMethod)
        {
            this.name = CheckSymbolName(name, true);
            this.vMethod = vMethod;
            this.symbolType = SymbolType.Method;
            this.symbolScope = (SymbolScope)scope;
        }

        public Symbol(string name, SymbolWriterScope scope, VEvent vEvent)
        {
            this.name = CheckSymbolName(name, true);
            this.vEvent = vEvent;
            this.symbolType = SymbolType.Event;
            this.symbolScope = (SymbolScope)scope;
        }

        void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
        {
            // Written as version 2: type byte, scope byte, then only the member that matches the
            // type, then the name (added in version 2). Deserialize reads in this same order.
            serializer.WriteVersion(2);

            serializer.Write((byte)symbolType);
            serializer.Write((byte)symbolScope);
            switch (symbolType)
            {
                case SymbolType.Reader:
                case SymbolType.Writer: serializer.Write(vProperty); break;
                case SymbolType.Event: serializer.Write(vEvent); break;
                case SymbolType.Method: serializer.Write(vMethod); break;
            }
            serializer.Write(name);
        }

        void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            byte version = deserializer.ReadVersion(2);

            // The type byte has to be read before the switch, since it alone says whether a
            // property, event or method object follows; a version-1 stream leaves name null, and a
            // name read here is not passed through CheckSymbolName.
            symbolType = (SymbolType)deserializer.ReadByte();
            symbolScope = (SymbolScope)deserializer.ReadByte();

            switch (symbolType)
            {
                case SymbolType.Reader:
                case SymbolType.Writer: vProperty = (VProperty)deserializer.ReadObject(); break;
                case SymbolType.Event: vEvent = (VEvent)deserializer.ReadObject(); break;
                case SymbolType.Method: vMethod = (VMethod)deserializer.ReadObject(); break;
            }
            // Streams written before version 2 carry no name.
            if (version >= 2) name = deserializer.ReadString();
        }

        public bool CouldBindTo(Symbol to) { return CouldBind(this, to); }
        public bool CouldBindFrom(Symbol from) { return CouldBind(from, this); }

        /// <summary>
        /// A binding needs a reader-side source and a writer-side target: from must be Reader or
        /// Method and to must be Writer or Event. Reader to Writer defers to the target property's
        /// CouldBindTo with the source property, Method to Event is always allowed, and the crossed
        /// pairs Reader to Event and Method to Writer, like any null argument, give false.
        /// </summary>
        public static bool CouldBind(Symbol from, Symbol to)
        {
            if (from == null || to == null) return false;
            if (from.IsWriter || to.IsReader) return false;

            if (from.IsProperty && to.IsProperty)
            {
                return to.vProperty.CouldBindTo(from.vProperty);
            }

            if (from.IsEventMethod && to.IsEventMethod)
            {
                return true;
            }

            return false;
        }

        public static string CheckSymbolName(string name) { return CheckSymbolName(name, false); }
        /// <summary>
        /// Checks run in order and the first failure wins, throwing when throwOnError is set and
        /// otherwise returning null; a valid name comes back unchanged. For example "_pos2" passes,
        /// " pos" fails the trim test, "2pos" fails the first-character test, and "po s" passes the
        /// trim test but fails in the loop at index 2.
        /// </summary>
        public static string CheckSymbolName(string name, Boolean throwOnError)
        {
            if (name == null || name == "")
            {
                if (throwOnError) throw new ArgumentException("empty symbol name invalid");
                return null;
            }

            if (name.Trim() != name)
            {
                if (throwOnError) throw new ArgumentException("spaces are not allowed in symbol names");
                return null;
            }

            if (!Char.IsLetter(name, 0) && name[0] != '_')
            {
                if (throwOnError) throw new ArgumentException("first character of an symbol name must be a letter");
                return null;
            }

            for (int i = 1; i < name.Length; ++i)
            {
                if (!Char.IsLetterOrDigit(name, i) && name[i] != '_')
                {
                    if (throwOnError) throw new ArgumentException("invalid character in symbol name");
                    return null;
                }
            }

            return name;

        }
    }
}
