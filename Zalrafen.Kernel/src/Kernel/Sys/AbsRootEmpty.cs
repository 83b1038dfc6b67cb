/*
 * AbsRootEmpty is a placeholder tree node that holds no world, view, projection, viewport,
 * render-pass, shader, alpha, gesture, render-setup or camera data of its own, and instead stores
 * references to other objects that provide them. Those references are filled either by Connect,
 * which asks an AbsNodeConnectBase for its Base* providers, or by BypassTo, which casts a parent
 * node and then walks up its Blocking chain to fill any gaps. Most interface members first check
 * the connected flag, throw InvalidOperationException when it is false, and otherwise forward to
 * the stored provider. Disconnect clears every reference and the flag, so a Connect or BypassTo
 * must run again before the forwarding members can be used.
 */
using System;

using SM     = SlimDX.Matrix;
using SV2    = SlimDX.Vector2;
using SV3    = SlimDX.Vector3;
using SV4    = SlimDX.Vector4;
using SC     = SlimDX.Color4;

using VDevice       = Zalrafen.Kernel.Gfx.VDevice;
using VRenderer     = Zalrafen.Kernel.Gfx.VRenderer;
using VRC           = Zalrafen.Kernel.Gfx.VRenderContext;

using VModule       = Zalrafen.Kernel.Sys.VModule;


namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// Provides an empty node in the AbsTree which can be connected to another node that provides the missing abstracted data to subordinated nodes
	/// </summary>
	public class AbsRootEmpty : AbsNode,
								IAbsAll,
								IAbsBlocking, IAbsBase, IAbsWorld, IAbsBaseExt,
								IAbsView, IAbsProjection, IAbsViewport, IAbsRenderPass, IAbsShader, IAbsGeometry, IAbsAlpha,
								IAbsGesture, IAbsRenderSetup, IAbsCamera
	{
		/// <summary>
		/// Linkable name of the last node passed to Connect, used only in exception messages; it
		/// stays null until Connect sees a node with a Linkable, and Disconnect does not clear it.
		/// </summary>
		private string lastConnectedName;
		/// <summary>
		/// Set once in the constructor; Validate uses it to decide whether the base validation also
		/// runs.
		/// </summary>
		private bool integrated;
		/// <summary>
		/// Gate checked by the forwarding members; written by the constructor, Connect, BypassTo
		/// and Disconnect.
		/// </summary>
		private bool connected = false;
		/// <summary>
		/// Text for exception messages: the names of the providers that were null after the last
		/// Connect, "ALL (Disconnected)" after Disconnect, or empty; BypassTo leaves it unchanged.
		/// </summary>
		private string missingInterfaces = "";

                /// <summary>
                /// Initializes a new instance of the <see cref="AbsRootEmpty"/> class.
                /// </summary>
                /// <param name="isIntegrated">if set to <c>true</c> [is integrated] which means that the empty root node actually functions as the abs tree root.</param>
                public AbsRootEmpty(bool isIntegrated = false)
				: base(null)
		{
			this.integrated = isIntegrated;
			// An integrated node counts as connected from construction on, even though no provider
			// has been assigned yet.
			this.connected = isIntegrated;
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="AbsRootEmpty"/> is connected.
		/// </summary>
		/// <value><c>true</c> if connected; otherwise, <c>false</c>.</value>
		public bool Connected
		{
			get
			{
				return connected;
			}
		}

		/// <summary>
		/// Connects the provided abstract node to this empty root node in the AbsTree.
		/// </summary>
		/// <param name="connectNode">The connect node.</param>
		public void Connect( AbsNodeConnectBase connectNode ) 
		{ 
			// Check supplied data
			if ( connectNode == null )
			{
				// A null node leaves every provider, the connected flag and the missing-interface
				// text exactly as they were.
				return;
			};

			// Fill missing data requirements
			Blocking	= connectNode.BaseBlocking();
			// Every provider slot is overwritten, including with null, so a second Connect fully
			// replaces the first one's providers rather than merging with them.
			World		= connectNode.BaseWorld();
			View		= connectNode.BaseView		();	
			Projection	= connectNode.BaseProjection();	
			Viewport	= connectNode.BaseViewport();
			RenderPass	= connectNode.BaseRenderPass();
			Shader		= connectNode.BaseShader();	
			Alpha		= connectNode.BaseAlpha();		
			Gesture		= connectNode.BaseGesture();
			RenderSetup	= connectNode.BaseRenderSetup();
			Camera		= connectNode.BaseCamera();	
			// Check provided data
			if (  ( Blocking	    == null )
				||( World			== null )
				||( View			== null )
				||( Projection		== null )
				||( Viewport		== null ) 
				||( RenderPass		== null ) 
				||( Shader			== null ) 
				||( Alpha			== null ) 
				||( Gesture			== null ) 
				||( RenderSetup		== null )
				||( Camera			== null ))
			{
				// A single null provider is enough to mark the node disconnected, but the non-null
				// providers just assigned stay stored.
				connected = false;
				// The list is rebuilt from empty in a fixed order; for example, a node lacking
				// only World and Camera yields "World; Camera; ".
				missingInterfaces = "";
				if ( Blocking == null ) missingInterfaces += "Blocking; ";
				if ( World == null )	missingInterfaces += "World; ";
				if ( View == null )		missingInterfaces += "View; ";
				if ( Projection == null )	missingInterfaces += "Projection; ";
				if ( Viewport == null )		missingInterfaces += "Viewport; ";
				if ( RenderPass == null )	missingInterfaces += "RenderPass; ";
				if ( Shader == null )		missingInterfaces += "Shader; ";
				if ( Alpha == null )		missingInterfaces += "Alpha; ";
				if ( Gesture == null )		missingInterfaces += "Gesture; ";
				if ( RenderSetup == null )	missingInterfaces += "RenderSetup; ";
				if ( Camera == null )		missingInterfaces += "Camera; ";
			}
			else
			{
				missingInterfaces = "";
				// Reached only when all eleven providers are non-null.
				connected = true;
			}

			// For error tracking purposes, remember the previously connected node's name
			if ( connectNode.Linkable != null )
				lastConnectedName = connectNode.Linkable.Name; 

		}

		/// <summary>
		/// Connects the abs nodes according to requested methodology, this function is used to connect the data provider node
		/// </summary>
		/// <param name="parent">The parent.</param>
		public void BypassTo( AbsNode parent )
		{
			#region Fill in the data gaps

			// Blocking takes the parent itself, while each other slot gets the parent only if it
			// implements that interface and null otherwise; a null parent leaves every slot null
			// and skips the loop below.
			Blocking	= parent;
			World		= parent as IAbsWorld;
			View		= parent as IAbsView;
			Projection	= parent as IAbsProjection;
			Viewport	= parent as IAbsViewport;
			RenderPass  = parent as IAbsRenderPass;
			Shader		= parent as IAbsShader;
			Alpha		= parent as IAbsAlpha;
			Gesture		= parent as IAbsGesture;
			RenderSetup = parent as IAbsRenderSetup;
			Camera		= parent as IAbsCamera;

			// Search upwards in tree the gaps
			AbsNodeBase tmp = parent;
			// The walk continues while any slot is still empty and stops once a step yields no
			// node. Example: if the parent implements only IAbsWorld and IAbsView and its Blocking
			// node implements the rest, one iteration fills every slot and the loop ends.
			while ( tmp != null && (( Blocking  == null )
				                  ||( World		 == null )
				                  ||( View		 == null )
				                  ||( Projection == null )
				                  ||( Viewport   == null ) 
				                  ||( RenderPass == null ) 
				                  ||( Shader	 == null )
				                  ||( Alpha		 == null )
				                  ||( Gesture	 == null )
								  ||( RenderSetup == null ) 
								  ||( Camera	 == null ) ))
			{

				// Moves one level up; if the Blocking reference is not an AbsNodeBase, tmp becomes
				// null, the casts below yield null, and the loop ends at the next check.
				tmp = tmp.Blocking as AbsNodeBase;

				// Only still-empty slots are filled, so for each interface the nearest node upward
				// that implements it wins.
				if( Blocking   == null ) Blocking   = tmp;
				if( World	   == null ) World      = tmp as IAbsWorld;
				if( View       == null ) View       = tmp as IAbsView;
				if( Projection == null ) Projection = tmp as IAbsProjection;
				if( Viewport   == null ) Viewport   = tmp as IAbsViewport;
				if( RenderPass == null ) RenderPass = tmp as IAbsRenderPass;
				if( Shader     == null ) Shader     = tmp as IAbsShader;
				if( Alpha      == null ) Alpha 	    = tmp as IAbsAlpha;
				if( Gesture	   == null ) Gesture	= tmp as IAbsGesture;
				if( RenderSetup== null ) RenderSetup= tmp as IAbsRenderSetup;
				if( Camera	   == null ) Camera		= tmp as IAbsCamera;
			}
			#endregion				

			// The node is marked connected even if the walk reached the top with some slots still
			// null.
			connected = true;
		}

		/// <summary>
		/// Disconnects all references to other nodes.
		/// </summary>
		public void Disconnect()
		{
			Blocking = null;			
			World = null;			
			View = null;				
			Projection = null;			
			Viewport = null;			
			RenderPass = null;			
			Shader = null;				
			Alpha = null;			
			Gesture = null;
			RenderSetup = null;
			Camera = null;

			// Shown in the exception messages of the forwarding members until the next Connect
			// replaces it.
			missingInterfaces = "ALL (Disconnected)";
			connected = false;
		}

		#region Validating

    /// <summary>
    /// Validates this instance.
    /// This means that it is guaranteed that all previous operations succeeded and future ones can rely on all values that are cached.
    /// </summary>
    public override void Validate( VRenderer renderer, VDevice device)
		{
			// Each set bit in InvalidGroups triggers its own Invalidate call, in this fixed order;
			// bits that are not set are skipped.
			if ((InvalidGroups & AbsGroup.Blocking) != 0) InvalidateBlocking();
			if ((InvalidGroups & AbsGroup.World) != 0) InvalidateWorld();
			if ((InvalidGroups & AbsGroup.View) != 0) InvalidateView();
			if ((InvalidGroups & AbsGroup.Projection) != 0) InvalidateProjection();
			if ((InvalidGroups & AbsGroup.Viewport) != 0) InvalidateViewport();
			if ((InvalidGroups & AbsGroup.RenderPass) != 0) InvalidateRenderPass();
			if ((InvalidGroups & AbsGroup.Shader) != 0) InvalidateShader();
			if ((InvalidGroups & AbsGroup.Alpha) != 0) InvalidateAlpha();
			if ((InvalidGroups & AbsGroup.Gesture) != 0) InvalidateGesture();
			if ((InvalidGroups & AbsGroup.RenderSetup) != 0) InvalidateRenderSetup();
			if ((InvalidGroups & AbsGroup.Camera) != 0) InvalidateCamera();

			// Base validation runs only for an integrated node, that is, one that serves as the
			// root of its tree.
			if (integrated)
				base.Validate(renderer, device);
				
			// Clearing the flags means the next Validate does nothing here unless groups are
			// invalidated again in between.
			InvalidGroups = AbsGroup.None;
		}

        #endregion

                #region Rendering

               public override void Render(VRenderer renderer, VDevice device, VRC context)
               {
			// Base rendering runs first, so the overlays below are drawn after it.
			base.Render(renderer, device, context);

			// Bounding boxes need both the renderer flag and a connected node, because drawing
			// them reads data through this node's providers.
			if ((renderer.RenderFlags & Gfx.VRenderFlags.ShowBoundingBoxes) != 0  &&  connected)
				device.RenderAbsBoundingBoxes(device, this);

			// The editing overlay depends only on the edit-mode flag, not on the connection state.
			if ((renderer.InRendererEditModeFlags & Gfx.VRendererEditModeFlags.EditModeActive) != 0)
				device.RenderSceneEditingOverlay(this);
		}

		protected override void RenderChildren( VRenderer renderer, VDevice device, VRC context ) 
		{ 
                        if ( _DepBlocking.Count == 1  &&  _DepBlocking.Nodes[ 0 ].Linkable != null )
                        {
                                VModule mod = _DepBlocking.Nodes[ 0 ].Linkable.Site as VModule;
                        }

			base.RenderChildren( renderer, device, context );
		}

		#endregion

		#region AbsInterfaces

                #region IAbsWorld

                /// <summary>
                /// Gets the abstracted world matrix, which must be provided by another node that is connected to this node in the AbsTree.
                /// </summary>
                /// <exception cref="InvalidOperationException">AbsTree in [semantic name path of the scene port] is not connected to a parent AbsTree due missing ({0}) Abs-Interfaces!</exception>
                public SM WorldMatrix
		{
			get
			{
				// Same guard as in every forwarding member below: while not connected, the
				// exception message names the last connected node and the interfaces that were
				// missing.
				if ( !Connected )
					throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
				// Returns the world matrix of whichever provider Connect or BypassTo stored.
				return World.WorldMatrix;
			}
		}

		public Zalrafen.Basics.GeoSystem GetGeoSystem
		{
			get
			{
				if (!Connected)
					throw new InvalidOperationException(string.Format("AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces));
				return World.GetGeoSystem;
			}
		}

		public void ApplyWorld( VDevice device )
		{
			if ( !Connected )
				throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
			// Applies the provider's world setup to the device; this node adds nothing of its own.
			World.ApplyWorld( device );
		}        
        #endregion

		#region IAbsView

		public SM ViewMatrix
		{
			get
			{
				if ( !Connected )
					throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
				return View.ViewMatrix;
			}
		}

		public SV3 ViewDirection
		{
			get
			{
				if ( !Connected )
					throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
				return View.ViewDirection;
			}
		}

		public SV3 ViewPosition
		{
			get
			{
				if ( !Connected )
					throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
				return View.ViewPosition;
			}
		}

		public SM ViewOrigin
		{
			get
			{
				if ( !Connected )
					throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
				return View.ViewOrigin;
			}
		}

		public void ApplyView(VDevice device, Gfx.RenderSetupManipulator allowedSetup)
		{
			if (!Connected)
				throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
			// The allowed setup flags are passed through unchanged to the view provider.
			View.ApplyView( device, allowedSetup );
		}

		#endregion

		#region IAbsProjection
    public SM GetProjectionMatrix(VDevice device, Gfx.RenderSetupManipulator allowedSetup, Engine.Viewport? viewport)
		{
			if ( !Connected )
				throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
			// The optional viewport is passed through unchanged, including null.
			return Projection.GetProjectionMatrix( device,allowedSetup, viewport );
		}

    public void ApplyProjection(VDevice device, Gfx.RenderSetupManipulator allowedSetup)
		{
			if ( !Connected )
				throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
			Projection.ApplyProjection( device,allowedSetup);
		}

		#endregion

		#region IAbsViewport

		public Engine.Viewport RootViewport
		{
			get
			{
				if ( !Connected )
					throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
				return Viewport.RootViewport;
			}
		}

		public Engine.Viewport ViewportD3D
		{
			get
			{
				// Unlike the other viewport members, this one does not check connected; without a
				// provider it returns a default-constructed viewport instead of throwing.
				if ( Viewport != null )
					return Viewport.ViewportD3D;
				else
					return new Engine.Viewport();
			}
		}

		public Engine.Viewport GetViewport( VDevice device, bool inClusterSpace = false )
		{
			if ( !Connected )
				throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
			// inClusterSpace defaults to false and is passed through unchanged to the provider.
			return Viewport.GetViewport( device, inClusterSpace );
		}

		public void ApplyViewport( VDevice device )
		{
			if ( !Connected )
				throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
			Viewport.ApplyViewport( device );
		}

		public bool Cleared
		{
			get
			{
				if ( !Connected )
					throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
				return Viewport.Cleared;
			}
			set
			{
				// The setter is guarded like the getter, so the Cleared flag of the provider
				// cannot be written while disconnected.
				if ( !Connected )
					throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
				Viewport.Cleared = value;
			}
		}

		public Kernel.Layers.LayoutEngine Layoutengine
		{
			get
			{
				if ( !Connected )
					throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
				return Viewport.Layoutengine;
			}
		}

		#endregion

		#region IAbsShader

		void IAbsShader.ApplyShader( VDevice device )
		{
			if ( !Connected )
				throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
			// Reachable only through an IAbsShader reference, because the interface is implemented
			// explicitly.
			Shader.ApplyShader( device );
		}

                /// <summary>
                /// This member has no connected check and reads Shader directly.
                /// </summary>
                Zalrafen.Kernel.Gfx.ShaderType IAbsShader.GetShaderType => Shader.GetShaderType;

                #endregion

		#region IAbsAlpha

		public float AlphaValue
		{
			get
			{
				if ( !Connected )
					throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
				return Alpha.AlphaValue;
			}
		}

		public Gfx.VRelation Relation
		{
			get
			{
				if ( !Connected )
					throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
				return Alpha.Relation;
			}
		}

		public bool AutoBlocked
		{
			get
			{
				if ( !Connected )
					throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );
				return Alpha.AutoBlocked;
			}
		}
		#endregion
		#region IAbsRenderPass
		public System.Collections.Generic.List<AbsRenderPass> GetPasses()
		{
			// No connected check here; when no render-pass provider is stored, the caller gets
			// null rather than an exception.
			if ( RenderPass != null )
				return RenderPass.GetPasses();
			return null;
		}
		#endregion
		#region IAbsGesture

		/// <summary>
		/// The gesture members do not use the stored Gesture provider: this node reports no
		/// mapping, no bound touches and ignores touch events.
		/// </summary>
		public Zalrafen.Basics.GestureMappingType GetGestureMappingType()
		{
			return Zalrafen.Basics.GestureMappingType.None;
		}

		public bool HasBoundTouch( Kernel.Input.Touch touch )
		{
			return false; 
		}

		public void ReleaseAllTouches()
		{
		}

		public bool CanHandleTouchType( Kernel.Input.Touch.TouchType type, Zalrafen.Basics.TouchGroup touchGroup, Kernel.Input.TouchMethodEnum touchMethod )
		{
			// Accepts every touch type, group and method.
			return true; 
		}

		public void HandleTouchBegin( Gfx.VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry tEventEntry )
		{
		}

		public void HandleTouchUpdate( Gfx.VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry tEventEntry )
		{
		}

		public void HandleTouchRemove( Gfx.VRenderer renderer, Zalrafen.Kernel.Input.DeviceMultiTouch.TouchEventEntry tEventEntry, bool isCanceled )
		{
		}

		#endregion
		#region IAbsRenderSetup

		/// <summary>
		/// currentFlags defaults to 0 and is handed to the render-setup provider, which computes
		/// the resulting flags.
		/// </summary>
		public Gfx.RenderSetupManipulator RenderSetupFlags( Gfx.RenderSetupManipulator currentFlags = 0 )
		{
			if ( !Connected )
				throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );

			return RenderSetup.RenderSetupFlags( currentFlags );
		}

		#endregion
		#region IAbsCamera

		public bool isUnitPixels
		{
			get
			{
				if ( !Connected )
					throw new InvalidOperationException( string.Format( "AbsTree in ScenePort {0} is not connected to a parent AbsTree due missing ({1}) Abs-Interfaces!", lastConnectedName, missingInterfaces ) );

				// Forwards to the camera provider that was found by Connect or BypassTo.
				return Camera.isUnitPixels;
			}
		}
		#endregion
		#endregion
	}
}
