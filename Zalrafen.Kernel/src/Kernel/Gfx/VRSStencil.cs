/*
 * Keeps stencil settings as State values on a stack and copies the top one into GfxState. Each
 * public Setup method reads the top State with stack.Peek. A static State helper builds a changed
 * copy, which is passed to Setup(State). Apply2 later compares the top against the last state it
 * wrote and writes GfxState only when they differ or when force is set. The field last is the only
 * state this class keeps between Apply2 calls.
 */
using System;

namespace Zalrafen.Kernel.Gfx
{
	public sealed class VRSStencil : VRSBase  
	{ 

		public VRSStencil (VRS vrs, VDevice vDevice) : base (vrs, vDevice) { }

		/// <summary>
		/// Supplies State.Default boxed as object: stencil off, one-sided, full masks, reference 0,
		/// Keep for every op and Always for both compare functions.
		/// </summary>
		protected override object DefaultState
		{
			get {return State.Default ();}
		}

		/// <summary>
		/// Copy of the State most recently written to GfxState, used by Apply2 to skip redundant
		/// writes; it changes only when Apply2 actually writes.
		/// </summary>
		State last;

		protected override void Apply2 (bool force)
		{
			// Peek is unboxed straight to State, so anything on the stack that is not a boxed
			// State makes this cast throw.
			var cur = (State) stack.Peek ();

			if (force || !State.FastEquals (ref last, ref cur))
			{
				if (cur.Enabled)
				{
					GfxState.StencilEnable      =   true;
					// The int fields are narrowed to bytes, keeping the low 8 bits in an unchecked
					// context: the default Mask ~0 becomes 255 and a Reference of 300 becomes 44.
					GfxState.StencilMask        =   (byte)cur.Mask;
					GfxState.StencilWriteMask   =   (byte)cur.WriteMask;
					GfxState.StencilRef         =   (byte)cur.Reference;

					GfxState.StencilPass        =   cur.Pass;
					GfxState.StencilFail        =   cur.Fail;
					GfxState.StencilZFail       =   cur.ZFail;
					GfxState.StencilFunc        =   cur.Function;

					GfxState.StencilTwoSidedEnable  =  cur.TwoSided;
					// The CCW values are written only while two-sided is on; with TwoSided false
					// the CCW fields in GfxState keep whatever was written earlier.
					if (cur.TwoSided)
					{
						GfxState.StencilCcwPass     =  cur.CCW_Pass;
						GfxState.StencilCcwFail     =  cur.CCW_Fail;
						GfxState.StencilCcwZFail    =  cur.CCW_ZFail;
						GfxState.StencilCcwFunc     =  cur.CCW_Function;
					}
				}
				else
					{
						// Disabling writes only the two enable flags, and masks, reference, ops
						// and functions in GfxState stay as they were. Since last still records
						// the full state, a later enable rewrites every field.
						GfxState.StencilEnable          = false;
						GfxState.StencilTwoSidedEnable  = false;
					}
				last = cur;
			}
		}

		/// <summary>
		/// One-sided setup based on the current top state. YesNo.Inherit and the None ops or function
		/// keep the previous value. Mask, WriteMask and Reference have no such sentinel and are
		/// always replaced, and TwoSided is always cleared.
		/// </summary>
		public void Setup(YesNo Enabled, int Mask, int WriteMask, int Reference, Kernel.Engine.StencilOp Pass, Kernel.Engine.StencilOp Fail, Kernel.Engine.StencilOp ZFail, Kernel.Engine.CompareFunc Function)
		{
			Setup (State.Setup ((State) stack.Peek(), Enabled, Mask, WriteMask, Reference, Pass, Fail, ZFail, Function));
		}

		/// <summary>
		/// Same as the one-sided form, except TwoSided also honours YesNo.Inherit and the four CCW
		/// settings are merged the same way.
		/// </summary>
		public void Setup (YesNo Enabled, YesNo TwoSided,  int Mask, int WriteMask, int Reference, Kernel.Engine.StencilOp Pass, Kernel.Engine.StencilOp Fail, Kernel.Engine.StencilOp ZFail, Kernel.Engine.CompareFunc Function, 							   Kernel.Engine.StencilOp CCW_Pass, Kernel.Engine.StencilOp CCW_Fail, Kernel.Engine.StencilOp CCW_ZFail, Kernel.Engine.CompareFunc CCW_Function)
		{
			Setup(State.Setup ((State) stack.Peek(), Enabled, TwoSided, Mask, WriteMask, Reference, Pass, Fail, ZFail, Function, CCW_Pass, CCW_Fail, CCW_ZFail, CCW_Function));
		}
		
		
		/// <summary>
		/// The single-field wrappers below follow one pattern: copy the top, change one field
		/// through the matching State helper, pass the copy on. Enable, Fail, Func, Pass and ZFail
		/// skip Inherit or None; Mask, Ref and WriteMask always overwrite.
		/// </summary>
		public void SetupEnable (YesNo Enabled)
		{
			Setup (State.SetupEnable ((State) stack.Peek(), Enabled));
		}

