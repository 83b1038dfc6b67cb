using System.Diagnostics;
using System.Runtime.InteropServices;

using SlimDX;
using D3D = SlimDX.Direct3D9;

namespace Zalrafen.Kernel.Gfx
{
	public static class CustomVertex
	{
		/// <summary>Writes the vertices into the buffer (locked with <paramref name="flags"/> for the write).</summary>
		public static void SetData<T>(D3D.VertexBuffer buffer, T[] data, D3D.LockFlags flags) where T : struct
		{
			DataStream stream = buffer.Lock(0, 0, flags);
			try { stream.WriteRange(data); }
			finally { buffer.Unlock(); }
		}

		/// <summary>Writes the indices into the buffer (locked with <paramref name="flags"/> for the write).</summary>
		public static void SetData<T>(D3D.IndexBuffer buffer, T[] data, D3D.LockFlags flags) where T : struct
		{
			DataStream stream = buffer.Lock(0, 0, flags);
			try { stream.WriteRange(data); }
			finally { buffer.Unlock(); }
		}

		/// <summary>Writes the vertices into the buffer from <paramref name="offsetInBytes"/> on.</summary>
		public static void SetData<T>(D3D.VertexBuffer buffer, T[] data, int offsetInBytes, D3D.LockFlags flags) where T : struct
		{
			DataStream stream = buffer.Lock(offsetInBytes, 0, flags);
			try { stream.WriteRange(data); }
			finally { buffer.Unlock(); }
		}

		/// <summary>Writes the indices into the buffer from <paramref name="offsetInBytes"/> on.</summary>
		public static void SetData<T>(D3D.IndexBuffer buffer, T[] data, int offsetInBytes, D3D.LockFlags flags) where T : struct
		{
			DataStream stream = buffer.Lock(offsetInBytes, 0, flags);
			try { stream.WriteRange(data); }
			finally { buffer.Unlock(); }
		}

		/// <summary>
		/// This is the custom vertex structure
		/// used for representing a vertex with position
		/// information
		/// </summary>
		public struct PositionOnly
		{
			/// <summary>The fixed-function vertex format of this layout.</summary>
			public static readonly D3D.VertexFormat Format = D3D.VertexFormat.Position;

			public float X;
			public float Y;
			public float Z;

			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="pos">3D vector</param>
			public PositionOnly(Vector3 pos)
			{
				X = pos.X;
				Y = pos.Y;
				Z = pos.Z;
			}

			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="X">X coordinate</param>
			/// <param name="Y">Y coordinate</param>
			/// <param name="Z">Z coordinate</param>
			public PositionOnly(float X, float Y, float Z)
			{
				this.X = X;
				this.Y = Y;
				this.Z = Z;
			}
			/// <summary>
			/// The structure size.
			/// </summary>
			public static int StrideSize
			{
				// Marshal.SizeOf gives the unmanaged size of the struct, and that is the size used
				// as the vertex stride.
				get { return Marshal.SizeOf(typeof(PositionOnly)); }
			}
		};

		/// <summary>
		/// This is the custom vertex structure
		/// used for representing a vertex with 
		//  position and color information
		/// </summary>
		public struct PositionColored
		{
			/// <summary>The fixed-function vertex format of this layout.</summary>
			public static readonly D3D.VertexFormat Format = D3D.VertexFormat.Position | D3D.VertexFormat.Diffuse;

			/// <summary>
			/// The field order here is the memory layout the GPU reads, so reordering or inserting
			/// fields breaks the stride and the vertex declaration.
			/// </summary>
			public float X;
			public float Y;
			public float Z;
			public int Color;

			/// <summary>
			/// Position of the vertex
			/// </summary>
			public Vector3 Position { get { return new Vector3(X, Y, Z); } set { X = value.X; Y = value.Y; Z = value.Z; } }

			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="pos">3D vector</param>
			/// <param name="color">32 bit color</param>
			public PositionColored(Vector3 pos, int color)
			{
				X = pos.X;
				Y = pos.Y;
				Z = pos.Z;
				Color = color;
			}

			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="X">X coordinate</param>
			/// <param name="Y">Y coordinate</param>
			/// <param name="Z">Z coordinate</param>
			/// <param name="color">32 bit color</param>
			public PositionColored(float X, float Y, float Z, int color)
			{
				this.X = X;
				this.Y = Y;
				this.Z = Z;
				Color = color;
			}

