namespace TalleLin.BTree;

/// <summary>What a verification pass measured.</summary>
internal sealed record BTreeStats(
    int Depth,
    long EntryCount,
    int LeafPages,
    int InteriorPages,
    int OverflowPages);
