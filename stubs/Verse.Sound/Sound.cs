// Stand-in for the game's sound system: no audio, a sustainer records that it is
// maintained and ends.
namespace Verse.Sound
{
    public enum MaintenanceType { None, PerTick, PerFrame }

    public struct SoundInfo
    {
        public Thing Maker;
        public MaintenanceType Maintenance;

        public static SoundInfo InMap(Thing maker, MaintenanceType maint = MaintenanceType.None) =>
            new SoundInfo { Maker = maker, Maintenance = maint };
    }

    public class Sustainer
    {
        public readonly SoundDef def;
        public readonly SoundInfo info;
        public int maintainCount;

        public Sustainer(SoundDef def, SoundInfo info)
        {
            this.def = def;
            this.info = info;
        }

        public bool Ended { get; private set; }

        public void Maintain() => maintainCount++;

        public void End() => Ended = true;
    }

    public static class SoundStarter
    {
        /// <summary>The sustainer started last, so a caller can see whether it was maintained and ended.</summary>
        public static Sustainer LastSustainer;

        public static Sustainer TrySpawnSustainer(this SoundDef soundDef, SoundInfo info) =>
            soundDef == null ? null : LastSustainer = new Sustainer(soundDef, info);
    }
}
