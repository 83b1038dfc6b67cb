using System;
using System.Drawing;
using System.ComponentModel;
using System.Drawing.Design;
using System.Collections.Generic;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Particles
{
	/// <summary>
	/// Represents a simulation Module
	/// </summary>
	[MetaData]
	public class PgSimulation : PgParticleModule, IDynamicIcon
	{

		/// <summary>
		/// OutModule and OutPara are not set or read in the shown code of this class.
		/// </summary>
		unsafe class Instance : ParticleModuleInstance
		{
			public ParaWriteSimulate* Para;
			public ParticleModule OutModule;
			public ParaAnimTimeoutEvent* OutPara;
		}

		/// <summary>
		/// Editor range is 0 to 100 in steps of 0.02, shown as a percentage. Update copies the
		/// stored value into the native block unchanged.
		/// </summary>
		[OrdinaryProperty(Sort = 21, BGroup = BGroup.D, Default = 0f, Min = 0f, Max = 100f, Step = .02f, Percentage = true)]
		protected VSingle Friction;

		[OrdinaryProperty(Sort = 22, BGroup = BGroup.A, Default = "LinkName")]
		[Editor("Zalrafen.Designer.ParticleStreamNameTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		protected VString TimeoutEvent;

		[OrdinaryProperty(Sort = 23, BGroup = BGroup.A, Default = false)]
		protected VBoolean EnableTimeoutEvent;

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
        /// Initilaizes a new instance of the PgSimulation class
        /// </summary>
		/// <param name="groupProperty"></param>
		/// <param name="preset"></param>
		public PgSimulation(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
		{

		}

		/// <summary>
		/// Registers a WriteSimulate module with the stream, and a timeout event module after it
		/// when EnableTimeoutEvent is set.
		/// </summary>
		internal unsafe override ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
		{
			var inst = new Instance();
			inst.Pg = this;

			IntPtr par;
			inst.Module = stream.AddModule(ModuleName.WriteSimulate, out par);
			inst.Para = (ParaWriteSimulate*)par.ToPointer();

			if (EnableTimeoutEvent.Value)
			{
				inst.OutModule = stream.AddModule(ModuleName.AnimTimeoutEvent, out par);
				inst.OutPara = (ParaAnimTimeoutEvent*)par.ToPointer();
			}
			return inst;
		}
		/// <summary>
		/// The native block is written only when the module exists and either a property or the
		/// matrix changed. Otherwise it keeps the last value written, so a missed change stays
		/// stale until the next change.
		/// </summary>
		internal unsafe override void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
		{
			var inst = geninst as Instance;
			if (inst.Module != null)
			{
				if (changedFlag || matrixchanged)
				{
					inst.Para->Friction = Friction.Value;
				}
			}
		}

		/// <summary>
		/// The name is reported whenever the module is enabled and the name is non-null.
		/// EnableTimeoutEvent is not consulted here.
		/// </summary>
		internal override void AllLinkNames(List<string> names)
		{
			var link = TimeoutEvent.Value;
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
			return classIconProvider.GetClassIcon(typeof(PgSimulation));
		}

		#endregion
	}

	/// <summary>
	/// Represents a simulation CC Module
	/// </summary>
	[MetaData]
	public class PgSimulationCC : PgParticleModule, IDynamicIcon
	{
		unsafe class Instance : ParticleModuleInstance
		{
			public ParaWriteSimulateCC* Para;
		}

		[OrdinaryProperty(Sort = 21, BGroup = BGroup.D, Default = 0f, Min = 0f, Max = 100f, Step = .02f, Percentage = true)]
		protected VSingle Friction;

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
        /// Initilaizes a new instance of the PgSimulationCC class
        /// </summary>
		/// <param name="groupProperty"></param>
		/// <param name="preset"></param>
		public PgSimulationCC(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
		{

		}

		/// <summary>
		/// Registers a WriteSimulateCC module with the stream and keeps a typed pointer to the
		/// parameter block the stream hands back. The block for that module name must have the
		/// ParaWriteSimulateCC layout, because the cast is unchecked.
		/// </summary>
		internal unsafe override ParticleModuleInstance Init(ParticleStream stream, 
			VRenderer renderer, VDevice device)
		{
			var inst = new Instance();
			inst.Pg = this;

			IntPtr par;
			inst.Module = stream.AddModule(ModuleName.WriteSimulateCC, out par);
			inst.Para = (ParaWriteSimulateCC*)par.ToPointer();
			return inst;
		}

		/// <summary>
		/// Module and Para are both set in Init, so a non-null Module implies Para may be
		/// dereferenced.
		/// </summary>
		internal unsafe override void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
		{
			var inst = geninst as Instance;
			if (inst.Module != null)
			{
				if (changedFlag || matrixchanged)
				{
					inst.Para->Friction = Friction.Value;
				}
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
			return classIconProvider.GetClassIcon(typeof(PgSimulationCC));
		}

		#endregion
	}
}
