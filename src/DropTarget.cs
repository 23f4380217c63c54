namespace Fenroria
{

/// A drop box to deliver to: the link payload it was opened from and its public link ID.
public sealed record DropTarget(LinkPayload Payload, string LinkID)
{
    /// <summary>
    /// Both names are read directly from the payload's n and j fields.
    /// </summary>
    public string OwnerName => Payload.n;
    public string BoxTitle  => Payload.j;
}
}