		public void SetupFail (Kernel.Engine.StencilOp Fail)
		{
			Setup (State.SetupFail ((State) stack.Peek(), Fail));
		}

		public void SetupFunc (Kernel.Engine.CompareFunc Func)
		{
			Setup (State.SetupFunc ((State) stack.Peek(), Func));
		}

		public void SetupMask(int Mask)
		{
			Setup (State.SetupMask ((State) stack.Peek(), Mask));
		}

		public void SetupPass(Kernel.Engine.StencilOp Pass)
		{
			Setup (State.SetupPass ((State) stack.Peek(), Pass));
		}

		public void SetupRef(int Reference)
		{
			Setup (State.SetupRef ((State) stack.Peek(), Reference));
		}

		public void SetupWriteMask(int WriteMask)
		{
			Setup (State.SetupWriteMask ((State) stack.Peek(), WriteMask));
		}

		public void SetupZFail(Kernel.Engine.StencilOp ZFail)
		{
			Setup (State.SetupZFail ((State) stack.Peek(), ZFail));
		}


		// !!!!WICHTIG : Hier dürfen nur GUID und VALUE-Basierte Typen an Stelle der unterern Felder verwendet werden. wegen der FastCompare Methode unten
		public struct State
		{
			/// <summary>
			/// Any field added here must also be compared in FastEquals and Equals. Otherwise
			/// Apply2 treats states that differ only in that field as equal and skips the write.
			/// </summary>
			public bool Enabled;
			public bool TwoSided;
			public int Mask;
			public int WriteMask;
			public int Reference;
			public Kernel.Engine.StencilOp Pass;
			public Kernel.Engine.StencilOp Fail;
			public Kernel.Engine.StencilOp ZFail;
			public Kernel.Engine.CompareFunc Function;

			public Kernel.Engine.StencilOp CCW_Pass;
			public Kernel.Engine.StencilOp CCW_Fail;
			public Kernel.Engine.StencilOp CCW_ZFail;
			public Kernel.Engine.CompareFunc CCW_Function;

			bool Dummy1;
			bool Dummy2;

			public static State Default()
			{
				return new State
				{
					Enabled = false,
					TwoSided = false,

					Mask = ~0,
					WriteMask = ~0,
					Reference = 0,

					Pass = Kernel.Engine.StencilOp.Keep,
					Fail = Kernel.Engine.StencilOp.Keep,
					ZFail = Kernel.Engine.StencilOp.Keep,
					Function = Kernel.Engine.CompareFunc.Always,

					CCW_Pass = Kernel.Engine.StencilOp.Keep,
					CCW_Fail = Kernel.Engine.StencilOp.Keep,
					CCW_ZFail = Kernel.Engine.StencilOp.Keep,
					CCW_Function = Kernel.Engine.CompareFunc.Always,
				};
			}

			/// <summary>
			/// Example: prev has TwoSided true and Pass Keep. A call with Enabled Inherit, Mask
			/// 255, WriteMask 0, Reference 1, all ops None and Function Always keeps Enabled and
			/// Pass. It clears TwoSided, stores 255, 0 and 1, and sets Function to Always.
			/// </summary>
			public static State Setup (State prev, YesNo Enabled, int Mask, int WriteMask, int Reference, Kernel.Engine.StencilOp Pass, Kernel.Engine.StencilOp Fail, Kernel.Engine.StencilOp ZFail, Kernel.Engine.CompareFunc Function)
			{
				// prev arrives as a struct copy, so changing cur never alters the caller's state
				// or the entry on the stack.
				var cur = prev;

				if (Enabled != YesNo.Inherit)
					cur.Enabled = Enabled == YesNo.Yes;

				cur.TwoSided    =   false;

				cur.Mask        =   Mask;
				cur.WriteMask   =   WriteMask;
				cur.Reference   =   Reference;

				if (Pass != Kernel.Engine.StencilOp.None)
					cur.Pass    =   Pass;
				if (Fail != Kernel.Engine.StencilOp.None)
					cur.Fail    =   Fail;
				if (ZFail != Kernel.Engine.StencilOp.None)
					cur.ZFail   =   ZFail;
				if (Function != Kernel.Engine.CompareFunc.None)
					cur.Function =  Function;

				return cur;
			}