			/// <summary>
			/// The structure size.
			/// </summary>
			public static int StrideSize
			{
				get { return Marshal.SizeOf(typeof(PositionColored)); }
			}
		};

		/// <summary>
		/// This is the custom vertex structure
		//  used for representing a vertex with 
		//  position and texture information
		/// </summary>
		public struct PositionTextured
		{
			/// <summary>The fixed-function vertex format of this layout.</summary>
			public static readonly D3D.VertexFormat Format = D3D.VertexFormat.Position | D3D.VertexFormat.Texture1;

			public float X;
			public float Y;
			public float Z;

			public float Tu;
			public float Tv;

			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="pos">3D vector</param>
			/// <param name="Tu">Texture coordinate x axis</param>
			/// <param name="Tv">Texture coordinate y axis</param>
			public PositionTextured(Vector3 pos, float Tu, float Tv)
			{
				X = pos.X;
				Y = pos.Y;
				Z = pos.Z;
				this.Tu = Tu;
				this.Tv = Tv;
			}

			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="X">X coordinate</param>
			/// <param name="Y">Y coordinate</param>
			/// <param name="Z">Z coordinate</param>
			/// <param name="Tu">Texture coordinate x axis</param>
			/// <param name="Tv">Texture coordinate y axis</param>
			public PositionTextured(float X, float Y, float Z, float Tu, float Tv)
			{
				this.X = X;
				this.Y = Y;
				this.Z = Z;
				this.Tu = Tu;
				this.Tv = Tv;
			}

			/// <summary>
			/// The structure size.
			/// </summary>
			public static int StrideSize
			{
				get { return Marshal.SizeOf(typeof(PositionTextured)); }
			}
		};

		/// <summary>
		/// This is the custom vertex structure
		/// used for representing a vertex with position 
		/// and normal information.
		/// </summary>
		public struct PositionNormal
		{
			/// <summary>The fixed-function vertex format of this layout.</summary>
			public static readonly D3D.VertexFormat Format = D3D.VertexFormat.Position | D3D.VertexFormat.Normal;

			public float X;
			public float Y;
			public float Z;
			public float Nx;
			public float Ny;
			public float Nz;

			/// <summary>
			/// Position of the vertex
			/// </summary>
			public Vector3 Position { get { return new Vector3(X, Y, Z); } set { X = value.X; Y = value.Y; Z = value.Z; } }

			/// <summary>
			/// Normal of the vertex
			/// </summary>
			public Vector3 Normal { get { return new Vector3(Nx, Ny, Nz); } set { Nx = value.X; Ny = value.Y; Nz = value.Z; } }

			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="pos">3D vector for position</param>
			/// <param name="nor">3D vector for normal</param>
			public PositionNormal(Vector3 pos, Vector3 nor)
			{
				X = pos.X;
				Y = pos.Y;
				Z = pos.Z;

				Nx = nor.X;
				Ny = nor.Y;
				Nz = nor.Z;
			}

			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="X">X coordinate</param>
			/// <param name="Y">Y coordinate</param>
			/// <param name="Z">Z coordinate</param>
			/// <param name="Nx">X normal coordinate</param>
			/// <param name="Ny">Y normal coordinate</param>
			/// <param name="Nz">Z normal coordinate</param>
			public PositionNormal(float X, float Y, float Z, float Nx, float Ny, float Nz)
			{
				this.X = X;
				this.Y = Y;
				this.Z = Z;

				this.Nx = Nx;
				this.Ny = Ny;
				this.Nz = Nz;
			}
			/// <summary>
			/// The structure size.
			/// </summary>
			public static int StrideSize
			{
				get { return Marshal.SizeOf(typeof(PositionNormal)); }
			}

		};

