/*
 * Job that moves one stack of harvest from a parked tractor's inventory to a storage cell. The
 * colonist walks to the tractor, takes the first unloadable thing into its hands, walks to target
 * B and drops it there. Each run carries one stack. An empty inventory, failed transfer or failed
 * drop ends the job as incompletable.
 */
using System.Collections.Generic;
using Vehicles;
using Verse;
using Verse.AI;

namespace AutoTractorAI
{
    public sealed class JobDriver_UnloadTractor : JobDriver
    {
        private VehiclePawn Tractor => job.GetTarget(TargetIndex.A).Thing as VehiclePawn;

        private IntVec3 StoreCell => job.GetTarget(TargetIndex.B).Cell;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            // Both the tractor and the store cell must be reserved; if either fails, the job does
            // not start.
            return pawn.Reserve(Tractor, job, 1, -1, null, errorOnFailed)
                && pawn.Reserve(StoreCell, job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDestroyedOrNull(TargetIndex.A);
            // The tractor must stay parked for the whole job, including the carry to storage.
            this.FailOn(() => !Tractor.IsParked());

            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.Touch);

            Toil takeCargo = ToilMaker.MakeToil("TakeTractorCargo");
            takeCargo.initAction = () =>
            {
                VehiclePawn tractor = Tractor;
                Thing thingToCarry = TractorInventoryUtility.FirstUnloadableThing(tractor);
                if (thingToCarry == null)
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                // Asks for the whole stack. The returned count is how much actually reached the
                // colonist's hands, and zero means nothing was picked up.
                int amount = tractor.inventory.innerContainer.TryTransferToContainer(
                    thingToCarry,
                    pawn.carryTracker.innerContainer,
                    thingToCarry.stackCount,
                    true);
                if (amount <= 0)
                {
                    EndJobWith(JobCondition.Incompletable);
                }
            };
            takeCargo.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return takeCargo;

            yield return Toils_Goto.GotoCell(TargetIndex.B, PathEndMode.Touch);

            Toil placeCargo = ToilMaker.MakeToil("PlaceTractorCargo");
            placeCargo.initAction = () =>
            {
                if (pawn.carryTracker.CarriedThing == null)
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                // Direct placement puts the stack exactly on the reserved cell rather than on a
                // nearby one.
                if (!pawn.carryTracker.TryDropCarriedThing(StoreCell, ThingPlaceMode.Direct, out _))
                {
                    EndJobWith(JobCondition.Incompletable);
                }
            };
            placeCargo.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return placeCargo;
        }
    }
}
