/*
 * Audio source for a recording: system sound, which is zero, or the microphone.
 */
namespace NorlaTo.Services;

public enum RecordingAudioSource
{
    System = 0,
    Microphone = 1,
}
