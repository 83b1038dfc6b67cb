/*
 * Declares delegate types for string serialization and a struct that pairs a member name with its
 * getter.
 */
using System.Reflection.Emit;

namespace fastJSON
{
    public delegate string Serialize(object data);
    public delegate object Deserialize(string data);

    internal struct Getters
    {
        public string Name;
        public Reflection.GenericGetter Getter;
    }
}
