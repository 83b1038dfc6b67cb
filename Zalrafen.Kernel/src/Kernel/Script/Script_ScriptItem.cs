/*
 * IScriptSource describes a script: its language, templates, items and references. It returns
 * source text by ScriptSourceType together with a read-only flag, test-compiles into CodeDom
 * CompilerResults, and commits source, state source, references and items in one call.
 */
using System;
using System.CodeDom.Compiler;

namespace Zalrafen.Kernel.Script
{
  public interface IScriptSource
  {
    ScriptLanguage Language { get; }
    string Title { get; }

    ScriptItemTemplate[] ScriptItemTemplates { get; }
    string ScriptItemFormat { get; }
    ScriptItem[] ScriptItems { get; }

    string GetBaseClassSourceCode(ScriptItem[] scriptItems);
    string GenerateSourceTemplate();

    ScriptReference[] References { get; }

    string GetSource(ScriptSourceType sourceType, out bool isReadOnly);
    CompilerResults TestCompile(string sourceCode, ScriptReference[] references, ScriptItem[] scriptItems, IO.UriManager uriManager);
    void Commit(string sourceCode, string stateSourceCode, ScriptReference[] references, ScriptItem[] scriptItems);
  }

  /// <summary>
  /// Bit 0x10 marks the .NET family and 0x20 the SQL family, and the low bits number languages
  /// within a family. CSharp is 0x11 and MSSQL is 0x22. VB, 0x13, contains every bit of CSharp,
  /// 0x11.
  /// </summary>
  [Flags]
  public enum ScriptLanguage
  {
    None = 0,

    _Net = 0x10,
    CSharp = _Net | 1,
    JSharp = _Net | 2,
    VB = _Net | 3,

    _SQL = 0x20,
    SQL = _SQL | 1,
    MSSQL = _SQL | 2,
  }

  public enum ScriptReferenceType
  {
    GlobalAssembly,
    ZalrafenAssembly,
    LocalAssembly,
    ProjectAssembly
  }

  public enum ScriptSourceType
  {
    PlainText,
    StateCode
  }
}
