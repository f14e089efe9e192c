namespace PelnoFen.Core.Domain;

/// <summary>A saved channel / movie / series.</summary>
public sealed record Favorite(ContentType Type, long ItemId, string Name, string Image, string CategoryId, long AddedAt = 0);