		/// <summary>
		/// This is the custom vertex structure
		/// used for representing a vertex with position,
		/// normal information and texture coordinates.
		/// </summary>
		[DebuggerDisplay("P = {X} {Y} {Z}  N = {Nx} {Ny} {Nz}  UV = {Tu} {Tv}")]
		public struct PositionNormalTextured
		{
			/// <summary>The fixed-function vertex format of this layout.</summary>
			public static readonly D3D.VertexFormat Format = D3D.VertexFormat.Position | D3D.VertexFormat.Normal | D3D.VertexFormat.Texture1;

			public float X;
			public float Y;
			public float Z;
			public float Nx;
			public float Ny;
			public float Nz;
			public float Tu;
			public float Tv;

			/// <summary>
			/// Position of the vertex
			/// </summary>
			public Vector3 Position { get { return new Vector3(X, Y, Z); } set { X = value.X; Y = value.Y; Z = value.Z; } }

			/// <summary>
			/// Normal of the vertex
			/// </summary>
			public Vector3 Normal { get { return new Vector3(Nx, Ny, Nz); } set { Nx = value.X; Ny = value.Y; Nz = value.Z; } }


			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="pos">3D vector</param>
			/// <param name="nor">3D vector</param>
			/// <param name="Tu">Texture coordinate x axis</param>
			/// <param name="Tv">Texture coordinate y axis</param>
			public PositionNormalTextured(Vector3 pos, Vector3 nor, float Tu, float Tv)
			{
				X = pos.X;
				Y = pos.Y;
				Z = pos.Z;

				Nx = nor.X;
				Ny = nor.Y;
				Nz = nor.Z;

				this.Tu = Tu;
				this.Tv = Tv;
			}

			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="X">X coordinate</param>
			/// <param name="Y">Y coordinate</param>
			/// <param name="Z">Z coordinate</param>
			/// <param name="Nx">X normal coordinate</param>
			/// <param name="Ny">Y normal coordinate</param>
			/// <param name="Nz">Z normal coordinate</param>
			/// <param name="Tu">Texture coordinate x axis</param>
			/// <param name="Tv">Texture coordinate y axis</param>
			public PositionNormalTextured(float X, float Y, float Z, float Nx, float Ny, float Nz, float Tu, float Tv)
			{
				this.X = X;
				this.Y = Y;
				this.Z = Z;

				this.Nx = Nx;
				this.Ny = Ny;
				this.Nz = Nz;

				this.Tu = Tu;
				this.Tv = Tv;
			}

			/// <summary>
			/// The structure size.
			/// </summary>
			public static int StrideSize
			{
				get { return Marshal.SizeOf(typeof(PositionNormalTextured)); }
			}
		};

		/// <summary>
		/// This is the custom vertex structure
		/// used for representing a vertex with position,
		/// normal and color information and texture 
		/// coordinates.
		/// </summary>
		public struct PositionNormalColorTextured
		{
			public float X;
			public float Y;
			public float Z;
			public float Nx;
			public float Ny;
			public float Nz;
			/// <summary>
			/// Color sits between the normal and the texture coordinates. The stride is 36 bytes:
			/// nine 4-byte fields.
			/// </summary>
			public int Color;
			public float Tu;
			public float Tv;

			/// <summary>
			/// Position of the vertex
			/// </summary>
			public Vector3 Position { get { return new Vector3(X, Y, Z); } set { X = value.X; Y = value.Y; Z = value.Z; } }
			/// <summary>
			/// Normal of the vertex
			/// </summary>
			public Vector3 Normal { get { return new Vector3(Nx, Ny, Nz); } set { Nx = value.X; Ny = value.Y; Nz = value.Z; } }

