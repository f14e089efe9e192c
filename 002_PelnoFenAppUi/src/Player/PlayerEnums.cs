/*
 * Declares the player's engine states, notice kinds and channel-click behaviours.
 */
namespace PelnoFen.App.Ui.Player;

public enum EngineState { Idle, Buffering, Ready, Ended }

public enum PlayerNotice { SeekUnsupported, ResumeUnsupported, ExternalMissing, Aspect }

public enum ChannelClick { Preview, FullScreen }
