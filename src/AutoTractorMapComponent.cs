/*
 * Keeps the per-map list of tractor work sessions, ticks each live one and drops finished ones. It
 * also tracks per-vehicle cooldowns that block automatic use for a while. Sessions are saved with
 * the map, but the cooldown table is not, so it starts empty after loading. A vehicle counts as
 * reserved while it has an unfinished session, and StartSession refuses a second one.
 */
using System.Collections.Generic;
using FarmVehicle;
using Verse;
using Vehicles;

namespace AutoTractorAI
{
    public sealed class AutoTractorMapComponent : MapComponent
    {
        private List<TractorWorkSession> sessions = new List<TractorWorkSession>();
        private Dictionary<VehiclePawn, int> vehicleCooldownUntil = new Dictionary<VehiclePawn, int>();

        public AutoTractorMapComponent(Map map) : base(map)
        {
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref sessions, "sessions", LookMode.Deep);
            // A save with no session list loads as null, so it is replaced with an empty list
            // before MapComponentTick reads it.
            if (Scribe.mode == LoadSaveMode.PostLoadInit && sessions == null)
            {
                sessions = new List<TractorWorkSession>();
            }
            if (Scribe.mode == LoadSaveMode.PostLoadInit && vehicleCooldownUntil == null)
            {
                vehicleCooldownUntil = new Dictionary<VehiclePawn, int>();
            }
        }

        public override void MapComponentTick()
        {
            base.MapComponentTick();
            // Walking backwards lets RemoveAt drop finished or null sessions without skipping the
            // next entry.
            for (int i = sessions.Count - 1; i >= 0; i--)
            {
                TractorWorkSession session = sessions[i];
                if (session == null || session.Finished)
                {
                    sessions.RemoveAt(i);
                    continue;
                }
                session.Tick(map);
            }
        }

        public bool IsVehicleReserved(VehiclePawn vehicle)
        {
            for (int i = 0; i < sessions.Count; i++)
            {
                if (sessions[i]?.Vehicle == vehicle && !sessions[i].Finished)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsVehicleOnCooldown(VehiclePawn vehicle)
        {
            if (vehicle == null || vehicleCooldownUntil == null)
            {
                return false;
            }
            int until;
            // The cooldown lasts until the stored tick, exclusive: set at tick 1000 with 2500
            // ticks, it holds through tick 3499.
            return vehicleCooldownUntil.TryGetValue(vehicle, out until) && Find.TickManager.TicksGame < until;
        }

        /// <summary>
        /// Overwrites any earlier cooldown for the vehicle, even a longer one. Zero or negative
        /// lengths are ignored.
        /// </summary>
        public void CooldownVehicle(VehiclePawn vehicle, int ticks)
        {
            if (vehicle == null || ticks <= 0)
            {
                return;
            }
            vehicleCooldownUntil[vehicle] = Find.TickManager.TicksGame + ticks;
            AutoTractorLog.Diagnostic("Vehicle auto-use cooldown: vehicle=" + AutoTractorLog.Label(vehicle) + ", ticks=" + ticks);
        }

        public void StartSession(VehiclePawn vehicle, Pawn driver)
        {
            if (vehicle == null || driver == null)
            {
                AutoTractorLog.Diagnostic("StartSession rejected: vehicle=" + AutoTractorLog.Label(vehicle) + ", driver=" + AutoTractorLog.Label(driver));
                return;
            }
            if (IsVehicleReserved(vehicle))
            {
                AutoTractorLog.Diagnostic("StartSession rejected: vehicle already has active session, vehicle=" + AutoTractorLog.Label(vehicle));
                return;
            }
            TractorWorkSession session = new TractorWorkSession(vehicle, driver);
            sessions.Add(session);
            AutoTractorLog.Diagnostic("StartSession: vehicle=" + AutoTractorLog.Label(vehicle) + ", pos=" + vehicle.Position + ", driver=" + AutoTractorLog.Label(driver) + ", aboard=" + vehicle.AllPawnsAboard.Count);
            // Ticks the new session at once, so it picks a target on the same tick it starts
            // instead of waiting for the next map tick.
            session.Tick(map);
        }
    }
}
