namespace PelnoFen.App.Ui.Screens;

using System.Collections.Generic;
using PelnoFen.Core.Domain;

/// <summary>Sol kategori listesi kapsüllenmiş girişi — liste + flags (Locked/Virtual) + sayaç.</summary>
public sealed record CategoryItem(string Id, string Name, int Count, bool Locked = false, bool Virtual = false)
{
    /// <summary>Ekrandaki etiket (sanal "Tüm Kanallar"/"Favoriler" çevirisi).</summary>
    public string Label => Id switch
    {
        "__all" => Dsl.S("live_all_channels"),
        "__fav" => Dsl.S("live_favorites"),
        _       => Name,
    };
}

/// <summary>Bir kategorinin kanal listesinin snapshot'ı.</summary>
public sealed record LiveChannels(string CategoryId, IReadOnlyList<Channel> Channels);
