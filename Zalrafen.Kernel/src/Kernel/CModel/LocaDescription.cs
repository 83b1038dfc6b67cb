/*
 * Resolves descriptions written as "$$TypeName|PropertyName" by reading that static property's
 * string value through reflection.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Zalrafen.Kernel.CModel
{
    public class LocaDescription : DescriptionAttribute
    {
        public override string Description
        {
            get
            {
                var d = this.DescriptionValue;
                if (d?.StartsWith("$$") == true)
                {
                    // For "$$App.Res|Title", pp is 9, giving type "App.Res" and property "Title".
                    var pp = d.LastIndexOf('|');
                    if (pp > 3)
                    {
                        d = Type.GetType(d.Substring(2,pp-2))?.GetProperty(d.Substring(pp+1),BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public)?.GetValue(null) as string;
                    }
                    // Caching the resolved text skips later lookups; a missing type or property,
                    // or a non-string value, yields an empty description.
                    this.DescriptionValue = d ?? "";
                }
                return base.Description;
            }
        }

        public LocaDescription(string res) :base(res) {}
    }
}
