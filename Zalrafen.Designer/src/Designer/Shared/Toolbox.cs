/*
 * Two cooperating helpers for the designer. VDesigner is a static registry: each designer service
 * (editors, toolbox, dialogs, hints, find form, config, repository manager) sits in a static
 * field, is stored by its Set method and is read back through a read-only property, so a getter
 * returns null until its setter has run. It also exposes two static events: ConfigChanged, raised
 * by SetConfig, and EditorService, raised by NotifyEditors. TreeBuilder assembles component
 * graphs: each Create method constructs components, adds them to the parent container's
 * Components, and for composite cases wires them together with VBinding.BindProperty. Camera,
 * projection and animation helpers take the site from the parent rather than from the builder.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using Syncfusion.Windows.Forms.Tools;

using Zalrafen.Kernel.CModel;


namespace Zalrafen.Designer.Shared
{
    /// <summary>
    /// The private constructor prevents instances, so the class is used only through its static
    /// members. Each field except isThreadSafe is shared by every thread, and a later Set call
    /// replaces the earlier value for all callers.
    /// </summary>
    public sealed class VDesigner
    {
        private VDesigner()
        {
        }

        /// <summary>
        /// Because the field is thread-static, each thread sees its own copy, and that copy starts
        /// as false. Setting it on one thread leaves every other thread reporting false.
        /// </summary>
        [ThreadStaticAttribute]
        static bool isThreadSafe;

        public static bool IsThreadSafe
        {
            get { return isThreadSafe; }
        }

        /// <summary>
        /// The flag can only be set to true for the calling thread; no member sets it back to
        /// false.
        /// </summary>
        public static void SetIsThreadSafe()
        {
            isThreadSafe = true;
        }

        static IZalrafenDesigner zalrafenDesigner;

        public static IZalrafenDesigner ZalrafenDesigner
        {
            get { return zalrafenDesigner; }
        }

        /// <summary>
        /// This setter and the other plain setters only store the reference. Passing null clears
        /// the service, and no notification is raised; only SetConfig raises an event.
        /// </summary>
        public static void SetZalrafenDesigner(IZalrafenDesigner zalrafenDesigner)
        {
            VDesigner.zalrafenDesigner = zalrafenDesigner;
        }

        static IPropertyEditor propertyEditor;

        public static IPropertyEditor PropertyEditor
        {
            get { return propertyEditor; }
        }

        public static void SetPropertyEditor(IPropertyEditor propertyEditor)
        {
            VDesigner.propertyEditor = propertyEditor;
        }

        static IAnimationEditor animationEditor;

        public static IAnimationEditor AnimationEditor
        {
            get { return animationEditor; }
        }

        public static void SetAnimationEditor(IAnimationEditor animationEditor)
        {
            VDesigner.animationEditor = animationEditor;
        }

        static IToolBox toolBox;

        public static IToolBox ToolBox
        {
            get { return toolBox; }
        }

        public static void SetToolBox(IToolBox toolBox)
        {
            VDesigner.toolBox = toolBox;
        }
        
        static ITextureShaderEditor textureShaderEditor;

        public static ITextureShaderEditor TextureShaderEditor
        {
            get { return textureShaderEditor; }
        }

        public static void SetTextureShaderEditor(ITextureShaderEditor textureShaderEditor)
        {
            VDesigner.textureShaderEditor = textureShaderEditor;
        }
        
        private static Zalrafen.Kernel.CModel.ITextEditor textEditor;

        public static Zalrafen.Kernel.CModel.ITextEditor TextEditor
        {
            get { return textEditor; }
        }

        public static void SetTextEditor(Zalrafen.Kernel.CModel.ITextEditor textEditor)
        {
            VDesigner.textEditor = textEditor;
        }
        
        static IDialogs dialogs;

        public static IDialogs Dialogs
        {
            get { return dialogs; }
        }

        public static void SetDialogs(IDialogs dialogs)
        {
            VDesigner.dialogs = dialogs;
        }

        static IDynamicHint dynamicHint;

        public static IDynamicHint DynamicHint
        {
            get { return dynamicHint; }
        }

        public static void SetDynamicHint(IDynamicHint dynamicHint)
        {
            VDesigner.dynamicHint = dynamicHint;
        }
        
        static Zalrafen.Designer.FindForm findForm;

        /// <summary>
		/// Gets the find form.
		/// </summary>
		/// <value>The find form.</value>
        public static Zalrafen.Designer.FindForm FindForm
        {
            get { return findForm; }
        }

        /// <summary>
		/// Sets the find form.
		/// </summary>
		/// <param name="findForm">Find form.</param>
        public static void SetFindForm(Zalrafen.Designer.FindForm findForm)
        {
            VDesigner.findForm = findForm;
        }

        static DesignerConfig config;

        /// <summary>
		/// Gets the config.
		/// </summary>
		/// <value>The config.</value>
        public static DesignerConfig Config
        {
            get { return config; }
        }
        
        /// <summary>
        /// Occurs when [config changed].
        /// </summary>
        public static event EventHandler ConfigChanged;

        /// <summary>
		/// Sets the config.
		/// </summary>
		/// <param name="config">Config.</param>
        public static void SetConfig(DesignerConfig config)
        {
            VDesigner.config = config;
            // The event fires after the field is assigned, so handlers that read VDesigner.Config
            // get the new value. The sender is null because there is no instance. The null check
            // skips the call when nobody has subscribed.
            if (ConfigChanged != null) ConfigChanged(null, EventArgs.Empty);
        }

        public static event EditorServiceHandler EditorService;

        /// <summary>
        /// Broadcasts sender, type and obj unchanged to every EditorService subscriber. With no
        /// subscribers the call does nothing.
        /// </summary>
        public static void NotifyEditors(object sender, EditorServiceType type, object obj)
        {
            if (EditorService != null) EditorService(sender, type, obj);
        }

        static Zalrafen.Designer.RepositoryManager repositoryManager;
        
        /// <summary>
        /// This accessor and its setter are internal, so only code in this assembly can read or
        /// replace the repository manager.
        /// </summary>
        internal static Zalrafen.Designer.RepositoryManager RepositoryManager
        {
            get { return repositoryManager; }
        }

        internal static void SetRepositoryManager(Zalrafen.Designer.RepositoryManager repositoryManager)
        {
            VDesigner.repositoryManager = repositoryManager;
        }
    }

    // HELPERS =========================================================================

    public class TreeBuilder
    {
        /// <summary>
        /// This site is given to components built by the container, group, axis, material, texture
        /// and mesh helpers. The camera, projection, animation, switcher and proxy helpers use
        /// parent.Site instead.
        /// </summary>
        VSite site;

        public TreeBuilder(VSite site)
        {
            // A null site is rejected at construction, so the methods that use this field never
            // receive a null site from it.
            if (null == site) throw new ArgumentNullException("Site");
            this.site = site;
        }

        public VLinkableContainer CreateContainer(IVContainer parent)
        {
            return CreateContainer(parent, null);
        }

        /// <summary>
        /// The component is built with the builder's site and the given name, which may be null. It
        /// is then added to the parent and returned, so the caller can configure it further.
        /// </summary>
        public VLinkableContainer CreateContainer(IVContainer parent, string name)
        {
            if (null == parent) throw new ArgumentNullException("Parent");
            VLinkableContainer cont = new VLinkableContainer(site, name);
            parent.Components.Add(cont);
            return cont;
        }

        public VLink LinkTo(IVComponent target, ILinkList linkList)
        {
            return LinkTo(target, linkList, -1);
        }

        /// <summary>
        /// Validation runs in this order: null target, then a target that is not a VLinkable
        /// (ArgumentException), then a null list. The index is clamped into 0..Count; with Count 3,
        /// an index of -1 becomes 0 and 7 becomes 3. Because the two-argument overload passes -1,
        /// it always hands index 0 to linkList.LinkTo.
        /// </summary>
        public VLink LinkTo(IVComponent target, ILinkList linkList, int index)
        {
            if (null == target) throw new ArgumentNullException("Target");
            VLinkable targetl = target as VLinkable;
            if (null == targetl) throw new ArgumentException("component is not linkable");
            if (null == linkList) throw new ArgumentNullException("LinkList");

            if (index < 0) index = 0;
            if (index > linkList.Count) index = linkList.Count;

            return linkList.LinkTo(targetl, index);
        }

        public Zalrafen.Basics.Group CreateGroup(IVContainer parent)
        {
            return CreateGroup(parent, null);
        }

        public Zalrafen.Basics.Group CreateGroup(IVContainer parent, string name)
        {
            // The group, axis, material and mesh helpers below follow the same pattern as
            // CreateContainer: check the parent, construct with the builder's site, add to the
            // parent, return.
            if (null == parent) throw new ArgumentNullException("Parent");
            Zalrafen.Basics.Group grp = new Zalrafen.Basics.Group(site, name);
            parent.Components.Add(grp);
            return grp;
        }

        public Zalrafen.Basics.Axis CreateAxis(IVContainer parent)
        {
            return CreateAxis(parent, null);
        }

        public Zalrafen.Basics.Axis CreateAxis(IVContainer parent, string name)
        {
            if (null == parent) throw new ArgumentNullException("Parent");
            Zalrafen.Basics.Axis axis = new Zalrafen.Basics.Axis(site, name);
            parent.Components.Add(axis);
            return axis;
        }

        public Zalrafen.Basics.SetMaterial CreateMaterial(IVContainer parent)
        {
            return CreateMaterial(parent, null);
        }

        public Zalrafen.Basics.SetMaterial CreateMaterial(IVContainer parent, string name)
        {
            if (null == parent) throw new ArgumentNullException("Parent");
            Zalrafen.Basics.SetMaterial mat = new Zalrafen.Basics.SetMaterial(site, name);
            parent.Components.Add(mat);
            return mat;
        }

        public Zalrafen.ImageProc.SetTexture CreateTexture(IVContainer parent, out Zalrafen.ImageProc.ImageLoader imgLoader)
        {
            return CreateTexture(parent, out imgLoader, null);
        }

        /// <summary>
        /// Three components are added in this order: the SetTexture under the given name, an
        /// unnamed AdvImageToTexture, and an unnamed ImageLoader. The loader is returned through
        /// the out parameter so the caller can set its file.
        /// </summary>
        public Zalrafen.ImageProc.SetTexture CreateTexture(IVContainer parent, out Zalrafen.ImageProc.ImageLoader imgLoader, string name)
        {
            if (null == parent) throw new ArgumentNullException("Parent");
            Zalrafen.ImageProc.SetTexture tex = new Zalrafen.ImageProc.SetTexture(site, name);
            parent.Components.Add(tex);
            Zalrafen.ImageProc.AdvImageToTexture conv = new Zalrafen.ImageProc.AdvImageToTexture(site, null);
            parent.Components.Add(conv);
            imgLoader = new Zalrafen.ImageProc.ImageLoader(site, null);
            parent.Components.Add(imgLoader);

            // Bindings are made only after all three components are in the parent, so each bound
            // end is already part of the container. The converter loads the loader's file itself.
            VBinding.BindProperty(conv, "Texture", tex, "Texture");
            // Taken together, the two bindings link loader.File with converter.File and
            // converter.Texture with texture.Texture, forming a chain from the loader to the
            // SetTexture.
            VBinding.BindProperty(imgLoader, "File", conv, "File");

            return tex;
        }

        public Zalrafen.ImageProc.SetTexture CreateTexture(IVContainer parent, out Zalrafen.ImageProc.DDSLoader ddsLoader)
        {
            return CreateTexture(parent, out ddsLoader, null);
        }

        /// <summary>
        /// The DDS variant adds only two components. The DDSLoader's Texture is bound straight to
        /// the SetTexture's Texture, with no converter in between.
        /// </summary>
        public Zalrafen.ImageProc.SetTexture CreateTexture(IVContainer parent, out Zalrafen.ImageProc.DDSLoader ddsLoader, string name)
        {
            if (null == parent) throw new ArgumentNullException("Parent");
            Zalrafen.ImageProc.SetTexture tex = new Zalrafen.ImageProc.SetTexture(site, name);
            parent.Components.Add(tex);
            ddsLoader = new Zalrafen.ImageProc.DDSLoader(site, null);
            parent.Components.Add(ddsLoader);

            VBinding.BindProperty(ddsLoader, "Texture", tex, "Texture");

            return tex;
        }

        /// <summary>
        /// Unlike the helpers above, parent is not null-checked, so a null parent fails at
        /// parent.Site with a NullReferenceException. The SetView and the ViewCamera receive the
        /// same name. Position, pan, tilt and roll are assigned after both components are added,
        /// and the View binding is made last; the SetView comes back through view.
        /// </summary>
        public Zalrafen.Basics.ViewCamera CreateViewCamera(Zalrafen.Kernel.CModel.IVContainer parent, string name,
            float posX, float posY, float posZ, float pan, float tilt, float roll, out Zalrafen.Basics.SetView view)
        {
            view = new Zalrafen.Basics.SetView(parent.Site, name);
            parent.Components.Add(view);
            Zalrafen.Basics.ViewCamera vcam = new Zalrafen.Basics.ViewCamera(parent.Site, name);
            parent.Components.Add(vcam);
            vcam.PositionX = posX;
            vcam.PositionY = posY;
            vcam.PositionZ = posZ;
            vcam.Pan = pan;
            vcam.Tilt = tilt;
            vcam.Roll = roll;

            VBinding.BindProperty(vcam, "View", view, "View");

            return vcam;
        }

        /// <summary>
        /// Follows the same sequence as CreateViewCamera, except that the camera is aimed at a
        /// target point (tgtX, tgtY, tgtZ) instead of being given pan and tilt. Roll is still
        /// applied, and parent is still not null-checked.
        /// </summary>
        public Zalrafen.Basics.ViewLookAt CreateViewLookAt(Zalrafen.Kernel.CModel.IVContainer parent, string name,
            float posX, float posY, float posZ, float tgtX, float tgtY, float tgtZ, float roll, out Zalrafen.Basics.SetView view)
        {
            view = new Zalrafen.Basics.SetView(parent.Site, name);
            parent.Components.Add(view);
            Zalrafen.Basics.ViewLookAt vcam = new Zalrafen.Basics.ViewLookAt(parent.Site, name);
            parent.Components.Add(vcam);
            vcam.PositionX = posX;
            vcam.PositionY = posY;
            vcam.PositionZ = posZ;
            vcam.TargetX = tgtX;
            vcam.TargetY = tgtY;
            vcam.TargetZ = tgtZ;
            vcam.Roll = roll;

            VBinding.BindProperty(vcam, "View", view, "View");

            return vcam;
        }

        /// <summary>
        /// The orbit camera is placed by target, yaw, pitch, roll and distance rather than by a
        /// position. As in the other view helpers, the SetView is added first and bound to the
        /// camera's View last.
        /// </summary>
        public Zalrafen.Basics.ViewOrbit CreateViewOrbit(Zalrafen.Kernel.CModel.IVContainer parent, string name,
            float tgtX, float tgtY, float tgtZ, float yaw, float pitch, float roll, float distance, out Zalrafen.Basics.SetView view)
        {
            view = new Zalrafen.Basics.SetView(parent.Site, name);
            parent.Components.Add(view);
            Zalrafen.Basics.ViewOrbit vcam = new Zalrafen.Basics.ViewOrbit(parent.Site, name);
            parent.Components.Add(vcam);
            vcam.TargetX = tgtX;
            vcam.TargetY = tgtY;
            vcam.TargetZ = tgtZ;
            vcam.Yaw = yaw;
            vcam.Pitch = pitch;
            vcam.Roll = roll;
            vcam.Distance = distance;

            VBinding.BindProperty(vcam, "View", view, "View");

            return vcam;
        }

        public Zalrafen.Basics.ProjectionFovy CreateProjectionFovy(Zalrafen.Kernel.CModel.IVContainer parent, string name,
            Zalrafen.Basics.VCoordinateSystem coordSystem, float aspect, Zalrafen.Basics.ProjectionFovy.AspectType aspectRelation,
            float fov, Zalrafen.Basics.ProjectionFovy.FovAxisType fovAxis, float centerX, float centerY, float zNear, float zFar, 
            out Zalrafen.Basics.SetProjection projection)
        {
            // The SetProjection container is created and added before the ProjectionFovy, and both
            // share the given name. Every projection parameter is set before the Projection
            // binding links them, and the container comes back through projection.
            projection = new Zalrafen.Basics.SetProjection(parent.Site, name);
            parent.Components.Add(projection);
            Zalrafen.Basics.ProjectionFovy proj = new Zalrafen.Basics.ProjectionFovy(parent.Site, name);
            parent.Components.Add(proj);
            proj.System = coordSystem;
            proj.Aspect = aspect;
            proj.AspectRelation = aspectRelation;
            proj.Fov = fov;
            proj.FovAxis = fovAxis;
            proj.X = centerX;
            proj.Y = centerY;
            proj.Near = zNear;
            proj.Far = zFar;

            VBinding.BindProperty(proj, "Projection", projection, "Projection");

            return proj;
        }

        public Zalrafen.Basics.ProjectionOrthogonal CreateProjectionOrtho(Zalrafen.Kernel.CModel.IVContainer parent, string name,
            Zalrafen.Basics.VCoordinateSystem coordSystem, float width, float height, float centerX, float centerY, float centerZ,
            float zShiftX, float zShiftY, float zNear, float zFar, out Zalrafen.Basics.SetProjection projection)
        {
            // The orthogonal variant follows the same order as CreateProjectionFovy. It takes
            // width, height, a three-part centre, z-shift values and near/far planes instead of
            // aspect and field of view.
            projection = new Zalrafen.Basics.SetProjection(parent.Site, name);
            parent.Components.Add(projection);
            Zalrafen.Basics.ProjectionOrthogonal proj = new Zalrafen.Basics.ProjectionOrthogonal(parent.Site, name);
            parent.Components.Add(proj);
            proj.System = coordSystem;
            proj.Width = width;
            proj.Height = height;
            proj.X = centerX;
            proj.Y = centerY;
            proj.Z = centerZ;
            proj.ZShiftX = zShiftX;
            proj.ZShiftY = zShiftY;
            proj.Near = zNear;
            proj.Far = zFar;

            VBinding.BindProperty(proj, "Projection", projection, "Projection");

            return proj;
        }

        public Zalrafen.Basics.VMesh CreateMesh(IVContainer parent)
        {
            return CreateMesh(parent, null);
        }

        public Zalrafen.Basics.VMesh CreateMesh(IVContainer parent, string name)
        {
            if (null == parent) throw new ArgumentNullException("Parent");
            Zalrafen.Basics.VMesh mesh = new Zalrafen.Basics.VMesh(site, name);
            parent.Components.Add(mesh);

            return mesh;
        }

        // ANIMATION HELPERS ---- -------------

        public Zalrafen.Kernel.Animation.Animation Anim_Create(Zalrafen.Kernel.CModel.IVContainer parent, string name)
        {
            // The site comes from the parent, and the parent is not null-checked. The new
            // Animation is only added to the parent; channels are attached afterwards through
            // Anim_CreateChannel.
            Zalrafen.Kernel.Animation.Animation dbg = new Zalrafen.Kernel.Animation.Animation(parent.Site, name);
            parent.Components.Add(dbg);
            return dbg;
        }

        /// <summary>
        /// Returns the key collection
        /// </summary>
        public Zalrafen.Kernel.Animation.KeyFrameCollection Anim_CreateChannel(
            Zalrafen.Kernel.Animation.Animation anim, System.Type forType, object[] path, VComponent target, string targetProperty)
        {
            // The factory result is cast to PropertyChannel, so any other channel type throws
            // InvalidCastException. The key frames returned are those of the animation's first
            // slice (Slices[0]) for this channel. The channel already exists before the target
            // property is looked up, so a failure in the binding step leaves the channel in the
            // animation.
            Zalrafen.Kernel.Animation.PropertyChannel ch = (Zalrafen.Kernel.Animation.PropertyChannel)Zalrafen.Kernel.Animation.ChannelFactory.CreateChannel(anim, false, forType, path);
            Zalrafen.Kernel.Animation.KeyFrameCollection kfc = ch.Animation.Slices[0].GetKeyFrameCollection(ch);
            ((VPropertyDescriptor)target.Properties[targetProperty]).VProperty.BindTo(ch.VProperty);
            return kfc;
        }

        public void Anim_BeginUpdateChannel(Zalrafen.Kernel.Animation.KeyFrameCollection kfc)
        {
            // Pair this call with Anim_EndUpdateChannel around a batch of Anim_AddKeyFrame calls
            // on the same collection.
            kfc.BeginUpdate();
        }

        public void Anim_EndUpdateChannel(Zalrafen.Kernel.Animation.KeyFrameCollection kfc)
        {
            // Closes the update batch opened by Anim_BeginUpdateChannel on the same collection.
            kfc.EndUpdate();
        }

        public Zalrafen.Kernel.Animation.KeyFrameBase Anim_AddKeyFrame(
            Zalrafen.Kernel.Animation.KeyFrameCollection kfc, double position, object value,
            Zalrafen.Kernel.Animation.SplineInterpolationMode interpolation, Zalrafen.Kernel.Animation.DVector handleLeftAbs, Zalrafen.Kernel.Animation.DVector handleRightAbs)
        {
            // A negative position returns null without creating a key frame. A position of 0.0 is
            // accepted.
            if (position < 0.0) return null;
            // CreateKeyFrame may return null, and that null is passed back to the caller
            // unchanged. The value is set before any spline settings are applied.
            Zalrafen.Kernel.Animation.KeyFrameBase kfb = kfc.CreateKeyFrame(position);
            if (null != kfb)
            {
                kfb.SetValue(value);
                Zalrafen.Kernel.Animation.SplineKeyFrameBase skfb = kfb as Zalrafen.Kernel.Animation.SplineKeyFrameBase;
                if (null != skfb)
                {
                    // Interpolation and both absolute handles are applied only to spline key
                    // frames; other key frames ignore these arguments. For example, with Bezier
                    // interpolation HandleMode is set to Full and then both handles are assigned.
                    // For any other mode, HandleMode keeps its previous value, but the handles are
                    // still written.
                    skfb.Interpolation = interpolation;
                    if (interpolation == Zalrafen.Kernel.Animation.SplineInterpolationMode.Bezier)
                        skfb.HandleMode = Zalrafen.Kernel.Animation.SplineHandleMode.Full;
                    skfb.HandleLeftAbs = handleLeftAbs;
                    skfb.HandleRightAbs = handleRightAbs;
                }
            }
            return kfb;
        }

        public Zalrafen.Basics.Switcher CreateSwitcher(IVContainer parent, string name, int outputCount)
        {
            if (null == parent) throw new ArgumentNullException("Parent");
            // The output count must be at least 1, so 0 or any negative value throws
            // ArgumentException before anything is added. The count is passed to the Switcher
            // constructor, which is built with the parent's site.
            if (outputCount < 1) throw new System.ArgumentException("Output Count");

            Zalrafen.Basics.Switcher mesh = new Zalrafen.Basics.Switcher(parent.Site, name, outputCount);
            parent.Components.Add(mesh);

            return mesh;
        }

        public VOutputProxy CreateOutputProxy(IVContainer parent, string name)
        {
            if (null == parent) throw new ArgumentNullException("Parent");

            // The proxy is constructed with parent.Site, added to the parent under the given name,
            // and returned for further wiring.
            VOutputProxy proxy = new VOutputProxy(parent.Site, name);
            parent.Components.Add(proxy);

            return proxy;
        }
    }
}
