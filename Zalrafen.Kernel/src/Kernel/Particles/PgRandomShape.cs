/*
 * Defines the random-emitter shape settings: an abstract base plus box, sphere, bubble, disk and
 * ring variants, each holding editable float properties. When the group-A flag is set, each
 * variant's Validate invalidates group A on its component and copies the property values into
 * private cached fields. Its Update then writes those cached values through a pointer into an
 * unmanaged ParaEmitNexusRandom struct. Validate must run before Update for the struct to reflect
 * current property values. Until it does, the cached fields keep their C# default of zero, so
 * Update would write zero sizes and a zero density.
 */
using System;
using System.Linq;

using System.Runtime.Serialization;
using System.ComponentModel.Design.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;

using Double = System.Double;
using Boolean = System.Boolean;
using Single = System.Single;


namespace Zalrafen.Kernel.Particles
{
	/// <summary>
	/// Base for every emitter shape group; it adds only a version marker to serialization, the
	/// abstract Update contract and the shared flag handling in Validate.
	/// </summary>
	[MetaData]
	public abstract class PgRandomShape : PropertyGroup
	{
		public override bool Grouped { get { return true; } }

		public
		PgRandomShape ( IGroupProperty groupProperty, PropertyGroupPreset preset )
		:	base ( groupProperty, preset )
		{
			
		}

		/// <summary>
		/// Writes the base group's data first and then version 0; Deserialize reads in that same
		/// order, so the two must change together.
		/// </summary>
		protected override void
		Serialize ( ISerializer serializer, StreamingContext context )
		{
			base.Serialize ( serializer, context );
			serializer.WriteVersion ( 0 );
		}

		/// <summary>
		/// Reads the base data and then expects version 0, mirroring Serialize; changing the order
		/// or version here without changing Serialize breaks reading of saved data.
		/// </summary>
		protected override void
		Deserialize ( IDeserializer deserializer, StreamingContext context )
		{
			base.Deserialize ( deserializer, context );
			deserializer.ReadVersion ( 0 );
		}

		/// <summary>
		/// Each subclass fills the shape fields of the unmanaged struct from its cached values;
		/// para must point to valid, writable memory for the length of the call.
		/// </summary>
		internal unsafe	abstract void Update	( ParaEmitNexusRandom* para );

		/// <summary>
		/// Because groups is passed by ref, the caller sees the added pg flag; with A set, this
		/// base version only invalidates the component and caches nothing.
		/// </summary>
		public override void
		Validate ( VRenderer renderer, VDevice device, ref BGroup groups )
		{
			if ( groups.HasFlag ( BGroup.B ) ) 
				groups |= BGroup.pg;

			if ( groups.HasFlag ( BGroup.A ) )
			{
				Component.Invalidate ( BGroup.A );
			}
		}
	}


	/// <summary>
	/// Box shape: three axis sizes, an overall size multiplier and a density, with no thickness.
	/// </summary>
	[MetaData]
	public class PgRandomShapeBox : PgRandomShape
	{

		/// <summary>
		/// Each editable property pairs with a lowercase cached field that only Validate refreshes;
		/// the attribute tags it with group A, the flag Validate checks, and allows 0 up to
		/// float.MaxValue.
		/// </summary>
		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 11, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeX;
		float	sizeX;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 12, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeY;
		float	sizeY;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 13, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeZ;
		float	sizeZ;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 14, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeAll;
		float	sizeAll;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 21, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle Density;
		float	density;



		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }


		public
		PgRandomShapeBox ( IGroupProperty groupProperty, PropertyGroupPreset preset )
		:	base ( groupProperty, preset )
		{
			
		}

		/// <summary>
		/// Repeats the base flag handling and, when A is set, snapshots every property so Update
		/// can read plain floats instead of the property objects.
		/// </summary>
		public override void
		Validate ( VRenderer renderer, VDevice device, ref BGroup groups )
		{
			if ( groups.HasFlag ( BGroup.B ) ) 
				groups |= BGroup.pg;

			if ( groups.HasFlag ( BGroup.A ) )
			{
				Component.Invalidate ( BGroup.A );
				sizeX = this.SizeX.Value;
				sizeY = this.SizeY.Value;
				sizeZ = this.SizeZ.Value;
				sizeAll = this.SizeAll.Value;
				// The property minimum is 0, but the cached density is raised to at least 0.00001:
				// an entered 0 becomes 0.00001, while 2.5 stays 2.5.
				density = Math.Max ( 0.00001F, this.Density.Value );
			}
		}