			/// <summary>
			/// CCW fields are merged even when the result is one-sided. Apply2 then does not write
			/// them, but FastEquals still compares them, so a change to them alone still causes a
			/// rewrite.
			/// </summary>
			public static State Setup (State prev, YesNo Enabled, YesNo TwoSided, int Mask, int WriteMask, int Reference, Kernel.Engine.StencilOp Pass, Kernel.Engine.StencilOp Fail, Kernel.Engine.StencilOp ZFail, Kernel.Engine.CompareFunc Function, 
				                                                                                        Kernel.Engine.StencilOp CCW_Pass, Kernel.Engine.StencilOp CCW_Fail, Kernel.Engine.StencilOp CCW_ZFail, Kernel.Engine.CompareFunc CCW_Function)
			{
				var cur = prev;

				if (Enabled != YesNo.Inherit)
					cur.Enabled     =   Enabled == YesNo.Yes;
				if (TwoSided != YesNo.Inherit)
					cur.TwoSided    =   TwoSided == YesNo.Yes;

				cur.Mask        =   Mask;
				cur.WriteMask   =   WriteMask;
				cur.Reference   =   Reference;

				if (Pass != Kernel.Engine.StencilOp.None)
					cur.Pass    =   Pass;
				if (Fail != Kernel.Engine.StencilOp.None)
					cur.Fail    =   Fail;
				if (ZFail != Kernel.Engine.StencilOp.None)
					cur.ZFail   =   ZFail;
				if (Function != Kernel.Engine.CompareFunc.None)
					cur.Function =  Function;

				if (CCW_Pass != Kernel.Engine.StencilOp.None)
					cur.CCW_Pass    = CCW_Pass;
				if (CCW_Fail != Kernel.Engine.StencilOp.None)
					cur.CCW_Fail    = CCW_Fail;
				if (CCW_ZFail != Kernel.Engine.StencilOp.None)
					cur.CCW_ZFail   = CCW_ZFail;
				if (CCW_Function != Kernel.Engine.CompareFunc.None)
					cur.CCW_Function =  CCW_Function;

				return cur;
			}


			public static State SetupEnable (State prev, YesNo Enabled)
			{
				var cur = prev;

				if (Enabled != YesNo.Inherit)
					cur.Enabled     =   Enabled == YesNo.Yes;

				return cur;
			}

			public static State SetupFail (State prev, Kernel.Engine.StencilOp Fail)
			{
				var cur = prev;
				
				if (Fail != Kernel.Engine.StencilOp.None)
					cur.Fail    =   Fail;

				return cur;
			}
			public static State SetupFunc (State prev, Kernel.Engine.CompareFunc Function)
			{
				var cur = prev;

				if (Function != Kernel.Engine.CompareFunc.None)
						cur.Function   =   Function;

				return cur;
			}
			/// <summary>
			/// Mask, Ref and WriteMask have no sentinel, so any int, including 0 or a negative
			/// value, is stored as given.
			/// </summary>
			public static State SetupMask (State prev, int Mask)
			{
				var cur = prev;
				cur.Mask    =   Mask;
				return cur;
			}
			public static State SetupPass (State prev, Kernel.Engine.StencilOp Pass)
			{
				var cur = prev;

				if (Pass != Kernel.Engine.StencilOp.None)
					cur.Pass    =   Pass;
				return cur;
			}
			public static State SetupRef (State prev, int Reference)
			{
				var cur = prev;
				cur.Reference    =   Reference;
				return cur;
			}
			public static State SetupWriteMask (State prev, int WriteMask)
			{
				var cur = prev;
				cur.WriteMask    =   WriteMask;
				return cur;
			}

			public static State SetupZFail (State prev, Kernel.Engine.StencilOp ZFail)
			{
				var cur = prev;
				
				if (ZFail != Kernel.Engine.StencilOp.None)
					cur.ZFail   =   ZFail;

				return cur;
			}


			/// <summary>
			/// Compares the thirteen settings field by field, leaving out Dummy1 and Dummy2.
			/// Passing by ref avoids copying both structs on each Apply2 call.
			/// </summary>
			public static bool FastEquals (ref State st1, ref State st2)
			{
				// ganz viele vergleiche, nur value und guid basierte typen verwenden.
				return st1.Enabled == st2.Enabled && st1.TwoSided == st2.TwoSided && st1.Mask == st2.Mask && st1.WriteMask == st2.WriteMask && st1.Reference == st2.Reference &&
						st1.Pass == st2.Pass && st1.Fail == st2.Fail && st1.ZFail == st2.ZFail && st1.Function == st2.Function && st1.CCW_Pass == st2.CCW_Pass && 
						st1.CCW_Fail == st2.CCW_Fail && st1.CCW_ZFail == st2.CCW_ZFail && st1.CCW_Function == st2.CCW_Function;
			}

			/// <summary>
			/// Compares the same thirteen fields as FastEquals, but through object, so null or a
			/// boxed non-State returns false.
			/// </summary>
			public override bool Equals (object obj)
			{
				if (!(obj is State))
					return false;
				var cur = (State) obj;
				return Enabled == cur.Enabled && TwoSided == cur.TwoSided && Mask == cur.Mask && WriteMask == cur.WriteMask && Reference == cur.Reference &&
					Pass == cur.Pass && Fail == cur.Fail && ZFail == cur.ZFail && Function == cur.Function && CCW_Pass == cur.CCW_Pass && 
					CCW_Fail == cur.CCW_Fail && CCW_ZFail == cur.CCW_ZFail && CCW_Function == cur.CCW_Function;
			}

			/// <summary>
			/// Hashes only Enabled, which keeps equal states on equal hash codes. States that
			/// differ in other fields collide and are told apart by Equals.
			/// </summary>
			public override int GetHashCode ()
			{
				return Enabled.GetHashCode();
			}
		}
	}
}
