/*
 * Serializable settings for pursuer voices. Each VoiceLine names a portion of a clip, its fade and
 * its subtitle, and ChaserVoice holds the list of lines plus the switches, range, pause timing,
 * volume and subtitle look shared by all of them. Neither class has logic of its own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// One growl / snarl of a chaser: its own portion of a clip and the subtitle shown
/// while it plays.
[System.Serializable]
public class VoiceLine
{
    [Tooltip("The sound (3D, comes from the pursuer). Lines without a sound are skipped.")]
    public AudioClip clip;
    [Tooltip("Play from this second of the clip.")]
    [Min(0f)] public float start;
    [Tooltip("How many seconds to play. 0 = to the end of the clip.")]
    [Min(0f)] public float length;
    [Tooltip("Optional text at the bottom of the screen (only if Show Subtitles is on). Empty = no text.")]
    [TextArea(1, 3)] public string subtitle;
    [Tooltip("Seconds of fade-out at the end of the cut.")]
    [Min(0f)] public float fadeOut = 0.3f;
}

/// The pursuer's voice: random growls / snarls (3D) and optional subtitles.
/// Fill the Voice Lines list in the Inspector.
[System.Serializable]
public class ChaserVoice
{
    [Tooltip("Show the lines' Subtitle text at the bottom of the screen.")]
    public bool showSubtitles = false;

    [Tooltip("Off = silent pursuers.")]
    public bool enabled = true;
    [Tooltip("Growl sounds: drag clips into Clip. A random one plays each time (never the same twice in a row). Empty list = silent.")]
    public List<VoiceLine> lines = new List<VoiceLine>();
    [Tooltip("It starts growling when closer to the player than this, meters.")]
    [Min(0f)] public float talkDistance = 25f;
    [Tooltip("Pause between sounds, seconds (random between min and max).")]
    public Vector2 pauseBetween = new Vector2(6f, 12f);
    [Tooltip("Also growl while waiting outside a burning safe zone.")]
    public bool talkWhileWaiting = true;
    [Range(0f, 1f)] public float volume = 1f;
    [Tooltip("Heard up to this distance, meters.")]
    [Min(1f)] public float hearDistance = 40f;
    [Tooltip("How long a subtitle stays when the line has no voice clip, seconds.")]
    [Min(0.5f)] public float subtitleTime = 3f;
    public Color subtitleColor = new Color(0.85f, 0.2f, 0.18f);
}
