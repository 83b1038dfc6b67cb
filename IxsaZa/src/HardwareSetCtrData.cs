/*
 * Holds a Type together with an object argument array, both stored exactly as the constructor
 * receives them.
 */
using System;

namespace IxsaZa
{
    public class HardwareSetCtrData
    {
        public Type Type;
        public object[] Args;

        public HardwareSetCtrData(Type Type, params object[] Args)
        {
            this.Type = Type;
            this.Args = Args;
        }
    }
}
