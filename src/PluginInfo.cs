/*
 * Declares the plugin's identifying constants and a two-value enum, Kick or Warn, for missing
 * mods.
 */
namespace Backpack
{
    public enum MissingModAction
    {
        Kick,
        Warn
    }
    public static class PluginInfo
    {
        public const string Guid = "zenlebex.lethalcompany.backpack";
        public const string Name = "Backpack";
        public const string Version = "0.1.0";
    }
}