			/// <summary>
			/// The structure size.
			/// </summary>
			public static int StrideSize
			{
				get { return Marshal.SizeOf(typeof(PositionNormalColorTextured)); }
			}

			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="pos">3D vector</param>
			/// <param name="nor">3D vector</param>
			/// <param name="c">32 bit color</param>
			/// <param name="u">Texture coordinate x axis</param>
			/// <param name="v">Texture coordinate y axis</param>
			public PositionNormalColorTextured(Vector3 pos, Vector3 nor, int c, float u, float v)
			{
				X = pos.X;
				Y = pos.Y;
				Z = pos.Z;
				Nx = nor.X;
				Ny = nor.Y;
				Nz = nor.Z;
				Color = c;
				Tu = u;
				Tv = v;
			}

			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="x">X coordinate</param>
			/// <param name="y">Y coordinate</param>
			/// <param name="z">Z coordinate</param>
			/// <param name="c">32 bit color</param>
			/// <param name="u">Texture coordinate x axis</param>
			/// <param name="v">Texture coordinate y axis</param>
			public PositionNormalColorTextured(float x, float y, float z, float Nx, float Ny, float Nz, int c, float u, float v)
			{
				X = x;
				Y = y;
				Z = z;
				this.Nx = Nx;
				this.Ny = Ny;
				this.Nz = Nz;
				Color = c;
				Tu = u;
				Tv = v;
			}
		};

		/// <summary>
		/// This is the custom vertex structure
		/// used for representing a vertex with 
		//  position, normal and color information.
		/// </summary>
		public struct PositionNormalColor
		{
			public float X;
			public float Y;
			public float Z;
			public float Nx;
			public float Ny;
			public float Nz;
			public int Color;

			/// <summary>
			/// The structure size.
			/// </summary>
			public static int StrideSize
			{
				get { return Marshal.SizeOf(typeof(PositionNormalColor)); }
			}

			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="pos">3D vector for position</param>
			/// <param name="nor">3D vector for normal</param>
			/// <param name="color">32 bit color</param>
			public PositionNormalColor(Vector3 pos, Vector3 nor, int c)
			{
				X = pos.X;
				Y = pos.Y;
				Z = pos.Z;

				Nx = nor.X;
				Ny = nor.Y;
				Nz = nor.Z;

				Color = c;
			}

			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="x">X coordinate</param>
			/// <param name="y">Y coordinate</param>
			/// <param name="z">Z coordinate</param>
			/// <param name="nx">X normal coordinate</param>
			/// <param name="ny">Y normal coordinate</param>
			/// <param name="nz">Z normal coordinate</param>
			/// <param name="color">32 bit color</param>
			public PositionNormalColor(float x, float y, float z, float Nx, float Ny, float Nz, int c)
			{
				X = x;
				Y = y;
				Z = z;

				this.Nx = Nx;
				this.Ny = Ny;
				this.Nz = Nz;

				Color = c;
			}
		}

		/// <summary>
		/// This is the custom vertex structure
		/// used for representing a vertex with position,
		/// normal and texture information.
		/// </summary>
		public struct PositionNormalTexturedTangent
		{
			public float X;
			public float Y;
			public float Z;
			public float Nx;
			public float Ny;
			public float Nz;
			public float Tu;
			public float Tv;
			/// <summary>
			/// The tangent comes after the texture coordinates, giving a stride of 44 bytes, eleven
			/// floats.
			/// </summary>
			public float TanX;
			public float TanY;
			public float TanZ;

			/// <summary>
			/// The structure size.
			/// </summary>
			public static int StrideSize
			{
				get { return Marshal.SizeOf(typeof(PositionNormalTexturedTangent)); }
			}

			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="pos">3D vector</param>
			/// <param name="norm">3D vector</param>
			/// <param name="u">Texture coordinate x axis</param>
			/// <param name="v">Texture coordinate y axis</param>
			/// <param name="tan">3D tangent vector</param>
			public PositionNormalTexturedTangent(Vector3 pos, Vector3 norm, float u, float v, Vector3 tan)
			{
				X = pos.X;
				Y = pos.Y;
				Z = pos.Z;

				Nx = norm.X;
				Ny = norm.Y;
				Nz = norm.Z;

				Tu = u;
				Tv = v;

				TanX = tan.X;
				TanY = tan.Y;
				TanZ = tan.Z;
			}


			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="x">X coordinate</param>
			/// <param name="y">Y coordinate</param>
			/// <param name="z">Z coordinate</param>
			/// <param name="nx">X normal coordinate</param>
			/// <param name="ny">Y normal coordinate</param>
			/// <param name="nz">Z normal coordinate</param>
			/// <param name="u">Texture coordinate x axis</param>
			/// <param name="v">Texture coordinate y axis</param>
			/// <param name="tanX">X tangent coordinate</param>
			/// <param name="tanY">Y tangent coordinate</param>
			/// <param name="tanZ">Z tangent coordinate</param>
			public PositionNormalTexturedTangent(float x, float y, float z, float nx, float ny, float nz, float u, float v, float tanX, float tanY, float tanZ)
			{
				X = x;
				Y = y;
				Z = z;

				Nx = nx;
				Ny = ny;
				Nz = nz;

				Tu = u;
				Tv = v;

				TanX = tanX;
				TanY = tanY;
				TanZ = tanZ;
			}
		}

