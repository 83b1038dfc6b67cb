/*
 * Four sealed VRSBase subclasses hold the world, view, projection and viewport render states, each
 * reading entries from the base class's stack. Every class treats its stack entries as one
 * interface: Top and Apply2 peek the stack and cast the entry to that type. Apply2 hands the top
 * entry the VDevice so it can apply itself, and the view and projection entries also receive
 * RenderSetupManipulator.Scene. Each typed Setup forwards to base.Setup.
 */
namespace Zalrafen.Kernel.Gfx
{
    public sealed class VRSWorld : VRSBase
    {
        public VRSWorld(VRS vrs, VDevice vDevice) : base(vrs, vDevice) { }

        /// <summary>
        /// A null top entry, the same value this returns, makes Apply2 send nothing to the device.
        /// </summary>
        protected override object DefaultState { get { return null; ; } }

        public Zalrafen.Kernel.Sys.IAbsWorld Top
        {
            // A null entry casts to null, but an entry of another type makes the cast throw
            // InvalidCastException.
            get { return (Zalrafen.Kernel.Sys.IAbsWorld)stack.Peek(); }

        }

        /// <summary>
        /// Applies the data from the stack
        /// </summary>
        protected override void Apply2(bool force)
        {
            Zalrafen.Kernel.Sys.IAbsWorld top = (Zalrafen.Kernel.Sys.IAbsWorld)(stack.Peek());
            // Skipping null means an empty world state leaves the device untouched.
            if (top != null)
                top.ApplyWorld(vDevice);
        }

        /// <summary>
        /// The new modifier hides base.Setup, so this typed overload runs only when called through
        /// a VRSWorld reference; a call through a VRSBase reference reaches the base method
        /// directly.
        /// </summary>
        public new void Setup(Zalrafen.Kernel.Sys.IAbsWorld World)
        {
            base.Setup(World);
        }
    }

    public sealed class VRSView : VRSBase
    {
        public VRSView(VRS vrs, VDevice vDevice) : base(vrs, vDevice) { }

        protected override object DefaultState { get { return null; ; } }

        public Zalrafen.Kernel.Sys.IAbsView Top
        {
            get { return (Zalrafen.Kernel.Sys.IAbsView)stack.Peek(); }

        }

        /// <summary>
        /// Applies the data from the stack
        /// </summary>
        protected override void Apply2(bool force)
        {
            Zalrafen.Kernel.Sys.IAbsView top = (Zalrafen.Kernel.Sys.IAbsView)(stack.Peek());
            if (top != null)
                top.ApplyView(vDevice, RenderSetupManipulator.Scene);
        }

        public new void Setup(Zalrafen.Kernel.Sys.IAbsView View)
        {
            base.Setup(View);
        }
    }

    public sealed class VRSProjection : VRSBase
    {
        public VRSProjection(VRS vrs, VDevice vDevice) : base(vrs, vDevice) { }
        protected override object DefaultState { get { return null; ; } }

        public Zalrafen.Kernel.Sys.IAbsProjection Top
        {
            get { return (Zalrafen.Kernel.Sys.IAbsProjection)stack.Peek(); }

        }

        /// <summary>
        /// Applies the data from the stack
        /// </summary>
        protected override void Apply2(bool force)
        {
            Zalrafen.Kernel.Sys.IAbsProjection top = (Zalrafen.Kernel.Sys.IAbsProjection)(stack.Peek());
            if (top != null)
                top.ApplyProjection(vDevice, RenderSetupManipulator.Scene);
        }

        public new void Setup(Zalrafen.Kernel.Sys.IAbsProjection Projection)
        {
            base.Setup(Projection);
        }

    }

    public sealed class VRSViewport : VRSBase
    {
        public VRSViewport(VRS vrs, VDevice vDevice) : base(vrs, vDevice) { }
        protected override object DefaultState { get { return null; ; } }

        public Zalrafen.Kernel.Sys.IAbsViewport Top
        {
            get { return (Zalrafen.Kernel.Sys.IAbsViewport)stack.Peek(); }

        }

        /// <summary>
        /// Applies the data from the stack
        /// </summary>
        protected override void Apply2(bool force)
        {
            Zalrafen.Kernel.Sys.IAbsViewport top = (Zalrafen.Kernel.Sys.IAbsViewport)(stack.Peek());
            if (top != null)
                top.ApplyViewport(vDevice);
        }

        public new void Setup(Zalrafen.Kernel.Sys.IAbsViewport Viewport)
        {
            // Accepting only IAbsViewport here keeps other state types out of calls made through a
            // VRSViewport reference.
            base.Setup(Viewport);
        }

    }
}
