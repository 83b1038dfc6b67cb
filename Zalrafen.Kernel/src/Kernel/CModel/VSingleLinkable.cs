/*
 * Gives a linkable node exactly one output list, named "Out" unless the constructor is given
 * another name. The list is created through LinkLists, so the inherited scans and link queries
 * treat it like any other output. VContainerRoot is a sealed single-output node named "__root__"
 * with a "Root" output. It has no input groups and a fixed name, keeps Inactive hidden and false,
 * and carries ScanBack on into its Parent when DiveOut is requested.
 */
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.CModel
{
    [MetaData]
    public abstract class VSingleLinkable : VLinkable, ISingleLinkable
    {
        protected ILinkList outLL;

        [System.ComponentModel.Browsable(false)]
        public ILinkList Out
        {
            get { return outLL; }
        }

        #region Construction

        public VSingleLinkable(VSite site, string name) : this(site, name, "Out") { }

        public VSingleLinkable(VSite site, string name, string outputName)
            : base(site, name)
        {
            // Registered in LinkLists, so AbsScanDown and GetChildLinks see its links along with
            // any other output list.
            outLL = LinkLists.CreateLinkList(outputName, -1);
        }

        #endregion

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(outLL);
        }

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // Read after the base data, so the field refers to the list object restored there.
            outLL = (ILinkList)deserializer.ReadObject();
        }
    }

    [MetaData]
    public sealed class VContainerRoot : VSingleLinkable, IVContainerRoot, IDoNotCount
    {
        protected override BGroup InputGroups
        {
            get { return BGroup.None; }
        }

        public override bool CanChangeName
        {
            get { return false; }
        }

        bool IVContainerRoot.CanSelect
        {
            get { return false; }
        }

        [System.ComponentModel.Browsable(false)]
        public override bool Inactive
        {
            // Every write stores false; the getter is inherited, and the base setter still ignores
            // writes while Parent is null.
            set
            {
                base.Inactive = false;
            }
        }

        IVComponent[] IVContainerRoot.ForcedTreeSelection
        {
            get { return null; }
        }

        public override string GetToolTip()
        {
            return global::SR.HE_Tooltip_ContainerRoot;
        }

        internal override void ScanBack(ScanBackHandler scanBack, ScanBackMode mode, object stateObject)
        {
            base.ScanBack(scanBack, mode, stateObject);
            // The root's own incoming links are scanned first, and only with DiveOut does the scan
            // continue into the containing component.
            if ((mode & ScanBackMode.DiveOut) != 0)
                if (Parent != null)
                    ((VLinkable)Parent).ScanBack(scanBack, mode, stateObject);
        }

        [System.ComponentModel.Localizable(false)]
        internal VContainerRoot(VSite site) : base(site, "__root__", "Root")
        {
            _Inactive.Hidden = true;
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Deserialize replaces `_Inactive` with the object read from the stream, so the hidden
            // flag set in the constructor is applied again.
            _Inactive.Hidden = true;
        }
    }
}
