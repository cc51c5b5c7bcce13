/*
 * Three reaping modes: reap only, reap then sow, or off.
 */
namespace FarmingTools.Gameplay
{
    public enum ReapMode
    {
        Reap,
        ReapAndSow,
        Off,
    }
}