		/// <summary>
		/// This is the custom vertex structure
		/// used for representing a vertex with position  and 
		//  normal and texture information and tangent
		//  binormal vertex.
		/// </summary>
		public struct PositionNormalTexturedTanBinormal
		{
			public float X;
			public float Y;
			public float Z;
			public float Nx;
			public float Ny;
			public float Nz;
			public float Tu;
			public float Tv;
			public float TanX;
			public float TanY;
			public float TanZ;
			/// <summary>
			/// The binormal follows the tangent, giving a stride of 56 bytes, fourteen floats.
			/// </summary>
			public float BiX;
			public float BiY;
			public float BiZ;

			/// <summary>
			/// The structure size.
			/// </summary>
			public static int StrideSize
			{
				get { return Marshal.SizeOf(typeof(PositionNormalTexturedTanBinormal)); }
			}

			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="pos">3D vector</param>
			/// <param name="norm">3D vector</param>
			/// <param name="u">Texture coordinate x axis</param>
			/// <param name="v">Texture coordinate y axis</param>
			/// <param name="tan">3D tangent vector</param>
			/// <param name="binorm">3D binormal vector</param>
			public PositionNormalTexturedTanBinormal(Vector3 pos, Vector3 norm, float u, float v, Vector3 tan, Vector3 binorm)
			{
				X = pos.X;
				Y = pos.Y;
				Z = pos.Z;

				Nx = norm.X;
				Ny = norm.Y;
				Nz = norm.Z;

				Tu = u;
				Tv = v;

				TanX = tan.X;
				TanY = tan.Y;
				TanZ = tan.Z;

				BiX = binorm.X;
				BiY = binorm.Y;
				BiZ = binorm.Z;
			}

			/// <summary>
			/// The initialization constructor
			/// </summary>
			/// <param name="x">X coordinate</param>
			/// <param name="y">Y coordinate</param>
			/// <param name="z">Z coordinate</param>
			/// <param name="nx">X normal coordinate</param>
			/// <param name="ny">Y normal coordinate</param>
			/// <param name="nz">Z normal coordinate</param>
			/// <param name="u">Texture coordinate x axis</param>
			/// <param name="v">Texture coordinate y axis</param>
			/// <param name="tanX">X tangent coordinate</param>
			/// <param name="tanY">Y tangent coordinate</param>
			/// <param name="tanZ">Z tangent coordinate</param>
			/// <param name="binormX">X binormal coordinate</param>
			/// <param name="binormY">Y binormal coordinate</param>
			/// <param name="binormZ">Z binormal coordinate</param>
			public PositionNormalTexturedTanBinormal(float x, float y, float z, float nx, float ny, float nz, float u, float v, float tanX, float tanY, float tanZ, float binormX, float binormY, float binormZ)
			{
				X = x;
				Y = y;
				Z = z;

				Nx = nx;
				Ny = ny;
				Nz = nz;

				Tu = u;
				Tv = v;

				TanX = tanX;
				TanY = tanY;
				TanZ = tanZ;

				BiX = binormX;
				BiY = binormY;
				BiZ = binormZ;
			}
		}
	} // CustomVertex
}
