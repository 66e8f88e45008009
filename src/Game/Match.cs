using Backpack.Net;

namespace Backpack.Game
{
    /// <summary>Estado de partida e do jogador local, lidos a cada uso (nunca guarde referências).</summary>
    internal static class Match
    {
        /// <summary>Numa fase de verdade (não no lobby).</summary>
        public static bool InLevel
        {
            get
            {
                var gm = GameManager.Instance;
                // All four conditions must hold. A lobby scene, or a level before the GameManager
                // is initialized, counts as not in a level.
                return gm != null && gm.IsInitialized && gm.SceneType == GameSceneType.Level && LevelManager.Instance != null;
            }
        }

        /// <summary>
        /// This is null when there is no GameManager. Read it again on each use instead of caching
        /// it.
        /// </summary>
        public static FirstPersonController LocalPlayer =>
            GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;

        /// <summary>Nome do jogador; "Alguém" se faltar.</summary>
        public static string PlayerName(FirstPersonController player)
            => player != null && !string.IsNullOrWhiteSpace(player.playerName) ? player.playerName : "Alguém";
    }
}
