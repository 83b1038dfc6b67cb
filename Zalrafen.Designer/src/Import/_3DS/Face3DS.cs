/*
 * One 3DS face: three ushort corner indices, each 0..65535, plus a flags word.
 */
using System;

namespace Zalrafen.Import._3DS
{
	public struct Face3DS
	{
		public ushort V1;
		public ushort V2;
		public ushort V3;
		public ushort Flags;
	}
}
