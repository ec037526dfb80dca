/*
 * Event data for a change in the definition registry: a scope, the affected definition id, and
 * identity snapshots from before and after the change. Each of the last three is nullable, so it
 * can be left out.
 */
using System;

namespace Krill.Data
{
    public sealed class KrillDefRegistryChangedArgs
        : EventArgs
    {
        public enum Scope
        {
            /// <summary>
            /// Full is the zero value, so an instance built with no initializer reports Full with
            /// the other properties null.
            /// </summary>
            Full, Single,
            Added, Deleted, Modified,
            Undeleted
        }
        private readonly Scope _changeScope;
        private readonly Guid? _defId;
        private readonly KrillDefIdentity? _before;
        private readonly KrillDefIdentity? _after;
        public Scope ChangeScope
        {
            get => this._changeScope;
            init => this._changeScope = value;
        }
        public Guid? DefId
        {
            get => this._defId;
            init => this._defId = value;
        }
        public KrillDefIdentity? Before
        {
            get => this._before;
            init => this._before = value;
        }
        public KrillDefIdentity? After
        {
            get => this._after;
            init => this._after = value;
        }
        public KrillDefRegistryChangedArgs()
        {
        }
    }
}
