/*
 * Runs one tractor through a cycle: drive to a pending work cell, let the farm component work the
 * cells under it, then park when work runs out or the driver's needs fall low. The map component
 * calls Tick every game tick. Tick bails out when the vehicle is gone or under manual control,
 * checks driver needs every 60 ticks, keeps the engine loop sound alive and runs the handler for
 * the current stage. Unreachable cells are collected as exclusions for later searches and cleared
 * on arrival.
 */
using System.Collections.Generic;
using FarmVehicle;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.Sound;
using Vehicles;

namespace AutoTractorAI
{
    public sealed class TractorWorkSession : IExposable
    {
        private VehiclePawn vehicle;
        private Pawn driver;
        private IntVec3 targetCell = IntVec3.Invalid;
        /// <summary>
        /// Work cells that failed to path. They are passed to TryFindNextWorkCell to be skipped,
        /// and the list is emptied whenever the tractor reaches a work cell.
        /// </summary>
        private List<IntVec3> failedWorkCells = new List<IntVec3>();
        private TractorSessionStage stage;
        private int nextScanTick;
        /// <summary>
        /// Not saved, so after loading it is zero and the first tick runs a need check at once.
        /// </summary>
        private int nextNeedCheckTick;
        /// <summary>
        /// Grows by 90 for each work scan that finds nothing under the tractor, and resets to zero
        /// when a scan finds work.
        /// </summary>
        private int idleTicks;
        /// <summary>
        /// Not saved; MaintainEngineSound spawns a new sustainer when this is null or has ended.
        /// </summary>
        private Sustainer engineSustainer;
        private static SoundDef tractorLoopSoundDef;
        private static bool tractorLoopSoundDefCached;
        private bool engineSoundDefChecked;
        private int nextEngineSoundDiagTick;
        private bool finished;

        public VehiclePawn Vehicle
        {
            get
            {
                return vehicle;
            }
        }

        public bool Finished
        {
            get
            {
                return finished;
            }
        }

        public TractorWorkSession()
        {
        }

        public TractorWorkSession(VehiclePawn vehicle, Pawn driver)
        {
            this.vehicle = vehicle;
            this.driver = driver;
        }

        public void ExposeData()
        {
            Scribe_References.Look(ref vehicle, "vehicle");
            Scribe_References.Look(ref driver, "driver");
            Scribe_Values.Look(ref targetCell, "targetCell");
            Scribe_Values.Look(ref stage, "stage", TractorSessionStage.ToWorkCell);
            Scribe_Collections.Look(ref failedWorkCells, "failedWorkCells", LookMode.Value);
            Scribe_Values.Look(ref nextScanTick, "nextScanTick");
            Scribe_Values.Look(ref idleTicks, "idleTicks");
            Scribe_Values.Look(ref finished, "finished");
            if (Scribe.mode == LoadSaveMode.PostLoadInit && failedWorkCells == null)
            {
                failedWorkCells = new List<IntVec3>();
            }
        }

        public void Tick(Map map)
        {
            if (Finished || vehicle == null || vehicle.Destroyed || !vehicle.Spawned)
            {
                Finish();
                return;
            }

            CompFarmVehicle farmComp = vehicle.GetComp<CompFarmVehicle>();
            if (farmComp == null)
            {
                Finish();
                return;
            }

            CompAutoSowTractor autoSowComp = vehicle.GetComp<CompAutoSowTractor>();
            // Manual control ends the session on the spot. Farming is switched off, but the
            // tractor is neither parked nor undrafted, and the driver stays aboard.
            if (autoSowComp != null && autoSowComp.ManualControl)
            {
                AutoTractorLog.Diagnostic("Manual control enabled; stopping auto session for " + AutoTractorLog.Label(vehicle));
                StopFarmComp(farmComp);
                finished = true;
                return;
            }

            int now = Find.TickManager.TicksGame;
            // Needs are not checked while parking, so a low-need driver does not restart the
            // parking route every 60 ticks.
            if (stage != TractorSessionStage.Parking && AutoTractorAIMod.Settings.enableNeedParking && now >= nextNeedCheckTick)
            {
                nextNeedCheckTick = now + 60;
                if (DriverNeedsParking())
                {
                    AutoTractorLog.Message("Driver need threshold reached; parking " + vehicle.LabelShort);
                    BeginParking(farmComp);
                }
            }

            MaintainEngineSound();

            switch (stage)
            {
                case TractorSessionStage.ToWorkCell:
                    TickToWorkCell(map, farmComp);
                    break;
                case TractorSessionStage.Working:
                    TickWorking(map, farmComp);
                    break;
                case TractorSessionStage.Parking:
                    TickParking(farmComp);
                    break;
            }
        }

