using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;

namespace Zalrafen.Kernel.Gfx
{
	/// <summary>
	/// The VRSBase is the base class for all VRS classes, e.g. VRSTexture,
	/// VRSMaterial.
	/// </summary>
	/// <remarks>
	/// The VRS base class implements the Push/Pop logic for any state object. 
	/// </remarks>
	[ Localizable( false )]
	public abstract class VRSBase
	{
		protected VRS vrs;
		protected bool applyNeeded;
		protected VDevice vDevice;
		protected Zalrafen.Kernel.Engine.GfxState GfxState;

		protected bool alwaysApply;

		protected abstract void Apply2( bool force );

		public bool GetApplyNeeded()
		{
			return applyNeeded;
		}
    protected abstract object DefaultState { get; }

		protected System.Collections.Stack stack = new System.Collections.Stack( 64 );
		
		protected VRSBase( VRS vrs, VDevice vDevice )
		{
			this.vrs = vrs;
			this.vDevice = vDevice;
			this.GfxState = vDevice.GfxState;
		}

		/// <summary>
		/// Checks if the default state is the current state, e.g. nothing is Pushed.
		/// </summary>
		public bool IsDefaultOnTop
		{
			get
			{
				return stack.Count == 1;
			}
		}

		public virtual void Reset()
		{
			stack.Clear();
      // The stack always keeps the default at the bottom after a reset, so IsDefaultOnTop is true
      // when the count is one.
      stack.Push(DefaultState);
			applyNeeded = false;
			Apply2( true );
		}

    protected void Setup(object state)
    {
      applyNeeded = true;
      // Setting the owner's flag too makes VRS.Apply take its full path instead of applying only
      // the shader.
      vrs.applyNeeded = true;
      stack.Push(state);
    }

		/// <summary>
		/// Apply changes to VRS
		/// </summary>
		/// <param name="force">if true, force changes to be applied, otherwise only if they represent a different state than current</param>
		public void Apply( bool force = false )
		{
			// Subclasses that set alwaysApply are applied on every call, even when nothing
			// changed.
			if ( !applyNeeded && alwaysApply == false ) return;
			applyNeeded = false;
			Apply2( force );
		}

		public void ApplyForced()
		{
			applyNeeded = false;
			Apply2( true );
		}

		public virtual object Restore()
		{
			// Popping marks both this state and the owning VRS as dirty so the restored top
			// reaches the device on the next Apply.
			applyNeeded = true;
			vrs.applyNeeded = true;
			// Throws InvalidOperationException if the stack is empty, for example before the first
			// Reset.
			return stack.Pop();
		}
	}

}
