namespace PelnoFen.App.Ui;

public enum Section { Home, Search, Live, Movies, Series, Epg, Catchup, Radio, Favorites, History, Settings }

public enum TextKind { DisplaySmall, HeadlineMedium, HeadlineSmall, TitleLarge, TitleMedium, TitleSmall, BodyLarge, BodyMedium, BodySmall, LabelLarge, LabelMedium, LabelSmall }

/// <summary>Color-key actions.</summary>
public enum MagKey { Red, Green, Yellow, Blue, Ok, Back, Arrows, Menu }

/// <summary>One colour-key hint of the MAG bottom bar: the key and what it does here.</summary>
public sealed record MagHint(MagKey Key, string Label);
