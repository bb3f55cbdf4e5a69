// Stand-in for another add-on's filth-cleaning toil: its lambda throws a NullReferenceException
// when its target is gone.
using Verse;
using Verse.AI;

namespace CommonSense
{
    public static class Utility
    {
        public static Toil CleanFilthToil(TargetIndex filthListIndex)
        {
            Toil toil = ToilMaker.MakeToil("CleanFilthToil");
            toil.initAction = () =>
            {
                Thing filth = toil.actor.jobs.curJob.GetTarget(filthListIndex).Thing;
                filth.Destroy();
            };
            return toil;
        }
    }
}
