/*
 * Tracks the active shader by applying whichever IAbsShader sits on top of the inherited stack and
 * recording its type in shaderApplied. The instance also implements IAbsShader itself as a shader
 * that applies nothing and reports ShaderType.None, and it is returned as DefaultState.
 * UpdateShaderType only refreshes the recorded type, while Apply2 both applies the shader and
 * records its type.
 */
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Gfx
{
    public sealed class VRSShader : VRSBase, IAbsShader
    {
        public VRSShader(VRS vrs, VDevice vDevice)
            : base(vrs, vDevice)
        {
            alwaysApply = true;
        }

        protected override object DefaultState
        {
            get 
            {
                // The default state is this instance, so applying it changes nothing on the device
                // and records ShaderType.None.
                return this; 
            }
        }

        /// <summary>
        /// Shader that is applied in the current render pass.
        /// </summary>
        public ShaderType ShaderApplied { get => shaderApplied; }

        #region Update/Apply

        /// <summary>
        /// Updates the ShaderApplied property based on the shader state present on top of the stack.
        /// </summary>
        public void UpdateShaderType()
        {
            // The top entry must be non-null here: a null entry casts without error but then
            // throws on the next line, since this method has no null branch.
            IAbsShader s = (IAbsShader)stack.Peek();
            shaderApplied = s.GetShaderType;
        }

        /// <summary>
        /// Applies the shader state present on top of the stack.
        /// </summary>
        protected override void Apply2(bool force)
        {
            IAbsShader s = (IAbsShader)stack.Peek();
            // A null top entry applies nothing and records None, so ShaderApplied still gives a
            // defined value.
            if (s != null)
            {
                s.ApplyShader(vDevice);
                shaderApplied = s.GetShaderType;
            }
            else
                shaderApplied = ShaderType.None;
        }

        public void Setup(IAbsShader Shader)
        {
            base.Setup(Shader);
        }
        #endregion

        private ShaderType shaderApplied;

        #region IAbsShader Members

        /// <summary>
        /// Left empty, so applying the default state leaves the device untouched.
        /// </summary>
        void IAbsShader.ApplyShader(VDevice device)
        { }

        ShaderType IAbsShader.GetShaderType
        { get { return ShaderType.None; } }

        #endregion

        #region IAbsBaseExt Members

        /// <summary>
        /// All dependency lists, including DepBlocking, are null for this state object.
        /// </summary>
        AbsNodeList IAbsBaseExt.DepWorld
        { get { return null; } }

        AbsNodeList IAbsBaseExt.DepView
        { get { return null; } }

        AbsNodeList IAbsBaseExt.DepProjection
        { get { return null; } }

        AbsNodeList IAbsBaseExt.DepViewport
        { get { return null; } }

        AbsNodeList IAbsBaseExt.DepRenderPass
        { get { return null; } }

        AbsNodeList IAbsBaseExt.DepShader
        { get { return null; } }

        AbsNodeList IAbsBaseExt.DepAlpha
        { get { return null; } }

        AbsNodeList IAbsBaseExt.DepGesture
        { get { return null; } }

        AbsNodeList IAbsBaseExt.DepRenderSetup
        { get { return null; } }

        AbsNodeList IAbsBaseExt.DepCamera
        { get { return null; } }

        AbsNodeList IAbsBase.DepBlocking => null;
        #endregion
    }
}
