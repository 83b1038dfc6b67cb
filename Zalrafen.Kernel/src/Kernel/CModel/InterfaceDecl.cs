/*
 * Records which interface members a container exposes, as sorted text lines that each hold a
 * member kind letter, a name and, for properties, a sub-type name. FromContainer and FromString
 * build the lines, Add fills them and Sort orders them. Serialize writes them out through
 * ToString, and Deserialize reads them back through FromStringInternal. A parsed Member array is
 * cached beside the lines and rebuilt on demand by UpdateMembers, so every change to the lines
 * must clear it. GetPairs reads that cache to match each input property with an output of the same
 * sub-type, and each method with an event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Animation;

namespace Zalrafen.Kernel.CModel
{
    /// <summary>
    /// This class holds a container/group interface declaration which contains all the container/group interface
    /// members.
    /// </summary>
    public sealed class InterfaceDecl : IVSerializable
    {
        /// <summary>
        /// Entries look like I|Speed|System.Double or M|Start; the list stays null until the first
        /// Add or parse, and Count reports that as 0.
        /// </summary>
        List<string> decl;     // I|Name|SubType, O|Name|SubType, M|Name, E|Name
        /// <summary>
        /// Parsed copy of decl in the same order; null means stale, so any code that extends or
        /// reorders decl must reset it.
        /// </summary>
        Member[] members;

        public int Count { get { if (decl == null) return 0; return decl.Count; } }

        void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
        {
            // The whole declaration goes out as one newline-separated string after the version
            // mark, so the stored format is exactly that of ToString.
            serializer.WriteVersion(1);
            serializer.Write(ToString());
        }

        void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(1);
            // Reading re-sorts the lines, so a stored declaration comes back in the same order
            // FromContainer produces.
            FromStringInternal(deserializer.ReadString());
        }

        // Empty. Private constructor
        private InterfaceDecl()
        {
        }

        // Adds a member to the interface and invalidates the member cache
        void Add(IInterfaceMember tm)
        {
            // Members that are null or report NotMember are left out of the declaration.
            if (tm == null || tm.InterfaceMemberStatus == VInterfaceMemberStatus.NotMember)
                return;

            if (decl == null)
                decl = new List<string>();

            // A property with no sub-type is stored with two fields, which GetMember rejects, so
            // such an entry parses as None and takes no part in GetPairs.
            decl.Add(tm.InterfaceMemberSubType == null ? 
				string.Format("{0}|{1}", GetMemberType(tm.InterfaceMemberType), tm.Name) : 
				string.Format("{0}|{1}|{2}", GetMemberType(tm.InterfaceMemberType), tm.Name, tm.InterfaceMemberSubType.FullName));

            // The cached array no longer matches decl once a line is appended.
            members = null;
        }

        // Sorts the members into a well ordered sequence
        void Sort()
        {
            if (decl != null)
            {
                // Sorting moves lines, so cached indices would point at the wrong entries.
                members = null;
                decl.Sort();
            }
        }

        // Converts the member types to a string
        public static string GetMemberType(VInterfaceMemberType t)
        {
            switch (t)
            {
                case VInterfaceMemberType.PropertyInput: return "I";
                case VInterfaceMemberType.PropertyOutput: return "O";
                case VInterfaceMemberType.Method: return "M";
                case VInterfaceMemberType.Event: return "E";
                // GetMember accepts no '?' entry, so a member of any other kind reads back as
                // None.
                default: return "?";
            }
        }

        // Converts the member types from a string
        public static VInterfaceMemberType GetMemberType(string t)
        {
            // Only the first character counts: "Input" maps to PropertyInput, and an empty string
            // maps to None.
            t = t.Length >= 1 ? t.Substring(0, 1) : "";

            switch(t)
            {
                case "I": return VInterfaceMemberType.PropertyInput;
                case "O": return VInterfaceMemberType.PropertyOutput;
                case "M": return VInterfaceMemberType.Method;
                case "E": return VInterfaceMemberType.Event;
                default: return VInterfaceMemberType.None;
            }
        }

		/// <summary>
		/// Returns the member Name from a full member string
		/// </summary>
		public static string GetMember(string t, out VInterfaceMemberType mt, out string subType)
        {
            mt = VInterfaceMemberType.None;
            subType = null;
            if (t == null)
                return null;
            // A name or sub-type that itself contains '|' yields extra fields, and the entry is
            // rejected below.
            string[] p = t.Split(new char[]{'|'});

            if (p.Length < 2)
                return null;

            // Properties need exactly three fields, and methods or events exactly two; e.g.
            // O|Result|System.Int32 gives Result, PropertyOutput and System.Int32, while M|Start|X
            // gives null and None.
            if (p[0] == "I" && p.Length == 3)
            {
                mt = VInterfaceMemberType.PropertyInput;
                subType = p[2];
                return p[1];
            }
            else if (p[0] == "O" && p.Length == 3)
            {
                mt = VInterfaceMemberType.PropertyOutput;
                subType = p[2];
                return p[1];
            }
            else if (p[0] == "M" && p.Length == 2)
            {
                mt = VInterfaceMemberType.Method;
                return p[1];
            }
            else if (p[0] == "E" && p.Length == 2)
            {
                mt = VInterfaceMemberType.Event;
                return p[1];
            }
            return null;
        }

        /// <summary>
        /// Produces an current interface declaration on a container/group
        /// </summary>
        /// <returns>The interface declaration of the container or null if no connectivity exists</returns>
        public static InterfaceDecl FromContainer(IVContainer c)
        {
            InterfaceDecl d = new InterfaceDecl();

            if (c != null)
            {
                // Only properties wrapped in a VPropertyDescriptor count; Add then drops any
                // member whose status is NotMember.
                foreach (var p in c.Properties)
                    if (p is VPropertyDescriptor) d.Add(((VPropertyDescriptor)p).VProperty);
                foreach (var e in c.Events)
                    if (e is IInterfaceMember) d.Add((IInterfaceMember)e);
                foreach (var m in c.Methods)
                    if (m is IInterfaceMember) d.Add((IInterfaceMember)m);
            }

            // An interface container with no members still gets an empty declaration, whereas a
            // null container, or any other container with no members, gives null.
            if (d.Count == 0 && c != null && c.IsInterfaceContainer)
                return d;

            if (d.Count == 0)
                return null;

            // Sorting makes two containers with the same members produce the same string, whatever
            // order they enumerate them in.
            d.Sort();
            return d;
        }

        // Deserialize the interface from a string
        private void FromStringInternal(string s)
        {
            // Replaces any earlier lines; an empty string leaves an empty, non-null list with
            // Count 0.
            decl = new List<string>();

            using(System.IO.StringReader SR = new System.IO.StringReader(s))
            {
                string r;
                // ReadLine splits on both kinds of line end, so it reads back the line breaks that
                // AppendLine writes in ToString.
                while ((r = SR.ReadLine()) != null)
                {
                    decl.Add(r);
                }
            }

            if (Count != 0)
                Sort();
        }

        /// <summary>
        /// Deserializes an interface definition from a String
        /// </summary>
        public static InterfaceDecl FromString(string s)
        {
            // The constructor is private, so outside deserialization an instance comes from here
            // or from FromContainer.
            InterfaceDecl d = new InterfaceDecl();
            d.FromStringInternal(s);
            return d;
        }

        /// <summary>
        /// Serializes the interface declaration into a string
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (decl != null)
                foreach (string s in decl)
                {
                    // Every entry, including the last, ends with a line break; a null or empty
                    // list gives an empty string.
                    sb.AppendLine(s);
                }

            return sb.ToString();
        }


        struct Member
        {
            public VInterfaceMemberType MemberType;
            public string Name;
            public string SubType;
            public Member(string t)
            {
                // GetMember fills MemberType and SubType through its out parameters; an unreadable
                // line leaves Name null and MemberType None.
                Name = InterfaceDecl.GetMember(t, out MemberType, out SubType);
            }
        }


        // Updates the internal member cache
        private void UpdateMembers()
        {
            if (members == null)
            {
                // Built in decl order, so members[i] describes decl[i] until the next Add or Sort
                // clears the cache.
                int N = Count;
                members = new Member[N];
                for (int i = 0; i < N; i++)
                {
                    members[i] = new Member(decl[i]);
                }
            }
        }

        /// <summary>
        /// Generates all getting properties and methods in an interface decl
        /// </summary>
        public MemberPair[] GetPairs()
        {
            // Fills the cache first, so members is non-null below even for an empty declaration,
            // where N is 0.
            UpdateMembers();

            List<MemberPair> mp = new List<MemberPair>();

            // Any exception stops the scan, and the pairs found so far are returned.
            try
            {
                int N = members.Length;
                for (int i = 0; i < N; i++)
                {
                    // An input pairs only with a single output of the same sub-type name; e.g.
                    // I|Value|System.Int32 and O|Result|System.Int32 give the pair Value/Result.
                    if (members[i].MemberType == VInterfaceMemberType.PropertyInput)
                    {
                        string gN = members[i].Name;

                        string getter = null;

                        string st = members[i].SubType;	// SubType of the input

                        for (int j = 0; j < N; j++)
                        {
                            if (j != i)
                            {
                                if (members[j].MemberType == VInterfaceMemberType.PropertyInput || members[j].MemberType == VInterfaceMemberType.PropertyOutput)
                                {
                                    // Any other input or output with the same name cancels the
                                    // pair, even after an output has already been chosen.
                                    if (members[j].Name == gN) // Name equal -> same setter and getters not possible
                                    {
                                        getter = null;
                                        break;
                                    }
                                }
                                // A second output with the same sub-type makes the choice
                                // ambiguous, so the input gets no pair.
                                if (members[j].MemberType == VInterfaceMemberType.PropertyOutput &&
                                    members[j].SubType == st
                                    )
                                {
                                    // both members MUST be equal in type
                                    if (getter != null)
                                    {
                                        getter = null;
                                        break;      // multiple getters not possible
                                    }
                                    else
                                        getter = members[j].Name;
                                }
                            }
                        }
                        if (getter != null)
                        {
                            // The pair's type is looked up from the stored full name through
                            // Type.GetType.
                            mp.Add(new MemberPair(true, gN, getter, Type.GetType(st)));
                        }
                    }
                    else if (members[i].MemberType == VInterfaceMemberType.Method)
                    {
                        string iN = members[i].Name;

                        string outEvent = null;

                        for (int j = 0; j < N; j++)
                        {
                            if (j != i)
                            {
                                // A second method with the same name cancels the pair.
                                if (members[j].MemberType == VInterfaceMemberType.Method && members[j].Name == iN)  // Name equal -> same method and event not possible
                                {
                                    outEvent = null;
                                    break;
                                }
                                // Events are matched by neither name nor type, so a method pairs
                                // only when the declaration holds exactly one event; e.g. M|Start
                                // with E|Done gives Start/Done, but adding E|Stop gives no pair.
                                if (members[j].MemberType == VInterfaceMemberType.Event)
                                {
                                    if (outEvent != null)
                                    {
                                        outEvent = null;
                                        break;      // multiple events not possible
                                    }
                                    outEvent = members[j].Name;
                                }
                            }
                        }

                        if (outEvent != null)
                        {
                            // Method and event pairs carry no sub-type.
                            mp.Add(new MemberPair(false, iN, outEvent, null));
                        }
                    }
                }
            }
            catch (Exception) { }

            return mp.ToArray();
        }
    }
}
