/*
 * Plans the row changes that turn a displayed order list into a target list, and picks which order
 * stays selected afterwards. Both inputs pass through Normalize, which rejects null entries and
 * repeated order IDs so each ID names one row. Plan replays every mutation on a working copy, so
 * each index it records refers to the list as left by the mutations before it. Callers must
 * therefore apply the mutations in the order returned.
 */
namespace EvviRa.MerchantTerminal.Windows.Compatibility;

internal static class OrderListRenderPolicy
{
    public static IList<OrderListRenderMutation> Plan(
        IEnumerable<OrderListRenderEntry> current,
        IEnumerable<OrderListRenderEntry> target)
    {
        var working = Normalize(current, nameof(current));
        var desired = Normalize(target, nameof(target));
        var mutations = new List<OrderListRenderMutation>();

        // The count check lets SameOrder index target by current's length without running past its
        // end; when the IDs line up, only rows whose fingerprint changed need an Update.
        if (working.Count == desired.Count && SameOrder(working, desired))
        {
            for (var index = 0; index < desired.Count; index++)
            {
                if (!string.Equals(
                        working[index].Fingerprint,
                        desired[index].Fingerprint,
                        StringComparison.Ordinal))
                {
                    mutations.Add(OrderListRenderMutation.Update(desired[index].OrderId, index));
                }
            }

            return mutations;
        }

        // General path: removals come first, walking backwards so removing a row never shifts the
        // indices of rows still to be checked.
        var desiredIds = new HashSet<long>(desired.Select(item => item.OrderId));
        for (var index = working.Count - 1; index >= 0; index--)
        {
            if (desiredIds.Contains(working[index].OrderId))
            {
                continue;
            }

            mutations.Add(OrderListRenderMutation.Remove(working[index].OrderId, index));
            working.RemoveAt(index);
        }

        // Then the target order is built front to back: a missing ID is inserted, a misplaced one
        // is moved, and content is compared. For current [A,B,C] and target [C,A], B is removed at
        // 1, then C moves from 1 to 0, leaving A at 1.
        for (var targetIndex = 0; targetIndex < desired.Count; targetIndex++)
        {
            var desiredEntry = desired[targetIndex];
            var currentIndex = FindIndex(working, desiredEntry.OrderId);
            if (currentIndex < 0)
            {
                mutations.Add(
                    OrderListRenderMutation.Insert(desiredEntry.OrderId, targetIndex));
                working.Insert(targetIndex, desiredEntry);
                continue;
            }

            if (currentIndex != targetIndex)
            {
                mutations.Add(
                    OrderListRenderMutation.Move(
                        desiredEntry.OrderId,
                        currentIndex,
                        targetIndex));
                var moved = working[currentIndex];
                working.RemoveAt(currentIndex);
                working.Insert(targetIndex, moved);
            }

            // Ordinal fingerprint comparison decides updates; an entry just inserted already holds
            // the desired fingerprint, so it produces no Update.
            if (!string.Equals(
                    working[targetIndex].Fingerprint,
                    desiredEntry.Fingerprint,
                    StringComparison.Ordinal))
            {
                mutations.Add(OrderListRenderMutation.Update(desiredEntry.OrderId, targetIndex));
                working[targetIndex] = desiredEntry;
            }
        }

        return mutations;
    }

    public static long ResolveSelection(
        long previousSelectedOrderId,
        int previousSelectedIndex,
        IEnumerable<OrderListRenderEntry> target)
    {
        var desired = Normalize(target, nameof(target));
        // An empty target has no row to select, so 0 is returned; this check also keeps the clamp
        // below from reaching index -1.
        if (desired.Count == 0)
        {
            return 0L;
        }

        if (previousSelectedOrderId > 0L &&
            desired.Any(item => item.OrderId == previousSelectedOrderId))
        {
            return previousSelectedOrderId;
        }

        // The previous order is gone, so its old position is reused, clamped into range: index 5
        // with three entries selects index 2, and a negative index selects the first.
        var fallbackIndex = previousSelectedIndex < 0
            ? 0
            : Math.Min(previousSelectedIndex, desired.Count - 1);
        return desired[fallbackIndex].OrderId;
    }

    private static List<OrderListRenderEntry> Normalize(
        IEnumerable<OrderListRenderEntry> source,
        string parameterName)
    {
        // A null source counts as an empty list; the loop only validates, and the entries are
        // returned unchanged.
        var entries = (source ?? Enumerable.Empty<OrderListRenderEntry>()).ToList();
        var seen = new HashSet<long>();
        foreach (var entry in entries)
        {
            if (entry == null)
            {
                throw new ArgumentException(
                    "Order-list entries cannot be null.",
                    parameterName);
            }

            if (!seen.Add(entry.OrderId))
            {
                throw new ArgumentException(
                    "Order-list entries must have unique IDs.",
                    parameterName);
            }
        }

        return entries;
    }

    private static int FindIndex(IList<OrderListRenderEntry> entries, long orderId)
    {
        for (var index = 0; index < entries.Count; index++)
        {
            if (entries[index].OrderId == orderId)
            {
                return index;
            }
        }

        return -1;
    }

    private static bool SameOrder(
        IList<OrderListRenderEntry> current,
        IList<OrderListRenderEntry> target)
    {
        for (var index = 0; index < current.Count; index++)
        {
            if (current[index].OrderId != target[index].OrderId)
            {
                return false;
            }
        }

        return true;
    }
}

internal enum OrderListRenderMutationKind
{
    Remove,
    Insert,
    Move,
    Update
}
