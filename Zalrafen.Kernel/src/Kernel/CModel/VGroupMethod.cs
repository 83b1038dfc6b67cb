/*
 * Models a method entry that belongs to a PropertyGroup. Its full name is the group's path plus a
 * local name, and calling it forwards to the group. The setters for Category, Name, Description
 * and Image ignore their values, so these come only from the group, the local name and
 * ImageResourceName. Serialization writes the group, the name, the image resource name, the Group
 * number and the tab name under format version 2. A subclass runs a reflected handler on the group
 * in place of the group's own dispatch.
 */
namespace Zalrafen.Kernel.CModel
{
    using System.Drawing;
    using System.Runtime.Serialization;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;
    using System.Reflection;
    using System.ComponentModel;
    using System;

    public class VGroupMethod : VMethod
    {
        #region -- Fields --
        private PropertyGroup propertyGroup;
        private string groupCategory;
        private string name;
        private string tabName;
        #endregion -- Fields --

        #region -- Properties --
        public PropertyGroup PropertyGroup { get { return this.propertyGroup; } }

        public string LocalName { get { return name; } }

        public int Group
        {
            get;
            set;
        }
        #endregion -- Properties --


        #region -- Overrides of Properties --
        public override string Category
        {
            get
            {
                // The path is read from the group once and cached, so a later change to the
                // group's path is not seen here.
                if (this.groupCategory == null)
                {
                    this.groupCategory = this.propertyGroup.GetGroupsPath();
                }

                return this.groupCategory;
            }

            set
            {

            }
        }

        public override string Name
        {
            // The two parts are joined with nothing between them, so any separator has to come
            // from GetGroupsPath.
            get { return Category + name ; }
            set { }
        }

        public override string TabName
        {
            // A tab name passed in explicitly as null is shown as "*".
            get { return this.tabName ?? "*"; }
        }

        public override string Description
        {
            get { return ""; }
            set { }
        }

        public override Image Image
        {
            get
            {
                // An icon is returned only when both the resource name and the global bridge are
                // set; otherwise the result is null.
                if (this.ImageResourceName != null && Zalrafen.Kernel.Global.GLOBALBRIDGE != null)
                {
                    return Zalrafen.Kernel.Global.GLOBALBRIDGE.GetIcon(ImageResourceName);
                }
                else
                {
                    return null;
                }
            }
            set
            {

            }
        }

        [Localizable(false)]
        public string ImageResourceName
        {
            get;
            set;
        }

        #endregion -- Overrides of Properties --
        #region -- Constructor(s) --

        public VGroupMethod(PropertyGroup propertyGroup, [Localizable(false)] string name, bool favored = false, string tabName = "*")
        : base(BGroup.PG, propertyGroup.Component, favored)
        {
            this.propertyGroup = propertyGroup;
            this.name = name;
            this.tabName = tabName;
        }
        #endregion -- Constructor(s) --


        #region -- (De)serialization --
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 2 added the tab name. The writes below must stay in the same order as the
            // reads in Deserialize.
            serializer.WriteVersion(2, Zalrafen6.V6_06, "VGroupMethod");

            serializer.Write(this.propertyGroup);
            serializer.Write(this.name);

            serializer.Write(this.ImageResourceName);

            serializer.Write(this.Group);

            serializer.Write(this.tabName);
        }
        
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            byte version = deserializer.ReadVersion(2);

            this.propertyGroup = (PropertyGroup)deserializer.ReadObject();
            this.name = deserializer.ReadString();

            this.ImageResourceName = deserializer.ReadString();

            this.Group = deserializer.ReadInt32();

            // Version 1 streams have no tab name, so "*" is the default. A null read from a
            // version 2 stream also becomes "*".
            this.tabName = "*";
            if (version >= 2)
                this.tabName = deserializer.ReadString() ?? "*";
        }
        #endregion -- (De)serialization --

        internal override void Invoke(object sender, EventArgs e, IRenderItem renderItem, MethodCalledEventHandler MethodCalled)
        {
            // The called event is raised before the group performs the method.
            this.OnMethodCalled(renderItem, e, MethodCalled);
            this.propertyGroup.InvokeMethod(this, sender, e, renderItem, MethodCalled);
        }
    }

    /// <summary>
    /// Runs a reflected MethodInfo on the owning group with (sender, e) as arguments and bypasses
    /// PropertyGroup.InvokeMethod. If the handler is null, only the called event is raised. The
    /// constructor leaves the tab name at its default "*".
    /// </summary>
    internal class VGroupMethodWithHandler : VGroupMethod
    {
        public System.Reflection.MethodInfo Handler { get; set; }

        internal override void Invoke(object sender, EventArgs e, IRenderItem renderItem, MethodCalledEventHandler MethodCalled)
        {
            this.OnMethodCalled(renderItem, e, MethodCalled);
            this.Handler?.Invoke(this.PropertyGroup, new object[] { sender, e });
        }

        public VGroupMethodWithHandler(
            PropertyGroup propertyGroup,
            string name,
            MethodInfo handler,
            bool favored = false)
            : base(propertyGroup, name, favored)
        {
            this.Handler = handler;
        }
    }
}
