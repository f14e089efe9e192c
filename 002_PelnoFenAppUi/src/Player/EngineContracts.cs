namespace PelnoFen.App.Ui.Player;

/// <summary>Одна дорожка плеера: индекс в списке + подпись для UI.</summary>
/// <param name="Selected">Дорожка выбрана сейчас.</param>
public sealed record EngineTrack(int Id, string Label, bool Selected);

/// <summary>Структурный список дорожек, которыми движок делится с UI.</summary>
public sealed record EngineTracks(
    IReadOnlyList<EngineTrack> Audio,
    IReadOnlyList<EngineTrack> Text)
{
    /// <summary>Пустой набор до получения первого события — чтобы UI показал пустые списки, а не NRE в первый же клик.</summary>
    public static readonly EngineTracks Empty = new(Array.Empty<EngineTrack>(), Array.Empty<EngineTrack>());
}

/// <summary>Счётчики кадров и входных байт движка.</summary>
public readonly record struct EngineStats(int Rendered, int Dropped, int DecodedVideo = 0, long InputBytes = -1, int Session = 0);

/// <summary>Что запустить: доступный источник плюс семантика воспроизведения.</summary>
/// <param name="StartMs">Позиция возобновления в миллисекундах.</param>
/// <param name="Software">Программное декодирование вместо аппаратного.</param>
/// <param name="Live">Live-семантика воспроизведения.</param>
public sealed record EngineSource(PelnoFen.Core.Playback.StreamSource Source, long StartMs = 0, bool Software = false, bool Live = false);

/// <summary>Контракт обратного вызова движка.</summary>
public interface IEngineClient
{
    /// <summary>Состояние транспорта.</summary>
    void OnEngineState(EngineState state, bool isPlaying);

    /// <summary>Неисправность на уровне сессии.</summary>
    void OnEngineError(EngineFailure failure);

    /// <summary>Сводка аудио/текстовых дорожек после старта.</summary>
    void OnEngineTracks(EngineTracks tracks) { }

    /// <summary>Первый кадр отрисован.</summary>
    void OnFirstFrame() { }
}
