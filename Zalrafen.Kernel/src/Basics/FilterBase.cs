namespace Zalrafen.Basics
{
    using System.Runtime.Serialization;
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.IO;

    /// <summary>
    ///   Abstract class for any Post Filter (e.g. FisheyeFilter or CrossfadeFilter)
    /// </summary>
    [MetaData]
    public abstract class FilterBase : VSingleLinkable
    {

        /// <summary>
        ///   Gets a value indicating whether CanChangeName.
        /// </summary>
        public override bool CanChangeName
        {

            // The fixed name in Name relies on this staying false.
            get { return false; }

        }

        /// <summary>
        ///   Gets or sets Name
        /// </summary>
        public override string Name
        {

            get { return "Filter"; }
            // Assignments are ignored, so every filter keeps the fixed name "Filter" whatever name
            // the constructor received.
            set { }

        }

        /// <summary>
        ///   Initializes a new instance of the <see cref="FilterBase"/> class. Constructor
        /// </summary>
        /// <param name="site">
        ///   Reference to the site.
        /// </param>
        /// <param name="name">
        ///   Name of the object.
        /// </param>
        public FilterBase(VSite site, string name) : base(site, name)
        {
        }

        /// <summary>
        /// Serialize
        /// </summary>
        /// <param name="serializer">
        /// The serializer.
        /// </param>
        /// <param name="context">
        /// The context.
        /// </param>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            // The base data goes first and this filter's version follows it. Derived filters write
            // their own fields after this call, so the version stays ahead of them.
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
        }

        /// <summary>
        /// Deserialize
        /// </summary>
        /// <param name="deserializer">
        /// The deserializer.
        /// </param>
        /// <param name="context">
        /// The context.
        /// </param>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Must mirror Serialize: the base class reads its data first, then the version written
            // after it. Changing the order on either side misaligns the stream for every saved
            // filter.
            deserializer.ReadVersion(1);
        }

    }

}
