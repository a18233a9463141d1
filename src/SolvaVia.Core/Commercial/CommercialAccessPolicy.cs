/*
 * Turns a verified entitlement state into a fixed set of access flags and announces when those
 * flags change. CommercialAccessPolicy starts from the permissive Unknown snapshot. Apply builds
 * the next snapshot, swaps it in under a lock only when it differs, and raises AccessChanged only
 * in that case.
 */
namespace SolvaVia.Core.Commercial
{
    public sealed record CommercialAccessSnapshot(
        CommercialEntitlementState State,
        bool FullProductAccess,
        bool NewProtectionAllowed,
        bool ActiveProtectionAllowed,
        bool NormalConfigurationAccess,
        bool RenewalWarning)
    {
        /// <summary>
        /// Unknown grants every access and gives no warning, so a state that is unrecognised or not
        /// yet applied does not restrict the product.
        /// </summary>
        public static CommercialAccessSnapshot Unknown { get; } = new(
            CommercialEntitlementState.Unknown,
            FullProductAccess: true,
            NewProtectionAllowed: true,
            ActiveProtectionAllowed: true,
            NormalConfigurationAccess: true,
            RenewalWarning: false);

        public static CommercialAccessSnapshot From(CommercialEntitlementState state)
        {
            // Grace matches Active except that it turns on the renewal warning, while Expired
            // denies all four accesses and warns.
            return state switch
            {
                CommercialEntitlementState.Active => new(state, true, true, true, true, false),
                CommercialEntitlementState.Grace => new(state, true, true, true, true, true),
                CommercialEntitlementState.Expired => new(state, false, false, false, false, true),
                _ => Unknown,
            };
        }
    }

    public sealed class CommercialAccessPolicy : ICommercialAccessPolicy
    {
        private readonly object _sync = new();
        private CommercialAccessSnapshot _current = CommercialAccessSnapshot.Unknown;

        public CommercialAccessSnapshot Current
        {
            get { lock (_sync) return _current; }
        }

        public event EventHandler<CommercialAccessSnapshot>? AccessChanged;

        public void Apply(VerifiedCommercialEntitlement entitlement)
        {
            ArgumentNullException.ThrowIfNull(entitlement);
            var next = CommercialAccessSnapshot.From(entitlement.State);
            var changed = false;
            lock (_sync)
            {
                // Record equality compares all six fields, so applying the same state again leaves
                // the snapshot unchanged and raises no event.
                if (_current != next)
                {
                    _current = next;
                    changed = true;
                }
            }
            // The event fires after the lock is released, so handlers run without holding _sync.
            if (changed) AccessChanged?.Invoke(this, next);
        }
    }
}