        private void TickToWorkCell(Map map, CompFarmVehicle farmComp)
        {
            // Farming flags are cleared on every tick of driving, so cells passed over on the way
            // are not worked.
            StopFarmComp(farmComp);
            // A new target is chosen only when there is none, or when the current one no longer
            // needs work; otherwise the existing route is kept.
            if (!targetCell.IsValid || !TractorWorkUtility.CellNeedsWork(targetCell, map, farmComp))
            {
                // With nothing reachable, the vehicle is kept out of automatic use for 2500 ticks
                // and sent to park.
                if (!TractorZoneUtility.TryFindNextWorkCell(vehicle, farmComp, failedWorkCells, out targetCell))
                {
                    AutoTractorLog.Diagnostic("No reachable pending work cell found; parking " + AutoTractorLog.Label(vehicle) + ", failedTargets=" + failedWorkCells.Count);
                    map.GetComponent<AutoTractorMapComponent>().CooldownVehicle(vehicle, 2500);
                    BeginParking(farmComp);
                    return;
                }
                TractorPathStartResult pathStartResult = StartVehiclePath(targetCell);
                // A failed start drops the target and waits for the next tick to search again with
                // this cell excluded. From the eighth distinct failure on, each failure also
                // renews a 2500-tick cooldown.
                if (pathStartResult == TractorPathStartResult.Failed)
                {
                    RememberFailedWorkCell(targetCell, "path start failed");
                    if (failedWorkCells.Count >= 8)
                    {
                        map.GetComponent<AutoTractorMapComponent>().CooldownVehicle(vehicle, 2500);
                    }
                    targetCell = IntVec3.Invalid;
                    return;
                }
                // NotReady keeps the target, so the next tick skips the search and retries the
                // path start further down.
                if (pathStartResult == TractorPathStartResult.NotReady)
                {
                    return;
                }
            }

            // Footprint arrival counts a multi-cell vehicle as arrived once any cell it covers is
            // the target, even if its root position differs.
            if (ArrivedAt(targetCell, true))
            {
                stage = TractorSessionStage.Working;
                idleTicks = 0;
                // Reaching a cell clears past failures, so cells that were unreachable before are
                // tried again in later searches.
                failedWorkCells.Clear();
                AutoTractorLog.Diagnostic("Arrived at work cell: vehicle=" + AutoTractorLog.Label(vehicle) + ", cell=" + targetCell);
                EnableFarmComp(farmComp, map);
                return;
            }

            // A pather that stopped short is restarted. If that fails, the cell joins the
            // exclusions; a NotReady result keeps the target.
            if (!vehicle.vehiclePather.Moving && StartVehiclePath(targetCell) == TractorPathStartResult.Failed)
            {
                RememberFailedWorkCell(targetCell, "pather stopped before arrival");
                targetCell = IntVec3.Invalid;
            }
        }

        private void TickWorking(Map map, CompFarmVehicle farmComp)
        {
            // Set on every tick rather than once, so sowing follows the cold snap state as it
            // changes.
            EnableFarmComp(farmComp, map);

            int now = Find.TickManager.TicksGame;
            if (now < nextScanTick)
            {
                return;
            }
            nextScanTick = now + 90;

            if (TargetAreaStillNeedsWork(map, farmComp))
            {
                idleTicks = 0;
                return;
            }

            // Scans run every 90 ticks, so two empty scans in a row reach 180 idle ticks and send
            // the tractor back to look for a new cell.
            idleTicks += 90;
            if (idleTicks >= 180)
            {
                targetCell = IntVec3.Invalid;
                stage = TractorSessionStage.ToWorkCell;
            }
        }

