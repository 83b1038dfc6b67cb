/*
 * Defines three script kinds that differ only in the language value each reports through the
 * Language override. Source reads and writes go to the Script base unchanged, and each constructor
 * passes site and name straight to the base.
 */
using Zalrafen.Kernel;
using CModel = Zalrafen.Kernel.CModel;

namespace Zalrafen.Basics
{
    [MetaData]
    public class ScriptCSharp : Script
    {
        protected override Kernel.Script.ScriptLanguage Language
        {
            // This is a constant, so a ScriptCSharp instance always reports CSharp.
            get { return Kernel.Script.ScriptLanguage.CSharp; }
        }

        /// <summary>
        /// Adds no behaviour: both get and set go straight to the base property.
        /// </summary>
        protected override string Source
        {
            get
            {
                return base.Source;
            }
            set
            {
                base.Source = value;
            }
        }

        public ScriptCSharp(CModel.VSite site, string name) : base(site, name) { }
    }

    [MetaData]
    public class ScriptJSharp : Script 
    {
        protected override Kernel.Script.ScriptLanguage Language
        {
            // This value is the only difference between ScriptJSharp and the other two classes.
            get { return Kernel.Script.ScriptLanguage.JSharp; }
        }

        protected override string Source
        {
            get
            {
                return base.Source;
            }
            set
            {
                base.Source = value;
            }
        }

        public ScriptJSharp(CModel.VSite site, string name) : base(site, name) { }
    }

    [MetaData]
    public class ScriptVB : Script
    {
        protected override Kernel.Script.ScriptLanguage Language
        {
            get { return Kernel.Script.ScriptLanguage.VB; }
        }

        protected override string Source
        {
            get
            {
                return base.Source;
            }
            set
            {
                base.Source = value;
            }
        }

        /// <summary>
        /// Nothing is checked here; site and name are passed to the base constructor as given.
        /// </summary>
        public ScriptVB(CModel.VSite site, string name) : base(site, name) { }
    }
}
