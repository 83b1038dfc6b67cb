/*
 * Holds an expression as a resource: SetExpression copies the return and argument parameters and
 * source text from another IExpression, then clears any method and error. SetMethod stores a
 * MethodInfo or an error message and copies both onto each creator that also implements
 * IExpression. Validity, liveness, the reported memory load and Value all depend on whether a
 * method is set.
 */
using Zalrafen.Kernel.Sys;

using System.Reflection;







using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;

namespace Zalrafen.Basics;

public class VResExpression : VResource, IExpression
{
   protected override bool KeepAlive => true;

   ExprParam paramReturn;
   ExprParam[] paramArgs;
   string exprSource;

   internal void SetExpression (IExpression expressionNode)
   {
      paramReturn = expressionNode.Return;
      paramArgs = expressionNode.Arguments;
      exprSource = expressionNode.ExprSource;
      // This drops any method or error kept from the previous signature.
      SetMethod (null,null);
   }

   ExprParam IExpression.Return => paramReturn;

   ExprParam[] IExpression.Arguments => paramArgs;

   string IExpression.ExprSource => exprSource;

   MethodInfo methodInfo;
   /// <summary>
   /// Each setter goes through SetMethod, which resets the other value, so assigning ErrorMessage
   /// clears the method and vice versa.
   /// </summary>
   public MethodInfo Method { get { return methodInfo; } set { SetMethod (value, null); } }

   string errMessage;
   public string ErrorMessage { get { return errMessage; } set { SetMethod (null, value); } }

   public override ResourceMemoryLoad ResourceMemoryUse =>
      (methodInfo == null) ?
      ResourceMemoryLoad.None
      : new ResourceMemoryLoad(
         new MemoryUsage(1024, true), // lets just say 1K, we cannot verify that
         MemoryUsage.None
         );

   public override ResourceInfo ResourceInformation => 
      new ResourceInfo(
         ResourceCategories.Misc,
         $"Expression {this}"
         );

   public override bool IsValid => (methodInfo != null);

   public override bool IsAlive => (methodInfo != null);

   public override object Value => methodInfo;

   public VResExpression (VResourceManager resManager)
             : base (resManager, null)
   {
   }

   internal void SetMethod (MethodInfo methodInfo, string errMessage)
   {
      this.methodInfo = methodInfo;
      this.errMessage = errMessage;

      foreach (object o in Creators)
      {
         // Creators that don't implement IExpression are skipped.
         IExpression cr = o as IExpression;
         if (cr != null)
         {
            cr.Method = methodInfo;
            cr.ErrorMessage = errMessage;
         }
      }
   }

   public override string ToString ()
   {
      return ParameterSet.ToString ();
   }
}
