/*
 * Builds the flyable aircraft build piece at registration time. It clones the Karve boat prefab,
 * switches off the boat's mast, ropes, chairs, chest and float collider, and retunes its Piece,
 * WearNTear, Rigidbody and network components. It then assembles the airframe, engine, propeller,
 * wheels and five seats from primitives and runtime-built meshes through the Child, Beam, Cube,
 * Cylinder, Panel and Ring helpers, all using materials derived from the wood beam material.
 * Finally it wires the new parts into the Aircraft and LandingGear components, copies the root's
 * layer down the new hierarchy, registers the piece on the Hammer table and renders its icon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Wise.Skyfarer;

internal static class AircraftFactory
{
    internal const string PrefabName = "Wise_SurtlingSkyfarer";
    /// <summary>
    /// Assigned as soon as the clone exists, so while Register runs it still points at the
    /// inactive, half-built object.
    /// </summary>
    internal static GameObject Prefab;
    /// <summary>
    /// Shared by every mesh built here; iron, cloth and redCloth are copies of the wood beam
    /// material, so they use the same shader and differ only in tint and texture.
    /// </summary>
    static Material wood;
    static Material iron;
    static Material cloth;
    static Material redCloth;

    /// <summary>
    /// Order matters: the clone is deactivated first so components added below do not run Awake
    /// while it is assembled, and it is reactivated only once AddPiece has succeeded.
    /// </summary>
    internal static void Register()
    {
        var pm = PrefabManager.Instance;
        CargoHold.Register();
        var karve = pm.GetPrefab("Karve");
        // Every later edit changes only this clone; karve itself is read once more below, for its
        // sail texture.
        var go = pm.CreateClonedPrefab(PrefabName, karve);
        go.SetActive(false);
        Prefab = go;
        // If wood_beam has no child named "new", Find returns null and this line throws, which
        // aborts the whole registration.
        wood = pm.GetPrefab("wood_beam").transform.Find("new").GetComponent<Renderer>().sharedMaterial;
        // The copy keeps the wood texture; only _Color changes, giving dark grey fittings.
        iron = new Material(wood) { name = "Skyfarer forged fittings" };
        iron.SetColor("_Color", new Color(.23f, .24f, .23f));
        // The first skinned renderer under the Karve, inactive ones included, supplies the sail
        // texture; First throws if there is none.
        var vikingSail = karve.GetComponentsInChildren<SkinnedMeshRenderer>(true).First();
        cloth = new Material(wood) { name = "Skyfarer sailcloth" };
        cloth.mainTexture = vikingSail.sharedMaterial.mainTexture;
        cloth.SetColor("_Color", new Color(.91f, .82f, .64f));
        // Copying cloth keeps the sail texture, so only the tint differs from the plain sailcloth.
        redCloth = new Material(cloth) { name = "Skyfarer oxblood cloth" };
        redCloth.SetColor("_Color", new Color(.51f, .13f, .09f));
        // Removed immediately rather than at the end of the frame, so the hull's renderers stop
        // being switched by distance while the rest of the build runs.
        Object.DestroyImmediate(go.GetComponent<LODGroup>());
        // Paths missing from the clone are skipped through the null-conditional, not reported.
        Disable(go, "ship/mast", "ship/ropes", "SurfaceEffects", "ashdamageeffects", "piece_chest");
        // The boat's own chairs are hidden; SkySeat objects built further down replace them.
        foreach (var chair in go.GetComponentsInChildren<Chair>(true)) chair.gameObject.SetActive(false);

        // Ship stays enabled because Aircraft.HasRiders asks it whether a player is aboard; its
        // controls, sail and float collider are switched off so Aircraft.PhysicsStep alone drives
        // the body.
        var ship = go.GetComponent<Ship>();
        ship.enabled = true;
        ship.m_shipControlls.gameObject.SetActive(false);
        ship.m_hasSail = false;
        ship.m_floatCollider.enabled = false;
        var onboard = go.transform.Find("OnboardTrigger");
        // The onboard trigger is recentred and stretched to 3.4 by 3.8 by 9 m to cover the
        // fuselage and seats.
        onboard.localPosition = new Vector3(0, 1.1f, 0);
        onboard.localScale = new Vector3(3.4f, 3.8f, 9.0f);

        var piece = go.GetComponent<Piece>();
        piece.m_name = "Surtling Skyfarer";
        piece.m_description = "A core-fired skyboat with woven wings. One pilot and four passengers.";
        piece.m_canBeRemoved = true;
        piece.m_waterPiece = false; piece.m_groundOnly = false; piece.m_noInWater = false;
        piece.m_notOnTiltingSurface = true;
        piece.m_usage = Piece.UsageTagFlags.Vehicle;
        var health = go.GetComponent<WearNTear>();
        // Health comes from the settings value at registration; Aircraft later calls
        // AircraftDurability.Apply whenever the value stored in the ZDO no longer matches the
        // setting.
        health.m_health = SkyfarerSettings.MaxHealth.Value; health.m_noRoofWear = false; health.m_noSupportWear = false;
        health.m_ashDamageImmune = true; health.m_snowDamageImmune = true; health.m_burnable = false;
        health.m_staticPosition = false; health.m_supports = false;
        // Collisions through ImpactEffect neither damage the craft nor get any chance to destroy
        // what it hits.
        foreach (var fx in go.GetComponentsInChildren<ImpactEffect>(true)) { fx.m_damageToSelf = false; fx.m_hitDestroyChance = 0f; }
        var rb = go.GetComponent<Rigidbody>();
        // Low linear damping lets the craft glide, high angular damping steadies it; continuous
        // dynamic detection keeps fast contacts from passing through thin colliders.
        rb.mass = 700f; rb.centerOfMass = new Vector3(0, -.2f, 0); rb.linearDamping = .02f; rb.angularDamping = 3f;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        var z = go.GetComponent<ZNetView>(); z.m_persistent = true; z.m_distant = false;
        // Non-owners also receive the body's velocity, not just its transform.
        go.GetComponent<ZSyncTransform>().m_syncBodyVelocity = true;

        // All airframe parts hang under one child, so a single SetLayer pass covers them.
        var frame = Child(go.transform, "Skyfarer airframe", Vector3.zero);
        // Stitched wings, spars, ribs, braces and wing collision
        for (int side = -1; side <= 1; side += 2)
        {
            // Five chord panels 1.12 m wide run outward from x = 1.05, so chord 0 spans 1.05 to
            // 2.17 and chord 4 spans 5.53 to 6.65, giving 2 × 6.65 = 13.3 m tip to tip.
            for (int chord = 0; chord < 5; chord++)
            {
                float x0 = 1.05f + chord * 1.12f, x1 = x0 + 1.12f;
                var a = WingPoint(side, x0, false); var b = WingPoint(side, x1, false);
                var c = WingPoint(side, x1, true); var d = WingPoint(side, x0, true);
                // The fourth panel on each wing uses the oxblood cloth.
                Panel(frame, "Stitched wing " + side + " " + chord, a, b, c, d, chord == 3 ? redCloth : cloth, .1f);
                Beam(frame, "Leading spar", a, b, .11f, wood);
                Beam(frame, "Trailing spar", d, c, .08f, wood);
                Beam(frame, "Wing rib", a, d, .065f, wood);
                if (chord == 4) Beam(frame, "Wingtip rib", b, c, .07f, wood);
            }
            Beam(frame, "Wing brace", new Vector3(side * 1.1f, .4f, .4f), WingPoint(side, 4.1f, false), .09f, wood);
            Beam(frame, "Aft wing brace", new Vector3(side * 1.05f, .4f, -1.5f), WingPoint(side, 4.1f, true), .075f, wood);
            // Only the wings get a dedicated collider: a thin box from x = 1.15 to 6.25 on each
            // side. Every Beam, Panel and Cube call here builds without a collider.
            var collision = Child(frame, "Wing collision", new Vector3(side * 3.7f, 2.85f, -.25f)).gameObject.AddComponent<BoxCollider>();
            collision.size = new Vector3(5.1f, .14f, 2.1f);
            Beam(frame, "Cabane strut", new Vector3(side * .9f, .45f, 1.3f), new Vector3(side * 1.05f, 2.65f, 1.6f), .12f, wood);
            // Both tailplane halves share the centreline edge at x = 0, so the two loop passes
            // meet in the middle.
            Panel(frame, "Tailplane", new Vector3(0, 1.6f, -3.4f), new Vector3(side * 2.5f, 1.65f, -4.1f), new Vector3(side * 2.2f, 1.65f, -5.0f), new Vector3(0, 1.6f, -4.8f), redCloth, .02f);
            Beam(frame, "Tail spar", new Vector3(0, 1.6f, -3.4f), new Vector3(side * 2.5f, 1.65f, -4.1f), .09f, wood);
        }
        Beam(frame, "Tail spine", new Vector3(0, .6f, -2.8f), new Vector3(0, 1.6f, -5.0f), .18f, wood);
        Panel(frame, "Raven tail fin", new Vector3(0, 1.6f, -3.5f), new Vector3(0, 3.25f, -4.4f), new Vector3(0, 2.7f, -5.1f), new Vector3(0, 1.6f, -5.0f), cloth, 0f);
        Beam(frame, "Fin spar", new Vector3(0, 1.6f, -3.5f), new Vector3(0, 3.25f, -4.4f), .1f, wood);

        // The Surtling core attachment is copied in; its colliders and LODs are stripped off.
        var engine = Child(frame, "Surtling engine", new Vector3(0, 1.2f, 3.6f));
        Cube(engine, "Core housing", Vector3.zero, new Vector3(.82f, .82f, 1.3f), iron, false);
        var coreObject = Object.Instantiate(pm.GetPrefab("SurtlingCore").transform.Find("attach").gameObject, engine, false);
        coreObject.name = "Bound Surtling core";
        coreObject.transform.localPosition = new Vector3(0, .53f, 0);
        coreObject.transform.localScale = Vector3.one * 2.3f;
        foreach (var c in coreObject.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
        foreach (var g in coreObject.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(g);
        // Four-bladed propeller
        var prop = Child(engine, "Propeller", new Vector3(0, 0, .85f));
        // Blades sit 90° apart around local Z, the same axis Aircraft.Update spins the propeller
        // around.
        for (int blade = 0; blade < 4; blade++)
        {
            var root = Child(prop, "Carved propeller blade", Vector3.zero);
            root.localRotation = Quaternion.Euler(0, 0, blade * 90);
            Panel(root, "Blade", new Vector3(-.12f, .18f, 0), new Vector3(.09f, 1.35f, .04f), new Vector3(.32f, 1.25f, .04f), new Vector3(.14f, .18f, 0), wood, 0);
        }
        Cube(prop, "Iron hub", Vector3.zero, Vector3.one * .3f, iron, false);

        // The Aircraft fields are filled in directly here rather than looked up at runtime.
        var aircraft = go.AddComponent<Aircraft>();
        go.AddComponent<CargoHold>();
        go.AddComponent<AircraftServices>();
        aircraft.Gear = AddWagonWheels(go, frame);
        aircraft.Propeller = prop;
        aircraft.EngineLight = coreObject.GetComponentInChildren<Light>();
        // Five seats match the five seat keys and heartbeat slots in Aircraft. Index 0 is the
        // pilot at the front (z = 2.1), and the four passengers sit in two rows at z = 0.55 and z
        // = −1.25.
        aircraft.Seats = new SkySeat[5];
        Vector3[] seatOffsets = { new(0, .15f, 2.1f), new(-.62f, .1f, .55f), new(.62f, .1f, .55f), new(-.62f, .1f, -1.25f), new(.62f, .1f, -1.25f) };
        for (int i = 0; i < seatOffsets.Length; i++)
        {
            var seatObject = Child(go.transform, i == 0 ? "Pilot seat" : "Passenger seat " + i, seatOffsets[i]);
            var seat = seatObject.gameObject.AddComponent<SkySeat>();
            seat.Index = i; seat.Aircraft = aircraft;
            // RPC_SeatRequest measures its 4 m reach from this attach point, 0.1 m above the seat.
            seat.AttachPoint = Child(seatObject, "SkyfarerAttach" + i, new Vector3(0, .1f, 0));
            var visual = Object.Instantiate(pm.GetPrefab("piece_chair").transform.Find("New").gameObject, seatObject, false);
            foreach (var l in visual.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(l);
            // Each seat gets its own box collider, unlike the airframe parts.
            var collider = seatObject.gameObject.AddComponent<BoxCollider>();
            collider.center = new Vector3(0, .42f, 0); collider.size = new Vector3(.55f, .8f, .55f);
            aircraft.Seats[i] = seat;
        }
        Beam(frame, "Pilot tiller", new Vector3(0, .45f, 2.7f), new Vector3(0, 1f, 2.55f), .08f, iron);
        Beam(frame, "Pilot tiller grip", new Vector3(-.3f, 1f, 2.55f), new Vector3(.3f, 1f, 2.55f), .09f, wood);
        // Objects created from scratch start on the default layer. The seats are not children of
        // frame, so they need their own pass.
        SetLayer(frame, go.layer);
        foreach (var seat in aircraft.Seats) SetLayer(seat.transform, go.layer);

        var pieceManager = PieceManager.Instance;
        var config = new PieceConfig
        {
            PieceTable = "Hammer", Category = "Misc", CraftingStation = "piece_workbench",
            Requirements = SkyfarerSettings.Recipe
        };
        // On failure the prefab stays inactive and registration stops with an exception.
        if (!pieceManager.AddPiece(new CustomPiece(go, false, config))) throw new InvalidOperationException("Could not register Skyfarer build piece.");
        go.SetActive(true);
        // With no graphics device there is no render, so the piece keeps the icon it cloned from
        // the Karve.
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            var previewPath = Environment.GetEnvironmentVariable("SKYFARER_PREVIEW");
            // Setting SKYFARER_PREVIEW switches the render to 1024 px and writes its PNG to that
            // path; otherwise a 128 px icon is made.
            int previewSize = string.IsNullOrEmpty(previewPath) ? 128 : 1024;
            var render = RenderManager.Instance.Render(new RenderManager.RenderRequest(go)
            {
                Width = previewSize,
                Height = previewSize,
                Rotation = RenderManager.IsometricRotation,
                ParticleSimulationTime = -1
            });
            // A null render leaves the existing icon in place.
            if (render) { piece.m_icon = render; if (!string.IsNullOrEmpty(previewPath)) File.WriteAllBytes(previewPath, render.texture.EncodeToPNG()); }
        }
        Plugin.Log.LogInfo("Skyfarer registered: 1 pilot, 4 passenger seats, 13.3 m wingspan.");
    }
    /// <summary>
    /// The span fraction runs from 0 at x = 1.05 to 1 at x = 6.65. Height rises 0.4 m over that
    /// span, the leading edge sweeps back 1.15 m from z = 1.6, and the trailing edge sweeps back
    /// 0.2 m from z = −1.4. At the tip this gives y = 3.05, leading z = 0.45 and trailing z = −1.6.
    /// </summary>
    static Vector3 WingPoint(int side, float x, bool trailing) { float span = (x - 1.05f) / 5.6f; return new Vector3(side * x, 2.65f + span * .4f, (trailing ? -1.4f : 1.6f) - span * (trailing ? .2f : 1.15f)); }
    /// <summary>
    /// The axles sit at z = 2.3 and z = −2.5, which is the 4.8 m wheelbase Aircraft uses for ground
    /// turning.
    /// </summary>
    static LandingGear AddWagonWheels(GameObject root, Transform frame)
    {
        var gear = root.AddComponent<LandingGear>();
        gear.Wheels = new WheelCollider[4]; gear.Visuals = new Transform[4];
        for (int axle = 0; axle < 2; axle++)
        {
            float a = axle == 0 ? 2.3f : -2.5f;
            Beam(frame, "Wagon axle", new Vector3(-1.6f, -.67f, a), new Vector3(1.6f, -.67f, a), .18f, iron);
            for (int side = 0; side < 2; side++)
            {
                // Index 0 is front negative-x, 1 front positive-x, 2 rear negative-x and 3 rear
                // positive-x; Aircraft reads the steer angle from Wheels[0].
                int index = axle * 2 + side; float x = side == 0 ? -1.6f : 1.6f;
                Beam(frame, "Axle support", new Vector3(x * .6f, .1f, a), new Vector3(x * .85f, -.65f, a), .15f, wood);
                for (int spring = 0; spring < 3; spring++)
                    Cube(frame, "Laminated spring", new Vector3(x * .83f, -.36f - spring * .06f, a), new Vector3(.15f, .05f, 1.1f - spring * .2f), iron, false);
                var suspension = Child(frame, "Wheel suspension " + index, new Vector3(x, -.5f, a));
                var collider = suspension.gameObject.AddComponent<WheelCollider>();
                collider.radius = LandingGear.Radius; collider.mass = 25f; collider.suspensionDistance = .32f;
                // A target position of 0.5 rests the wheel halfway along its 0.32 m suspension
                // travel.
                collider.suspensionSpring = new JointSpring { spring = 40000f, damper = 4200f, targetPosition = .5f };
                collider.forceAppPointDistance = .45f; collider.wheelDampingRate = .1f;
                collider.forwardFriction = new WheelFrictionCurve { extremumSlip = .4f, extremumValue = 1f, asymptoteSlip = .8f, asymptoteValue = .5f, stiffness = 1f };
                collider.sidewaysFriction = new WheelFrictionCurve { extremumSlip = .2f, extremumValue = 1f, asymptoteSlip = .5f, asymptoteValue = .75f, stiffness = 1.1f };
                gear.Wheels[index] = collider;
                // The visual wheel is a separate transform from the collider and is stored at the
                // same index in Visuals.
                var wheel = Child(frame, (axle == 0 ? "Front" : "Rear") + " wagon wheel " + side, new Vector3(x, -.66f, a));
                Ring(wheel, "Wooden felloe", .57f, .69f, .26f, wood);
                Ring(wheel, "Forged iron tire", .685f, .72f, .28f, iron);
                for (int spoke = 0; spoke < 10; spoke++)
                {
                    // Ten spokes 36° apart in the YZ plane; they end at 0.6 m, just past the
                    // felloe's 0.57 m inner radius, so they meet it.
                    float angle = spoke * Mathf.PI * 2 / 10; var direction = new Vector3(0, Mathf.Cos(angle), Mathf.Sin(angle));
                    Beam(wheel, "Oak spoke", direction * .12f, direction * .6f, .07f, wood);
                }
                Cylinder(wheel, "Wooden hub", Vector3.zero, new Vector3(.29f, .22f, .29f), wood);
                for (int face = -1; face <= 1; face += 2) Cylinder(wheel, "Iron hub cap", new Vector3(face * .22f, 0, 0), new Vector3(.32f, .025f, .32f), iron);
                gear.Visuals[index] = wheel;
            }
        }
        return gear;
    }
    /// <summary>
    /// The 90° turn about Z lays the primitive's axis along local X, the axle direction; the
    /// collider is removed.
    /// </summary>
    static void Cylinder(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
    {
        var cylinder = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        cylinder.transform.SetParent(parent, false); cylinder.name = name;
        cylinder.transform.localPosition = position; cylinder.transform.localRotation = Quaternion.Euler(0, 0, 90);
        cylinder.transform.localScale = scale; Object.DestroyImmediate(cylinder.GetComponent<Collider>());
        cylinder.GetComponent<Renderer>().sharedMaterial = material;
    }
    // Annular band of 32 segments around the X axis: outer, inner and both side faces.
    static void Ring(Transform parent, string name, float inner, float outer, float width, Material material)
    {
        // x is the position along the axle, s the radius and theta the angle around it.
        Vector3 Point(float x, float s, float theta) => new Vector3(x, Mathf.Cos(theta) * s, Mathf.Sin(theta) * s);
        var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
        // Quads do not share vertices, so RecalculateNormals gives each face its own flat normals.
        void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
        {
            int i = vertices.Count;
            vertices.AddRange(new[] { p0, p1, p2, p3 });
            uv.AddRange(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
            triangles.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }
        // 32 staves × 4 quads gives 128 quads, 512 vertices and 768 triangle indices.
        const int staves = 32;
        for (int i = 0; i < staves; i++)
        {
            float theta = i * Mathf.PI * 2 / staves, next = (i + 1) * Mathf.PI * 2 / staves;
            float half = width / 2;
            Quad(Point(-half, outer, theta), Point(-half, outer, next), Point(half, outer, next), Point(half, outer, theta));
            Quad(Point(half, inner, theta), Point(half, inner, next), Point(-half, inner, next), Point(-half, inner, theta));
            Quad(Point(half, inner, theta), Point(half, outer, theta), Point(half, outer, next), Point(half, inner, next));
            Quad(Point(-half, inner, next), Point(-half, outer, next), Point(-half, outer, theta), Point(-half, inner, theta));
        }
        var mesh = new Mesh { name = name }; mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
        mesh.colors = Enumerable.Repeat(Color.white, vertices.Count).ToArray();
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        var instance = Child(parent, name, Vector3.zero).gameObject;
        instance.AddComponent<MeshFilter>().sharedMesh = mesh; instance.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
    /// <summary>
    /// Passing false keeps pos as a local offset under the parent.
    /// </summary>
    internal static Transform Child(Transform parent, string name, Vector3 pos) { var o = new GameObject(name); o.transform.SetParent(parent, false); o.transform.localPosition = pos; return o.transform; }
    static void Disable(GameObject root, params string[] paths) { foreach (var path in paths) root.transform.Find(path)?.gameObject.SetActive(false); }
    /// <summary>
    /// With collision the cube keeps its collider and gets a low-friction, non-bouncing material;
    /// without it the collider is removed at once.
    /// </summary>
    static void Cube(Transform parent, string name, Vector3 position, Vector3 size, Material material, bool collision)
    {
        var cube = GameObject.CreatePrimitive(PrimitiveType.Cube); cube.name = name; cube.transform.SetParent(parent, false);
        cube.transform.localPosition = position; cube.transform.localScale = size; cube.GetComponent<Renderer>().sharedMaterial = material;
        if (collision) cube.GetComponent<Collider>().sharedMaterial = new PhysicsMaterial("Skyfarer skid") { dynamicFriction = .1f, staticFriction = .12f, frictionCombine = PhysicsMaterialCombine.Minimum, bounciness = 0, bounceCombine = PhysicsMaterialCombine.Minimum };
        else Object.DestroyImmediate(cube.GetComponent<Collider>());
    }
    // Oriented beam: local Y spans a to b, X/Z are the cross-section.
    static void Beam(Transform parent, string name, Vector3 a, Vector3 b, float width, Material material, bool collision = false)
    {
        // The pivot sits at the midpoint and is rotated so local up points from a to b; the cube
        // is then scaled to that length. From (0, 0.45, 2.7) to (0, 1, 2.55) the length is √(0.55²
        // + 0.15²) ≈ 0.57 m.
        var t = Child(parent, name, (a + b) * .5f);
        t.localRotation = Quaternion.FromToRotation(Vector3.up, b - a);
        Cube(t, "Timber", Vector3.zero, new Vector3(width, (b - a).magnitude, width), material, collision);
    }
    // Double-sided quad with its centre raised by the camber; the back face sits 2 cm behind the front.
    static void Panel(Transform parent, string name, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Material material, float camber)
    {
        var root = Child(parent, name, Vector3.zero).gameObject;
        var center = (a + b + c + d) / 4 + Vector3.up * camber;
        // The back offset follows the normal of (b − a) × (d − a), so the back copy sits 2 cm
        // behind the plane of a, b and d.
        var back = Vector3.Cross(b - a, d - a).normalized * .02f;
        var mesh = new Mesh { name = name };
        mesh.vertices = new[] { a, b, c, d, center, a - back, b - back, c - back, d - back, center - back };
        mesh.uv = new[] { new Vector2(0,0), new Vector2(1,0), new Vector2(1,1), new Vector2(0,1), new Vector2(.5f,.5f), new Vector2(0,0), new Vector2(1,0), new Vector2(1,1), new Vector2(0,1), new Vector2(.5f,.5f) };
        // The front fans around the centre vertex 4 as 0,1,4 and so on; the back lists the same
        // corners in reverse (5,9,6 is a, centre, b), so its triangles face the other way.
        mesh.triangles = new[] { 0,1,4, 1,2,4, 2,3,4, 3,0,4, 5,9,6, 6,9,7, 7,9,8, 8,9,5 };
        mesh.colors = Enumerable.Repeat(Color.white, 10).ToArray();
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        root.AddComponent<MeshFilter>().sharedMesh = mesh;
        root.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
    /// <summary>
    /// Recurses through every descendant.
    /// </summary>
    static void SetLayer(Transform t, int layer) { t.gameObject.layer = layer; foreach (Transform c in t) SetLayer(c, layer); }
}
