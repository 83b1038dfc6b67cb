/*
 * Holds an IMeshTester value for a component property that can be bound to another property. While
 * a binding exists, every read of Value pulls from the binding and writes are ignored. Otherwise
 * the value lives in _value, and changes raise OnValueChanged. The private proxy constructor
 * records a base property, which is exposed through BaseProperty and written out during
 * serialization.
 */
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using Microsoft.DirectX;

namespace Zalrafen.Basics
{
	public class VMeshTesterProperty : VProperty
	{
		/// <summary>
		/// The initial value goes straight into the field, so construction raises no change
		/// notification.
		/// </summary>
		public VMeshTesterProperty( BGroup bGroup, VComponent owner, IMeshTester initialValue )
			: base( bGroup, owner )
		{
			_value = initialValue;
		}

		VMeshTesterProperty baseProp = null;
		public override VProperty BaseProperty
		{
			get { return( baseProp ); }
		}

		protected override object GetValue()
		{
			return( Value );
		}


		/// <summary>
		/// The "as" cast turns a non-IMeshTester argument into null, which then goes through the
		/// Value setter; while bound, that setter discards it.
		/// </summary>
		protected override void SetValue( object value )
		{
			Value = value as IMeshTester;
		}


		/// <summary>
		/// Writes the field directly, skipping the binding check, OnValueChanged and owner
		/// invalidation.
		/// </summary>
		public void SetValueByOwner( IMeshTester value )
		{
			_value = value;
		}

		/// <summary>
		/// Returns true only when unbound and the value differs. It then notifies and also
		/// invalidates the owner's bGroup, which the Value setter does not do.
		/// </summary>
		public bool SetValue( IMeshTester value )
		{
			if( binding != null ) return( false );

			if( _value != value )
			{
				_value = value;
				OnValueChanged();
				Owner.Invalidate( bGroup );

				return( true );
			}
			else
			{
				return( false );
			}
		}


		IMeshTester _value;
		public IMeshTester Value
		{
			get
			{
				// Each bound read refreshes the cached _value. If the binding throws, the value
				// cached from the last successful read is returned.
				if( binding != null )
				{
					try
					{
						_value = ((VMeshTesterBinding)binding).Value;
					}
					catch
					{
					}
				}

				return( _value );
			}

			set
			{
				if( binding != null ) return;

				if( _value != value )
				{
					_value = value;
					OnValueChanged();
				}
			}
		}

		public override bool IsPrimitive
		{
			get { return( false );}
		}

		protected override VProperty CreateProxyExtern( IVContainer owner, VProperty baseProp )
		{
			return( new VMeshTesterProperty( baseProp.BGroup, (IVComponent)owner, (VMeshTesterProperty)baseProp ) );
		}


		/// <summary>
		/// The proxy starts with a null _value and keeps the base property it was created from.
		/// </summary>
		VMeshTesterProperty( BGroup bGroup, IVComponent owner, VMeshTesterProperty baseProp )
			: base( bGroup, owner )
		{
			this.baseProp = baseProp;
		}


		protected override VPropertyBinding CreateBinding( VProperty source, bool checkOnly )
		{
			return( SetBinding( new VMeshTesterBinding( source, this ), checkOnly ) );
		}


		class VMeshTesterBinding : VPropertyBinding
		{
			VMeshTesterProperty direct = null;

			public IMeshTester Value
			{
				get
				{
					if( direct != null )
					{
						return( direct.Value );
					}
					else
					{
						return( (IMeshTester)GetValueViaMethod() );
					}
				}
			}

			protected override object GetValue()
			{
				return( Value );
			}

			public VMeshTesterBinding( VProperty source, VMeshTesterProperty target )
				: base( source, target )
			{
			}

			protected override void ExamineMethod()
			{
				// A source of the same property type is read directly through its Value. Any other
				// source is read via GetValueViaMethod and cast.
				direct = source as VMeshTesterProperty;
				if( direct != null )
				{
					bindMethod = VPropertyBindMethod.Direct;
				}
				base.ExamineMethod();
			}
		}

		protected override bool Serialize( ISerializer serializer, StreamingContext context )
		{
			// Writes base data, then version byte 1, then baseProp; Deserialize reads them back in
			// this same order.
			bool b = base.Serialize( serializer, context );

			serializer.WriteVersion( (byte)1 );
			serializer.Write( baseProp );

			return( b );
		}

		protected override void Deserialize( IDeserializer deserializer, StreamingContext context )
		{
			base.Deserialize( deserializer, context );

			deserializer.ReadVersion( (byte)1 );
			baseProp = (VMeshTesterProperty)deserializer.ReadObject();
		}
	}
}
