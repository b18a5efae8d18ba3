using Torlefen.Data;

namespace Torlefen.Trading;

/// <summary>
/// The order state machine.
/// </summary>
public static class OrderStates
{
    /// <summary>True for the four states no transition leaves.</summary>
    public static bool IsFinal(OrderStatus status) => status is
        OrderStatus.Filled or OrderStatus.Canceled or OrderStatus.Rejected or OrderStatus.Expired;

    /// <summary>Whether the machine allows a move from one state to another.</summary>
    public static bool CanMove(OrderStatus from, OrderStatus to)
    {
        // Final states never move, not even to themselves.
        if (IsFinal(from))
        {
            return false;
        }

        // Nothing returns to Created, and Submitted follows only Created. Partial fills may
        // repeat. Any open state may move to a final one.
        return to switch
        {
            OrderStatus.Created => false,
            OrderStatus.Submitted => from == OrderStatus.Created,
            OrderStatus.PartiallyFilled => from is OrderStatus.Created or OrderStatus.Submitted or OrderStatus.PartiallyFilled,
            _ => true,
        };
    }
}
