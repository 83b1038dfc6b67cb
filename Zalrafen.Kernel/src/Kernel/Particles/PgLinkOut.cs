/*
 * Declares a link-out particle module. Init registers a LinkOut module on the stream and keeps a
 * typed pointer to its parameter block. AllLinkNames adds the configured LinkName to a
 * caller-supplied list when the module is enabled. Update checks the module but does nothing else.
 */
using System.Drawing.Design;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Engine.Particles;
using System.ComponentModel;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgLinkOut : PgParticleModule, IDynamicIcon
	{
		[OrdinaryProperty(Default="LinkName")]
		[Editor("Zalrafen.Designer.ParticleStreamNameTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		protected VString LinkName;

		public override ParticleModuleType ModuleType { get { return ParticleModuleType.Special; } }
		public override string StaticName { get { return DN; } }

		public PgLinkOut(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		unsafe class Instance : ParticleModuleInstance
		{
			/// <summary>
			/// Typed view of the out pointer returned by stream.AddModule when the LinkOut module
			/// is added.
			/// </summary>
			public ParaWriteLinkOut* Para;
		}

		internal unsafe override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
		{
			var inst = new Instance();
			inst.Pg = this;

			System.IntPtr par;
			inst.Module = stream.AddModule(ModuleName.LinkOut, out par);
			inst.Para = (ParaWriteLinkOut*)par.ToPointer();
			return inst;
		}

        internal override void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
		{
            Instance inst = geninst as Instance;
			if (inst.Module != null)
			{
			}
		}

        internal override void AllLinkNames(System.Collections.Generic.List<string> names)
        {
            string ln = LinkName.Value;
            // A disabled module or a null name adds nothing. An empty name is still added, and
            // nothing here filters duplicates already in the list.
            if (this.IsEnabled && ln != null)
            {
                names.Add(ln);
            }
        }

		#region IDynamicIcon Members

		public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			// The icon depends only on the class, so every instance gets the same image, and the
			// renderer argument is not used.
			return classIconProvider.GetClassIcon(typeof(PgLinkOut));
		}

		#endregion
	}
}
