/*
 * Holds the values that describe an order list's rendered rows and the row changes between two
 * renders. An entry pairs an order id with a fingerprint string. A mutation records one removal,
 * insertion, move or in-place update by row index.
 */
namespace EvviRa.MerchantTerminal.Windows.Compatibility;

internal sealed class OrderListRenderEntry
{
    /// <summary>
    /// Rejects zero or negative ids and turns a null fingerprint into an empty string, so
    /// Fingerprint is never null.
    /// </summary>
    public OrderListRenderEntry(long orderId, string fingerprint)
    {
        if (orderId <= 0) throw new ArgumentOutOfRangeException(nameof(orderId));
        OrderId = orderId;
        Fingerprint = fingerprint ?? string.Empty;
    }

    public long OrderId { get; private set; }

    public string Fingerprint { get; private set; }
}

internal sealed class OrderListRenderMutation
{
    /// <summary>
    /// Private, so every mutation comes from a factory below; an index the kind does not use is set
    /// to -1.
    /// </summary>
    private OrderListRenderMutation(
        OrderListRenderMutationKind kind,
        long orderId,
        int fromIndex,
        int toIndex)
    {
        Kind = kind;
        OrderId = orderId;
        FromIndex = fromIndex;
        ToIndex = toIndex;
    }

    public OrderListRenderMutationKind Kind { get; private set; }

    public long OrderId { get; private set; }

    public int FromIndex { get; private set; }

    public int ToIndex { get; private set; }

    public static OrderListRenderMutation Remove(long orderId, int fromIndex)
    {
        return new OrderListRenderMutation(
            OrderListRenderMutationKind.Remove,
            orderId,
            fromIndex,
            -1);
    }

    public static OrderListRenderMutation Insert(long orderId, int toIndex)
    {
        return new OrderListRenderMutation(
            OrderListRenderMutationKind.Insert,
            orderId,
            -1,
            toIndex);
    }

    public static OrderListRenderMutation Move(
        long orderId,
        int fromIndex,
        int toIndex)
    {
        return new OrderListRenderMutation(
            OrderListRenderMutationKind.Move,
            orderId,
            fromIndex,
            toIndex);
    }

    /// <summary>
    /// Uses the same index for both sides, e.g. Update(7, 3) gives FromIndex 3 and ToIndex 3.
    /// </summary>
    public static OrderListRenderMutation Update(long orderId, int index)
    {
        return new OrderListRenderMutation(
            OrderListRenderMutationKind.Update,
            orderId,
            index,
            index);
    }
}
