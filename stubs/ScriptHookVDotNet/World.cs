// Stand-in for ScriptHookVDotNet v3's World: creating and finding entities, blips and cameras in the
// game stand-in (StandIn.Sim).
using System.Drawing;
using System.Linq;
using GTA.Math;

namespace GTA
{
    public static class World
    {
        public static Camera RenderingCamera
        {
            get => StandIn.Sim.RenderingCamera;
            set => StandIn.Sim.RenderingCamera = value;
        }

        /// <summary>Peds within radius of the ped, the ped itself left out.</summary>
        public static Ped[] GetNearbyPeds(Ped ped, float radius, params Model[] models) =>
            GetNearbyPeds(ped.Position, radius, models).Where(p => p != ped).ToArray();

        public static Ped[] GetNearbyPeds(Vector3 position, float radius, params Model[] models) =>
            StandIn.Sim.Near<Ped>(position, radius, models).ToArray();

        public static Prop[] GetNearbyProps(Vector3 position, float radius, params Model[] models) =>
            StandIn.Sim.Near<Prop>(position, radius, models).ToArray();

        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading = 0f) =>
            model.IsValid ? StandIn.Sim.Add(new Vehicle(StandIn.Sim.NextHandle(), model, position, heading)) : null;

        public static Ped CreatePed(Model model, Vector3 position, float heading = 0f) =>
            model.IsValid ? StandIn.Sim.Add(new Ped(StandIn.Sim.NextHandle(), model, position, heading)) : null;

        public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround) =>
            CreatePropNoOffset(model, position, dynamic);

        public static Prop CreatePropNoOffset(Model model, Vector3 position, bool dynamic) =>
            model.IsValid ? StandIn.Sim.Add(new Prop(StandIn.Sim.NextHandle(), model, position, 0f)) : null;

        public static Blip CreateBlip(Vector3 position) => StandIn.Sim.AddBlip(new Blip(null, position));

        public static Camera CreateCamera(Vector3 position, Vector3 rotation, float fov) => new Camera(position);

        /// <summary>Every point is on a road, so the street position is the point asked for.</summary>
        public static Vector3 GetNextPositionOnStreet(Vector3 position, bool unoccupied = false) => position;

        /// <summary>Listed by the screen command as drawn in the last frame: type and position.</summary>
        public static void DrawMarker(MarkerType type, Vector3 pos, Vector3 dir, Vector3 rot, Vector3 scale, Color color,
            bool bobUpAndDown = false, bool faceCamera = false, bool rotateY = false, string textueDict = null,
            string textureName = null, bool drawOnEntity = false) => StandIn.Host.Draw($"marker: {type} at {StandIn.Report.Format(pos)}");
    }
}