		/// <summary>
		/// Box never uses thickness, so ShapeFuzz is forced to 0.
		/// </summary>
		internal unsafe override void
		Update ( ParaEmitNexusRandom* para )
		{
			para->Shape = ParaEmitNexusRandomShape.Box;
			para->ShapeDensity = density;
			para->ShapeFuzz = 0f;

			// Each axis is scaled by the overall size: SizeX 2 with SizeAll 1.5 gives 3 on x. Both
			// may reach float.MaxValue, and a float product past that range becomes infinity.
			para->Size.x = sizeX * sizeAll;
			para->Size.y = sizeY * sizeAll;
			para->Size.z = sizeZ * sizeAll;
		}
	}


	/// <summary>
	/// Sphere shape: the same properties and caching as the box, differing only in the shape code
	/// it writes.
	/// </summary>
	[MetaData]
	public class PgRandomShapeSphere : PgRandomShape
	{

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 11, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeX;
		float	sizeX;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 12, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeY;
		float	sizeY;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 13, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeZ;
		float	sizeZ;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 14, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeAll;
		float	sizeAll;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 21, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle Density;
		float	density;



		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }


		public
		PgRandomShapeSphere ( IGroupProperty groupProperty, PropertyGroupPreset preset )
		:	base ( groupProperty, preset )
		{
			
		}

		public override void
		Validate ( VRenderer renderer, VDevice device, ref BGroup groups )
		{
			if ( groups.HasFlag ( BGroup.B ) ) 
				groups |= BGroup.pg;

			if ( groups.HasFlag ( BGroup.A ) )
			{
				Component.Invalidate ( BGroup.A );
				sizeX = this.SizeX.Value;
				sizeY = this.SizeY.Value;
				sizeZ = this.SizeZ.Value;
				sizeAll = this.SizeAll.Value;
				density = Math.Max ( 0.00001F, this.Density.Value );
			}
		}

		internal unsafe override void
		Update ( ParaEmitNexusRandom* para )
		{
			// Only the shape code differs from the box; density, a fuzz of 0 and the scaled sizes
			// are written the same way.
			para->Shape = ParaEmitNexusRandomShape.Sphere;
			para->ShapeDensity = density;
			para->ShapeFuzz = 0f;

			para->Size.x = sizeX * sizeAll;
			para->Size.y = sizeY * sizeAll;
			para->Size.z = sizeZ * sizeAll;
		}
	}


	/// <summary>
	/// Bubble shape: the sphere's properties plus a thickness, which Update passes on as ShapeFuzz.
	/// </summary>
	[MetaData]
	public class PgRandomShapeBubble : PgRandomShape
	{

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 11, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeX;
		float	sizeX;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 11, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeY;
		float	sizeY;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 13, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeZ;
		float	sizeZ;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 14, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeAll;
		float	sizeAll;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 21, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle Density;
		float	density;

		/// <summary>
		/// Thickness defaults to 0, so a new bubble, disk or ring writes a fuzz of 0 until this
		/// property is edited.
		/// </summary>
		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 22, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 0f )]
		protected VSingle Thickness;
		float	thickness;



		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }


		public
		PgRandomShapeBubble ( IGroupProperty groupProperty, PropertyGroupPreset preset )
		:	base ( groupProperty, preset )
		{
			
		}

		public override void
		Validate ( VRenderer renderer, VDevice device, ref BGroup groups )
		{
			if ( groups.HasFlag ( BGroup.B ) ) 
				groups |= BGroup.pg;

			if ( groups.HasFlag ( BGroup.A ) )
			{
				Component.Invalidate ( BGroup.A );
				sizeX = this.SizeX.Value;
				sizeY = this.SizeY.Value;
				sizeZ = this.SizeZ.Value;
				sizeAll = this.SizeAll.Value;
				density = Math.Max ( 0.00001F, this.Density.Value );
				// Thickness is cached without clamping, so 0 passes through unchanged, unlike
				// density.
				thickness = this.Thickness.Value;
			}
		}

		internal unsafe override void
		Update ( ParaEmitNexusRandom* para )
		{
			para->Shape = ParaEmitNexusRandomShape.Bubble;
			para->ShapeDensity = density;
			// The cached thickness goes into ShapeFuzz, where box and sphere write a fixed 0.
			para->ShapeFuzz = thickness;

			para->Size.x = sizeX * sizeAll;
			para->Size.y = sizeY * sizeAll;
			para->Size.z = sizeZ * sizeAll;
		}
	}


	/// <summary>
	/// Disk shape: it has no SizeY property, so the y extent is fixed in Update and only the x and
	/// z sizes are editable.
	/// </summary>
	[MetaData]
	public class PgRandomShapeDisk : PgRandomShape
	{

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 11, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeX;
		float	sizeX;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 13, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeZ;
		float	sizeZ;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 14, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeAll;
		float	sizeAll;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 21, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle Density;
		float	density;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 22, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 0f )]
		protected VSingle Thickness;
		float	thickness;



		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }


		public
		PgRandomShapeDisk ( IGroupProperty groupProperty, PropertyGroupPreset preset )
		:	base ( groupProperty, preset )
		{
			
		}

		public override void
		Validate ( VRenderer renderer, VDevice device, ref BGroup groups )
		{
			if ( groups.HasFlag ( BGroup.B ) ) 
				groups |= BGroup.pg;

			if ( groups.HasFlag ( BGroup.A ) )
			{
				Component.Invalidate ( BGroup.A );
				sizeX = this.SizeX.Value;
				sizeZ = this.SizeZ.Value;
				sizeAll = this.SizeAll.Value;
				density = Math.Max ( 0.00001F, this.Density.Value );
				thickness = this.Thickness.Value;
			}
		}

		internal unsafe override void
		Update ( ParaEmitNexusRandom* para )
		{
			para->Shape = ParaEmitNexusRandomShape.Disk;
			para->ShapeDensity = density;
			para->ShapeFuzz = thickness;

			para->Size.x = sizeX * sizeAll;
			// The y size is a constant 1 and is not scaled by SizeAll: with SizeAll 4, x and z
			// grow fourfold while y stays 1.
			para->Size.y = 1;
			para->Size.z = sizeZ * sizeAll;
		}
	}


	/// <summary>
	/// Ring shape: it has the same properties, caching and fixed y size as the disk and differs
	/// only in the shape code written.
	/// </summary>
	[MetaData]
	public class PgRandomShapeRing : PgRandomShape
	{

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 11, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeX;
		float	sizeX;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 13, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeZ;
		float	sizeZ;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 14, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle SizeAll;
		float	sizeAll;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 21, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 1f )]
		protected VSingle Density;
		float	density;

		[OrdinaryProperty ( null, BGroup = BGroup.A, Sort = 22, Step = 0.01F, Min = 0, Max = 3.4028235E+38F, Default = 0f )]
		protected VSingle Thickness;
		float	thickness;



		public override string StaticName { get { return DN; } }
		public override string DisplayName { get { return DN; } }


		public
		PgRandomShapeRing ( IGroupProperty groupProperty, PropertyGroupPreset preset )
		:	base ( groupProperty, preset )
		{
			
		}

		public override void
		Validate ( VRenderer renderer, VDevice device, ref BGroup groups )
		{
			if ( groups.HasFlag ( BGroup.B ) ) 
				groups |= BGroup.pg;

			if ( groups.HasFlag ( BGroup.A ) )
			{
				Component.Invalidate ( BGroup.A );
				sizeX = this.SizeX.Value;
				sizeZ = this.SizeZ.Value;
				sizeAll = this.SizeAll.Value;
				density = Math.Max ( 0.00001F, this.Density.Value );
				thickness = this.Thickness.Value;
			}
		}

		internal unsafe override void
		Update ( ParaEmitNexusRandom* para )
		{
			para->Shape = ParaEmitNexusRandomShape.Ring;
			para->ShapeDensity = density;
			para->ShapeFuzz = thickness;

			para->Size.x = sizeX * sizeAll;
			// As for the disk, y stays at 1 whatever SizeAll is, leaving only x and z to scale.
			para->Size.y = 1;
			para->Size.z = sizeZ * sizeAll;
		}
	}

}
