/*
 * Exposes return, arguments and source text; accepts a MethodInfo and error message.
 */
using System.Reflection;
using System.Linq.Expressions;

namespace Zalrafen.Kernel.Sys
{
  public interface IExpression 
  {
    ExprParam Return { get; }
    ExprParam[] Arguments { get; }
    string ExprSource { get; }
    MethodInfo Method { set; }
    string ErrorMessage { set; }
  }
}
