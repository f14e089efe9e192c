namespace PelnoFen.App.Ui;

/// <summary>What the player should open: kind ("live", "episode", ...), item id and optional context.</summary>
public sealed record PlayerRequest(
    string Kind,
    long Id,
    string? CategoryId = null,
    long? SeriesId = null,
    long? StartMs = null,
    long? EndMs = null,
    string? Title = null,
    bool FromStart = false,
    bool Preview = false);
