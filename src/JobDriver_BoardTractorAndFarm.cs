/*
 * Job that walks a colonist to a parked tractor and seats it in a movement role. It then hands the
 * tractor and colonist to the map component's work session and ends at once with success, leaving
 * the field work to that session. Any failure to board ends the job as incompletable and writes a
 * diagnostic line.
 */
using System.Collections.Generic;
using Vehicles;
using Verse;
using Verse.AI;

namespace AutoTractorAI
{
    public sealed class JobDriver_BoardTractorAndFarm : JobDriver
    {
        private VehiclePawn Tractor => job.GetTarget(TargetIndex.A).Thing as VehiclePawn;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            // Reserves the tractor for one claimant, so two colonists cannot be sent to board it
            // together.
            return pawn.Reserve(Tractor, job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            // Checked while the job runs: the tractor must stay a tractor, driverless and parked
            // while the colonist walks there.
            this.FailOnDestroyedOrNull(TargetIndex.A);
            this.FailOn(() => !Tractor.IsTractor());
            this.FailOn(() => Tractor.TractorHasDriver());
            this.FailOn(() => !Tractor.IsParked());

            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.Touch);

            Toil boardTractor = ToilMaker.MakeToil("BoardTractorAndStartAutoWork");
            boardTractor.initAction = () =>
            {
                VehiclePawn tractor = Tractor;
                if (tractor == null)
                {
                    AutoTractorLog.Diagnostic("BoardTractorAndFarm failed: target vehicle is null, pawn=" + AutoTractorLog.Label(pawn));
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                var handler = tractor.GetNextAvailableHandler(pawn, HandlingType.Movement);
                // Boarding needs a free movement handler, a colonist able to fill it, and
                // TryAddPawn to succeed. The checks short-circuit, so TryAddPawn is tried only
                // when the first two pass.
                if (handler == null
                    || !handler.CanOperateRole(pawn)
                    || !tractor.TryAddPawn(pawn, handler))
                {
                    AutoTractorLog.Diagnostic("BoardTractorAndFarm failed: vehicle="
                        + AutoTractorLog.Label(tractor)
                        + ", pawn=" + AutoTractorLog.Label(pawn)
                        + ", handler=" + (handler != null)
                        + ", canOperate=" + (handler?.CanOperateRole(pawn) ?? false)
                        + ", aboard=" + tractor.AllPawnsAboard.Count);
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                Map map = tractor.Map;
                AutoTractorLog.Diagnostic("BoardTractorAndFarm succeeded: vehicle="
                    + AutoTractorLog.Label(tractor)
                    + ", pawn=" + AutoTractorLog.Label(pawn)
                    + ", vehiclePos=" + tractor.Position
                    + ", aboard=" + tractor.AllPawnsAboard.Count);
                // The session starts only after the colonist is aboard, and the job ends right
                // after because nothing remains for this driver to do.
                map.GetComponent<AutoTractorMapComponent>().StartSession(tractor, pawn);
                EndJobWith(JobCondition.Succeeded);
            };
            boardTractor.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return boardTractor;
        }
    }
}
