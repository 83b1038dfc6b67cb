/*
 * Defines an axis-aligned box from three sizes and three alignments, all held as Geometry-group
 * properties. When Geometry is invalidated, ValidateComponent2 marks the abs nodes' geometry dirty
 * and drops the cached box. GetBoundingBoxData then rebuilds bbMin/bbMax lazily on the next query.
 * The nested ABS node clears its geometry flag and invalidates geometry during validation, and it
 * takes part in a render pass only on filtered or unfiltered-rendering devices. Property
 * categories are reported to the editor in a fixed order, Size then Align.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Microsoft.DirectX;

namespace Zalrafen.Basics
{
	[ClassIcon( "Icons.Volume.png", "Zalrafen.Nodes.Design" )]
	[VToolBoxItem( "Volume", "", "Icons.Volume.png", "Zalrafen.Nodes.Design", ParentItem = typeof( Zalrafen.Basics.Arrange ) )]
	[System.ComponentModel.EditorBrowsable( System.ComponentModel.EditorBrowsableState.Never )]
	[System.ComponentModel.Category( "World" )]
	[System.ComponentModel.Description( "Define a Volume/BoundingBox" )]
	public class VVolume : VSingleLinkable, IAbsBoundingBox, IManagedCategories
	{
		/// <summary>
		/// Each size starts at 1 and is marked Favored; each alignment starts at Center.
		/// </summary>
		protected VSingle _SizeX;
		protected VSingle _SizeY;
		protected VSingle _SizeZ;
		
		protected VInt32 _AlignX;
		protected VInt32 _AlignY;
		protected VInt32 _AlignZ;

		/// <summary>
		/// True while bbMin/bbMax match the current sizes and alignments. It is reset on Geometry
		/// invalidation and whenever the node is blocked or inactive.
		/// </summary>
		protected bool haveBB = false;

		public VVolume( VSite site, string name )
			: base( site, name )
		{
			_SizeX = new VSingle( BGroup.Geometry, this, 1.0f );
			_SizeY = new VSingle( BGroup.Geometry, this, 1.0f );
			_SizeZ = new VSingle( BGroup.Geometry, this, 1.0f );

			_AlignX = new VInt32( BGroup.Geometry, this, (int)VAlignmentX.Center );
			_AlignY = new VInt32( BGroup.Geometry, this, (int)VAlignmentY.Center );
			_AlignZ = new VInt32( BGroup.Geometry, this, (int)VAlignmentZ.Center );

			_SizeX.Favored = true;
			_SizeY.Favored = true;
			_SizeZ.Favored = true;
		}

		protected override BGroup InputGroups
		{
			get
			{
				return( BGroup.Geometry );
			}
		}

		#region Properties

		#region SizeX

		[System.ComponentModel.Category( "Size" )]
		[System.ComponentModel.DefaultValue( 1.0f )]
		public float SizeX
		{
			get
			{
				return( _SizeX.Value );
			}

			set
			{
				_SizeX.SetValue( value );
			}
		}
		#endregion

		#region SizeY

		[System.ComponentModel.Category( "Size" )]
		[System.ComponentModel.DefaultValue( 1.0f )]
		public float SizeY
		{
			get
			{
				return( _SizeY.Value );
			}

			set
			{
				_SizeY.SetValue( value );
			}
		}
		#endregion

		#region SizeZ

		[System.ComponentModel.Category( "Size" )]
		[System.ComponentModel.DefaultValue( 1.0f )]
		public float SizeZ
		{
			get
			{
				return( _SizeZ.Value );
			}

			set
			{
				_SizeZ.SetValue( value );
			}
		}
		#endregion

		#region AlignX

		[System.ComponentModel.Category( "Align" )]
		[System.ComponentModel.DefaultValue( VAlignmentX.Center )]
		public VAlignmentX AlignX
		{
			get
			{
				return( (VAlignmentX)_AlignX.Value );
			}

			set
			{
				_AlignX.SetValue( (int)value );
			}
		}
		#endregion

		#region AlignY

		[System.ComponentModel.Category( "Align" )]
		[System.ComponentModel.DefaultValue( VAlignmentY.Center )]
		public VAlignmentY AlignY
		{
			get
			{
				return( (VAlignmentY)_AlignY.Value );
			}

			set
			{
				_AlignY.SetValue( (int)value );
			}
		}
		#endregion

		#region AlignZ

		[System.ComponentModel.Category( "Align" )]
		[System.ComponentModel.DefaultValue( VAlignmentZ.Center )]
		public VAlignmentZ AlignZ
		{
			get
			{
				return( (VAlignmentZ)_AlignZ.Value );
			}

			set
			{
				_AlignZ.SetValue( (int)value );
			}
		}
		#endregion

		#endregion

		#region CSerializable

		/// <summary>
		/// The six properties are written in a fixed sequence that Deserialize must read back
		/// identically.
		/// </summary>
		protected override void Serialize( ISerializer serializer, StreamingContext context )
		{
			base.Serialize( serializer, context );

			serializer.WriteVersion( (byte)1 );

			serializer.Write( _SizeX );
			serializer.Write( _SizeY );
			serializer.Write( _SizeZ );

			serializer.Write( _AlignX );
			serializer.Write( _AlignY );
			serializer.Write( _AlignZ );
		}

		protected override void Deserialize( IDeserializer deserializer, StreamingContext context )
		{
			base.Deserialize( deserializer, context );

			deserializer.ReadVersion( (byte)1 );

			// The deserialized objects replace the property instances created by the constructor.
			_SizeX = (VSingle)deserializer.ReadObject();
			_SizeY = (VSingle)deserializer.ReadObject();
			_SizeZ = (VSingle)deserializer.ReadObject();

			_AlignX = (VInt32)deserializer.ReadObject();
			_AlignY = (VInt32)deserializer.ReadObject();
			_AlignZ = (VInt32)deserializer.ReadObject();
		}

		#endregion

		/// <summary>
		/// Only the Geometry bit triggers work. Every incoming group is passed back unchanged.
		/// </summary>
		protected override BGroup ValidateComponent2( VRenderer renderer, VDevice device, BGroup groups )
		{
			if( ( groups & BGroup.Geometry ) != 0 )
			{
				if( absNodes != null )
				{
					absNodes.Invalidate( AbsGroup.Geometry );
					absNodes.InvalidateRevNodes();
				}
				haveBB = false;
			}

			return( groups );
		}

		protected override AbsNodeBase CreateAbsNode()
		{
			return( new ABS( this ) );
		}

		#region Class ABS

		class ABS : AbsNode, IAbsGeometry
		{
			VVolume vVolume;

			public ABS( VVolume vVolume )
				: base( vVolume )
			{
				this.vVolume = vVolume;
			}

			protected override void Validate2( VRenderer renderer, VDevice device, bool manualBlocked )
			{
				if( ( InvalidGroups & AbsGroup.Geometry ) != 0 )
				{
					// The flag is cleared before InvalidateGeometry is called.
					InvalidGroups &= ~AbsGroup.Geometry;

					InvalidateGeometry();
				}
			}

			protected override bool Setup( VRenderer renderer, VDevice device, VRenderContext context )
			{
				// Returning false keeps the node out of rendering on a device that is neither
				// filtered nor set to render unfiltered.
				if( device.IsFiltered || device.RenderUnfiltered )
				{
					return( true );
				}
				else
				{
					return( false );
				}
			}
		}

		#endregion

		#region IAbsBounding

		/// <summary>
		/// A blocked node returns false with a default BBData. An inactive node returns true with a
		/// Null-type box. Otherwise the cached or freshly computed corners come back as an
		/// AxisAligned box, with V3 always zeroed.
		/// </summary>
		public bool GetBoundingBoxData( ref BBData bbData )
		{
			if( __blocked )
			{
				haveBB = false;
				bbData = new BBData();
				return( false );
			}

			bbData.V3 = Vector3.Empty;

			if( __inactive )
			{
				haveBB = false;
				bbData.V1 = Vector3.Empty;
				bbData.V2 = Vector3.Empty;
				bbData.Type = AbsBoundingBoxType.Null;
				return( true );
			}

			if( !haveBB )
			{
				haveBB = true;

				float sizeX = _SizeX.Value;
				float sizeY = _SizeY.Value;
				float sizeZ = _SizeZ.Value;

				VAlignmentX alignX = AlignX;
				VAlignmentY alignY = AlignY;
				VAlignmentZ alignZ = AlignZ;

				// The minimum corner depends on alignment. For SizeX 4: Center gives -2, Right
				// gives -4, and Left gives 0. Bottom and Back behave like Right on the Y and Z
				// axes.
				bbMin.X = alignX == VAlignmentX.Center ? -sizeX / 2 : alignX == VAlignmentX.Right ? -sizeX : 0;
				bbMin.Y = alignY == VAlignmentY.Center ? -sizeY / 2 : alignY == VAlignmentY.Bottom ? -sizeY : 0;
				bbMin.Z = alignZ == VAlignmentZ.Center ? -sizeZ / 2 : alignZ == VAlignmentZ.Back ? -sizeZ : 0;

				// The maximum corner mirrors the minimum. For SizeX 4: Center gives 2, Left gives
				// 4, and Right gives 0, so the box always spans the full size. Top and Front
				// behave like Left on the Y and Z axes.
				bbMax.X = alignX == VAlignmentX.Center ? sizeX / 2 : alignX == VAlignmentX.Left ? sizeX : 0;
				bbMax.Y = alignY == VAlignmentY.Center ? sizeY / 2 : alignY == VAlignmentY.Top ? sizeY : 0;
				bbMax.Z = alignZ == VAlignmentZ.Center ? sizeZ / 2 : alignZ == VAlignmentZ.Front ? sizeZ : 0;
			}

			bbData.V1 = bbMin;
			bbData.V2 = bbMax;

			bbData.Type = AbsBoundingBoxType.AxisAligned;
			return( true );
		}

		Vector3 bbMin = Vector3.Empty;
		Vector3 bbMax = Vector3.Empty;
		#endregion

		#region IManagedCategories

		public bool CanSort
		{
			get
			{
				return( true );
			}
		}

		/// <summary>
		/// Category order returned by GetSortedCats: Size first, then Align.
		/// </summary>
		static readonly string[]  SORTED = new string[] { "Size", "Align" };

		public string[] GetDefaultCollapsed()
		{
			return( null );
		}

		public string[] GetSortedCats()
		{
			return( SORTED );
		}
		#endregion

	}
}
