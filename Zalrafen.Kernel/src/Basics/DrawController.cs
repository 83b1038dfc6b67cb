/*
 * Draws a tracked VR controller, headset or reference model through native render calls. A
 * swappable property group chooses which model is drawn and which of its parts appear. The
 * user-facing values live in V-typed property wrappers. When group A is validated,
 * ValidateComponent2 copies them into plain fields and asks the selected group for its draw flags
 * and part mask. The nested ABS node reads those cached fields in Setup and issues a begin call,
 * one render call per returned subset, then an end call. Nested alias classes create the same
 * component with a different group preset, and every class writes and reads its wrappers in a
 * fixed, versioned order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

using SlimDX;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Input;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Basics
{
    /// <summary>
    /// IDynamicIcon lets the editor icon follow the selected group type, and IDoNotOptimize reports
    /// Rendering as its reason. Property values pass through V-wrappers, are cached during
    /// validation, and are consumed by the ABS render node.
    /// </summary>
    [MetaData]
    public class DrawController : VSingleLinkable, IDynamicIcon, IDoNotOptimize
    {
        /// <summary>
        /// Holds the slot number that ValidateComponent2 copies into paraIndex; Setup passes it as
        /// the second argument of the native begin call.
        /// </summary>
        protected VInt32 _ControlID;
        protected VBoolean _DrawEnable;
        protected VBoolean _UseTexture;
        /// <summary>
        /// Holds the selected subset group; its concrete type decides the four-character code, the
        /// part mask, the draw flags and the icon index.
        /// </summary>
        protected VGroupProperty<PgControllerSubsets> _Model;

        /// <summary>
        /// Maps the concrete type of Model to an icon index by testing the types in turn. A null
        /// Model or an unmatched type falls through to index 0; for example, a
        /// PgOculusControllerSubsets model yields index 4.
        /// </summary>
        System.Drawing.Image IDynamicIcon.GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            int index = 0;
            if (Model is DrawController.PgHmdSubsets)
            {
                index = 1;
            }
            else if (Model is DrawController.PgViveControllerSubsets)
            {
                index = 2;
            }
            else if (Model is DrawController.PgReferenceSubsets)
            {
                index = 3;
            }
            else if (Model is DrawController.PgOculusControllerSubsets)
            {
                index = 4;
            }
            else if (Model is DrawController.PgSamsungOdysseyControllerSubsets)
            {
                index = 5;
            }

            return classIconProvider.GetClassIcon(typeof(DrawController), index);
        }

        /// <summary>
        /// ValidateComponent2 acts only when the A bit is present in the groups it receives.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A | BGroup.PG; } }

        public override bool CanCollapseContent { get { return true; } }

        /// <summary>
        /// Flag word sent to both the begin call and each per-subset render call. Bit 0x1 comes
        /// from UseTexture and bit 0x2 from a group's DrawAlways, so with both set it is 0x3.
        /// </summary>
        uint DrawFlags = 0;
        /// <summary>
        /// Cached copy of ControlID, written during validation and read by ABS.Setup.
        /// </summary>
        int paraIndex = 0;
        /// <summary>
        /// Cached copy of DrawEnable. Setup reads this field rather than the property, so a change
        /// only takes effect after a validation pass that includes group A.
        /// </summary>
        bool drawEnable = false;

        /// <summary>
        /// The MinMax attribute limits the slot to 0..15; the value reaches the native begin call
        /// via paraIndex.
        /// </summary>
        [Sort(10, 1)]
        [VCategory("Control")]
        [DefaultValue(0)]
        [MinMax(0, 15)]

        public int ControlID
        {
            get { return _ControlID.Value; }
            set { _ControlID.SetValue(value); }
        }
        /// <summary>
        /// Turning this off makes Setup skip all native calls; the node's Setup still returns true.
        /// </summary>
        [Sort(11, 1)]
        [VCategory("Control")]
        [DefaultValue(true)]
        public bool DrawEnable
        {
            get { return _DrawEnable.Value; }
            set { _DrawEnable.SetValue(value); }
        }
        /// <summary>
        /// Adds bit 0x1 to DrawFlags on top of whatever the group's GetDrawFlags returns.
        /// </summary>
        [Sort(12, 1)]
        [VCategory("Control")]
        [DefaultValue(true)]
        public bool UseTexture
        {
            get { return _UseTexture.Value; }
            set { _UseTexture.SetValue(value); }
        }

        /// <summary>
        /// Assigning a different group type here changes which four-character code and mask
        /// validation produces. The option list names the types offered in the editor, and the
        /// alias classes select presets directly.
        /// </summary>
        [Sort(20, 2)]
        [VCategory("Model")]
        [VBindable(VBindableSupport.None)]
        [PropertyGroupOption(
            typeof(PgReferenceSubsets),
            typeof(PgHmdSubsets),
            typeof(PgViveControllerSubsets),
            typeof(PgOculusControllerSubsets)
            )]
        public virtual PgControllerSubsets Model
        {
            get { return _Model.Value; }
            set { _Model.SetValue(value); }
        }

        SlimDX.Matrix useMatrix = MatrixEx.Identity;
        /// <summary>
        /// Starts with every bit set. ValidateComponent2 resets it to all bits on each group-A pass
        /// and replaces it only when a Model exists.
        /// </summary>
        uint ComponentMask = 0xffffffff;

        public DrawController(VSite site, string name)
            : base(site, name)
        {
            // Create all Model Parameter

            CreateMembers();
        }

        /// <summary>
        /// Each wrapper is created with the same default as the matching DefaultValue attribute.
        /// This must run before any property is read, because every getter dereferences its
        /// wrapper.
        /// </summary>
        void CreateMembers()
        {
            _ControlID = new VInt32(BGroup.A, this, 0);
            _DrawEnable = new VBoolean(BGroup.A, this, true);
            _UseTexture = new VBoolean(BGroup.A, this, true);
            _Model = new VGroupProperty<PgControllerSubsets>(this, BGroup.A);
            // Defaults the group to PgViveControllerSubsets; the alias classes replace this in
            // OnInstanceCreated after the instance exists.
            _Model.SelectPreset<PgViveControllerSubsets>();
        }
        /// <summary>
        /// Writes stream format 4, then the four wrappers. Reading is positional, so this order
        /// must match Deserialize exactly.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(4);
            serializer.Write(_ControlID);
            serializer.Write(_DrawEnable);
            serializer.Write(_UseTexture);
            serializer.Write(_Model);


        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            int v = deserializer.ReadVersion(4);
            // Streams below format 4 are rejected with a SerializationException instead of being
            // migrated, so no older layout is ever read here.
            if (v < 4)
            {
                throw new System.Runtime.Serialization.SerializationException("File was saved with an unofficial version of Zalrafen that is incompatible with the official version");
            }
            // Replaces the wrappers built by the constructor with the stored ones, in the same
            // order Serialize wrote them.
            _ControlID = (VInt32)deserializer.ReadObject();
            _DrawEnable = (VBoolean)deserializer.ReadObject();
            _UseTexture = (VBoolean)deserializer.ReadObject();

            _Model = (VGroupProperty<PgControllerSubsets>)deserializer.ReadObject();
        }

        /// <summary>
        /// On group A, snapshots the properties into plain fields for the render node. Trace:
        /// UseTexture true and a default Vive group with DrawAlways false give DrawFlags 0 | 0x1 =
        /// 0x1 and ComponentMask 0x1EF. With Model null, DrawFlags is only the texture bit and
        /// ComponentMask stays 0xffffffff. The groups value is returned unchanged.
        /// </summary>
        protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                paraIndex = ControlID;
                drawEnable = DrawEnable;
                ComponentMask = 0xffffffff;
                DrawFlags = (Model != null) ? Model.GetDrawFlags() : 0;
                if( UseTexture )
                    DrawFlags |= 0x00000001;

                // GetMask returns whatever the group cached in its own Validate. For the Vive,
                // Oculus and Odyssey groups that field is 0 until such a pass has run, while the
                // Reference and Hmd groups return all bits.
                if (Model != null)
                    ComponentMask = Model.GetMask();
            }
            return groups;
        }
        /// <summary>
        /// The render node is given this instance so it can read the cached fields at draw time.
        /// </summary>
        protected override Zalrafen.Kernel.Sys.AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        /// <summary>
        /// Reported through IDoNotOptimize; the value is fixed regardless of state.
        /// </summary>
        public OptimzationBanReason GetReason()
        {
            return OptimzationBanReason.Rendering;
        }

        #region AbsNodes

        /// <summary>
        /// Render node holding a back-reference to its component. It reads the fields cached by
        /// ValidateComponent2, but reads Model live.
        /// </summary>
        class ABS : AbsNode
        {
            DrawController root;
            public ABS(DrawController root) : base(root)
            {
                this.root = root;
            }

            /// <summary>
            /// Draws nothing unless the cached drawEnable is set and a Model is present, yet
            /// returns true in every case. The native begin call receives the group's
            /// four-character code, the slot, the flags and the part mask.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                if (root.drawEnable && root.Model != null)
                {
                    device.VRS.Apply(); 
                    // The begin call returns the number of subsets to draw. A count of zero or
                    // less skips the loop, but the end call still runs, so begin and end stay
                    // paired.
                    int Count = Zalrafen.Kernel.Engine.GfxState.OpenVrControllerBeginRender(
                        root.Model.GetDrawingFourCC(), root.paraIndex, root.DrawFlags, root.ComponentMask);

                    for(int a = 0; a < Count; a++)
                    {
                        // For each subset index, the state returned by UpdateCachedGfxState for
                        // that index issues the render call with the same flags passed to begin.
                        var state = UpdateCachedGfxState(device.GfxState, a);

                        state.OpenVrControllerRenderSubset(a, root.DrawFlags);
                    }

                    // Closes the bracket opened by the begin call within this same Setup
                    // invocation.
                    Zalrafen.Kernel.Engine.GfxState.OpenVrControllerEndRender();
                }
                return true;
            }
            /// <summary>
            /// Nothing is restored here; Setup opens and closes its own native begin/end bracket.
            /// </summary>
            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {

            }
        }
        #endregion
        #region MetaDataObjects For Icons

        /// <summary>
        /// Each alias creates an ordinary DrawController and, once the instance exists, selects a
        /// different group preset, replacing the Vive default set in CreateMembers. This one
        /// re-selects that same Vive group, which gives icon index 2.
        /// </summary>
        [MetaData]

        public class DrawViveController : VComponentAlias<Zalrafen.Basics.DrawController>
        {
            protected override void OnInstanceCreated(DrawController node)
            {
                node._Model.SelectPreset<DrawController.PgViveControllerSubsets>();
            }
        }

        /// <summary>
        /// Selecting the Oculus group gives the new instance icon index 4 and the seven-part Oculus
        /// mask layout.
        /// </summary>
        [MetaData]

        public class DrawOculusController : VComponentAlias<Zalrafen.Basics.DrawController>
        {
            protected override void OnInstanceCreated(DrawController node)
            {
                node._Model.SelectPreset<DrawController.PgOculusControllerSubsets>();
            }
        }

        /// <summary>
        /// Selecting the Odyssey group gives the new instance icon index 5, with the trackpad part
        /// off by default.
        /// </summary>
        [MetaData]

        public class DrawOdysseyController : VComponentAlias<Zalrafen.Basics.DrawController>
        {
            protected override void OnInstanceCreated(DrawController node)
            {
                node._Model.SelectPreset<DrawController.PgSamsungOdysseyControllerSubsets>();
            }
        }

        /// <summary>
        /// The reference group has no part toggles and its mask keeps every bit set; icon index 3.
        /// </summary>
        [MetaData]

        public class DrawReference : VComponentAlias<Zalrafen.Basics.DrawController>
        {
            protected override void OnInstanceCreated(DrawController node)
            {
                node._Model.SelectPreset<DrawController.PgReferenceSubsets>();
            }
        }

        /// <summary>
        /// The headset group answers GetControllerConfig only for index 0, from vr.Hmd; icon index
        /// 1.
        /// </summary>
        [MetaData]

        public class DrawHmd : VComponentAlias<Zalrafen.Basics.DrawController>
        {
            protected override void OnInstanceCreated(DrawController node)
            {
                node._Model.SelectPreset<DrawController.PgHmdSubsets>();
            }
        }
        #endregion
        #region PGs
        /// <summary>
        /// Abstract base for the subset groups. Subclasses must supply the four-character code and
        /// the mask, and may override the default controller config and draw flags.
        /// </summary>
        [MetaData]
        public abstract class PgControllerSubsets : DeferrablePropertyGroup
        {
            public PgControllerSubsets(IGroupProperty groupProperty, PropertyGroupPreset preset)
                : base(groupProperty, preset)
            { }
            protected override void CreateMembers()
            {
                base.CreateMembers();
            }
            abstract public uint GetDrawingFourCC();
            abstract internal uint GetMask();

            /// <summary>
            /// Default: fills config with an empty VrTouchConfig and reports false. The Reference
            /// group relies on this.
            /// </summary>
            virtual public bool GetControllerConfig(VrTouchManager vr, int index, out VrTouchConfig cfg)
            {
                cfg = new VrTouchConfig();
                return false;
            }

            /// <summary>
            /// Default: no extra draw flags. The Reference and Hmd groups use it, so only
            /// UseTexture can set a bit for them.
            /// </summary>
            virtual public uint GetDrawFlags()
            {
                return 0;
            }


            /// <summary>
            /// Writes format 1 with no fields of its own; subclasses write their wrappers after
            /// this.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                serializer.WriteVersion(1);

            }

            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);


                // No branch depends on v, but reading it consumes the version that Serialize
                // wrote, so subclass reads start at their own data.
                int v = deserializer.ReadVersion(1);
            }

        }


        /// <summary>
        /// Vive group: nine part toggles each map to one mask bit, and DrawAlways adds draw flag
        /// 0x2 instead of a mask bit.
        /// </summary>
        [MetaData]
        public class PgViveControllerSubsets : PgControllerSubsets
        {
            public override string StaticName
            {
                get { return DN; }
            }
            public override string DisplayName
            {
                get { return ""; }
            }

            protected VBoolean _Body;
            protected VBoolean _Button;
            protected VBoolean _Grip;
            protected VBoolean _Led;
            protected VBoolean _Status;
            protected VBoolean _SysButton;
            protected VBoolean _Trackpad;
            protected VBoolean _TrackpadTouch;
            protected VBoolean _Trigger;
            protected VBoolean _DrawAlways;
            /// <summary>
            /// Mask cached by Validate and returned by GetMask; it stays 0 until Validate has run
            /// with group A.
            /// </summary>
            uint ComponentMask;

            [Sort(21, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool Body
            {
                get { return _Body.Value; }
                set { _Body.SetValue(value); }
            }
            [Sort(22, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool Button
            {
                get { return _Button.Value; }
                set { _Button.SetValue(value); }
            }
            [Sort(23, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool Grip
            {
                get { return _Grip.Value; }
                set { _Grip.SetValue(value); }
            }
            [Sort(24, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool Led
            {
                get { return _Led.Value; }
                set { _Led.SetValue(value); }
            }
            [Sort(25, 2)]
            [VCategory("Subsets")]
            [DefaultValue(false)]
            public bool Status
            {
                get { return _Status.Value; }
                set { _Status.SetValue(value); }
            }
            [Sort(26, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool SysButton
            {
                get { return _SysButton.Value; }
                set { _SysButton.SetValue(value); }
            }
            [Sort(27, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool Trackpad
            {
                get { return _Trackpad.Value; }
                set { _Trackpad.SetValue(value); }
            }

            [Sort(29, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool TrackpadTouch
            {
                get { return _TrackpadTouch.Value; }
                set { _TrackpadTouch.SetValue(value); }
            }
            [Sort(30, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool Trigger
            {
                get { return _Trigger.Value; }
                set { _Trigger.SetValue(value); }
            }

            /// <summary>
            /// Sits in the Control category because it feeds GetDrawFlags, not the part mask.
            /// </summary>
            [Sort(40, 2)]
            [VCategory("Control")]
            [DefaultValue(false)]
            public bool DrawAlways
            {
                get { return _DrawAlways.Value; }
                set { _DrawAlways.SetValue(value); }
            }

            #region Presets
            /// <summary>
            /// Empty, so this group defines no presets of its own.
            /// </summary>
            internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
            {

            };
            #endregion
            public PgViveControllerSubsets(IGroupProperty groupProperty, PropertyGroupPreset preset)
                : base(groupProperty, preset)
            { }

            /// <summary>
            /// Creates the wrappers against the owning component, with defaults matching the
            /// DefaultValue attributes: every part is on except Status, and DrawAlways is off.
            /// </summary>
            protected override void CreateMembers()
            {
                base.CreateMembers();
                _Body = new VBoolean(BGroup.A, this.Component, true);
                _Button = new VBoolean(BGroup.A, this.Component, true);
                _Grip = new VBoolean(BGroup.A, this.Component, true);
                _Led = new VBoolean(BGroup.A, this.Component, true);
                _Status = new VBoolean(BGroup.A, this.Component, false);
                _SysButton = new VBoolean(BGroup.A, this.Component, true);
                _Trackpad = new VBoolean(BGroup.A, this.Component, true);
                _TrackpadTouch = new VBoolean(BGroup.A, this.Component, true);
                _Trigger = new VBoolean(BGroup.A, this.Component, true);
                _DrawAlways = new VBoolean(BGroup.A, this.Component, false);
            }
            public override uint GetDrawingFourCC()
            {
                // Four-character code passed to the native begin call to choose the model; each
                // group type returns a different code.
                return Misc.FourCC('T', 'D', 'V', '1');
            }
            public override uint GetDrawFlags()
            {
                // Returns 0x2 when DrawAlways is set. ValidateComponent2 then ORs in 0x1 for
                // UseTexture, giving 0x3 when both are on.
                return (DrawAlways) ? 0x00000002U : 0;
            }
            /// <summary>
            /// For a non-null vr and an index below the controller count, copies that controller's
            /// config and returns true only for the Mouse3D, Mouse3D_Local or Mouse3D_Model
            /// methods. Otherwise it hands back an empty config and false.
            /// </summary>
            public override bool GetControllerConfig(VrTouchManager vr, int index, out VrTouchConfig config)
            {
                if( vr != null && index < vr.Controller.Count)
                {
                    config = vr.Controller[index].config;
                    return config.method == TouchMethodEnum.Mouse3D
                        || config.method == TouchMethodEnum.Mouse3D_Local
                        || config.method == TouchMethodEnum.Mouse3D_Model;
                }
                config = new VrTouchConfig();
                return false;
            }

            /// <summary>
            /// Format 2 appends DrawAlways after the nine part wrappers; Deserialize uses the
            /// version to decide whether to read it.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                serializer.WriteVersion(2);

                //Serialize to serializer
                serializer.Write(_Body);
                serializer.Write(_Button);
                serializer.Write(_Grip);
                serializer.Write(_Led);
                serializer.Write(_Status);
                serializer.Write(_SysButton);
                serializer.Write(_Trackpad);
                serializer.Write(_TrackpadTouch);
                serializer.Write(_Trigger);
                serializer.Write(_DrawAlways);

            }

            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                int v = deserializer.ReadVersion(2);

                _Body = (VBoolean)deserializer.ReadObject();
                _Button = (VBoolean)deserializer.ReadObject();
                _Grip = (VBoolean)deserializer.ReadObject();
                _Led = (VBoolean)deserializer.ReadObject();
                _Status = (VBoolean)deserializer.ReadObject();
                _SysButton = (VBoolean)deserializer.ReadObject();
                _Trackpad = (VBoolean)deserializer.ReadObject();
                _TrackpadTouch = (VBoolean)deserializer.ReadObject();
                _Trigger = (VBoolean)deserializer.ReadObject();
                // Format 1 streams end after Trigger, so DrawAlways is created fresh with false,
                // the same default CreateMembers uses.
                if (v >= 2)
                {
                    _DrawAlways = (VBoolean)deserializer.ReadObject();
                }
                else
                {
                    _DrawAlways = new VBoolean(BGroup.A, this.Component, false);

                }
            }
            /// <summary>
            /// On group A, rebuilds the mask from one bit per part and adds BGroup.pg to the
            /// caller's groups. With the defaults, bits 0xF + 0x20 + 0x40 + 0x80 + 0x100 give
            /// 0x1EF, because Status (0x10) is off.
            /// </summary>
            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                if (groups.HasFlag(BGroup.A))
                {
                    // Resetting to 0 first makes a part that was switched off lose its bit instead
                    // of keeping the previous value.
                    ComponentMask = 0;
                    if (Body) ComponentMask |= 1;
                    if (Button) ComponentMask |= 2;
                    if (Grip) ComponentMask |= 4;
                    if (Led) ComponentMask |= 8;
                    if (Status) ComponentMask |= 0x10;
                    if (SysButton) ComponentMask |= 0x20;
                    if (Trackpad) ComponentMask |= 0x40;
                    if (TrackpadTouch) ComponentMask |= 0x80;
                    if (Trigger) ComponentMask |= 0x100;

                    groups |= BGroup.pg;
                }
            }
            internal override uint GetMask()
            {
                return ComponentMask;
            }

        }

        /// <summary>
        /// Oculus group: seven part toggles and no DrawAlways, so GetDrawFlags returns 0 and only
        /// UseTexture can set a flag.
        /// </summary>
        [MetaData]
        public class PgOculusControllerSubsets : PgControllerSubsets
        {
            public override string StaticName
            {
                get { return DN; }
            }
            public override string DisplayName
            {
                get { return ""; }
            }

            protected VBoolean _Body;
            protected VBoolean _Grip;
            protected VBoolean _Joystick;
            protected VBoolean _Trigger;
            protected VBoolean _SysButton;
            protected VBoolean _AXButton;
            protected VBoolean _BYButton;
            uint ComponentMask;

            [Sort(21, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool Body
            {
                get { return _Body.Value; }
                set { _Body.SetValue(value); }
            }
            [Sort(22, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool Grip
            {
                get { return _Grip.Value; }
                set { _Grip.SetValue(value); }
            }
            [Sort(23, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool Joystick
            {
                get { return _Joystick.Value; }
                set { _Joystick.SetValue(value); }
            }
            [Sort(24, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool Trigger
            {
                get { return _Trigger.Value; }
                set { _Trigger.SetValue(value); }
            }
            [Sort(25, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool SysButton
            {
                get { return _SysButton.Value; }
                set { _SysButton.SetValue(value); }
            }
            [Sort(26, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool AXButton
            {
                get { return _AXButton.Value; }
                set { _AXButton.SetValue(value); }
            }
            [Sort(27, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool BYButton
            {
                get { return _BYButton.Value; }
                set { _BYButton.SetValue(value); }
            }


            #region Presets
            internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
            {

            };
            #endregion
            //Ctor
            public PgOculusControllerSubsets(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
            {
            }

            protected override void CreateMembers()
            {
                base.CreateMembers();
                // Every part defaults to on, matching the DefaultValue attributes.
                _Body = new VBoolean(BGroup.A, this.Component, true);
                _Grip = new VBoolean(BGroup.A, this.Component, true);
                _Joystick = new VBoolean(BGroup.A, this.Component, true);
                _Trigger = new VBoolean(BGroup.A, this.Component, true);
                _SysButton = new VBoolean(BGroup.A, this.Component, true);
                _AXButton = new VBoolean(BGroup.A, this.Component, true);
                _BYButton = new VBoolean(BGroup.A, this.Component, true);
            }
            public override uint GetDrawingFourCC()
            {
                // A distinct code lets the native side select this model and interpret this
                // group's bit layout.
                return Misc.FourCC('T', 'D', 'O', '1');
            }

            public override bool GetControllerConfig(VrTouchManager vr, int index, out VrTouchConfig config)
            {
                if (vr != null && index < vr.Controller.Count)
                {
                    config = vr.Controller[index].config;
                    return config.method == TouchMethodEnum.Mouse3D
                        || config.method == TouchMethodEnum.Mouse3D_Local
                        || config.method == TouchMethodEnum.Mouse3D_Model;
                }
                config = new VrTouchConfig();
                return false;
            }
            public override uint GetDrawFlags()
            {
                return 0;
            }

            /// <summary>
            /// Format 1 writes seven wrappers; Deserialize reads them back in the same order with
            /// no version branches.
            /// </summary>
            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                serializer.WriteVersion(1);

                //Serialize to serializer
                serializer.Write(_Body);
                serializer.Write(_Grip);
                serializer.Write(_Joystick);
                serializer.Write(_Trigger);
                serializer.Write(_SysButton);
                serializer.Write(_AXButton);
                serializer.Write(_BYButton);
            }

            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);

                int v = deserializer.ReadVersion(1);
                _Body = (VBoolean)deserializer.ReadObject();
                _Grip = (VBoolean)deserializer.ReadObject();
                _Joystick = (VBoolean)deserializer.ReadObject();
                _Trigger = (VBoolean)deserializer.ReadObject();
                _SysButton = (VBoolean)deserializer.ReadObject();
                _AXButton = (VBoolean)deserializer.ReadObject();
                _BYButton = (VBoolean)deserializer.ReadObject();
            }
            /// <summary>
            /// Builds the mask with this group's own bit layout; Grip is 0x2 here but 0x4 in the
            /// Vive group, so a bit's meaning depends on the four-character code. With all defaults
            /// on, the mask is 0x7F.
            /// </summary>
            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                if (groups.HasFlag(BGroup.A))
                {
                    ComponentMask = 0;
                    if (Body) ComponentMask |= 1;
                    if (Grip) ComponentMask |= 2;
                    if (Joystick) ComponentMask |= 4;
                    if (Trigger) ComponentMask |= 8;
                    if (SysButton) ComponentMask |= 0x10;
                    if (AXButton) ComponentMask |= 0x20;
                    if (BYButton) ComponentMask |= 0x40;
                    groups |= BGroup.pg;
                }
            }
            internal override uint GetMask()
            {
                return ComponentMask;
            }

        }

        /// <summary>
        /// Odyssey group: six part toggles plus DrawAlways, which adds draw flag 0x2 as in the Vive
        /// group.
        /// </summary>
        [MetaData]
        public class PgSamsungOdysseyControllerSubsets : PgControllerSubsets
        {
            public override string StaticName
            {
                get { return DN; }
            }
            public override string DisplayName
            {
                get { return ""; }
            }

            protected VBoolean _Body;
            protected VBoolean _HandGrip;
            protected VBoolean _MenuButton;
            protected VBoolean _ThumbStick;
            protected VBoolean _Trackpad;
            protected VBoolean _Trigger;
            protected VBoolean _DrawAlways;
            uint ComponentMask;

            [Sort(21, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool Body
            {
                get { return _Body.Value; }
                set { _Body.SetValue(value); }
            }
            [Sort(22, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool HandGrip
            {
                get { return _HandGrip.Value; }
                set { _HandGrip.SetValue(value); }
            }
            [Sort(23, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool MenuButton
            {
                get { return _MenuButton.Value; }
                set { _MenuButton.SetValue(value); }
            }
            [Sort(24, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool ThumbStick
            {
                get { return _ThumbStick.Value; }
                set { _ThumbStick.SetValue(value); }
            }
            [Sort(25, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool Trackpad
            {
                get { return _Trackpad.Value; }
                set { _Trackpad.SetValue(value); }
            }

            [Sort(26, 2)]
            [VCategory("Subsets")]
            [DefaultValue(true)]
            public bool Trigger
            {
                get { return _Trigger.Value; }
                set { _Trigger.SetValue(value); }
            }

            [Sort(40, 2)]
            [VCategory("Control")]
            [DefaultValue(false)]
            public bool DrawAlways
            {
                get { return _DrawAlways.Value; }
                set { _DrawAlways.SetValue(value); }
            }

            #region Presets
            internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
            {

            };
            #endregion
            public PgSamsungOdysseyControllerSubsets(IGroupProperty groupProperty, PropertyGroupPreset preset)
                : base(groupProperty, preset)
            { }

            protected override void CreateMembers()
            {
                base.CreateMembers();
                _Body = new VBoolean(BGroup.A, this.Component, true);
                _HandGrip = new VBoolean(BGroup.A, this.Component, true);
                _MenuButton = new VBoolean(BGroup.A, this.Component, true);
                _ThumbStick = new VBoolean(BGroup.A, this.Component, true);
                // Trackpad is the only part off by default here, so the default mask lacks bit
                // 0x10.
                _Trackpad = new VBoolean(BGroup.A, this.Component, false);
                _Trigger = new VBoolean(BGroup.A, this.Component, true);
                _DrawAlways = new VBoolean(BGroup.A, this.Component, false);
            }
            public override uint GetDrawingFourCC()
            {
                return Misc.FourCC('T', 'D', 'S', '1');
            }
            public override bool GetControllerConfig(VrTouchManager vr, int index, out VrTouchConfig config)
            {
                if (vr != null && index < vr.Controller.Count)
                {
                    config = vr.Controller[index].config;
                    return config.method == TouchMethodEnum.Mouse3D
                        || config.method == TouchMethodEnum.Mouse3D_Local
                        || config.method == TouchMethodEnum.Mouse3D_Model;
                }
                config = new VrTouchConfig();
                return false;
            }

            public override uint GetDrawFlags()
            {
                return (DrawAlways) ? 0x00000002U : 0;
            }


            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                // Version 1 already carries DrawAlways, so Deserialize reads all seven wrappers
                // unconditionally; the extra arguments go to WriteVersion as given.
                serializer.WriteVersion(1, Zalrafen6.V6_01, "Samsung Odyssey Controller", false);

                //Serialize to serializer
                serializer.Write(_Body);
                serializer.Write(_HandGrip);
                serializer.Write(_MenuButton);
                serializer.Write(_ThumbStick);
                serializer.Write(_Trackpad);
                serializer.Write(_Trigger);
                serializer.Write(_DrawAlways);
            }

            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                int v = deserializer.ReadVersion(1);
                _Body = (VBoolean)deserializer.ReadObject();
                _HandGrip = (VBoolean)deserializer.ReadObject();
                _MenuButton = (VBoolean)deserializer.ReadObject();
                _ThumbStick = (VBoolean)deserializer.ReadObject();
                _Trackpad = (VBoolean)deserializer.ReadObject();
                _Trigger = (VBoolean)deserializer.ReadObject();
                _DrawAlways = (VBoolean)deserializer.ReadObject();
            }
            /// <summary>
            /// On group A, rebuilds the mask and adds BGroup.pg to groups. With the defaults, 1 + 2
            /// + 4 + 8 + 0x20 gives 0x2F.
            /// </summary>
            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                if (groups.HasFlag(BGroup.A))
                {
                    ComponentMask = 0;
                    if (Body) ComponentMask |= 1;
                    if (HandGrip) ComponentMask |= 2;
                    if (MenuButton) ComponentMask |= 4;
                    if (ThumbStick) ComponentMask |= 0x8;
                    if (Trackpad) ComponentMask |= 0x10;
                    if (Trigger) ComponentMask |= 0x20;

                    groups |= BGroup.pg;
                }
            }
            internal override uint GetMask()
            {
                return ComponentMask;
            }


        }

        /// <summary>
        /// Reference group: no part toggles and no Validate override, so its mask is fixed and its
        /// config and flags come from the base defaults.
        /// </summary>
        [MetaData]
        public class PgReferenceSubsets : PgControllerSubsets
        {
            public override string StaticName
            {
                get { return DN; }
            }
            public override string DisplayName
            {
                get { return ""; }
            }
            #region Presets
            internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
            {

            };
            #endregion
            public PgReferenceSubsets(IGroupProperty groupProperty, PropertyGroupPreset preset)
                : base(groupProperty, preset)
            { }
            public override uint GetDrawingFourCC()
            {
                return Misc.FourCC('T', 'D', 'R', 'F');
            }

            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                serializer.WriteVersion(1);
            }

            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                int v = deserializer.ReadVersion(1);
            }
            /// <summary>
            /// Every mask bit is set, so the mask filters out no part of this model.
            /// </summary>
            internal override uint GetMask()
            {
                return 0xffffffff;
            }
        }

        /// <summary>
        /// Headset group: no part toggles, with all mask bits set like the reference group; config
        /// comes from vr.Hmd rather than the controller list.
        /// </summary>
        [MetaData]
        public class PgHmdSubsets : PgControllerSubsets
        {
            public override string StaticName
            {
                get { return DN; }
            }
            public override string DisplayName
            {
                get { return ""; }
            }
            #region Presets
            internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
            {

            };
            #endregion
            public PgHmdSubsets(IGroupProperty groupProperty, PropertyGroupPreset preset)
                : base(groupProperty, preset)
            { }
            public override uint GetDrawingFourCC()
            {
                return Misc.FourCC('T', 'D', 'H', 'M');
            }
            /// <summary>
            /// Only index 0 resolves, to the headset's config, returning true for the three Mouse3D
            /// methods. A null vr or any other index gives an empty config and false.
            /// </summary>
            public override bool GetControllerConfig(VrTouchManager vr, int index, out VrTouchConfig config)
            {
                if (vr != null && index == 0)
                {
                    config = vr.Hmd.config;
                    return config.method == TouchMethodEnum.Mouse3D
                            || config.method == TouchMethodEnum.Mouse3D_Local
                            || config.method == TouchMethodEnum.Mouse3D_Model;
                }
                config = new VrTouchConfig();
                return false;
            }

            protected override void Serialize(ISerializer serializer, StreamingContext context)
            {
                base.Serialize(serializer, context);
                serializer.WriteVersion(1);
            }

            protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
            {
                base.Deserialize(deserializer, context);
                int v = deserializer.ReadVersion(1);
            }

            internal override uint GetMask()
            {
                return 0xffffffff;
            }
        }

        #endregion
    }
}
