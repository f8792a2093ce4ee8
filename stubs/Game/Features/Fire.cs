// Stand-in for the game's record of who built a piece (Piece's creator), which tells a player's
// fire from one the world placed.
public partial class Piece
{
    // The builder's player id, held in the piece's ZDO; 0 for a piece no player placed.
    public void SetCreator(long uid)
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview && nview.IsValid()) nview.GetZDO().Set("creator", uid);
    }

    public bool IsPlacedByPlayer()
    {
        ZNetView nview = GetComponent<ZNetView>();
        return nview && nview.IsValid() && nview.GetZDO().GetLong("creator", 0L) != 0L;
    }
}
