// Stand-in for the vehicle framework: a vehicle pawn with one driver seat, a pather, an ignition
// switch and an inventory. Pawns aboard stay spawned and ride along.
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
using Verse.AI;

namespace Vehicles
{
    [Flags]
    public enum HandlingType { None = 0, Movement = 1, Turret = 2 }

    public class VehicleRole
    {
        public HandlingType HandlingTypes = HandlingType.Movement;
        public int Slots = 1;
    }

    public class VehicleHandler
    {
        public VehiclePawn vehicle;
        public VehicleRole role;
        public ThingOwner<Pawn> thingOwner;

        public VehicleHandler(VehiclePawn vehicle, VehicleRole role)
        {
            this.vehicle = vehicle;
            this.role = role;
            thingOwner = new ThingOwner<Pawn>(vehicle);
        }

        public bool AreSlotsAvailable => thingOwner.Count < role.Slots;

        /// <summary>A movement seat takes a colonist on its feet.</summary>
        public bool CanOperateRole(Pawn pawn) => pawn != null && !pawn.Downed && (pawn.IsColonist || !role.HandlingTypes.HasFlag(HandlingType.Movement));
    }

    public class VehicleIgnitionController
    {
        public bool Drafted { get; set; }
    }

    public class VehiclePathFollower : Pawn_PathFollower
    {
        public VehiclePathFollower(VehiclePawn vehicle) : base(vehicle) { }
    }

    public class VehiclePawn : Pawn
    {
        public List<VehicleHandler> handlers = new List<VehicleHandler>();
        public VehiclePathFollower vehiclePather;
        public VehicleIgnitionController ignition = new VehicleIgnitionController();

        public bool Drafted => ignition.Drafted;

        /// <summary>Moves only with a driver in a movement seat.</summary>
        public bool CanMoveFinal => handlers.Any(h => h.role.HandlingTypes.HasFlag(HandlingType.Movement) && h.thingOwner.Count > 0);

        public List<Pawn> AllPawnsAboard => handlers.SelectMany(h => h.thingOwner.Cast<Pawn>()).ToList();

        public override void InitializeTrackers()
        {
            base.InitializeTrackers();
            vehiclePather = new VehiclePathFollower(this);
            pather = vehiclePather;
            handlers = new List<VehicleHandler> { new VehicleHandler(this, new VehicleRole()) };
        }

        public VehicleHandler GetNextAvailableHandler(Pawn pawn, HandlingType handlingType, bool priorityHandlers = false)
        {
            return handlers.FirstOrDefault(h => h.role.HandlingTypes.HasFlag(handlingType) && h.AreSlotsAvailable);
        }

        public bool TryAddPawn(Pawn pawn, VehicleHandler handler)
        {
            if (!handler.AreSlotsAvailable || !pawn.Spawned || pawn.Map != Map)
            {
                return false;
            }
            pawn.pather.StopDead();
            return handler.thingOwner.TryAdd(pawn, false);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            bool drafted = ignition.Drafted;
            Scribe_Values.Look(ref drafted, "drafted");
            ignition.Drafted = drafted;
            List<Pawn> aboard = AllPawnsAboard;
            Scribe_Collections.Look(ref aboard, "aboard", LookMode.Reference);
            if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                aboard?.ForEach(p => handlers[0].thingOwner.TryAdd(p, false));
            }
        }

        /// <summary>The pawn steps off onto the vehicle's cell and walks on its own again.</summary>
        public void DisembarkPawn(Pawn pawn)
        {
            VehicleHandler handler = handlers.FirstOrDefault(h => h.thingOwner.Contains(pawn));
            if (handler != null)
            {
                handler.thingOwner.Remove(pawn);
                pawn.Position = Position;
            }
        }
    }
}
