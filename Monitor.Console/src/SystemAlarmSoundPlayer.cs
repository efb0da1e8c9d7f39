/*
 * Plays the operating system's exclamation sound as the alarm sound.
 */
using System.Media;

namespace Monitor.Console;

internal sealed class SystemAlarmSoundPlayer : IAlarmSoundPlayer
{
    public void Play()
    {
        SystemSounds.Exclamation.Play();
    }
}
