/*
 * Shared names, one kept as text and one hashed once into an int.
 */
namespace FarmingTools.Gameplay
{
    /// <summary>RPC and save keys.</summary>
    internal static class Keys
    {
        public const string RpcSetMode = "FT_SetMode";
        /// <summary>
        /// A stable hash yields the same number on every machine and run.
        /// </summary>
        public static readonly int Mode = "ft_mode".GetStableHashCode();
    }
}