        /// <summary>
        /// True if any cell covered by the tractor is a work cell for this vehicle and still needs
        /// work. Cells outside the tractor's areas are ignored.
        /// </summary>
        private bool TargetAreaStillNeedsWork(Map map, CompFarmVehicle farmComp)
        {
            foreach (IntVec3 cell in vehicle.OccupiedRect())
            {
                if (TractorWorkAreaUtility.IsWorkCellFor(cell, map, vehicle) && TractorWorkUtility.CellNeedsWork(cell, map, farmComp))
                {
                    return true;
                }
            }
            return false;
        }

        private void BeginParking(CompFarmVehicle farmComp)
        {
            StopFarmComp(farmComp);
            stage = TractorSessionStage.Parking;
            AutoTractorLog.Diagnostic("BeginParking: vehicle=" + AutoTractorLog.Label(vehicle) + ", pos=" + vehicle.Position);
            // With no parking cell found, the session ends where the vehicle stands, still drafted
            // and with the driver aboard.
            if (TractorZoneUtility.TryFindParkingCell(vehicle, out targetCell))
            {
                AutoTractorLog.Diagnostic("Parking target selected: vehicle=" + AutoTractorLog.Label(vehicle) + ", cell=" + targetCell);
                // The path result is ignored, because TickParking restarts the path whenever the
                // vehicle is standing still.
                StartVehiclePath(targetCell);
            }
            else
            {
                AutoTractorLog.Diagnostic("No assigned parking cell found; finishing session for " + AutoTractorLog.Label(vehicle));
                Finish();
            }
        }

        private void TickParking(CompFarmVehicle farmComp)
        {
            StopFarmComp(farmComp);
            // Without a valid parking target there is nothing to drive to, so the session ends.
            if (!targetCell.IsValid)
            {
                Finish();
                return;
            }

            // Unlike work cells, the target must match the root position exactly. Standing on any
            // parking cell for this vehicle also counts, so the tractor can stop early.
            if (ArrivedAt(targetCell) || TractorZoneUtility.IsParkingCell(vehicle.Position, vehicle.Map, vehicle))
            {
                vehicle.vehiclePather.StopDead();
                vehicle.ignition.Drafted = false;
                AutoTractorLog.Diagnostic("Parked: vehicle=" + AutoTractorLog.Label(vehicle) + ", pos=" + vehicle.Position + ", driver=" + AutoTractorLog.Label(driver));
                if (driver != null && vehicle.AllPawnsAboard.Contains(driver))
                {
                    vehicle.DisembarkPawn(driver);
                }
                Finish();
                return;
            }

            if (!vehicle.vehiclePather.Moving)
            {
                StartVehiclePath(targetCell);
            }
        }

        /// <summary>
        /// Drafts the vehicle if needed and starts a path to the cell. Returns NotReady when
        /// drafting did not take or the vehicle cannot move, so callers retry later. Returns Failed
        /// when the pather did not start and the vehicle is not on the cell. While heading to a
        /// work cell, a target already under the footprint counts as Started.
        /// </summary>
        private TractorPathStartResult StartVehiclePath(IntVec3 cell)
        {
            if (!cell.IsValid)
            {
                AutoTractorLog.Diagnostic("StartVehiclePath rejected invalid target for " + AutoTractorLog.Label(vehicle));
                return TractorPathStartResult.InvalidTarget;
            }
            bool draftedBefore = vehicle.Drafted;
            if (!vehicle.Drafted)
            {
                vehicle.ignition.Drafted = true;
            }

            AutoTractorLog.Diagnostic("StartVehiclePath: vehicle=" + AutoTractorLog.Label(vehicle)
                + ", from=" + vehicle.Position
                + ", to=" + cell
                + ", draftedBefore=" + draftedBefore
                + ", draftedNow=" + vehicle.Drafted
                + ", canMove=" + vehicle.CanMoveFinal
                + ", aboard=" + vehicle.AllPawnsAboard.Count
                + ", curJob=" + (vehicle.jobs?.curJob?.def?.defName ?? "<none>"));

            if (!vehicle.Drafted || !vehicle.CanMoveFinal)
            {
                return TractorPathStartResult.NotReady;
            }

            vehicle.vehiclePather.StartPath(new LocalTargetInfo(cell), PathEndMode.OnCell);
            bool moving = vehicle.vehiclePather.Moving;
            AutoTractorLog.Diagnostic("StartVehiclePath result: vehicle=" + AutoTractorLog.Label(vehicle)
                + ", target=" + cell
                + ", moving=" + moving
                + ", position=" + vehicle.Position);
            if (!moving && vehicle.Position != cell)
            {
                if (stage != TractorSessionStage.ToWorkCell || !VehicleOccupiesCell(cell))
                {
                    return TractorPathStartResult.Failed;
                }
            }
            return TractorPathStartResult.Started;
        }

