/*
 * Lists the dining table states as explicit ints 0 to 3, from Available up to OrderPlaced.
 */
namespace POS.Shared.Enums
{
    public enum DiningTableStatus
    {
        Available = 0,
        Reserved = 1,
        Occupied = 2,
        OrderPlaced = 3
    }
}
