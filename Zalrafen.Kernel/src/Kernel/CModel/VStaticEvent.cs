using System.ComponentModel;

using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
    #region VStaticEvent

    /// <summary>
    /// A static event (that is an event, that 'belongs' to it's owner)
    /// </summary>
    public class VStaticEvent : VEvent
    {
        /// <summary>What the event tells of beyond its node (the scene started or ended), None for an ordinary event.</summary>
        public SpecialEventType SpecialEventType { get; set; }

        string name, tabName;
        string category;
        string description;

        /// <summary>
        /// Name of the event
        /// </summary>
        public override string Name
        {
            get { return name; }
            // The setter ignores assignments because the name is fixed at construction and only
            // changes through deserialization.
            set { }            
        }

        public override string TabName => tabName;

        /// <summary>
        /// Category
        /// </summary>
        public override string Category
        {
            get { return category; }
            // Assignments are ignored; the category is fixed at construction.
            set { }
        }

        /// <summary>
        /// Description
        /// </summary>
        public override string Description
        {
            get { return description; }
            // Assignments are ignored; the description is fixed at construction.
            set { }
        }
        
        /// <summary>
        /// Constructs a new static event
        /// </summary>
        /// <param name="bGroup">BGroup for this event</param>
        /// <param name="owner">Owner of this event</param>
        /// <param name="name">The name of this event</param>
        public VStaticEvent(BGroup bGroup, IVComponent owner, [Localizable(false)]string name) : this(bGroup, owner, name, null, null, "*")
        {
        }

        /// <summary>
        /// Constructs a new static event
        /// </summary>
        /// <param name="bGroup">BGroup for this event</param>
        /// <param name="owner">Owner of this event</param>
        /// <param name="name">The name of this event</param>
        /// <param name="category">Category</param>
        public VStaticEvent(BGroup bGroup, IVComponent owner, [Localizable(false)] string name, [Localizable(false)] string category) : this(bGroup, owner, name, category, null, "*")
        {
        }

        /// <summary>
        /// Constructs a new static event
        /// </summary>
        /// <param name="bGroup">BGroup for this event</param>
        /// <param name="owner">Owner of this event</param>
        /// <param name="name">The name of this event</param>
        /// <param name="category">Category</param>
        /// <param name="description">Description</param>
        public VStaticEvent(BGroup bGroup, IVComponent owner, [Localizable(false)] string name, [Localizable(false)] string category, string description, string tabName = "*") : base(bGroup, owner)
        {
            this.name = name;

            // A null category falls back to the default category so the property never returns
            // null from construction.
            this.category = category != null ? category : CategoryAttribute.Default.Category;
            // A null description falls back to the default description for the same reason.
            this.description = description != null ? description : DescriptionAttribute.Default.Description;
            this.tabName = tabName;
        }


        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 2 added the tab name; the write order below must match the read order in
            // Deserialize.
            serializer.WriteVersion(2, Zalrafen6.V6_06, "VStaticEvent", false);

            serializer.Write(name);
            serializer.Write(category);
            serializer.Write(description);
            serializer.Write(tabName);
            
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            var v = deserializer.ReadVersion(2);
            
            name = deserializer.ReadString();
            category = deserializer.ReadString();
            description = deserializer.ReadString();
            // Streams written before version 2 carry no tab name, so "*" is used as it is for the
            // shorter constructors.
            tabName = "*";
            if(v >= 2)
            {
                // A null tab name read from the stream is also mapped to "*".
                tabName = deserializer.ReadString() ?? "*";
            }
        }
    }

    #endregion


    /// <summary>The events that tell of the scene itself rather than of their node.</summary>
    public enum SpecialEventType
    {
        None,
        SceneActivated,
        SceneDeactivated,
    }
}
