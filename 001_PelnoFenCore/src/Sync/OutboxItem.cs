namespace PelnoFen.Core.Sync;

/// <summary>Neposlata promena iz reda cekanja.</summary>
public sealed record OutboxItem(
    string Acc,
    string Type,
    long ItemId,
    long? DeletedAt = null,
    long Seq = 0)
{
    /// <summary>Kljuc istog reda — za Seq poredjenje pri uklanjanju.</summary>
    public string Key => $"{Acc}|{Type}|{ItemId}";
}
