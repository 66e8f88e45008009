using System.Collections.Generic;
using UnityEngine;

namespace Backpack.UI;

/// <summary>
/// <para>Som de interface SEM carregar asset novo — reaproveita os sons de UI do <c>AudioManager</c> do jogo.</para>
/// <para>Procura o som pelo id na <c>NetworkedAudioDataSo</c> de UI e toca o primeiro clipe com PlayOneShot no grupo de mixer de UI.</para>
/// </summary>
internal static class GameSounds
{
    /// <summary>
    /// A <c>NetworkedAudioDataSo</c> sobre a qual o índice abaixo foi montado; se o objeto mudar, o índice é refeito.
    /// </summary>
    private static NetworkedAudioDataSo _db;
    /// <summary>
    /// Id → posição na <c>sounds</c> (-1 = o som não está nesse SO).
    /// </summary>
    private static readonly Dictionary<string, int> Index = new();
    private static float _nextErrorLog;

    /// <summary>Toca o som de interface com esse id no grupo de mixer de UI.</summary>
    public static void PlayUi(string id, float volume = 1f)
    {
        try
        {
            var am = AudioManager.Instance;
            var db = am != null ? am.uiAudioDataSo : null;
            if (db == null || db.sounds == null) return;

            // Outro SO: zera o índice e monta de novo.
            if (db != _db) { _db = db; Index.Clear(); }

            // Cacheia também o "não está aqui" (-1), para não varrer a lista a cada clique.
            if (!Index.TryGetValue(id, out var i))
            {
                i = -1;
                for (int k = 0; k < db.sounds.Length; k++)
                    if (db.sounds[k].soundID == id) { i = k; break; }
                Index[id] = i;
            }
            // The range check covers a sounds array that changed length after the position was
            // cached.
            if (i < 0 || i >= db.sounds.Length) return;
            var s = db.sounds[i];
            if (s.clips == null || s.clips.Length == 0 || s.clips[0] == null) return;

            var source = am.GetFreeSource();
            if (source == null) return;
            // These are set on every play so the clip is flat, non-looping UI audio whatever the
            // pooled source held before.
            source.outputAudioMixerGroup = am.uiMixerGroup;
            source.loop = false;
            source.spatialBlend = 0f;
            source.PlayOneShot(s.clips[0], Mathf.Clamp01(s.volume * volume));
        }
        catch (System.Exception e)
        {
            // A warning is logged at most once every 10 seconds, so a failure repeated on each
            // click does not flood the log.
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogWarning("Backpack: não deu para tocar o som da interface: " + e.Message);
        }
    }
}
