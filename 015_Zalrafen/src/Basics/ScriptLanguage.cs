using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
	/// <summary>
	/// This enumeration is used to specify the script language used in the internal script engine.
	/// </summary>
	public enum ScriptLanguage 
	{ 
		/// <summary>
		/// No script engine is used. All scripts are ignored.
		/// </summary>
        None = 0, 
		/// <summary>
		/// Use the C# language as script language.
		/// </summary>
        CSharp = 1, 
		/// <summary>
		/// Use the J# language as script language.
		/// </summary>
        JSharp = 2, 
		/// <summary>
		/// Use the Visual Basic.NET as script language.
		/// </summary>
        VB = 3 
	}
}
