using System.IO;

using Microsoft.CSharp;
using Microsoft.VisualBasic;
using System.CodeDom.Compiler;
using System.CodeDom;


namespace Zalrafen.Kernel.CModel
{
	#region VOscStubGenerator

	/// <summary>The languages VOscStubGenerator writes a stub in.</summary>
	public enum VOscOutputLanguage
	{
		CSharp,
		VB,
	}

	/// <summary>
	/// PLACEHOLDER 
	/// Provides Generation of Remoting-Stubs from VExternalCollection
	/// </summary>
	public class VOscStubGenerator
	{
		public VOscStubGenerator()
		{
			
		}
		/// <summary>
		/// Generates source code of a stub class for the given externals
		/// </summary>
		/// <param name="externals">externals for which the stub-code shell be generated</param>
		/// <param name="language">the language in which the class shell be generated</param> 
		public string Generate(VExternalCollection externals, VOscOutputLanguage language)
		{
			// Any language other than C# or VB leaves the provider null, and the call at line 714
			// then throws.
			CodeDomProvider provider = null;
			switch (language)
			{
				case VOscOutputLanguage.CSharp:
					provider = new CSharpCodeProvider();
					break;
				case VOscOutputLanguage.VB:
					provider = new VBCodeProvider();
					break;
			}

			StringWriter sw = new StringWriter();
			CodeGeneratorOptions op = new CodeGeneratorOptions();
			// With the "C" bracing style, each opening brace is placed on its own line.
			op.BracingStyle = "C";
			provider.GenerateCodeFromCompileUnit(GetCodeCompileUnit(externals, language), sw, op);

			string ret = sw.ToString();

			return ret;		
		}

		private CodeCompileUnit GetCodeCompileUnit(VExternalCollection externals, VOscOutputLanguage language)
		{
			// namespace
			CodeCompileUnit compileUnit = new CodeCompileUnit();
			// The namespace has no name, so the generated type is placed in the global namespace.
			CodeNamespace namespace_ = new CodeNamespace();
			compileUnit.Namespaces.Add(namespace_);

			// type declaration
			CodeTypeDeclaration mazeType = new CodeTypeDeclaration("MyNameSpace");
			namespace_.Types.Add(mazeType);

			// public constructor
			CodeConstructor constructor = new CodeConstructor();
			constructor.Attributes = MemberAttributes.Public;
			mazeType.Members.Add(constructor);

			// Return the CodeDom structure
			return compileUnit;
		}
	}
	#endregion
}
