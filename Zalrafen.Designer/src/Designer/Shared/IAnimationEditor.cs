/*
 * Public contract with a write-only IVContainer, a read-write current IAnimation, a DoAnimation
 * call, and SetHeCeSelection, which takes an IVComponent array.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Animation;
using System.Windows.Forms;
using System.ComponentModel;

namespace Zalrafen.Designer.Shared
{
	public interface IAnimationEditor
	{
		IVContainer AnimationContainer
		{
			set;
		}

		IAnimation CurrentAnimation
		{
			set;
			get;
		}

		void DoAnimation();

		void SetHeCeSelection(IVComponent[] selection);
	}
}
