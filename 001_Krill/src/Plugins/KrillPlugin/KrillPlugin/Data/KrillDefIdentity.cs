/*
 * Immutable value type naming an instance definition by id, index, block type, name, object count
 * and child definition ids, with value equality over all six fields. Fields are set once, through
 * the constructor or init accessors, so a changed copy comes from a with expression. Equals,
 * GetHashCode and the operators share the same field list and comparers, which keeps equal values
 * hashing alike. ToString builds its text from StringTable labels.
 */
using System;
using System.Collections.Generic;
using App.Resources;

namespace Krill.Data
{
    public readonly struct KrillDefIdentity
        : IEquatable<KrillDefIdentity>
    {
        private readonly Guid _defId;
        private readonly int _defIndex;
        private readonly string _blockType;
        private readonly string _name;
        private readonly int _objectCount;
        private readonly IReadOnlyList<Guid> _childKrillDefIds;
        /// <summary>
        /// Parameters are in the same order as Deconstruct's, so positional construction and
        /// deconstruction round-trip.
        /// </summary>
        public KrillDefIdentity(System.Guid DefId, int DefIndex, string BlockType, string Name, int ObjectCount, System.Collections.Generic.IReadOnlyList<System.Guid> ChildKrillDefIds)
        {
            this._defId = DefId;
            this._defIndex = DefIndex;
            this._blockType = BlockType;
            this._name = Name;
            this._objectCount = ObjectCount;
            this._childKrillDefIds = ChildKrillDefIds;
        }
        public System.Guid DefId
        {
            get => this._defId;
            init => this._defId = value;
        }
        public int DefIndex
        {
            get => this._defIndex;
            init => this._defIndex = value;
        }
        public string BlockType
        {
            get => this._blockType;
            init => this._blockType = value;
        }
        public string Name
        {
            get => this._name;
            init => this._name = value;
        }
        public int ObjectCount
        {
            get => this._objectCount;
            init => this._objectCount = value;
        }
        public System.Collections.Generic.IReadOnlyList<System.Guid> ChildKrillDefIds
        {
            get => this._childKrillDefIds;
            init => this._childKrillDefIds = value;
        }
        /// <summary>
        /// Output is the type name, the text from GetText490, each member with its label, then a
        /// space and a closing brace. PrintMembers always returns true, so the space is always
        /// written.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            b.Append(StringTable.IdentityTypeName());
            b.Append(StringTable.GetText490());
            if (this.PrintMembers(b))
            {
                b.Append(' ');
            }
            b.Append('}');
            return b.ToString();
        }
        private bool PrintMembers(System.Text.StringBuilder b)
        {
            b.Append(StringTable.DefIdLabel());
            b.Append(this.DefId.ToString());
            b.Append(StringTable.DefIndexLabel());
            b.Append(this.DefIndex.ToString());
            b.Append(StringTable.BlockTypeLabel());
            b.Append(this.BlockType);
            b.Append(StringTable.NameLabel());
            b.Append(this.Name);
            b.Append(StringTable.ObjectCountLabel());
            b.Append(this.ObjectCount.ToString());
            b.Append(StringTable.ChildDefIdsLabel());
            // The list goes through Append(object), so what appears is the list's own ToString;
            // for a List<Guid> that is the type name rather than the Guids.
            b.Append(this.ChildKrillDefIds);
            return true;
        }
        public static bool operator !=(KrillDefIdentity left, KrillDefIdentity right)
        {
            return !(left == right);
        }
        /// <summary>
        /// Calls the typed Equals overload, so comparing two values doesn't box them.
        /// </summary>
        public static bool operator ==(KrillDefIdentity left, KrillDefIdentity right)
        {
            return left.Equals(right);
        }
        public override int GetHashCode()
        {
            // Each field's hash is folded in by multiplying the running value by -1521134295 and
            // adding the next hash, so field order matters. The default comparers map null strings
            // and a null list to 0, so default(KrillDefIdentity) hashes without throwing.
            return ((((System.Collections.Generic.EqualityComparer<System.Guid>.Default.GetHashCode(this._defId) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this._defIndex)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this._blockType)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this._name)) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this._objectCount)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Collections.Generic.IReadOnlyList<System.Guid>>.Default.GetHashCode(this._childKrillDefIds);
        }
        public override bool Equals(object obj)
        {
            // Fails for null or any other type. A boxed KrillDefIdentity? that holds a value boxes
            // as KrillDefIdentity and so matches.
            return (obj is KrillDefIdentity) && this.Equals((KrillDefIdentity)obj);
        }
        public bool Equals(KrillDefIdentity other)
        {
            // Strings compare ordinally and case-sensitively. The child list compares through its
            // own Equals, which for arrays or List<Guid> is reference identity, so two separate
            // lists with the same Guids make the identities unequal.
            return (((System.Collections.Generic.EqualityComparer<System.Guid>.Default.Equals(this._defId, other._defId) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(this._defIndex, other._defIndex)) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(this._blockType, other._blockType)) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(this._name, other._name)) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(this._objectCount, other._objectCount) && System.Collections.Generic.EqualityComparer<System.Collections.Generic.IReadOnlyList<System.Guid>>.Default.Equals(this._childKrillDefIds, other._childKrillDefIds);
        }
        public void Deconstruct(out System.Guid DefId, out int DefIndex, out string BlockType, out string Name, out int ObjectCount, out System.Collections.Generic.IReadOnlyList<System.Guid> ChildKrillDefIds)
        {
            DefId = this.DefId;
            DefIndex = this.DefIndex;
            BlockType = this.BlockType;
            Name = this.Name;
            ObjectCount = this.ObjectCount;
            ChildKrillDefIds = this.ChildKrillDefIds;
        }
    }
}
