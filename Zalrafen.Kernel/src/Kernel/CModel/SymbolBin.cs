/*
 * Holds an ordered list of symbols for a container or, when built from a site alone, for a site;
 * isSiteBin records which by checking whether a container is set. Add and Remove wrap their change
 * in BeginUpdate and EndUpdate, so Update runs once when the outermost update closes.
 * Serialization writes the list as an array, and the live list is rebuilt only in
 * OnDeserialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;


namespace Zalrafen.Kernel.CModel
{
    public class SymbolBin : IVSerializable, IDeserializationCallback
    {
        IVContainer container;
        VSite site;
        List<Symbol> list;
        bool isSiteBin;
        int updating = 0;

        public SymbolBin(IVContainer container) : this(container, container.Site) { }
        public SymbolBin(VSite site) : this(null, site) { }

        SymbolBin(IVContainer container, VSite site)
        {
            this.container = container;
            this.site = site;
            this.isSiteBin = (this.container == null);

            this.list = new List<Symbol>();
        }

        public int Count { get { return list.Count; } }
        public void Add(Symbol symbol)
        {
            BeginUpdate();
            try
            {
                this.list.Add(symbol);
            }
            finally { EndUpdate(); }
        }

        public void Remove(Symbol symbol)
        {
            BeginUpdate();
            try
            {
                list.Remove(symbol);
            }
            finally { EndUpdate(); }

        }

        /// <summary>
        /// Calls nest: after two BeginUpdate calls the first EndUpdate brings the count to 1, and
        /// only the second reaches 0 and runs Update.
        /// </summary>
        public void BeginUpdate() { ++updating; }
        public void EndUpdate() { if (--updating == 0) Update(); }

        private void Update()
        {
        }

        void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
        {
            serializer.WriteVersion(1);

            serializer.Write(container);
            serializer.Write(site);
            // An empty list is written as null; OnDeserialization turns null back into an empty
            // list.
            serializer.Write(list.Count > 0 ? list.ToArray() : null);
        }

        private Symbol[] _list;
        void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(1);

            container = (IVContainer)deserializer.ReadObject();
            site = (VSite)deserializer.ReadObject();
            _list = (Symbol[])deserializer.ReadObject();
        }
        /// <summary>
        /// Runs after the whole graph has been read, copying the held array into a fresh list,
        /// dropping the temporary array and recomputing isSiteBin from the restored container.
        /// </summary>
        void IDeserializationCallback.OnDeserialization(object sender) {
            if (_list == null) list = new List<Symbol>();
            else list = new List<Symbol>(_list);
            _list = null;
            isSiteBin = (this.container == null);
        }
    }
}
