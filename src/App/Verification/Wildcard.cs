/*
 * Marker type whose instances all compare equal to one another and share one hash code, with its
 * display text taken from the string table.
 */
using System.Diagnostics;
using App.Strings;

namespace App.Verification
{
    internal sealed class Wildcard
    {
        // -- Ctor ---------------------------------------------------------

        [DebuggerHidden]
        public Wildcard()
        {
        }

        // -- Equals / GetHashCode / ToString -------------------------------

        [DebuggerHidden]
        public override bool Equals(object value)
            => ReferenceEquals(this, value) || (value is Wildcard);

        /// <summary>
        /// A constant hash keeps every instance consistent with Equals, which treats any two
        /// Wildcards as equal.
        /// </summary>
        [DebuggerHidden]
        public override int GetHashCode()
            => 0;

        [DebuggerHidden]
        public override string ToString()
            => StringTable.LazyString0();
    }
}
