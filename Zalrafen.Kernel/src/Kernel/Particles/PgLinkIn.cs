using System.Drawing;
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Engine;
using System.ComponentModel;
using System.Drawing.Design;

namespace Zalrafen.Kernel.Particles
{
	/// <summary>
	/// Represents a LinkIn Module
	/// </summary>
	[MetaData]
	public class PgLinkIn : PgEmitFixed, IDynamicIcon
	{
		
		/// <summary>
		/// Per-stream state for this module; Para points at a native parameter block owned by the
		/// stream.
		/// </summary>
		unsafe class Instance : ParticleModuleInstance
		{
			public ParaEmitLinkIn* Para;
		}

		[OrdinaryProperty(Default = "LinkName")]
		[Editor("Zalrafen.Designer.ParticleStreamNameTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		protected VString LinkName;

		/// <summary>
        /// Gets the Particle Module Type
        /// </summary>
		public override ParticleModuleType ModuleType
		{
			get
			{
				return ParticleModuleType.Special;
			}
		}

		/// <summary>
        /// Gets the statis name of the property
        /// </summary>
		public override string StaticName
		{
			get
			{
				return DN;
			}
		}

		/// <summary>
        /// Initilaizes a new instance of the PgLinkIn class
        /// </summary>
		/// <param name="groupProperty"></param>
		/// <param name="preset"></param>
		public PgLinkIn(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
		{

		}

		internal unsafe override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
		{
			var inst = new Instance();
			inst.Pg = this;

			IntPtr par;
			inst.Module = stream.AddModule(ModuleName.LinkIn, out par);
			inst.Para = (ParaEmitLinkIn*)par.ToPointer();
			return inst;
		}

		internal override void AfterInit(ParticleModuleInstance geninst)
		{
			var inst = geninst as Instance;
			// The argument is true for every simulation type other than GPU. geninst must be an
			// Instance of this class, or the cast gives null and this line throws.
			Hide2(inst.Pg.ModuleInfo.Simulation != Base.ParticleSimulateType.GPU);
		}

		internal unsafe override void Update(ParticleModuleInstance geninst, 
			ref Matrix44A ms2ws, bool matrixchanged)
		{
			var inst = geninst as Instance;
			if (inst.Module != null)
			{
				if (changedFlag || matrixchanged)
				{
				}
			}
		}

		internal override void AllLinkNames(List<string> names)
		{
			var link = LinkName.Value;
			// Disabled modules and null names add nothing. The caller's list is only appended to,
			// so duplicates across modules are not filtered here.
			if (IsEnabled && link != null)
			{
				names.Add(link);
			}
		}
		#region IDynamicIcon Members

		/// <summary>
        /// Gets the image of this module
        /// </summary>
		/// <param name="classIconProvider"></param>
		/// <param name="renderer"></param>
		/// <returns></returns>
		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(typeof(PgLinkIn));
		}

		#endregion
	}
}
