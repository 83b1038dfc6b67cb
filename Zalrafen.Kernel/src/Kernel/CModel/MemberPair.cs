/*
 * Holds one pairing produced by InterfaceDecl.GetPairs: either an input property with its output
 * property, or a method with its event.
 */
using System;

namespace Zalrafen.Kernel.CModel
{
    public class MemberPair
    {
        bool isProperty;
        string inputName;
        string outputName;
        /// <summary>
        /// Null for method and event pairs.
        /// </summary>
        Type subType;

        public bool IsProperty { get { return isProperty; } }
        /// <summary>
        /// Always the opposite of IsProperty.
        /// </summary>
        public bool IsEvent { get { return !isProperty; } }
        public string InputName { get { return inputName; } }
        public string OutputName { get { return outputName; } }
        public Type SubType { get { return subType; } }

        public MemberPair(bool isProperty, string inputName, string outputName, Type subType)
        {
            this.isProperty = isProperty;
            this.inputName = inputName;
            this.outputName = outputName;
            this.subType = subType;
        }
    }
}
