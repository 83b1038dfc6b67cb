/*
 * Reads the engine's newline-separated NDI source string on each validation and publishes it as an
 * array of non-empty source names. The raw string is cached, so it is only split again when it
 * changes. The output group flag is raised only when the array's SetValue returns true.
 */
using System;
using System.ComponentModel;
using System.Linq;
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Kernel.Nodes.Material;

namespace Zalrafen.ImageProc
{
    [MetaData]
    [CustomVerbs("Zalrafen.Designer.Wizards.VideoSourceSelectorCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    public class NDISourceList : VComponent, IValueGenerator
    {
        [OrdinaryProperty(null, BGroup = BGroup.a, Category = "Output")]
        protected VArray<string> Sources = null;
        string oldsources = "";
        protected override BGroup InputGroups => BGroup.A | BGroup.Z;

        public NDISourceList(VSite site, string name) : base(site, name)
        {
        }
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            var newsources = EngineApi.GetNDISourcesString();
            if (newsources != oldsources)
            {
                if (Sources.SetValue(newsources.Split('\n').Where(s => !string.IsNullOrEmpty(s)).ToArray()))
                {
                    groups |= BGroup.a;
                }
                // Cached even when SetValue returns false, so an unchanged string is not split
                // again on the next pass.
                oldsources = newsources;
            }
            return groups;
        }
    }
}
