/*
 * Compiles user-written C# expressions into static methods at run time. Callers queue expressions
 * with RequestCompilation, and Compile later takes, under the same lock, those that belong to the
 * calling site. An expression belongs to the site either directly or through one of a resource's
 * creators. CompileInternal emits a single class EXPR with one line per expression, compiles it in
 * memory and gives each expression its MethodInfo. Compiler errors are traced back to expressions
 * by source line, and the failing ones get an error message and are dropped before one more
 * attempt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;
using System.Text;
using System.Reflection;
using Zalrafen.Kernel.CModel;
using System.Xml.Linq;
using System.Linq;
using System.Text.RegularExpressions;
using System.ComponentModel;
using Microsoft.CSharp;


namespace Zalrafen.Kernel.Sys
{
  public class Expressions
  {
    List<IExpression> requested = new List<IExpression>();

    public Expressions() { }

    public bool Compile(VSite callingSite)
    {
      // Quick exit without the lock when nothing is queued; the count is checked again inside the
      // lock.
      if (requested.Count == 0) return false;

      List<IExpression> curCompile = null;
      lock (requested)
      {
        if (requested.Count > 0)
        {
          foreach (IExpression e in requested)
          {
            var comp = e as IVComponent;
            var res = e as Zalrafen.Kernel.Gfx.VResource;
            // An expression is taken if it is a component on this site, or a resource with at
            // least one creator on this site; the break keeps a resource from being added twice.
            if (comp != null && comp.Site == callingSite)
            {
              if (curCompile == null) curCompile = new List<IExpression>();
              curCompile.Add(e);
            }
            else if (res != null)
            {
              try
              {
                var objs = res.Creators;
                foreach (IVComponent c in objs)
                {
                  if (c.Site == callingSite)
                  {
                    if (curCompile == null) curCompile = new List<IExpression>();
                    curCompile.Add(e);
                    break;
                  }
                }
              }
              catch (Exception)
              {
                // Invalidated components / resources would cause an object disposed exception here ...
              }
            }
          }

          if (curCompile != null)
          {
            foreach (IExpression e in curCompile)
            {
              // Removal happens after the loop because the list cannot be changed while it is
              // being enumerated.
              requested.Remove(e);
            }
          }
        }
      }

      if (curCompile == null) return false;

      // The site's pending counter is reset once its expressions leave the queue, whether or not
      // they then compile.
      callingSite.PendingExpressionsForCompile = 0;
      return CompileInternal(curCompile);
    }

    [Localizable(false)]
    private static bool CompileInternal(List<IExpression> toBeCompiled)
    {
      if (toBeCompiled == null || toBeCompiled.Count == 0) return false;

      //C#
      CSharpCodeProvider cscp = new CSharpCodeProvider();
      CompilerParameters cp = new CompilerParameters(refAssemblies);

      cp.CompilerOptions = "";
      cp.GenerateExecutable = false;
      cp.GenerateInMemory = true;
      cp.IncludeDebugInformation = false;
      cp.MainClass = "";

      // At most two passes are made. The first drops expressions that failed, and the second
      // compiles the rest; any error in the second pass throws into the catch below, which returns
      // false.
      for (int retry = 0; retry < 2; retry++)
      {
        StringBuilder source = new StringBuilder();
        source.Append("using System; using System.Linq; using System.Xml.Linq; public sealed class EXPR {\n");
        for (int i = 0; i < toBeCompiled.Count; i++)
        {
          // The message is cleared here, before GetMethodSource runs, so any message set by
          // validation during this pass is kept.
          toBeCompiled[i].ErrorMessage = null;
          string s = GetMethodSource(toBeCompiled[i], i);
          // Each method must stay on a single line for the line mapping to hold. AppendLine then
          // adds exactly one line, even for an invalid expression whose source is only a newline.
          s = s.Replace("\r", "").Replace("\n", "");
          source.AppendLine(s);
        }
        source.Append("}\n");

        try
        {
          CompilerResults res = cscp.CompileAssemblyFromSource(cp, new string[] { source.ToString() });

          HashSet<IExpression> failed = new HashSet<IExpression>();
          int errors = 0;
          foreach (CompilerError err in res.Errors)
          {
            if (err.IsWarning == false)
            {
              if (retry == 1) throw new Exception(SR.E20036);
              errors++;
              int id = err.Line - 2;
              if (toBeCompiled.Count == 1) id = 0;

              if (id == toBeCompiled.Count && toBeCompiled.Count > 0) id = toBeCompiled.Count - 1;

              if(id >= 0 && id < toBeCompiled.Count)
              {
                string errMsg = string.Format("{0} ({1})", err.ErrorText, err.ErrorNumber);
                toBeCompiled[id].ErrorMessage = errMsg;
                failed.Add(toBeCompiled[id]);
              }
            }
          }

          if (errors == 0)
          {
            Assembly assy = res.CompiledAssembly;

            Type expr = assy.GetType("EXPR", false);
            if (expr == null) return false;

            for (int i = 0; i < toBeCompiled.Count; i++)
            {
              // Method names follow the frame in GetMethodSource; for example, index 7 gives
              // M0007.
              MethodInfo mi = expr.GetMethod(string.Format("M{0:0000}", i), BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
              IExpression e = toBeCompiled[i];
              if (e != null) e.Method = mi;
            }

            toBeCompiled.Clear();
            return true;
          }
          else
          {
            // Failed expressions are removed, so the retry compiles only the others. Errors whose
            // line maps to no expression leave the list unchanged.
            if (failed.Count > 0)
            {

              foreach (IExpression e in failed)
              {
                toBeCompiled.Remove(e);
                var res2 = e as Zalrafen.Basics.VResExpression;
                if (res2 != null)
                {
                  foreach (var creator in res2.Creators)
                  {
                    if (creator is IVComponent)
                      VLog.Error((IVComponent)creator, string.Format(SR.E20034, res2.ErrorMessage), VPopup.Never);
                  }
                }
              }
            }
          }
        }
        catch (Exception ex)
        {
          VLog.Error(SR.Expression_Module, SR.E20035, ex, VPopup.Never);
          return false;
        }
      }

      return false;
    }

    [Localizable(false)]
    static string[] refAssemblies = new string[] { "System.dll", "System.Core.dll", "System.Xml.dll", "System.Xml.Linq.dll" };

    /// <summary>
    /// This locks on the list, as Compile does, so the two exclude each other.
    /// </summary>
    internal void RequestCompilation(IExpression expression)
    {
      lock (requested)
      {
        // Duplicates are ignored, so an expression queued twice is compiled once.
        if (!requested.Contains(expression)) 
          requested.Add(expression);
      }
    }

    static Regex regexNoComments;
    [Localizable(false)]
    private static string NoComments(string code)
    {
      // The pattern matches block comments, line comments, regular string literals and verbatim
      // strings. Strings are returned unchanged, so a // inside quotes is not taken for a comment.
      // A line comment becomes a newline and a block comment is removed.
      if (regexNoComments == null)
        regexNoComments = new Regex(@"/\*(.*?)\*/|//(.*?)(\r?\n|$)|""((\\[^\n]|[^""\n])*)""|@(""[^""]*"")+", RegexOptions.Singleline);

      return regexNoComments.Replace(code, me =>
      {
        if (me.Value.StartsWith("/*") || me.Value.StartsWith("//")) return me.Value.StartsWith("//") ? Environment.NewLine : string.Empty; // Keep the literal strings
        return me.Value;
      });
    }

    [Localizable(false)]
    internal static string GetMethodSource(IExpression expr, int methodIndex)
    {
      if (expr == null) return "\n"; // empty
      if (!ValidateExpression(expr)) return "\n"; // empty
      // Comments are stripped before newlines are removed, because a line comment left in the
      // flattened single line would comment out the rest of the method.
      string src = NoComments(expr.ExprSource).Trim().Replace("\r", "").Replace("\n", "");

      string frame = "public static {0} M{1:0000}({2}) {{ return ({0}) ({3}); }}";
      // Source wrapped in braces is used as the method body; anything else is treated as an
      // expression and cast to the return type. Example: "a + b" with an Int32 return and Int32
      // arguments a and b at index 3 gives public static System.Int32 M0003(System.Int32 a,
      // System.Int32 b) { return (System.Int32) (a + b); }.
      if (src.StartsWith("{") && src.EndsWith("}")) frame = "public static {0} M{1:0000}({2}) {3}";

      var args = expr.Arguments;
      var line = string.Format(frame, expr.Return.Type.FullName, methodIndex, string.Join(", ", args.Select(arg => string.Format("{0} {1}", arg.Type.FullName, arg.Name.Trim()))), src);

      return line;
      
    }

    /// <summary>
    /// Requires source code, a return type, and arguments that each have a type and a non-blank
    /// name, unique after trimming. On the first failure it sets ErrorMessage and returns false.
    /// </summary>
    private static bool ValidateExpression(IExpression expr)
    {
      if (expr == null) return false;

      if (string.IsNullOrWhiteSpace(expr.ExprSource))
      {
        expr.ErrorMessage = SR.Expression_no_expression_code;
        return false;
      }

      if (expr.Return.Type == null)
      {
        expr.ErrorMessage = SR.Expression_no_return_type;
        return false;
      }

      var used = new HashSet<string>();
      foreach (var arg in expr.Arguments)
      {
        if (arg.Type == null || arg.Name == null)
        {
          expr.ErrorMessage = SR.Expression_bad_argument;
          return false;
        }

        string name = arg.Name.Trim();

        if (name == "")
        {
          expr.ErrorMessage = SR.Expression_bad_argument;
          return false;
        }

        if (used.Contains(name))
        {
          expr.ErrorMessage = SR.Expression_duplicate_argument;
          return false;
        }

        used.Add(name);
      }

      return true;
    }
  }

  /// <summary>
  /// Pairs a type with a name; the single-argument constructor leaves Name null.
  /// </summary>
  public struct ExprParam
  {
    public Type Type;
    public string Name;
    public ExprParam(Type type)
    {
      Type = type;
      Name = null;
    }
    public ExprParam(Type type, string name)
    {
      Type = type;
      Name = name;
    }
  }
}