        /// <summary>
        /// Ignores invalid cells and adds each cell only once, so the failure count is a count of
        /// distinct cells. The log line is still written for repeats.
        /// </summary>
        private void RememberFailedWorkCell(IntVec3 cell, string reason)
        {
            if (!cell.IsValid)
            {
                return;
            }
            if (!failedWorkCells.Contains(cell))
            {
                failedWorkCells.Add(cell);
            }
            AutoTractorLog.Diagnostic("Skipping unreachable work cell: vehicle=" + AutoTractorLog.Label(vehicle)
                + ", cell=" + cell
                + ", reason=" + reason
                + ", failedTargets=" + failedWorkCells.Count);
        }

        /// <summary>
        /// Arrival requires the pather to have stopped, so passing over the target while moving
        /// does not count.
        /// </summary>
        private bool ArrivedAt(IntVec3 cell, bool allowFootprint = false)
        {
            return cell.IsValid
                && !vehicle.vehiclePather.Moving
                && (vehicle.Position == cell || (allowFootprint && VehicleOccupiesCell(cell)));
        }

        private bool VehicleOccupiesCell(IntVec3 cell)
        {
            if (vehicle == null || !vehicle.Spawned)
            {
                return false;
            }

            foreach (IntVec3 occupiedCell in vehicle.OccupiedRect())
            {
                if (occupiedCell == cell)
                {
                    return true;
                }
            }
            return false;
        }

        private bool DriverNeedsParking()
        {
            return TractorZoneUtility.HasNeedBelowParkingThreshold(driver);
        }

        /// <summary>
        /// Each ability is switched on only if the vehicle's properties allow it. Sowing is also
        /// held off while a cold snap is active on the map.
        /// </summary>
        private static void EnableFarmComp(CompFarmVehicle farmComp, Map map)
        {
            farmComp.isHarvestingPlant = farmComp.Props.canHarvest;
            farmComp.isReplacingTerrain = farmComp.Props.canPlow;
            farmComp.isSowingPlant = farmComp.Props.canSow && !TractorWorkUtility.IsColdSnapActive(map);
        }

        private static void StopFarmComp(CompFarmVehicle farmComp)
        {
            farmComp.isHarvestingPlant = false;
            farmComp.isReplacingTerrain = false;
            farmComp.isSowingPlant = false;
        }

        /// <summary>
        /// The farm comp is only touched while the vehicle is spawned. The flag is set either way,
        /// so the map component removes the session on its next tick.
        /// </summary>
        private void Finish()
        {
            EndEngineSound();
            if (vehicle != null && vehicle.Spawned)
            {
                CompFarmVehicle farmComp = vehicle.GetComp<CompFarmVehicle>();
                if (farmComp != null)
                {
                    StopFarmComp(farmComp);
                }
            }
            finished = true;
        }

