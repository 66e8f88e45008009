using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Backpack.Client
{
    internal static class BackpackSave
    {
        const string FileName = "mochila.txt";

        // Fora do save do jogo, no persistentDataPath.
        static string _path;
        static string FilePath =>
            _path ?? (_path = Path.Combine(Application.persistentDataPath, "TordaNia", FileName));
        /// <summary>
        /// Slots stays within 2..12, so Level is 0..10, matching the shop card's MaxLevel.
        /// </summary>
        public static int Slots { get; private set; } = Plugin.BaseSlots;     // mínimo: 2 espaços
        public static int Level => Slots - Plugin.BaseSlots;                  // vagas compradas

        // Só fica com o novo valor se gravou: uma falha não pode dar espaço de graça.
        public static bool TrySetSlots(int slots)
        {
            var before = Slots;
            // A request above 12 is stored as 12 and still returns true if the write succeeds.
            Slots = Mathf.Clamp(slots, Plugin.BaseSlots, Plugin.MaxSlots);
            if (Write()) return true;
            Slots = before;
            return false;
        }

        public static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                // A later espacos line overrides an earlier one; other keys, lines without a key,
                // and non-integers are ignored. A missing file keeps 2.
                foreach (var raw in File.ReadAllLines(FilePath))
                {
                    var line = raw.Trim();
                    var eq = line.IndexOf('=');
                    if (eq <= 0 || line.Substring(0, eq).Trim() != "espacos") continue;
                    if (int.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Integer,
                                     CultureInfo.InvariantCulture, out var n))
                        Slots = Mathf.Clamp(n, Plugin.BaseSlots, Plugin.MaxSlots);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Backpack: não deu para ler {FilePath} (segue com 2 espaços): {e.Message}"); }
        }

        // Bool, não exceção: quem chama decide o que avisar.
        static bool Write()
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // temp + Replace: interromper no meio da escrita não zera o contador.
                var body = $"espacos={Slots.ToString(CultureInfo.InvariantCulture)}\n";
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, body);
                // The first write has nothing to replace, so the temp file is moved into place.
                if (!File.Exists(FilePath)) { File.Move(tmp, FilePath); return true; }
                try { File.Replace(tmp, FilePath, null); }
                catch (Exception) { File.Copy(tmp, FilePath, true); File.Delete(tmp); }   // se o Replace falhar, copia por cima
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Backpack: não deu para gravar {FilePath}: {e.Message}"); return false; }
        }
    }
}
