/*
 * Enum listing the four media commands: play/pause, next, previous, stop.
 */
namespace TiltTrace.Infrastructure;

public enum WindowsMediaCommand { PlayPause, Next, Previous, Stop }
