// Stand-in for LibVLCSharp.Platforms.Windows.VideoView (not served): the WinUI surface LibVLC draws on.
// It is a renderer, so this plain control draws nothing; it holds the player and reports itself
// initialized (without swap-chain options) once it is in the visual tree, as the real one does.
using Microsoft.UI.Xaml.Controls;

namespace LibVLCSharp.Platforms.Windows;

public sealed class InitializedEventArgs(string[] swapChainOptions) : EventArgs
{
    public string[] SwapChainOptions { get; } = swapChainOptions;
}

public sealed class VideoView : ContentControl
{
    public VideoView() => Loaded += (_, _) => Initialized?.Invoke(this, new InitializedEventArgs([]));

    public event EventHandler<InitializedEventArgs>? Initialized;

    public LibVLCSharp.Shared.MediaPlayer? MediaPlayer { get; set; }
}
