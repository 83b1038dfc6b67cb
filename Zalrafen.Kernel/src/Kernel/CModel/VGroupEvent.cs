/*
 * An event bound to a PropertyGroup, whose category is the group's path and whose name is that
 * path followed by the stored name. The Category, Name and Description setters ignore their
 * values. Serialization writes the group, name and tab name under version 2, and reading version 1
 * data skips the tab name.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.CModel
{
    public class VGroupEvent : VEvent
    {
        public PropertyGroup PropertyGroup { get { return propertyGroup; } }
        public override string Category
        {
            get
            {
                // The path is computed once and cached, so a later change to the group's path is
                // not picked up.
                if (groupCategory == null)
                    groupCategory = propertyGroup.GetGroupsPath();

                return groupCategory;
            }
            set
            {
            }
        }
        public override string Name 
        {
            get 
            {
                // Joined with no separator: category "Look" and name "Color" give "LookColor".
                return Category + name;
            }
            set
            {
            }
        }

        public override string TabName
        {
            get
            {
                return tabName ?? "*";
            }
        }

        public override string Description
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        private PropertyGroup propertyGroup;
        private string groupCategory;
        private string name;
        private string tabName;

        /// <summary>
        /// propertyGroup must be non-null, because its Component is read for the base call before
        /// the body runs.
        /// </summary>
        public VGroupEvent(PropertyGroup propertyGroup, [Localizable(false)]string name, string tabName = "*") : base (CModel.BGroup.PG, propertyGroup.Component)
        {
            this.propertyGroup = propertyGroup;
            this.name = name;
            this.tabName = tabName;
        }

        protected override void Serialize(IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 2 is the format that adds the tab name.
            serializer.WriteVersion(2, IO.Zalrafen6.V6_06, "VGroupEvent", false);

            serializer.Write(this.propertyGroup);
            serializer.Write(this.name);
            serializer.Write(tabName);
        }

        protected override void Deserialize(IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            var version = deserializer.ReadVersion(2);

            this.propertyGroup = (PropertyGroup)deserializer.ReadObject();
            this.name = deserializer.ReadString();

            // Version 1 streams carry no tab name, so tabName is left as it was, and TabName falls
            // back to "*" while it is null.
            if (version >= 2)
                tabName = deserializer.ReadString();            
        }     
    }    
}
