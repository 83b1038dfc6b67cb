/*
 * Property whose value is a PropertyGroup of type T or a subtype, owned either by a component
 * directly or by a parent group, which sets its nesting Level. SelectPreset switches the group's
 * concrete type or applies a preset: it disposes a replaced group and can migrate settings from
 * the old group, then invalidates and raises PresetChanged. MoveValueFrom and
 * IGroupProperty.__SetValue hand group instances between properties. Validate passes the group's
 * validation result up to the parent group or component and to dependants.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.CModel
{
    public class VGroupProperty<T> : VProperty<T>, IUserDefaultValue, IGroupProperty where T : PropertyGroup
    {
        /// <summary>
        /// Position index. The component-owned constructor sets it to -1, while group-owned
        /// properties keep 0 unless it is assigned.
        /// </summary>
        int index = 0;

        /// <summary>
        /// Cached nesting depth; 0 means not yet computed.
        /// </summary>
        int level = 0;

        object IUserDefaultValue.SetUserDefault()
        {
            // The default is the first type listed in the descriptor's
            // PropertyGroupOptionAttribute (or the one the owner's IPropertyGroupOptionOverride
            // gives). With no such type, the default is null.
            Type[] types = ((Owner as IPropertyGroupOptionOverride)?.GetPropertyGroupOptionAttribute(PropertyDescriptor)
                ?? PropertyDescriptor?.Attributes[typeof(PropertyGroupOptionAttribute)] as PropertyGroupOptionAttribute)?.Types;
            Type type = types?.FirstOrDefault();
            if (type == null)
                return null;
            return SelectPreset(type, null, MigrationData.None);
        }

        public override bool HasEffectlessValue => _value == null;
        /// <summary>
        /// Always reported as favored; the setter forces true before passing it to the base.
        /// </summary>
        public override bool Favored
        {
            get { return true; }
            set
            {
                value = true;
                base.Favored = value;
            }
        }

        /// <summary>
        /// Never watched; assignments are ignored.
        /// </summary>
        protected override bool IsWatched
        {
            get { return false; }
            set { }
        }

        public override MemberExtractionType CanExtract => _value?.CanExtract ?? MemberExtractionType.None;
        public override MemberExtraction Extraction => _value?.Extraction;

        public bool Collapsed
        {
            get
            {
                var pg = _value;
                if (pg == null) return false;
                return pg.Collapsed;
            }
            set { if (_value != null) _value.Collapsed = value; }
        }

        void IGroupProperty.__RegisterMembers()
        {
            if (_value != null) _value.RegisterMembers();
        }

        public PropertyGroup PropertyGroup { get; private set; }

        public string NameOriginal => (vpd as PropertyGroup.VGroupPropertyDescriptor)?.NameOriginal ?? Name;
        public int Index { get => index; set => index = value; }

        /// <summary>
        /// Computed on first read. With no parent group, or a parent without a group property, the
        /// result is 1; under a group property at level 1 it is 2. The value is cached until
        /// ResetLevel.
        /// </summary>
        public int Level
        {
            get
            {
                if (level == 0) level = (PropertyGroup?.GroupProperty?.Level ?? 0) + 1;
                return level;
            }
        }

        public void ResetLevel() => level = 0;

        object IGroupProperty.Value => _value;
        IVComponent IGroupProperty.Component => this.component;
        /// <summary>
        /// Swaps the group without disposing the previous one. Passing the same instance does
        /// nothing, and a value not of type T stores null.
        /// </summary>
        void IGroupProperty.__SetValue(object value)
        {
            if ((value as T) != _value)
            {
                var old = _value;
                _value = value as T;
                Invalidate();
                if (PresetChanged != null)
                    PresetChanged(this, new PresetChangedEventArgs(old, value as T));
            }
        }

        public VGroupProperty(IVComponent owner, BGroup bGroup):
            base(bGroup, owner)
        {
            owner.Register(this);
            index = -1;
        }

        internal void Fixup(IVComponent owner, BGroup bGroup)
        {
            SetBGroup(bGroup);
        }

        public VGroupProperty(PropertyGroup owner, BGroup bGroup)
            : base(bGroup, owner.Component)
        {
            PropertyGroup = owner;
            Owner.Register(this);
        }

        internal void Fixup(PropertyGroup owner, BGroup bGroup)
        {
            PropertyGroup = owner;
            SetBGroup(bGroup);
        }

        /// <summary>
        /// Unregisters only from an owner that is not yet disposed, then disposes the group and
        /// drops the reference.
        /// </summary>
        protected override void UnreferenceValueDueDispose()
        {
            if (!Owner.IsDisposed)
                Owner.Unregister(this);

            if (_value != null)
                _value.Dispose();
            _value = null;
        }

        /// <summary>
        /// The version marker and parent group follow the base data, and Deserialize reads them
        /// back in the same order.
        /// </summary>
        protected override bool Serialize(ISerializer serializer, StreamingContext context)
        {
            var r = base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(PropertyGroup);
            return r;
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            PropertyGroup = (PropertyGroup)deserializer.ReadObject();
        }

        protected override void SerializeValue(ISerializer serializer, StreamingContext context)
        {
            serializer.Write(_value);
        }

        protected override void DeserializeValue(IDeserializer deserializer, StreamingContext context, byte version)
        {
            _value = (T)deserializer.ReadObject();
        }

        public TT SelectPreset<TT>(PropertyGroupPreset preset = null) where TT : T
        {
            return (TT)SelectPreset(typeof(TT), preset);
        }

        /// <summary>Selects the group type the preset is made for and applies the preset.</summary>
        public T SelectPreset(PropertyGroupPreset preset)
        {
            return (T)SelectPreset(preset.GroupType, preset);
        }

        /// <summary>
        /// Example: with group A set and type B requested, A is snapshotted for migration if
        /// migrationData is not None, disposed, and a B is built through a constructor taking this
        /// property and the preset. Requesting A's own type applies the preset to the existing
        /// group instead. A null type disposes any current group and invalidates the component's PG
        /// group; a type not assignable to T leaves the value null.
        /// </summary>
        public PropertyGroup SelectPreset(Type type, PropertyGroupPreset preset = null, MigrationData migrationData = MigrationData.None)
        {
            T old = Value;
            IDisposable defDel = null;
            try
            {
                // Binding migration defers animation-channel removal until finally disposes the
                // handle.
                if (migrationData.HasFlag(MigrationData.BindingsIn))
                    defDel = Zalrafen.Kernel.Animation.AnimationChannelRemover.DeferredRemoval(false);

                PropertyGroup curPG = null;
                JsonSelection migrate = null;
                bool newPG = false;
                if (this._value != null)
                {
                    curPG = this._value;
                    if (migrationData != MigrationData.None)
                        migrate = JsonSelection.Create(curPG, MigrationData.All);

                    if (this._value.GetType() != type)
                    {
                        _value.Dispose();
                        _value = null;
                        newPG = true;
                    }
                }

                if (type != null)
                {
                    if (typeof(T).IsAssignableFrom(type))
                    {
                        if (this._value == null)
                        {
                            using (var issues = new JsonSelection.MigrationIssues(null))
                            {
                                // With a preset, migration runs as the preset's pre-action during
                                // construction; without one, it runs on the finished group.
                                if (preset != null)
                                    preset = preset.WithPreAction(pg => { migrate?.Migrate(pg, migrationData, issues); });
                                _value = (T)Activator.CreateInstance(type, this, preset);
                                if (preset == null)
                                    migrate?.Migrate(_value, migrationData, issues);
                            }
                            newPG = true;
                        }
                        else
                        {
                            // The preset, possibly null, is applied to the existing group, and the
                            // change is still reported.
                            _value.PresetMembers(preset);
                            newPG = true;
                        }
                    }
                }
                else
                {
                    component.Invalidate(BGroup.PG);
                }

                if (newPG)
                {
                    Invalidate();
                    if (PresetChanged != null)
                        PresetChanged(this, new PresetChangedEventArgs(old, Value));
                }

                return this._value;
            }
            finally
            {
                defDel?.Dispose();
            }
        }

        public event EventHandler<PresetChangedEventArgs> PresetChanged;
        public class PresetChangedEventArgs : EventArgs
        {
            public PresetChangedEventArgs(T oldValue, T newValue)
            {
                OldValue = oldValue;
                NewValue = newValue;
            }

            public T OldValue { get; private set; }
            public T NewValue { get; private set; }
        }

        /// <summary>
        /// Moves only between properties of the same component. The source is emptied through
        /// __SetValue, and this property's own group is disposed and replaced. The moved group is
        /// then re-pointed here. Because o is cleared after disposal, PresetChanged reports a null
        /// OldValue.
        /// </summary>
        internal void MoveValueFrom(IGroupProperty from)
        {
            if (from == null || from.Component != component) return;

            bool inv = false;

            T n = from.Value as T;
            T o = _value;

            if (n != null)
                from.__SetValue(null);
            if (o != null)
            {
                o.Dispose();
                o = null;
                inv = true;
            }

            if (n != null)
            {
                _value = n;
                n.SetGroupProperty(this);
                inv = true;
            }

            if (inv)
            {
                Invalidate();
                if (PresetChanged != null)
                    PresetChanged(this, new PresetChangedEventArgs(o, n));
            }
        }

        /// <summary>
        /// ValidateInternal returns the changed groups. If the pg bit is set, the parent group is
        /// invalidated for this property's groups, or the component when there is no parent.
        /// Dependants are invalidated with the full result either way.
        /// </summary>
        public void Validate(VRenderer renderer, VDevice device)
        {
            var id = _value;
            if (id != null)
            {
                var b = id.ValidateInternal(renderer, device);
                if ((b & BGroup.pg) != 0)
                {
                    if(PropertyGroup != null)
                        PropertyGroup.Invalidate(this.bGroup);
                    else
                        component.Invalidate(this.bGroup);
                }
                component.Targets.InvalidateDependants(b, _value);
            }
        }

        public void InvalidateCurrentPG(BGroup groups)
        {
            var curPG = _value;
            if (curPG != null) curPG.Invalidate(groups);
        }
    }
}
