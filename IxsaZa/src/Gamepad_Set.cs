using System;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using SlimDX.DirectInput;

namespace IxsaZa
{
    /// <summary>
    /// Holds one gamepad selection per profile slot. Only Gamepad_Entry subclasses are accepted,
    /// and a new slot defaults to Off.
    /// </summary>
    public class Gamepad_Set : HardwareSet
    {
        #region HardwareSet

        /// <summary>
        /// The Elements name is used by the XML reading and writing methods
        /// </summary>
        public override string Name { get { return "Gamepad"; } }
                        
        /// <summary>
        /// Default-Ctor
        /// </summary>
        public Gamepad_Set()
        {
         
        }

        /// <summary>
        /// Protected Clone Ctor
        /// </summary>
        /// <param name="gamepad"></param>
        /// <param name="clone"></param>
        protected Gamepad_Set(Gamepad_Set gamepad, bool clone)
            : base(gamepad, clone)
        { }

        /// <summary>
        /// Type check. Only HW Entries of type <see cref="Gamepad_Entry"/> may be added to this set.
        /// </summary>
        protected override bool CheckType(Type hwSetType)
        {
            // IsSubclassOf rejects Gamepad_Entry itself, which is abstract, so only concrete entry
            // types pass.
            return hwSetType.IsSubclassOf(typeof(Gamepad_Entry));
        }

        /// <summary>
        /// Returns the Gamepad.
        /// </summary>
        /// <param name="index">The index of the profile to return.</param>
        /// <returns>The Gamepad.</returns>
        public DeviceInstance GetDeviceInstance(int index)
        {
            // The cast throws if the slot holds a non-gamepad entry. An Off entry throws
            // InvalidOperationException from GetDeviceInstance, and the caller is expected to
            // catch it.
            var hwEntry = (Gamepad_Entry)this[index];
            return hwEntry.GetDeviceInstance();
        }

        /// <summary>
        /// Create and return a default entry for the given index. Be sure to call <see cref="HardwareEntry.Changed"/>
        /// </summary>
        public override HardwareEntry CreateDefaultEntry(int forIndex)
        {
            // Off Entry is Default                        
            return new Gamepad_EntryOff();
        }

        #endregion HardwareSet

        #region UI

        /// <summary>
        /// Create the UI menu for this <see cref="HardwareSet"/>. The 'parent' will be the
        /// root.
        /// </summary>
        /// <param name="parent">The root menu.</param>
        /// <param name="createSubMenuHandler">The function to call to create sub menus.</param>
        public override void CreateMenu(object parent, CreateSubMenuHandler createSubMenuHandler)
        {
            if (createSubMenuHandler == null)
                return;

            // All devices
            object menu = createSubMenuHandler(parent, "All", null);

            // The menu always lists at least five slots, so devices can be assigned before they
            // are plugged in. With two devices there are still five items; with seven devices
            // there are seven.
            int count = Gamepad_EntryEnumerateAll.GetDeviceCount();
            for (int i = 0; i < Math.Max(5, count); i++)
            {
                // ToString(i) enumerates DirectInput devices once per item, so building the menu
                // costs one enumeration per entry.
                createSubMenuHandler(menu, Gamepad_EntryEnumerateAll.ToString(i), new HardwareSetCtrData(typeof(Gamepad_EntryEnumerateAll), i));
            }

            // Connected devices
            menu = createSubMenuHandler(parent, "Connected", null);

            // This is the same scheme as above, but counting only attached controllers.
            count = Gamepad_EntryEnumerateConnected.GetDeviceCount();
            for (int i = 0; i < Math.Max(5, count); i++)
            {
                createSubMenuHandler(menu, Gamepad_EntryEnumerateConnected.ToString(i), new HardwareSetCtrData(typeof(Gamepad_EntryEnumerateConnected), i));
            }

            // Off
            createSubMenuHandler(parent, "Off", new HardwareSetCtrData(typeof(Gamepad_EntryOff), null));
        }
        #endregion UI
    }
}
