/*
 * Detects the mouse hovering over rendered meshes. As the mesh tester it receives RenderMeshNotify
 * while geometry draws. There it unprojects the cursor into a ray in that geometry's space and ORs
 * a bounding-sphere, box or box-then-mesh result into a hit flag. A later Event-group validation
 * compares the flag with the previous result, updates MouseOver and queues OnMouseEnter or
 * OnMouseLeave on a change. It then clears the flag for the next round. Proc-group validation
 * copies Bounding and SubsetSensitive into plain fields that the hit test reads.
 */
using ex = Zalrafen.Kernel.Sys.VAbort;

using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;



using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Sys.CS;

using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Zalrafen.Basics
{
    [EditorBrowsable(EditorBrowsableState.Advanced)]
	[ClassIcon("Icons.MouseOver.png", "Zalrafen.Nodes.Design")]
	[VToolBoxItem("MouseOver", "", "Icons.MouseOver.png", "Zalrafen.Nodes.Design")]
	[Category("Geometry")]

	public class VMouseOver : VComponent, IMeshTester, IValueGenerator
	{

		protected VMeshTesterProperty _Tester;
		protected VBoolean _MouseOver;
		protected VInt32 _Bounding;
		protected VBoolean _SubsetSensitive;

 		/// <summary>
 		/// Fired only on transitions, through EnqueueFire in ValidateComponent2, never directly
 		/// from RenderMeshNotify.
 		/// </summary>
 		private  VStaticEvent _OnMouseEnter,_OnMouseLeave;

		protected override BGroup InputGroups { get { return BGroup.Proc | BGroup.Event; } }

		public VMouseOver(VSite site, string name)
			: base(site, name)
		{
			_Tester = new VMeshTesterProperty(	BGroup.Renderer, this, this);
			_MouseOver = new VBoolean(BGroup.Renderer, this, false);
			_Bounding = new VInt32(BGroup.Proc,this,1);
			_SubsetSensitive = new VBoolean(BGroup.Proc, this, false);

			_OnMouseEnter = new VStaticEvent(BGroup.Renderer, this, "OnMouseEnter","Events","Occurs when Mouse enters geometry");
			_OnMouseLeave = new VStaticEvent(BGroup.Renderer, this, "OnMouseLeave","Events","Occurs when Mouse leaves geometry");
		
		}


		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Version 2 added _SubsetSensitive at the end; the write order must stay identical to
			// the read order in Deserialize.
			serializer.WriteVersion(2);

			serializer.Write(_Tester);
			serializer.Write(_MouseOver);
			serializer.Write(_Bounding);
			serializer.Write(_OnMouseEnter);
			serializer.Write(_OnMouseLeave);
			serializer.Write(_SubsetSensitive);

		}


		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			byte version = deserializer.ReadVersion(2);

			_Tester = (VMeshTesterProperty)deserializer.ReadObject();
			// Re-associates the restored tester property with this instance, the same owner the
			// constructor passes.
			_Tester.SetValueByOwner(this);

			_MouseOver = (VBoolean)deserializer.ReadObject();
			_Bounding = (VInt32)deserializer.ReadObject();

			_OnMouseEnter = (VStaticEvent)deserializer.ReadObject();
			_OnMouseLeave = (VStaticEvent)deserializer.ReadObject();

			// Version 1 streams end after the two events, so their objects get SubsetSensitive
			// false, the constructor default.
			if (version >= 2)
			{
				_SubsetSensitive = (VBoolean)deserializer.ReadObject();
			}
			else
			{
				_SubsetSensitive = new VBoolean(BGroup.Proc, this, false);
			}

		}


		[Category("Tester")]
		[VBindableAttribute(VBindableSupport.ReadOnly)]
		public IMeshTester Tester
		{ 
			get { return _Tester.Value; }
		}

		[Category("Mesh")]
		[DefaultValue(false)]
		[VBindableAttribute(VBindableSupport.ReadOnly)]
		public bool MouseOver 
		{ 
			get { return _MouseOver.Value; }
			set { _MouseOver.SetValue(value); } 
		}

		[Category("Bounding")]
		[DefaultValue(BoundingTest.Box)]
		public BoundingTest Bounding
		{
			get { return (BoundingTest)_Bounding.Value; }
			set { _Bounding.SetValue((int)value); }
		}

		[Category("Bounding")]
		[DefaultValue(false)]
		public bool SubsetSensitive
		{
			get { return _SubsetSensitive.Value; }
			set { _SubsetSensitive.SetValue(value); }
		}

		/// <summary>
		/// Snapshot of the settings taken in the Proc pass; RenderMeshNotify reads these fields
		/// rather than the bound properties.
		/// </summary>
		BoundingTest bound;
		bool subsetSensitive;

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Proc) != 0)
			{
				bound = (BoundingTest)_Bounding.Value;
				subsetSensitive = _SubsetSensitive.Value;
			}
			if ((groups & BGroup.Event) != 0)
			{
                // Edge detection against lastHit: a hit after no hit sets entered, no hit after a
                // hit sets left, and an unchanged state sets neither. Example: the sequence false,
                // true, true, false raises enter on the second pass and leave on the fourth.
                if (hit)
                {
                    if (!lastHit)
                        entered = true;
                    else
                        entered = false;
                    left = false;
                    lastHit = hit;
                }
                else
                {
                    if (lastHit)
                        left = true;
                    else
                        left = false;
                    entered = false;
                    lastHit = hit;
                }
                // MouseOver and the events change only on a transition, and only then is
                // BGroup.Renderer added to the returned groups.
                if (entered || left)
                {
                    _MouseOver.SetValue(lastHit);
                    if (entered)
                    {
                        _OnMouseEnter.EnqueueFire(EventArgs.Empty);
                    }
                    if (left)
                    {
                        _OnMouseLeave.EnqueueFire(EventArgs.Empty); 
                    }
                    groups |= BGroup.Renderer;
                }
                // Cleared so the next round of RenderMeshNotify calls starts from no hit.
                hit = false;
			}
			return groups;
		}

		bool entered = false;
		bool left = false;
        bool hit = false;
        bool lastHit = false;
		public void RenderMeshNotify(VMeshBase sender, VResGeometry geometry, VDevice device, VRenderer renderer)
		{
            // Once any geometry has hit in this round, later meshes skip the ray test.
            if (hit) return;

            if (geometry == null || !geometry.IsValid) return;

            Point point = device.PointToClient(renderer);
            // Negative client coordinates mean the cursor is left of or above the render area, so
            // nothing is tested.
            if (point.X < 0 || point.Y < 0)
                return;
          
            // Screen depths 0 and 1 unproject to points on the near and far planes, and their
            // difference is the ray direction. Including the world matrix puts the ray in the
            // geometry's local space, matching the local bounds used below.
            Vector3 start = new Vector3(point.X, point.Y, 0);
            Vector3 direct = new Vector3(point.X, point.Y, 1);

            Viewport vp = device.ResultViewport;
            
            Matrix world = device.VRS.World.Top.WorldMatrix;       
            Matrix proj = device.VRS.Projection.Top.ProjectionMatrix;
            Matrix view = device.VRS.View.Top.ViewMatrix;

            start.Unproject(vp, proj, view, world);
            direct.Unproject(vp, proj, view, world);
                
            direct.Subtract(start);

            // Sphere mode tests only the bounding sphere and returns before the box test.
            if (bound == BoundingTest.Sphere)
            {
                Vector3 center = new Vector3();
                float radius = 0;
                
                // With SubsetSensitive on, only a VMesh sender's active subset bounds are used;
                // other senders fall back to the whole geometry.
                if (subsetSensitive && sender is VMesh)
                {
                    geometry.GetBoundingSphere(((VMesh)sender).GetActiveSubset(), out center, out radius);
                }
                else
                {
                    geometry.GetBoundingSphere(out center, out radius);
                }
                hit |= Geometry.SphereBoundProbe(center, radius, start, direct);

            
                return;
            }

            Vector3 min, max;

            if (subsetSensitive && sender is VMesh)
            {
                geometry.GetBoundingBox(((VMesh)sender).GetActiveSubset(), out min, out max);
            }
            else
            {
                geometry.GetBoundingBox(out min, out max);

            }
            
            bool m = Geometry.BoxBoundProbe(min, max, start, direct);

            // Mesh mode uses the box as a cheap pre-test and runs the exact mesh test only when
            // the box is hit.
            if (m && bound == BoundingTest.Mesh)
                m = geometry.MeshIntersected(start, direct);

            hit |= m;


		}


		#region object overrides

		public override string ToString()
		{ 
			return "MouseOver"; 
		}

		#endregion
	}
}