        /// <summary>
        /// Ends the sound when EngineSoundStopReason gives a reason; otherwise spawns a sustainer
        /// if none is live and maintains it. The sustainer uses per-tick maintenance, so it must be
        /// maintained every tick to keep playing.
        /// </summary>
        private void MaintainEngineSound()
        {
            string stopReason = EngineSoundStopReason();
            if (stopReason != null)
            {
                EndEngineSound(stopReason);
                return;
            }

            SoundDef tractorLoop = TractorLoopSoundDef;
            if (tractorLoop == null)
            {
                LogEngineSoundDiagnostic("Engine sound skipped: TractorLoop SoundDef is missing.");
                return;
            }

            EnsureTractorLoopAllowsMultipleVoices(tractorLoop);

            if (engineSustainer == null || engineSustainer.Ended)
            {
                engineSustainer = tractorLoop.TrySpawnSustainer(SoundInfo.InMap(vehicle, MaintenanceType.PerTick));
                LogEngineSoundDiagnostic("Engine sound sustainer spawned: ended=" + (engineSustainer?.Ended ?? true) + ", maxSimultaneous=" + tractorLoop.maxSimultaneous);
            }

            engineSustainer?.Maintain();
            LogEngineSoundDiagnostic("Engine sound maintained: ended=" + (engineSustainer?.Ended ?? true) + ", maxSimultaneous=" + tractorLoop.maxSimultaneous);
        }

        private void EndEngineSound(string reason = null)
        {
            if (engineSustainer != null && !engineSustainer.Ended)
            {
                engineSustainer.End();
                LogEngineSoundDiagnostic("Engine sound sustainer ended: reason=" + (reason ?? "finish"));
            }
            engineSustainer = null;
        }

        /// <summary>
        /// Returns null when the sound should play. Otherwise the first failed check, in this
        /// order, supplies the reason text.
        /// </summary>
        private string EngineSoundStopReason()
        {
            if (vehicle == null)
            {
                return "vehicle is null";
            }
            if (!vehicle.Spawned)
            {
                return "vehicle is not spawned";
            }
            if (vehicle.Destroyed)
            {
                return "vehicle is destroyed";
            }
            if (!vehicle.Drafted)
            {
                return "vehicle is not drafted";
            }
            if (!TractorZoneUtility.TractorHasDriver(vehicle))
            {
                return "vehicle has no driver";
            }
            return null;
        }

        /// <summary>
        /// Looked up by name once for all sessions. A missing def stays null and turns the sound
        /// off for every tractor.
        /// </summary>
        private static SoundDef TractorLoopSoundDef
        {
            get
            {
                if (!tractorLoopSoundDefCached)
                {
                    tractorLoopSoundDef = DefDatabase<SoundDef>.GetNamedSilentFail("TractorLoop");
                    tractorLoopSoundDefCached = true;
                }
                return tractorLoopSoundDef;
            }
        }

        /// <summary>
        /// Raises the shared def's limit to at least 8 voices, so 1 becomes 8 while 12 stays 12.
        /// The def itself is changed, so the new limit applies to every sound that uses it. The
        /// check runs once per session.
        /// </summary>
        private void EnsureTractorLoopAllowsMultipleVoices(SoundDef tractorLoop)
        {
            if (engineSoundDefChecked)
            {
                return;
            }

            int previousMaxSimultaneous = tractorLoop.maxSimultaneous;
            if (tractorLoop.maxSimultaneous < 8)
            {
                tractorLoop.maxSimultaneous = 8;
            }

            engineSoundDefChecked = true;
            AutoTractorLog.Diagnostic("Engine sound def checked: vehicle=" + AutoTractorLog.Label(vehicle)
                + ", soundDef=" + tractorLoop.defName
                + ", previousMaxSimultaneous=" + previousMaxSimultaneous
                + ", currentMaxSimultaneous=" + tractorLoop.maxSimultaneous);
        }

        /// <summary>
        /// Writes at most one engine sound line per 600 ticks per session. Messages in between are
        /// dropped, not queued.
        /// </summary>
        private void LogEngineSoundDiagnostic(string text)
        {
            int now = Find.TickManager.TicksGame;
            if (now < nextEngineSoundDiagTick)
            {
                return;
            }
            nextEngineSoundDiagTick = now + 600;
            AutoTractorLog.Diagnostic(text + ", vehicle=" + AutoTractorLog.Label(vehicle) + ", pos=" + (vehicle?.Position.ToString() ?? "null") + ", drafted=" + (vehicle?.Drafted ?? false) + ", hasDriver=" + TractorZoneUtility.TractorHasDriver(vehicle) + ", stage=" + stage);
        }
    }
}
