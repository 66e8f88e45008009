// Stand-in for Stonewards' UI services: AudioManager with its UI sound list (NetworkedAudioDataSo), and the
// NotificationHolder that shows BasicNotifications for a few seconds.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

[Serializable]
public class NetworkedAudioData
{
    public string soundID;
    public AudioClip[] clips;
    public float volume = 1f;
}

public class NetworkedAudioDataSo : ScriptableObject
{
    public NetworkedAudioData[] sounds;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance;
    public NetworkedAudioDataSo uiAudioDataSo;
    public AudioMixerGroup uiMixerGroup;
    private readonly List<AudioSource> _sources = new List<AudioSource>();

    private void Awake() => Instance = this;

    /// <summary>A pooled source that isn't playing; the pool grows when all are busy.</summary>
    public AudioSource GetFreeSource()
    {
        foreach (var s in _sources) if (s != null && !s.isPlaying) return s;
        var source = new GameObject("AudioSource " + _sources.Count).AddComponent<AudioSource>();
        source.transform.SetParent(transform);
        _sources.Add(source);
        return source;
    }
}

public class BasicNotification
{
    public Sprite Icon { get; set; }
    public string Description { get; set; }
    public float DisplayTime { get; set; } = 3f;
}

public class NotificationHolder : MonoBehaviour
{
    public static NotificationHolder Instance;
    /// <summary>Every notification shown, in order, with the time it goes away.</summary>
    public readonly List<(BasicNotification Notification, float Until)> Shown = new List<(BasicNotification, float)>();

    private void Awake() => Instance = this;

    public void CreateNotification(BasicNotification _Notification)
    {
        if (_Notification == null) return;
        Shown.Add((_Notification, Time.unscaledTime + _Notification.DisplayTime));
    }
}
