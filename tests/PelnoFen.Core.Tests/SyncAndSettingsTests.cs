/*
 * Checks two local rules without a server. One is how a remote sync entry merges against a local
 * row's stamp. The other is how user preferences persist to a JSON file and fall back when a value
 * is invalid.
 */
using PelnoFen.Core.Domain;
using PelnoFen.Core.Settings;
using PelnoFen.Core.Sync;
using Xunit;

namespace PelnoFen.Core.Tests;

public sealed class SyncAndSettingsTests
{
    [Fact]
    public void Merge_NewerRemoteWinsAndDeletesNeedALocalRow()
    {
        // No local row and a remote entry that isn't deleted: insert it.
        Assert.Equal(MergeAction.Upsert, SyncMerge.Action(null, new SyncEntry(5, false)));
        // A local stamp of 10 is newer than the remote 5, so the remote entry is skipped.
        Assert.Equal(MergeAction.Skip, SyncMerge.Action(10, new SyncEntry(5, false)));
        // At equal stamps of 5, a remote deletion applies.
        Assert.Equal(MergeAction.Delete, SyncMerge.Action(5, new SyncEntry(5, true)));
        // A deletion with no local row has nothing to remove.
        Assert.Equal(MergeAction.Skip, SyncMerge.Action(null, new SyncEntry(5, true)));
    }

    [Fact]
    public async Task Preferences_SurviveARestartAndBadValuesFallBack()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        try
        {
            var prefs = new UserPreferences(path);
            await prefs.SetSort(ContentType.Series, VodSort.Year);
            await prefs.SetCategoryHidden(ContentType.Radio, "7", true);
            await prefs.SetSubtitleColor(SubtitleColor.Cyan);
            // A new instance on the same file reads back what the first one wrote.
            var again = new UserPreferences(path).Current;
            Assert.Equal(VodSort.Year, again.SeriesSort);
            // MovieSort was never set and reads back as Added.
            Assert.Equal(VodSort.Added, again.MovieSort);
            // The hidden radio category is stored under the live: prefix.
            Assert.Contains("live:7", again.HiddenCategories);
            Assert.Equal(SubtitleColor.Cyan, again.SubtitleColor);

            // Unknown enum names and a volume of 500 are written raw into the file.
            File.WriteAllText(path, """{"live_format":"bogus","subtitle_color":"lime","volume":500}""");
            var bad = new UserPreferences(path).Current;
            Assert.Equal(LiveFormat.Auto, bad.LiveFormat);
            Assert.Equal(SubtitleColor.Green, bad.SubtitleColor);
            // A volume of 500 reads back as 100.
            Assert.Equal(100, bad.Volume);
        }
        finally { File.Delete(path); }
    }
}
