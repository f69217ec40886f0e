namespace LethalBikesAndCarts;

// Which vehicle a prefab, a set of keys or a remote link is about; saved as (int)kind.
public enum RideKind
{
    Motorbike,
    GolfCart,
}
