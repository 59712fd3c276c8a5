/*
 * Builds a small test world inside the scene "main", drives it with text commands, and reports
 * what it contains. Build loads the scene with Populate as its callback; Populate makes inactive
 * template roots, registers them in templates, places terrain, trees, a house, a lake with a boat
 * and a crypt location, and then spawns the player. Run carries out one command through simulated
 * input and fixed 1/60 s frame steps, then calls RememberRenderers so that each renderer's first
 * mesh stays in givenMeshes. IsTrimmed compares against that record, and Print adds lines for the
 * player, projectiles, HUD, map and each built piece's colliders measured against its template.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CameraCull.Example
{
    /// <summary>
    /// The game's part: a small world in the scene "main", and the script commands that play it.
    ///
    /// Layout (metres; y is up, the player starts facing +z, so the camera starts behind at -z;
    /// after "walk X Z" the camera stays about 4-6 m behind the player along -z):
    /// - ground "terrain": x -20..60, z -30..60, top at y 0.
    /// - player spawns at (0, 0, 0); "EyePos" at 1.6 m; camera about (0.25, 1.85, -4), with
    ///   post-processing (motion blur on). Every material's shader declares _CamCull.
    /// - Beech1 tree (trunk + leaves submeshes) at (0.2, 0, -2.5): between camera and player at
    ///   the start.
    /// - two player-built woodwall pieces at (-1, 0, -5.5) and (1, 0, -5.5): behind the player,
    ///   they stop the camera when it is scrolled out past about 5 m.
    /// - Beech_Sapling at (-4, 0, -2.5) (between after "walk -4 0"); SwampTree1 with TreeBase at
    ///   (-8, 0, -2.5) (between after "walk -8 0"); SwampTree2, the unbreakable kind without
    ///   TreeBase, at (-14, 0, -2.5) (between after "walk -14 0").
    /// - low_beam x -1..1, y 1.6..1.8, z 19.85..20.15: the player walks under it, the eye (1.6 m)
    ///   does not fit ("walk 0 20").
    /// - house of player-built pieces, x 10..16, z 10..16: wood_floor (top y 0.1), woodwall walls,
    ///   stone_pillar corners, wood_door in the south wall at (13, 0, 10), wood_roof at y 2.4..2.6.
    ///   Porch poles (wood_pole_log) at (11, 0, 7.5) and (15, 0, 7.5), the first stacked three high
    ///   (to y 6): a pole is between camera and player after "walk 11 9". Inside under the roof:
    ///   "teleport 13 0.1 13".
    /// - lake x -60..-20 (surface y 0, bed y -3); boat Karve at (-30, 0, 0), helm at its stern:
    ///   "board" / "leave".
    /// - location Crypt2 at (30, 0, -20): portal at (30, 0, -16) leads in; the dungeon is generated
    ///   around (30, 5002, -20) with its floors at y 5000 ("teleport 30 5000 -20"); a grave pin at
    ///   (32, 5000, -18); the entrance room (x 26..34, z -24..-16) has an exit portal. Hall north
    ///   of it (z -16..-8); from its east door two flights of stairs (x 34..42 and 42..50) climb
    ///   6 m each to a hall at y 5012 (x 50..58, z -16..-8, "teleport 54 5012 -12") with a
    ///   corridor south of it.
    /// - a Greydwarf appears where "damage X Y Z" strikes from.
    /// - HUD canvas "GUI": Hud crosshairs at the screen centre, the minimap (small map top right,
    ///   large map in the middle), menu, inventory and chat.
    /// </summary>
    public sealed class World : IDisposable
    {
        /// <summary>
        /// Instance fields at any visibility; Print uses these flags to read Minimap's private
        /// m_pins list.
        /// </summary>
        private static readonly BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Maps command words to prefab names. Equip lowercases its argument first, so "Sword" and
        /// "sword" both find SwordIron, while any word not listed makes Equip return false.
        /// </summary>
        private static readonly Dictionary<string, string> ItemNames = new Dictionary<string, string>
        {
            { "hammer", "Hammer" }, { "bow", "Bow" }, { "sword", "SwordIron" }, { "staff", "StaffFireball" }, { "torch", "Torch" }
        };

        /// <summary>
        /// Inactive root objects keyed by name, filled by Template and BuildTemplates. Built
        /// instantiates from this map and PrintColliders compares built pieces against it, so an
        /// entry must exist before a piece of that name is built or printed; Populate therefore
        /// builds the templates before the house.
        /// </summary>
        private readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();
        /// <summary>
        /// The mesh each renderer had when first recorded. Entries are only ever added, never
        /// replaced, so a later change to a renderer's mesh stays visible to IsTrimmed.
        /// </summary>
        private readonly Dictionary<Renderer, Mesh> givenMeshes = new Dictionary<Renderer, Mesh>();
        /// <summary>
        /// Never null, because the constructor substitutes TextWriter.Null, so command messages can
        /// be written without a check.
        /// </summary>
        private readonly TextWriter output;
        private Scene scene;
        private PieceTable pieceTable;
        /// <summary>
        /// The grave pin's spot lies on the dungeon floor at y 5000, two metres east and two north
        /// of the crypt's centre (30, -20).
        /// </summary>
        private static readonly Vector3 Grave = new Vector3(32f, 5000f, -18f);
        /// <summary>
        /// Made on the first default-type damage and reused afterwards; each later hit only moves
        /// it to the new source.
        /// </summary>
        private GameObject greydwarf;

        private World(TextWriter output)
        {
            this.output = output ?? TextWriter.Null;
        }

        /// <summary>
        /// Read anew on each access, so it is null until Populate has spawned the player.
        /// </summary>
        public Player Player => Player.m_localPlayer;
        public Camera Camera => Camera.main;
        /// <summary>
        /// Boat and Dungeon are set while Populate runs, by BuildLake and BuildDungeon; the board
        /// command uses Boat's attach point.
        /// </summary>
        public Ship Boat { get; private set; }
        public Location Dungeon { get; private set; }

        /// <summary>Loads the scene "main" with the world described at the top of this file.</summary>
        public static World Build(TextWriter output = null)
        {
            // Loading the scene runs Populate to fill the world; RememberRenderers then records
            // the mesh that each renderer of the scene starts with, so any mesh change made after
            // this counts as trimmed.
            var world = new World(output);
            world.scene = SceneManager.LoadScene("main", LoadSceneMode.Single, world.Populate);
            world.RememberRenderers();
            return world;
        }

        /// <summary>
        /// The order matters: templates come before the database and the game objects, which read
        /// templates["Player"] and the item templates; SpawnPlayer, the inventory and the map pin
        /// come last because they need Game, ObjectDB and Minimap to exist.
        /// </summary>
        private void Populate()
        {
            // The world's shader fades what is near the camera unless _CamCull is 0.
            Shader.Find("Custom/Lit").Properties.Add(Shader.PropertyToID("_CamCull"));
            // A centre at y -0.5 with height 1 puts the top at y 0; x 20 ± 40 and z 15 ± 45 give x
            // -20..60 and z -30..60. The terrain object is put on layer 11.
            Solid("terrain", null, new Vector3(20f, -0.5f, 15f), new Vector3(80f, 1f, 90f), "terrain").layer = 11;
            BuildEnvironment();
            BuildTemplates();
            BuildDatabase();
            BuildGame();
            BuildHud();
            BuildTrees();
            // A centre at y 1.7 with height 0.2 spans y 1.6..1.8; the beam also covers x -1..1 and
            // z 19.85..20.15.
            Solid("low_beam", null, new Vector3(0f, 1.7f, 20f), new Vector3(2f, 0.2f, 0.3f), "wood");
            BuildHouse();
            BuildLake();
            BuildDungeon();

            // Spawning needs the Game made by BuildGame and the player template it holds.
            Player player = Game.instance.SpawnPlayer(Vector3.zero);
            player.m_name = "Viking";
            // Each of these names is one of the six that BuildDatabase adds to ObjectDB's item
            // list.
            foreach (string item in new[] { "Hammer", "Bow", "ArrowWood", "SwordIron", "StaffFireball", "Torch" })
            {
                player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData);
            }
            // The pin lies at dungeon depth, so it marks a place inside the crypt rather than on
            // the surface.
            Minimap.instance.AddPin(Grave, Minimap.PinType.Death, "$hud_mapdeath", true, false);
        }

        // ---------------------------------------------------------------- building

        private void BuildEnvironment()
        {
            GameObject sun = new GameObject("Directional Light");
            sun.AddComponent<Light>();
            // The EnvMan object stays inactive while its light, debug time and environments are
            // set, and is activated last, so its Awake and OnEnable run with the full setup.
            GameObject envObject = Inactive("_EnvMan", null);
            EnvMan env = envObject.AddComponent<EnvMan>();
            env.m_dirLight = sun.GetComponent<Light>();
            env.m_debugTimeOfDay = true;
            // The debug time starts at 0.5; the env command's optional second value overwrites it.
            env.m_debugTime = 0.5f;
            // Four setups are listed: Clear with defaults, Misty, Snow, and Crypt, which is always
            // dark; the env command passes its word to SetForceEnvironment.
            env.m_environments.Add(new EnvSetup { m_name = "Clear" });
            env.m_environments.Add(new EnvSetup { m_name = "Misty", m_fogDensityDay = 0.03f, m_fogDensityNight = 0.04f, m_ambColorDay = new Color(0.4f, 0.42f, 0.45f, 1f), m_lightIntensityDay = 0.6f });
            env.m_environments.Add(new EnvSetup { m_name = "Snow", m_fogColorDay = new Color(0.85f, 0.88f, 0.95f, 1f), m_fogDensityDay = 0.01f });
            env.m_environments.Add(new EnvSetup { m_name = "Crypt", m_alwaysDark = true, m_ambColorNight = new Color(0.05f, 0.05f, 0.06f, 1f), m_fogDensityNight = 0.02f });
            envObject.SetActive(true);
        }

        /// <summary>The Hammer pieces whose colliders the plug-in fits (their rows: NativeConstructionManifest.Data.cs).</summary>
        public static readonly string[] NativePieces = { "woodwall", "stone_wall_1x1", "wood_stair", "wood_door", "wood_pole_log", "fire_pit", "stone_pillar" };

        /// <summary>One of NativePieces as the game's prefab is made: an inactive root with its look and colliders, without the game's components.</summary>
        public static GameObject NativePiece(string name)
        {
            // Each name in NativePieces has a case here and any other name throws, so the two
            // lists must change together; BuildTemplates calls this method for every entry.
            switch (name)
            {
                case "woodwall":
                    // The root box spans x -1..1, y 0..2 and z -0.1..0.1, thinner than the 0.5 m
                    // deep look under "new".
                    return Bare("woodwall", root => root.AddComponent<BoxCollider>().Set(new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.2f)),
                        nw => Visual(nw, Box("woodwall", new Vector3(-1f, 0f, -0.25f), new Vector3(1f, 2f, 0.25f)), "wood"));
                case "stone_wall_1x1":
                    // The 0.9 m collider centred at y 0.5 sits 5 cm inside the 1 m look on every
                    // side, spanning y 0.05..0.95.
                    return Bare("stone_wall_1x1", root => root.AddComponent<BoxCollider>().Set(new Vector3(0f, 0.5f, 0f), new Vector3(0.9f, 0.9f, 0.9f)),
                        nw => Visual(nw, Box("stone_wall_1x1", new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 1f, 0.5f)), "stone"));
                case "wood_stair":
                {
                    // There are four steps, k = 0..3: step k covers z 0.5k-1..0.5k-0.5 and rises
                    // to y 0.5k+0.5, so the first is 0.5 m high at z -1..-0.5 and the last is 2 m
                    // high at z 0.5..1.
                    GameObject stair = Bare("wood_stair", null, nw => Visual(nw, Boxes("wood_stair", Enumerable.Range(0, 4)
                        .Select(k => (new Vector3(-1f, 0f, 0.5f * k - 1f), new Vector3(1f, 0.5f * k + 0.5f, 0.5f * k - 0.5f))).ToArray()), "wood"));
                    // The stair root has no collider of its own; a child at y 1, tilted 45° about
                    // x, holds one flat 2 x 0.4 x 2.6 box that lies along the steps as a ramp.
                    GameObject stairCollider = Child("collider", stair, new Vector3(0f, 1f, 0f), Quaternion.Euler(-45f, 0f, 0f));
                    stairCollider.AddComponent<BoxCollider>().Set(new Vector3(0f, -0.1f, 0f), new Vector3(2f, 0.4f, 2.6f));
                    return stair;
                }
                case "wood_door":
                {
                    // Two posts at x ±0.6..±0.8 reach up to y 2.4, and a lintel spans y 2.2..2.4;
                    // all are 0.3 m deep, and the opening between the posts is 1.2 m wide.
                    var frame = new[] { (new Vector3(-0.8f, 0f, -0.15f), new Vector3(-0.6f, 2.4f, 0.15f)), (new Vector3(0.6f, 0f, -0.15f), new Vector3(0.8f, 2.4f, 0.15f)), (new Vector3(-0.6f, 2.2f, -0.15f), new Vector3(0.6f, 2.4f, 0.15f)) };
                    GameObject door = Bare("wood_door", null, nw =>
                    {
                        Visual(nw, Boxes("wood_door_frame", frame), "wood");
                        // The frame's collider is a mesh of the same three boxes cut to 0.2 m
                        // deep, z -0.1..0.1.
                        nw.AddComponent<MeshCollider>().sharedMesh = Boxes("wood_door_frame_collider", frame.Select(b => (new Vector3(b.Item1.x, b.Item1.y, -0.1f), new Vector3(b.Item2.x, b.Item2.y, 0.1f))).ToArray());
                    });
                    // The leaf's origin is at the left post, x -0.6, and its mesh and box both run
                    // from 0 to 1.2 in local x, so the leaf fills the opening and turns about that
                    // edge when the child rotates.
                    GameObject leaf = Child("door", door, new Vector3(-0.6f, 0f, 0f));
                    Visual(leaf, Box("wood_door_leaf", new Vector3(0f, 0f, -0.05f), new Vector3(1.2f, 2.2f, 0.05f)), "wood");
                    leaf.AddComponent<BoxCollider>().Set(new Vector3(0.6f, 1.1f, 0f), new Vector3(1.2f, 2.2f, 0.06f));
                    return door;
                }
                case "wood_pole_log":
                    // The capsule's centre at y 1 and height 2 span y 0..2, with radius 0.1 inside
                    // the 0.15 look; BuildHouse stacks poles 2 m apart so they meet end to end.
                    return Bare("wood_pole_log", root =>
                    {
                        CapsuleCollider pole = root.AddComponent<CapsuleCollider>();
                        pole.center = new Vector3(0f, 1f, 0f);
                        pole.radius = 0.1f;
                        pole.height = 2f;
                    }, nw => Visual(nw, Prism("wood_pole_log", 8, 0.15f, 0f, 2f), "wood"));
                case "fire_pit":
                {
                    GameObject firePit = Bare("fire_pit", root => root.AddComponent<BoxCollider>().Set(new Vector3(0f, 0.1f, 0f), new Vector3(1.6f, 0.2f, 1.6f)),
                        nw => Visual(nw, Boxes("fire_pit", (new Vector3(-0.8f, 0f, -0.8f), new Vector3(0.8f, 0.25f, 0.8f)), (new Vector3(-0.25f, 0.45f, -0.25f), new Vector3(0.25f, 0.95f, 0.25f))), "stone"));
                    // A separate sphere of radius 0.3 sits on the child "fire" at y 0.7, so the
                    // pit has colliders on two objects.
                    Child("fire", firePit, new Vector3(0f, 0.7f, 0f)).AddComponent<SphereCollider>().radius = 0.3f;
                    return firePit;
                }
                case "stone_pillar":
                    // The look is a 36-sided prism of radius 0.3 from y 0 to 2; the convex mesh
                    // collider is a smaller prism, radius 0.25 from y 0.05 to 1.95.
                    return Bare("stone_pillar", null, nw =>
                    {
                        Visual(nw, Prism("stone_pillar", 36, 0.3f, 0f, 2f), "stone");
                        MeshCollider collider = nw.AddComponent<MeshCollider>();
                        collider.convex = true;
                        collider.sharedMesh = Prism("stone_pillar_collider", 36, 0.25f, 0.05f, 1.95f);
                    });
                default:
                    // Any name outside NativePieces ends here with an ArgumentException.
                    throw new ArgumentException("no native piece " + name);
            }
        }

        // Inactive roots, as the game's prefabs: build pieces, items, projectiles, rooms, player.
        private void BuildTemplates()
        {
            foreach (string name in NativePieces)
            {
                // The same object is registered in templates and then given its game components;
                // GamePiece relies on the "new" child that Bare made.
                GamePiece(templates[name] = NativePiece(name));
            }
            // Floor and roof are not among the pieces the plug-in fits colliders for.
            GamePiece(templates["wood_floor"] = Bare("wood_floor", root => root.AddComponent<BoxCollider>().Set(new Vector3(0f, 0.05f, 0f), new Vector3(6f, 0.1f, 6f)),
                nw => Visual(nw, Box("wood_floor", new Vector3(-3f, 0f, -3f), new Vector3(3f, 0.1f, 3f)), "wood")));
            // The roof box spans local y 0..0.2 over a 7 m square; placed at y 2.4 by BuildHouse,
            // it spans 2.4..2.6 and overhangs the 6 m floor by 0.5 m on each side.
            GamePiece(templates["wood_roof"] = Bare("wood_roof", root => root.AddComponent<BoxCollider>().Set(new Vector3(0f, 0.1f, 0f), new Vector3(7f, 0.2f, 7f)),
                nw => Visual(nw, Box("wood_roof", new Vector3(-3.5f, 0f, -3.5f), new Vector3(3.5f, 0.2f, 3.5f)), "wood_thatch")));
            // A standing torch: a pole 1.4 m high.
            GamePiece(templates["piece_groundtorch_wood"] = Bare("piece_groundtorch_wood", root => root.AddComponent<BoxCollider>().Set(new Vector3(0f, 0.7f, 0f), new Vector3(0.2f, 1.4f, 0.2f)),
                nw => Visual(nw, Box("piece_groundtorch_wood", new Vector3(-0.1f, 0f, -0.1f), new Vector3(0.1f, 1.4f, 0.1f)), "wood")));

            // Projectile roots are registered by name so that the arrow and staff items can point
            // their attack projectile at them in BuildDatabase; arrows get gravity 5 and fireballs
            // none.
            GameObject arrow = Template("bow_projectile");
            arrow.AddComponent<Projectile>().m_gravity = 5f;
            Visual(arrow, Box("arrow", new Vector3(-0.02f, -0.02f, -0.4f), new Vector3(0.02f, 0.02f, 0.4f)), "arrow");
            GameObject fireball = Template("staff_fireball_projectile");
            fireball.AddComponent<Projectile>().m_gravity = 0f;
            Visual(fireball, Box("fireball", Vector3.one * -0.15f, Vector3.one * 0.15f), "fireball");

            BuildPlayerTemplate();
        }

        private void BuildPlayerTemplate()
        {
            GameObject root = Template("Player");
            // The capsule's centre at 0.9 and height 1.8 span y 0..1.8 above the feet at the
            // root's origin.
            CapsuleCollider body = root.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 0.9f, 0f);
            body.radius = 0.3f;
            body.height = 1.8f;
            root.AddComponent<Rigidbody>();
            root.AddComponent<ZNetView>();
            root.AddComponent<Skills>();
            root.AddComponent<LODGroup>();
            root.AddComponent<ZSyncAnimation>();
            // EyePos is at 1.6 m, 0.2 below the capsule's top.
            Child("EyePos", root, new Vector3(0f, 1.6f, 0f));
            GameObject visual = Child("Visual", root, Vector3.zero);
            visual.AddComponent<Animator>();
            // Bone heights above the feet add up to hips 0.9, spine 1.25, neck 1.45, head 1.6 and
            // helmet point 1.7; the hand points sit 0.35 m to each side of the spine and 0.25 m
            // forward of it.
            GameObject hips = Child("Hips", Child("Armature", visual, Vector3.zero), new Vector3(0f, 0.9f, 0f));
            GameObject spine = Child("Spine", hips, new Vector3(0f, 0.35f, 0f));
            GameObject neck = Child("Neck", spine, new Vector3(0f, 0.2f, 0f));
            GameObject head = Child("Head", neck, new Vector3(0f, 0.15f, 0f));
            GameObject rightHand = Child("RightHand_Attach", spine, new Vector3(0.35f, 0f, 0.25f));
            GameObject leftHand = Child("LeftHand_Attach", spine, new Vector3(-0.35f, 0f, 0.25f));
            GameObject helmet = Child("Helmet_attach", head, new Vector3(0f, 0.1f, 0f));

            // The body: a box skinned to hips, spine, neck and head by height.
            GameObject bodyObject = Child("body", visual, Vector3.zero);
            SkinnedMeshRenderer skin = bodyObject.AddComponent<SkinnedMeshRenderer>();
            Mesh mesh = Box("body", new Vector3(-0.25f, 0f, -0.15f), new Vector3(0.25f, 1.8f, 0.15f));
            Transform[] bones = { hips.transform, spine.transform, neck.transform, head.transform };
            // The box has corners only at y 0 and y 1.8, so the four top corners (above 1.5)
            // follow bone 3, the head, with full weight, and the four bottom corners follow bone
            // 0, the hips.
            mesh.boneWeights = mesh.vertices.Select(v => new BoneWeight { boneIndex0 = v.y > 1.5f ? 3 : 0, weight0 = 1f }).ToArray();
            // Each bind pose maps body space into the bone's space as placed now; since no bone
            // has moved yet, the skinned box starts exactly where the unskinned box would be.
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * bodyObject.transform.localToWorldMatrix).ToArray();
            skin.sharedMesh = mesh;
            skin.bones = bones;
            skin.sharedMaterials = new[] { Mat("body") };

            // VisEquipment gets its hand, helmet and body references before Player and
            // PlayerController are added.
            VisEquipment equipment = root.AddComponent<VisEquipment>();
            equipment.m_rightHand = rightHand.transform;
            equipment.m_leftHand = leftHand.transform;
            equipment.m_helmet = helmet.transform;
            equipment.m_bodyModel = skin;
            root.AddComponent<Player>();
            root.AddComponent<PlayerController>();
        }

        private void BuildDatabase()
        {
            // The table lists all ten pieces: the seven native ones plus the floor, roof and
            // ground torch. The Build command's SetSelected picks from these by name, and the
            // hammer gets this table as its build pieces.
            GameObject table = Template("_HammerPieceTable");
            pieceTable = table.AddComponent<PieceTable>();
            foreach (string piece in new[] { "woodwall", "stone_wall_1x1", "wood_stair", "wood_door", "wood_pole_log", "fire_pit", "stone_pillar", "wood_floor", "wood_roof", "piece_groundtorch_wood" })
            {
                pieceTable.m_pieces.Add(templates[piece]);
            }
            GameObject hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, Box("hammer", new Vector3(-0.05f, 0f, -0.05f), new Vector3(0.05f, 0.5f, 0.05f)));
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = pieceTable;
            // Bow and ArrowWood carry the same m_ammoType string; the bow's draw time, velocities
            // and accuracies are all set on its shared attack data.
            ItemDrop.ItemData.SharedData bow = Shared(Item("Bow", "$item_bow", ItemDrop.ItemData.ItemType.Bow, Box("bow", new Vector3(-0.02f, -0.6f, -0.05f), new Vector3(0.02f, 0.6f, 0.05f))));
            bow.m_ammoType = "$ammo_arrows";
            bow.m_damage = 10f;
            bow.m_attack.m_bowDraw = true;
            bow.m_attack.m_drawDurationMin = 0.8f;
            bow.m_attack.m_projectileVel = 50f;
            bow.m_attack.m_projectileVelMin = 2f;
            bow.m_attack.m_projectileAccuracy = 0f;
            bow.m_attack.m_projectileAccuracyMin = 20f;
            bow.m_attack.m_skillType = Skills.SkillType.Bows;
            // The arrow item aims its attack at the bow_projectile template, with its own
            // velocities set to 0.
            ItemDrop.ItemData.SharedData arrows = Shared(Item("ArrowWood", "$item_arrowwood", ItemDrop.ItemData.ItemType.Ammo, Box("arrow", new Vector3(-0.02f, -0.02f, -0.4f), new Vector3(0.02f, 0.02f, 0.4f))));
            arrows.m_ammoType = "$ammo_arrows";
            arrows.m_damage = 22f;
            arrows.m_attack.m_attackProjectile = templates["bow_projectile"];
            arrows.m_attack.m_projectileVel = 0f;
            arrows.m_attack.m_projectileVelMin = 0f;
            // The stack of 100 is set on the template's item data, reached through the templates
            // entry that Item registered.
            templates["ArrowWood"].GetComponent<ItemDrop>().m_itemData.m_stack = 100;
            ItemDrop.ItemData.SharedData sword = Shared(Item("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Box("sword", new Vector3(-0.03f, 0f, -0.01f), new Vector3(0.03f, 0.9f, 0.01f))));
            sword.m_damage = 40f;
            sword.m_attack.m_attackRange = 1.5f;
            sword.m_attack.m_skillType = Skills.SkillType.Swords;
            ItemDrop.ItemData.SharedData staff = Shared(Item("StaffFireball", "$item_stafffireball", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Box("staff", new Vector3(-0.03f, 0f, -0.03f), new Vector3(0.03f, 1.6f, 0.03f))));
            staff.m_damage = 30f;
            staff.m_attack.m_attackProjectile = templates["staff_fireball_projectile"];
            staff.m_attack.m_projectileVel = 25f;
            staff.m_attack.m_projectileAccuracy = 2f;
            staff.m_attack.m_skillType = Skills.SkillType.ElementalMagic;
            Item("Torch", "$item_torch", ItemDrop.ItemData.ItemType.Torch, Box("torch", new Vector3(-0.03f, 0f, -0.03f), new Vector3(0.03f, 0.6f, 0.03f)));

            // ObjectDB stays inactive until its item list is full and is activated after that,
            // like the other managers here.
            GameObject databaseObject = Inactive("_ObjectDB", null);
            ObjectDB database = databaseObject.AddComponent<ObjectDB>();
            database.m_items.AddRange(new[] { "Hammer", "Bow", "ArrowWood", "SwordIron", "StaffFireball", "Torch" }.Select(name => templates[name]));
            databaseObject.SetActive(true);
        }

        private void BuildGame()
        {
            // The game managers go on one inactive object and are activated together after Game's
            // player prefab is set.
            GameObject main = Inactive("_GameMain", null);
            main.AddComponent<ZNet>().m_worldUID = 0x5EED1234L;
            main.AddComponent<ZNetScene>();
            main.AddComponent<Game>().m_playerPrefab = templates["Player"];
            main.SetActive(true);

            GameObject cameraObject = Inactive("Main Camera", null);
            cameraObject.tag = "MainCamera";
            // The camera starts at (0.25, 1.85, -4) with no rotation, facing +z toward the
            // player's spawn at the origin, with Beech1 at z -2.5 in between.
            cameraObject.transform.SetPositionAndRotation(new Vector3(0.25f, 1.85f, -4f), Quaternion.identity);
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.fieldOfView = 65f;
            camera.nearClipPlane = 0.3f;
            cameraObject.AddComponent<GameCamera>();
            // Motion blur is the only post-processing setting turned on in the profile.
            cameraObject.AddComponent<UnityEngine.PostProcessing.PostProcessingBehaviour>().profile = new UnityEngine.PostProcessing.PostProcessingProfile { motionBlur = { enabled = true } };
            cameraObject.SetActive(true);
        }

        private void BuildHud()
        {
            // A screen-space overlay canvas; every panel below is a child of it or of another
            // panel.
            GameObject gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
            gui.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;

            GameObject hudObject = Panel("hud", gui, Vector2.zero, new Vector2(1920f, 1080f));
            Hud hud = hudObject.AddComponent<Hud>();
            hud.m_crosshair = Panel("crosshair", hudObject, Vector2.zero, new Vector2(32f, 32f)).AddComponent<Image>();
            hud.m_crosshairBow = Panel("crosshair_bow", hudObject, Vector2.zero, new Vector2(48f, 48f)).AddComponent<Image>();

            GameObject mapObject = Panel("MiniMap", gui, Vector2.zero, new Vector2(1920f, 1080f));
            // The minimap object is made inactive before Minimap is added, so its roots, images,
            // markers and icons are all set before the component wakes; it is activated at the
            // end.
            mapObject.SetActive(false);
            Minimap minimap = mapObject.AddComponent<Minimap>();
            // Panels keep the default centre anchors, so anchoredPosition is measured from the
            // parent's centre: the small map at (800, 380) with a half size of 128 reaches x 928
            // and y 508, inside the 960 by 540 half screen at the top right.
            minimap.m_smallRoot = Panel("small", mapObject, new Vector2(800f, 380f), new Vector2(256f, 256f));
            minimap.m_mapImageSmall = Panel("map", minimap.m_smallRoot, Vector2.zero, new Vector2(256f, 256f)).AddComponent<RawImage>();
            minimap.m_pinRootSmall = Panel("pin_root", minimap.m_mapImageSmall.gameObject, Vector2.zero, new Vector2(256f, 256f)).GetComponent<RectTransform>();
            minimap.m_pinNameRootSmall = Panel("pin_name_root", minimap.m_mapImageSmall.gameObject, Vector2.zero, new Vector2(256f, 256f)).GetComponent<RectTransform>();
            minimap.m_smallMarker = Panel("player_marker", minimap.m_mapImageSmall.gameObject, Vector2.zero, new Vector2(24f, 24f)).GetComponent<RectTransform>();
            minimap.m_smallMarker.gameObject.AddComponent<Image>();
            minimap.m_largeRoot = Panel("large", mapObject, Vector2.zero, new Vector2(1400f, 900f));
            minimap.m_mapImageLarge = Panel("map", minimap.m_largeRoot, Vector2.zero, new Vector2(1400f, 900f)).AddComponent<RawImage>();
            minimap.m_pinRootLarge = Panel("pin_root", minimap.m_mapImageLarge.gameObject, Vector2.zero, new Vector2(1400f, 900f)).GetComponent<RectTransform>();
            minimap.m_pinNameRootLarge = Panel("pin_name_root", minimap.m_mapImageLarge.gameObject, Vector2.zero, new Vector2(1400f, 900f)).GetComponent<RectTransform>();
            minimap.m_largeMarker = Panel("player_marker", minimap.m_mapImageLarge.gameObject, Vector2.zero, new Vector2(32f, 32f)).GetComponent<RectTransform>();
            minimap.m_largeMarker.gameObject.AddComponent<Image>().sprite = Icon("mapicon_player_marker");
            // There is one icon per pin type, named from the type in lower case: Death gives
            // mapicon_death.
            foreach (Minimap.PinType type in new[] { Minimap.PinType.Icon0, Minimap.PinType.Death, Minimap.PinType.Bed, Minimap.PinType.Ping, Minimap.PinType.Player })
            {
                minimap.m_icons.Add(new Minimap.SpriteData { m_name = type, m_icon = Icon("mapicon_" + type.ToString().ToLowerInvariant()) });
            }
            minimap.m_pingIcon = Icon("mapicon_ping");
            mapObject.SetActive(true);

            GameObject menu = Panel("Menu", gui, Vector2.zero, new Vector2(1920f, 1080f));
            // The menu and inventory roots exist but start hidden.
            menu.AddComponent<Menu>().m_root = Panel("MenuRoot", menu, Vector2.zero, new Vector2(600f, 400f)).transform;
            menu.GetComponent<Menu>().m_root.gameObject.SetActive(false);
            GameObject inventory = Panel("Inventory_screen", gui, Vector2.zero, new Vector2(1920f, 1080f));
            inventory.AddComponent<InventoryGui>().m_root = Panel("root", inventory, Vector2.zero, new Vector2(1200f, 700f));
            inventory.GetComponent<InventoryGui>().m_root.SetActive(false);
            // Chat sits at (-700, -300) from the centre, toward the bottom left.
            Panel("Chat", gui, new Vector2(-700f, -300f), new Vector2(500f, 300f)).AddComponent<Chat>();
        }

        private void BuildTrees()
        {
            // The trees stand on z -2.5, between the spawn line z 0 and the camera's start at z
            // -4, so walking to a tree's x puts that tree between the player and the camera
            // behind.
            Tree("Beech1", "beech", new Vector3(0.2f, 0f, -2.5f), 0.3f, 5f, 2.2f);
            Tree("SwampTree1", "swamptree1", new Vector3(-8f, 0f, -2.5f), 0.4f, 6f, 2.5f);
            Tree("SwampTree2", "swamptree2", new Vector3(-14f, 0f, -2.5f), 0.5f, 7f, 2.5f, false);
            // A young tree: one small leafy mesh.
            GameObject sapling = Root("Beech_Sapling", new Vector3(-4f, 0f, -2.5f), Quaternion.identity);
            // The sapling's leafy box is 0.8 m wide and 1.4 m high, with a thin stem capsule of
            // radius 0.1 over the same height.
            Visual(Child("beech_sapling_lod0", sapling, Vector3.zero), Box("beech_sapling", new Vector3(-0.4f, 0f, -0.4f), new Vector3(0.4f, 1.4f, 0.4f)), "beech_sapling_leaf");
            CapsuleCollider stem = sapling.AddComponent<CapsuleCollider>();
            stem.center = new Vector3(0f, 0.7f, 0f);
            stem.radius = 0.1f;
            stem.height = 1.4f;
        }

        // A tree: one renderer whose mesh has a trunk submesh (bark) and a leaves submesh, and a
        // collider round the trunk only, as the game's trees have.
        private void Tree(string name, string meshName, Vector3 position, float trunkRadius, float height, float crown, bool treeBase = true)
        {
            GameObject tree = Root(name, position, Quaternion.identity);
            // TreeBase is left off only when treeBase is false, as for SwampTree2.
            if (treeBase) tree.AddComponent<TreeBase>();
            Mesh trunk = Prism("trunk", 8, trunkRadius, 0f, height);
            // The leaves start at half the trunk height and reach 1 m above it: for Beech1, with
            // height 5 and crown 2.2, that is y 2.5..6 and x, z -2.2..2.2.
            Mesh leaves = Box("leaves", new Vector3(-crown, height * 0.5f, -crown), new Vector3(crown, height + 1f, crown));
            var mesh = new Mesh { name = meshName };
            mesh.vertices = trunk.vertices.Concat(leaves.vertices).ToArray();
            mesh.subMeshCount = 2;
            mesh.SetTriangles(trunk.triangles, 0);
            // Trunk vertices come first, so leaf indices are shifted by the trunk's vertex count:
            // an 8-sided prism has 16 vertices, so a leaf index 0 becomes 16.
            mesh.SetTriangles(leaves.triangles.Select(i => i + trunk.vertexCount).ToArray(), 1);
            mesh.RecalculateBounds();
            // Materials follow submesh order: bark for submesh 0 and leaf for submesh 1.
            Visual(Child(meshName + "_lod0", tree, Vector3.zero), mesh, meshName + "_bark", meshName + "_leaf");
            // The collider is a capsule of the trunk's radius and the tree's full height; the
            // leaves get none.
            CapsuleCollider collider = tree.AddComponent<CapsuleCollider>();
            collider.center = new Vector3(0f, height * 0.5f, 0f);
            collider.radius = trunkRadius;
            collider.height = height;
        }

        private void BuildHouse()
        {
            // Two walls side by side at z -5.5 cover x -2..0 and 0..2, behind the camera's start
            // at z -4.
            Built("woodwall", new Vector3(-1f, 0f, -5.5f), 0f);
            Built("woodwall", new Vector3(1f, 0f, -5.5f), 0f);

            // The floor box spans y 0..0.1 over a 6 m square at (13, 13), covering x and z 10..16.
            Built("wood_floor", new Vector3(13f, 0f, 13f), 0f);
            // Along the south side at z 10, walls at x 11 and 15 each cover 2 m, leaving x 12..14
            // for the door frame at 13.
            Built("woodwall", new Vector3(11f, 0f, 10f), 0f);
            Built("wood_door", new Vector3(13f, 0f, 10f), 0f);
            Built("woodwall", new Vector3(15f, 0f, 10f), 0f);
            foreach (float along in new[] { 11f, 13f, 15f })
            {
                Built("woodwall", new Vector3(along, 0f, 16f), 0f);
                // A yaw of 90 turns the 2 m wall length from x to z, so walls at x 10 and 16 close
                // the west and east sides over z 10..16, while the z 16 walls close the north
                // side.
                Built("woodwall", new Vector3(10f, 0f, along), 90f);
                Built("woodwall", new Vector3(16f, 0f, along), 90f);
            }
            // Pillars stand at the four corners where the wall runs meet.
            foreach (Vector3 corner in new[] { new Vector3(10f, 0f, 10f), new Vector3(16f, 0f, 10f), new Vector3(10f, 0f, 16f), new Vector3(16f, 0f, 16f) })
            {
                Built("stone_pillar", corner, 0f);
            }
            Built("wood_roof", new Vector3(13f, 2.4f, 13f), 0f);
            // Poles at y 0, 2 and 4, each 2 m high, make one column up to y 6; the pole at x 15
            // stands alone.
            Built("wood_pole_log", new Vector3(11f, 0f, 7.5f), 0f);
            Built("wood_pole_log", new Vector3(11f, 2f, 7.5f), 0f);
            Built("wood_pole_log", new Vector3(11f, 4f, 7.5f), 0f);
            Built("wood_pole_log", new Vector3(15f, 0f, 7.5f), 0f);
        }

        private void BuildLake()
        {
            // The trigger box is centred 1.5 m below y 0 and is 3 m deep, so it spans y -3..0, x
            // -60..-20 and z -30..60; it is passed to WaterVolume as its collider.
            GameObject water = Root("WaterVolume", new Vector3(-40f, 0f, 15f), Quaternion.identity);
            BoxCollider surface = water.AddComponent<BoxCollider>().Set(new Vector3(0f, -1.5f, 0f), new Vector3(40f, 3f, 90f));
            surface.isTrigger = true;
            water.AddComponent<WaterVolume>().m_collider = surface;
            // The visible surface is a box 1 cm thin, from y -0.01 to 0.
            Visual(Child("water_surface", water, Vector3.zero), Box("watersurface", new Vector3(-20f, -0.01f, -45f), new Vector3(20f, 0f, 45f)), "water");
            // The seafloor's centre at y -3.5 and height 1 put its top at y -3, where the water's
            // bottom is.
            Solid("seafloor", null, new Vector3(-40f, -3.5f, 15f), new Vector3(40f, 1f, 90f), "seafloor");

            // The boat stays inactive while its collider, hull, Ship, Floating and ZNetView are
            // added.
            GameObject boatObject = Inactive("Karve", null);
            boatObject.transform.position = new Vector3(-30f, 0f, 0f);
            boatObject.AddComponent<BoxCollider>().Set(new Vector3(0f, 0.3f, 0f), new Vector3(2.5f, 0.6f, 8f));
            Visual(Child("hull", boatObject, Vector3.zero), Box("karve_hull", new Vector3(-1.25f, -0.5f, -4f), new Vector3(1.25f, 0.6f, 4f)), "karve_wood");
            Boat = boatObject.AddComponent<Ship>();
            // The hull runs z -4..4, so the attach point at z -3 and 0.6 up sits on top of the
            // hull near the stern; board teleports the player here.
            Boat.m_attachPoint = Child("attachpoint", boatObject, new Vector3(0f, 0.6f, -3f)).transform;
            boatObject.AddComponent<Floating>();
            boatObject.AddComponent<ZNetView>();
            boatObject.SetActive(true);
        }

        private void BuildDungeon()
        {
            // This local Template shadows the instance method, hence the this.Template call inside
            // it. It gives a room a floor and ceiling 0.2 thick just outside its height and a
            // crypt-type RoomConnection at each door: for height 4, half is 2, the floor top is at
            // -2 and the ceiling bottom at 2.
            Room Template(string name, Vector3Int size, bool entrance, params (Vector3 position, float yaw)[] doors)
            {
                GameObject room = this.Template(name);
                Room component = room.AddComponent<Room>();
                component.m_size = size;
                component.m_entrance = entrance;
                float half = size.y * 0.5f;
                Solid("floor", room, new Vector3(0f, -half - 0.1f, 0f), new Vector3(size.x, 0.2f, size.z), "crypt_floor");
                Solid("ceiling", room, new Vector3(0f, half + 0.1f, 0f), new Vector3(size.x, 0.2f, size.z), "crypt_ceiling");
                foreach ((Vector3 position, float yaw) in doors)
                {
                    Child("door", room, position, Quaternion.Euler(0f, yaw, 0f)).AddComponent<RoomConnection>().m_type = "crypt";
                }
                return component;
            }

            GameObject locationObject = Inactive("Crypt2", null);
            locationObject.transform.position = new Vector3(30f, 0f, -20f);
            Location location = locationObject.AddComponent<Location>();
            location.m_exteriorRadius = 12f;
            Visual(Child("exterior", locationObject, Vector3.zero), Box("crypt_exterior", new Vector3(-3f, 0f, -3f), new Vector3(3f, 3f, 3f)), "crypt_stone");
            // The inside target is at local y 5000.1, 10 cm above the dungeon floor level of y
            // 5000.
            Transform inside = Child("inside", locationObject, new Vector3(0f, 5000.1f, 0f)).transform;
            // The outside target is at local z 6, world (30, 0, -14), 2 m past the portal at z -16
            // and clear of its 0.5 m deep trigger.
            Transform outside = Child("outside", locationObject, new Vector3(0f, 0f, 6f)).transform;
            GameObject portal = Child("Teleport", locationObject, new Vector3(0f, 0f, 4f));
            // The portal is a 2 x 2 x 0.5 trigger box resting on the ground, and its Teleport
            // sends to the inside point.
            portal.AddComponent<BoxCollider>().Set(new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.5f)).isTrigger = true;
            portal.AddComponent<Teleport>().m_targetPoint = inside;

            // The entrance has one door on its north wall, 1 m above its floor, and an exit portal
            // at local (0, -2, -3.5) standing on the floor by its south wall.
            Room entrance = Template("Crypt_Entrance", new Vector3Int(8, 4, 8), true, (new Vector3(0f, -1f, 4f), 0f));
            GameObject exit = Child("Teleport", entrance.gameObject, new Vector3(0f, -2f, -3.5f));
            exit.AddComponent<BoxCollider>().Set(new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.5f)).isTrigger = true;
            exit.AddComponent<Teleport>().m_targetPoint = outside;
            // The corridor has doors at both ends, the hall on its south and east walls, and the
            // stair room at its bottom south end (y -4, 1 m above its floor at -5) and its top
            // north end (y 2).
            Room corridor = Template("Crypt_Corridor", new Vector3Int(4, 4, 8), false, (new Vector3(0f, -1f, 4f), 0f), (new Vector3(0f, -1f, -4f), 180f));
            Room hall = Template("Crypt_Hall", new Vector3Int(8, 4, 8), false, (new Vector3(0f, -1f, -4f), 180f), (new Vector3(4f, -1f, 0f), 90f));
            // Stairs up 6 m: five steps climb from the bottom landing (local y -5) to the top one (y 1).
            Room stairs = Template("Crypt_Stairs", new Vector3Int(4, 10, 8), false, (new Vector3(0f, -4f, -4f), 180f), (new Vector3(0f, 2f, 4f), 0f));
            for (int step = 1; step <= 5; step++)
            {
                // Step k, for k = 1..5, is a box from y -5.2 to -5 + 1.2k and is 8/6 m deep along
                // z, starting at -4 + k·8/6. Step 1 tops out at -3.8 and step 5 at 1.0, so the top
                // door stands 1 m above the last step, and every step starts below the floor top
                // at -5.
                Solid("step", stairs.gameObject, new Vector3(0f, -5.1f + step * 0.6f, -4f + (step + 0.5f) * 8f / 6f), new Vector3(4f, step * 1.2f + 0.2f, 8f / 6f), "crypt_floor");
            }

            // The generator sits 5002 m above the location, where an entrance room of height 4 has
            // its floor at y 5000; m_maxRooms is 6, with the four room templates to choose from.
            GameObject generatorObject = Child("Interior", locationObject, new Vector3(0f, 5002f, 0f));
            DungeonGenerator generator = generatorObject.AddComponent<DungeonGenerator>();
            generator.m_maxRooms = 6;
            generator.m_availableRooms.AddRange(new[] { entrance, corridor, hall, stairs });
            location.m_generator = generator;
            // The location is activated only after its generator is set.
            locationObject.SetActive(true);
            Dungeon = location;

        }

        // ---------------------------------------------------------------- commands

        /// <summary>Runs one world command (see the README); each that needs time lets a frame pass.</summary>
        public void Run(string[] word)
        {
            // F parses word i with the invariant culture, so a dot is always the decimal
            // separator; a missing word throws IndexOutOfRangeException and a word that is not a
            // number throws FormatException.
            float F(int i) => float.Parse(word[i], CultureInfo.InvariantCulture);
            Player player = Player;
            switch (word[0])
            {
                case "equip":
                    // "equip none" unequips everything; any other word goes through Equip, and a
                    // miss prints "no item" but still lets a frame pass.
                    if (word[1] == "none") player.UnequipAllItems();
                    else if (!Equip(word[1])) output.WriteLine("no item " + word[1]);
                    Frames(1);
                    break;
                // walk takes x and z only; Walk compares positions on the ground plane.
                case "walk": Walk(new Vector3(F(1), 0f, F(2))); break;
                case "teleport":
                    // teleport keeps the player's current look yaw.
                    player.TeleportTo(new Vector3(F(1), F(2), F(3)), player.GetLookYaw(), true);
                    Frames(1);
                    break;
                case "board":
                    // board first moves the player to the attach point's position and rotation,
                    // then starts ship control; leave calls AttachStop.
                    player.TeleportTo(Boat.m_attachPoint.position, Boat.m_attachPoint.rotation, true);
                    player.StartShipControl(Boat);
                    Frames(1);
                    break;
                case "leave": player.AttachStop(); Frames(1); break;
                case "draw": Draw(); break;
                case "release": Input.SetMouseButton(0, false); Frames(1); break;
                // The optional fourth word names a HitData.HitType; without it the hit comes from
                // the greydwarf.
                case "damage": Damage(new Vector3(F(1), F(2), F(3)), word.Length > 4 ? word[4] : "default"); break;
                case "env":
                    EnvMan.instance.SetForceEnvironment(word[1]);
                    // The optional second value replaces the debug time of day.
                    if (word.Length > 2) EnvMan.instance.m_debugTime = F(2);
                    Frames(1);
                    break;
                case "map":
                    // Any word other than "open" selects the small map.
                    Minimap.instance.SetMapMode(word[1] == "open" ? Minimap.MapMode.Large : Minimap.MapMode.Small);
                    Frames(1);
                    break;
                case "build": Build(word[1]); break;
                case "door":
                    // door uses the Door closest to the player; with no Door in the scene, First
                    // throws InvalidOperationException.
                    Object.FindObjectsByType<Door>(FindObjectsSortMode.None).OrderBy(d => Vector3.Distance(d.transform.position, player.transform.position)).First().Interact(player, false, false);
                    Frames(1);
                    break;
                case "click":
                    // click reports when nothing was hit at the given screen point.
                    if (!UnityEngine.EventSystems.EventSystem.Click(new Vector2(F(1), F(2)))) output.WriteLine("click: no button at " + word[1] + " " + word[2]);
                    Frames(1);
                    break;
                // Unknown commands are reported, and no frame passes for them.
                default: output.WriteLine("unknown command: " + string.Join(" ", word)); break;
            }
            // After every command, renderers that the command created are recorded with the mesh
            // they have at this moment, so only later changes count as trimmed.
            RememberRenderers();
        }

        private static void Frames(int count)
        {
            // Each step is 1/60 s, so 60 steps make one second of game time; Walk and Draw count
            // their limits in these steps.
            for (int i = 0; i < count; i++) Time.Step(1f / 60f);
        }

        private bool Equip(string item)
        {
            if (!ItemNames.TryGetValue(item.ToLowerInvariant(), out string prefab)) return false;
            // Takes the first inventory item whose drop prefab has that name; the result is false
            // when the word is unknown, the item is missing or EquipItem refuses it.
            ItemDrop.ItemData data = Player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab);
            return data != null && Player.EquipItem(data);
        }

        // Walks with the movement controls until there, or until blocked for half a second.
        private void Walk(Vector3 target)
        {
            Player player = Player;
            player.WalkTo(target);
            Vector3 last = player.transform.position;
            // The loop stops after 1800 steps (30 s), when the player is within 0.01 m of the
            // target on the ground plane, or after 30 steps in a row (half a second) that each
            // moved less than 1 mm, since a sqrMagnitude of 0.000001 is 0.001 squared.
            for (int frame = 0, still = 0; frame < 1800 && still < 30; frame++)
            {
                Frames(1);
                Vector3 now = player.transform.position;
                if (new Vector2(now.x - target.x, now.z - target.z).magnitude < 0.01f) break;
                still = (now - last).sqrMagnitude < 0.000001f ? still + 1 : 0;
                last = now;
            }
            // Walking to the spot where the player already stands stops the movement toward a
            // target that was not reached, and one more step lets that take effect.
            player.WalkTo(player.transform.position);
            Frames(1);
        }

        // Holds the attack button until the bow is fully drawn.
        private void Draw()
        {
            ItemDrop.ItemData weapon = Player.GetCurrentWeapon();
            // Only a weapon with m_bowDraw can be drawn; anything else, or an empty hand, is
            // swapped for the bow.
            if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw) Equip("bow");
            // The button stays down when Draw returns; the release command lifts it.
            Input.SetMouseButton(0, true);
            Frames(2);
            // After the first two steps, the loop waits at most 180 more (3 s) for the draw to
            // reach 100 %.
            for (int frame = 0; frame < 180 && Player.GetAttackDrawPercentage() < 1f; frame++) Frames(1);
        }

        private void Damage(Vector3 source, string type)
        {
            Player player = Player;
            // The hit lands 1 m above the player's feet and points from the source to there: from
            // (0, 1, -5), with the player at the origin, m_dir is (0, 0, 1).
            Vector3 chest = player.transform.position + Vector3.up;
            var hit = new HitData { m_damage = 5f, m_point = chest, m_dir = (chest - source).normalized };
            if (type == "default")
            {
                // The greydwarf is built inactive with its collider, ZNetView, body and Character,
                // then activated; later calls reuse it.
                if (!greydwarf)
                {
                    greydwarf = Root("Greydwarf", source, Quaternion.identity);
                    greydwarf.SetActive(false);
                    CapsuleCollider body = greydwarf.AddComponent<CapsuleCollider>();
                    body.center = new Vector3(0f, 0.8f, 0f);
                    body.height = 1.6f;
                    body.radius = 0.4f;
                    greydwarf.AddComponent<ZNetView>();
                    Visual(Child("body", greydwarf, Vector3.zero), Box("greydwarf", new Vector3(-0.4f, 0f, -0.4f), new Vector3(0.4f, 1.6f, 0.4f)), "greydwarf");
                    greydwarf.AddComponent<Character>().m_name = "$enemy_greydwarf";
                    greydwarf.SetActive(true);
                }
                greydwarf.transform.position = source;
                hit.m_hitType = HitData.HitType.EnemyHit;
                hit.SetAttacker(greydwarf.GetComponent<Character>());
            }
            else
            {
                // Other types are parsed ignoring case; a name not in HitData.HitType throws
                // ArgumentException.
                hit.m_hitType = (HitData.HitType)Enum.Parse(typeof(HitData.HitType), type, true);
            }
            player.Damage(hit);
            Frames(1);
        }

        // Selects the piece on the hammer, looks down at the ground in front, builds it there with
        // the attack button, then looks up again and takes back what was in hand.
        private void Build(string piece)
        {
            Player player = Player;
            // The weapon in hand is kept so it can be equipped again at the end; with none,
            // everything is unequipped instead.
            ItemDrop.ItemData before = player.GetCurrentWeapon();
            Equip("hammer");
            // When the hammer's table lacks the piece, the command stops here with the hammer
            // still equipped and no frame passed.
            if (!pieceTable.SetSelected(piece))
            {
                output.WriteLine("no piece " + piece + " on the hammer");
                return;
            }
            // Moving the mouse 200 down tilts the view toward the ground in front, and two steps
            // let the view follow before the click.
            Input.MoveMouse(0f, -200f);
            Frames(2);
            // Pieces are counted before the click and after it, and an unchanged count is reported
            // as no place found.
            int built = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Length;
            Input.SetMouseButton(0, true);
            Frames(1);
            Input.SetMouseButton(0, false);
            if (Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Length == built) output.WriteLine("build: no place to build " + piece + " in view");
            // The view goes back by the same 200 upward.
            Input.MoveMouse(0f, 200f);
            Frames(1);
            if (before != null) player.EquipItem(before);
            else player.UnequipAllItems();
            Frames(1);
        }

        // ---------------------------------------------------------------- what is seen

        /// <summary>True when the renderer no longer draws the mesh the world gave it.</summary>
        public bool IsTrimmed(Renderer renderer)
        {
            // The result is false for a renderer never recorded, and true when the recorded mesh
            // and the current one differ, including when MeshOf now gives null.
            return givenMeshes.TryGetValue(renderer, out Mesh given) && MeshOf(renderer) != given;
        }

        private static Mesh MeshOf(Renderer renderer)
        {
            // A MeshFilter's mesh is used first, otherwise a SkinnedMeshRenderer's; any other
            // renderer yields null both when recorded and later, so it is never trimmed.
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (filter) return filter.sharedMesh;
            return renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : null;
        }

        private void RememberRenderers()
        {
            foreach (Renderer renderer in Object.Live<Renderer>())
            {
                // A renderer is recorded only if it is in the world's scene, not already recorded,
                // and lacks the DontSave hide flag.
                if (renderer.gameObject.scene == scene && !givenMeshes.ContainsKey(renderer) && (renderer.gameObject.hideFlags & HideFlags.DontSave) == 0)
                    givenMeshes[renderer] = MeshOf(renderer);
            }
        }

        /// <summary>World lines: the player, the game's crosshairs, the damage arrow, the map, built pieces' colliders.</summary>
        public void Print(StringBuilder text)
        {
            string F(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);
            string V(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
            Player player = Player;
            if (player)
            {
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                var state = new List<string>();
                // Steering and standing on a ship exclude each other, as do being in a dungeon and
                // being under a roof; the dungeon check is made first.
                if (player.GetControlledShip()) state.Add("steering " + player.GetControlledShip().name);
                else if (player.GetStandingOnShip()) state.Add("on board " + player.GetStandingOnShip().name);
                if (player.IsSwimming()) state.Add("swimming");
                if (player.IsCrouching()) state.Add("crouching");
                if (player.InPlaceMode()) state.Add("building");
                if (Character.InInterior(player.transform.position)) state.Add("in a dungeon");
                else if (player.InShelter()) state.Add("under a roof");
                // The draw percentage appears only while the bow is being drawn: a value of 0.5
                // prints "drawn 50.00%".
                text.AppendLine("player " + V(player.transform.position) + " looking " + V(player.GetLookDir())
                    + " holding " + (weapon != null ? weapon.m_dropPrefab.name : "nothing")
                    + (player.IsDrawingBow() ? " drawn " + F(player.GetAttackDrawPercentage() * 100f) + "%" : "")
                    + (state.Count > 0 ? ", " + string.Join(", ", state) : "")
                    + ", health " + F(player.m_health));
            }
            // Sorting by InstanceID gives the projectile lines a repeatable order.
            foreach (Projectile projectile in Object.FindObjectsByType<Projectile>(FindObjectsSortMode.InstanceID))
            {
                text.AppendLine("projectile " + projectile.name + " at " + V(projectile.transform.position) + " velocity " + V(projectile.GetVelocity()));
            }
            Hud hud = Hud.instance;
            if (hud)
            {
                // Both the normal and the bow crosshair get a line, either shown with a position
                // or hidden.
                foreach (Image crosshair in new[] { hud.m_crosshair, hud.m_crosshairBow })
                {
                    text.AppendLine("game " + crosshair.name + ": " + (crosshair.Shown ? "shown at (" + F(crosshair.rectTransform.position.x) + ", " + F(crosshair.rectTransform.position.y) + ")" : "hidden"));
                }
            }
            foreach (Transform item in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            {
                // The damage arrow is found by its object name among all transforms; its colour is
                // read from the material of the child DamageDirectionArrowHead's renderer and is
                // printed as r, g, b without alpha.
                if (item.name == "ImmersiveCameraEnhancedDamageDirectionArrow")
                {
                    Color colour = item.Find("DamageDirectionArrowHead").GetComponent<Renderer>().sharedMaterial.color;
                    text.AppendLine("damage arrow at " + V(item.position) + " pointing " + V(item.up)
                        + " colour " + V(new Vector3(colour.r, colour.g, colour.b)));
                }
            }
            Minimap minimap = Minimap.instance;
            if (minimap)
            {
                // m_pins is private, so it is read by reflection with the Fields flags.
                var pins = (List<Minimap.PinData>)typeof(Minimap).GetField("m_pins", Fields).GetValue(minimap);
                // Pins are joined with "; ", and a checked pin gets " checked" added.
                text.AppendLine("map " + (Minimap.IsOpen() ? "large (open)" : "small") + ", pins: "
                    + string.Join("; ", pins.Select(pin => pin.m_type + " " + pin.m_name + " at " + V(pin.m_pos) + (pin.m_checked ? " checked" : ""))));
            }
            PrintColliders(text, V);
        }

        // Each built piece's colliders against those of the piece as the world made it; pieces of
        // one kind with the same change share a line.
        private void PrintColliders(StringBuilder text, Func<Vector3, string> V)
        {
            // Changes are gathered first and grouped afterwards by their full text, so identical
            // changes on several pieces of one kind print once; pieces of different kinds never
            // merge, because the text starts with the prefab name.
            var changes = new List<(string Change, Vector3 Position)>();
            foreach (Piece piece in Object.FindObjectsByType<Piece>(FindObjectsSortMode.InstanceID))
            {
                // The prefab name is the key into templates; pieces not placed by a player, and
                // pieces whose prefab has no template, are skipped.
                string prefab = ZNetView.GetPrefabName(piece.name);
                // The hammer's placement ghost is not built.
                if (!piece.IsPlacedByPlayer() || !templates.TryGetValue(prefab, out GameObject template)) continue;
                Dictionary<string, string> given = Colliders(template), now = Colliders(piece.gameObject);
                // Keys from both sides are taken and sorted ordinally, so a collider added or
                // removed shows as none on one side, e.g. "woodwall /BoxCollider: center (0.00,
                // 1.00, 0.00) size (2.00, 2.00, 0.20) -> none".
                foreach (string key in given.Keys.Union(now.Keys).OrderBy(k => k, StringComparer.Ordinal))
                {
                    given.TryGetValue(key, out string before);
                    now.TryGetValue(key, out string after);
                    if (before != after) changes.Add((prefab + " " + key + ": " + (before ?? "none") + " -> " + (after ?? "none"), piece.transform.position));
                }
            }
            foreach (IGrouping<string, (string Change, Vector3 Position)> group in changes.GroupBy(c => c.Change))
            {
                // One piece prints its position and more than one prints a count: the same change
                // on all thirteen woodwalls from BuildHouse would print "(13 pieces)".
                text.AppendLine("collider " + group.Key + (group.Count() == 1 ? " at " + V(group.First().Position) : " (" + group.Count() + " pieces)"));
            }
        }

        private static Dictionary<string, string> Colliders(GameObject root)
        {
            var result = new Dictionary<string, string>();
            // Inactive children count too, which is needed because templates are inactive.
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                // Cutting off the root's own path leaves the part below it, so template and
                // instance compare even though their root names differ: a collider on the root
                // gives "/BoxCollider" and one on the child door gives "door/BoxCollider". A
                // second collider of one type on one object gets a trailing +, a third ++.
                string key = Printer.Path(collider.transform).Substring(Printer.Path(root.transform).Length).TrimStart('/') + "/" + collider.GetType().Name;
                while (result.ContainsKey(key)) key += "+";
                string F(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);
                string V(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
                // Shape text depends on the collider type; a mesh collider is described by its
                // mesh's name, vertex count and bounds size, and any other type gives an empty
                // shape.
                string shape = collider switch
                {
                    BoxCollider box => "center " + V(box.center) + " size " + V(box.size),
                    SphereCollider sphere => "center " + V(sphere.center) + " radius " + F(sphere.radius),
                    CapsuleCollider capsule => "center " + V(capsule.center) + " radius " + F(capsule.radius) + " height " + F(capsule.height),
                    MeshCollider mesh => (mesh.convex ? "convex " : "") + "mesh " + (mesh.sharedMesh ? mesh.sharedMesh.name + " " + mesh.sharedMesh.vertexCount + " vertices size " + V(mesh.sharedMesh.bounds.size) : "none"),
                    _ => ""
                };
                // Disabled and trigger colliders are marked, so toggling either one counts as a
                // change.
                result[key] = shape + (collider.enabled ? "" : " disabled") + (collider.isTrigger ? " trigger" : "");
            }
            return result;
        }

        public void Dispose()
        {
            // Unloads only while the scene is still loaded.
            if (scene.isLoaded) SceneManager.UnloadScene(scene);
        }

        // ---------------------------------------------------------------- helpers

        private GameObject Template(string name)
        {
            // Registers the object under its name, replacing any earlier entry of that name; it
            // starts inactive, like a prefab.
            GameObject template = Inactive(name, null);
            templates[name] = template;
            return template;
        }

        // A Hammer piece's inactive root: its "new" look first, then the root's colliders.
        private static GameObject Bare(string name, Action<GameObject> rootColliders, Action<GameObject> look)
        {
            // The look goes on the child "new" before the root colliders are added; GamePiece
            // hands that child to WearNTear, so every piece root must have it.
            GameObject root = Inactive(name, null);
            look(Child("new", root, Vector3.zero));
            rootColliders?.Invoke(root);
            return root;
        }

        // The game's part of a Hammer piece: Piece, WearNTear with its "new" look, ZNetView, and Door on the door.
        private static void GamePiece(GameObject root)
        {
            // Piece names take the form $piece_ plus the root name, e.g. $piece_woodwall; only
            // wood_door gets a Door, which the door command looks for.
            root.AddComponent<Piece>().m_name = "$piece_" + root.name;
            root.AddComponent<WearNTear>().m_new = root.transform.Find("new").gameObject;
            root.AddComponent<ZNetView>();
            if (root.name == "wood_door") root.AddComponent<Door>();
        }

        // A piece as the player built it.
        private GameObject Built(string name, Vector3 position, float yaw)
        {
            // Instantiating an inactive template gives an inactive copy, so it is placed and
            // turned about y before it is activated.
            GameObject built = Object.Instantiate(templates[name], position, Quaternion.Euler(0f, yaw, 0f));
            built.SetActive(true);
            built.GetComponent<Piece>().SetCreator(1L);
            return built;
        }

        private GameObject Item(string name, string displayName, ItemDrop.ItemData.ItemType type, Mesh mesh)
        {
            GameObject item = Template(name);
            ItemDrop drop = item.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = displayName;
            drop.m_itemData.m_shared.m_itemType = type;
            // The look sits on the child "attach" with one material named after the item in lower
            // case: Hammer gives hammer.
            Visual(Child("attach", item, Vector3.zero), mesh, name.ToLowerInvariant());
            return item;
        }

        private static ItemDrop.ItemData.SharedData Shared(GameObject item)
        {
            return item.GetComponent<ItemDrop>().m_itemData.m_shared;
        }

        private static GameObject Inactive(string name, GameObject parent)
        {
            var item = new GameObject(name);
            item.SetActive(false);
            // With no parent it stays a scene root; a parent is set without keeping the world
            // position.
            if (parent) item.transform.SetParent(parent.transform, false);
            return item;
        }

        private static GameObject Root(string name, Vector3 position, Quaternion rotation)
        {
            var item = new GameObject(name);
            item.transform.SetPositionAndRotation(position, rotation);
            return item;
        }

        private static GameObject Child(string name, GameObject parent, Vector3 localPosition, Quaternion? localRotation = null)
        {
            var item = new GameObject(name);
            // The child is parented first without keeping its world pose, then given its local
            // position and rotation; no rotation given means identity.
            item.transform.SetParent(parent.transform, false);
            item.transform.localPosition = localPosition;
            item.transform.localRotation = localRotation ?? Quaternion.identity;
            return item;
        }

        private static GameObject Panel(string name, GameObject parent, Vector2 position, Vector2 size)
        {
            var panel = new GameObject(name, typeof(RectTransform));
            RectTransform rect = panel.GetComponent<RectTransform>();
            // Size and position are set after parenting, and the default centre anchors make
            // anchoredPosition an offset from the parent's centre.
            rect.SetParent(parent.transform, false);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return panel;
        }

        // A solid box with its collider and its look.
        private static GameObject Solid(string name, GameObject parent, Vector3 center, Vector3 size, string material)
        {
            // The given centre becomes the object's position, local under a parent, and both
            // collider and mesh are centred on it: size (2, 0.2, 0.3) gives a mesh from (-1, -0.1,
            // -0.15) to (1, 0.1, 0.15).
            GameObject solid = parent ? Child(name, parent, center) : Root(name, center, Quaternion.identity);
            solid.AddComponent<BoxCollider>().size = size;
            Visual(solid, Box(name, size * -0.5f, size * 0.5f), material);
            return solid;
        }

        private static MeshRenderer Visual(GameObject target, Mesh mesh, params string[] materials)
        {
            target.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = target.AddComponent<MeshRenderer>();
            // There is one material per name, in submesh order, each a fresh instance.
            renderer.sharedMaterials = materials.Select(Mat).ToArray();
            return renderer;
        }

        private static Material Mat(string name)
        {
            // Every call makes a new material on Custom/Lit with the given name, so no two
            // renderers share one.
            return new Material(Shader.Find("Custom/Lit")) { name = name };
        }

        private static Sprite Icon(string name)
        {
            // A blank 32 by 32 texture with a centred pivot; only the name tells icons apart.
            Sprite sprite = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        /// <summary>
        /// Twelve triangles, two per face, over corners numbered by the bit rule above Boxes; the
        /// first pair, 0 4 6 and 0 6 2, uses the four corners with bit 1 clear, which is the face
        /// at min.x.
        /// </summary>
        private static readonly int[] BoxTriangles = { 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6 };

        // Box i's corner v is (v&1 ? max.x : min.x, v&2 ? max.y : min.y, v&4 ? max.z : min.z).
        private static Mesh Boxes(string name, params (Vector3 min, Vector3 max)[] boxes)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach ((Vector3 min, Vector3 max) in boxes)
            {
                // Each box adds 8 vertices, and its triangle indices are offset by the vertex
                // count before it, so the second box's corner 0 is vertex 8.
                int first = vertices.Count;
                for (int v = 0; v < 8; v++)
                    vertices.Add(new Vector3((v & 1) != 0 ? max.x : min.x, (v & 2) != 0 ? max.y : min.y, (v & 4) != 0 ? max.z : min.z));
                triangles.AddRange(BoxTriangles.Select(i => i + first));
            }
            var mesh = new Mesh { name = name };
            mesh.vertices = vertices.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh Box(string name, Vector3 min, Vector3 max)
        {
            return Boxes(name, (min, max));
        }

        // An upright n-sided prism of radius r from y0 to y1, closed at both ends.
        public static Mesh Prism(string name, int n, float r, float y0, float y1)
        {
            var vertices = new Vector3[2 * n];
            var triangles = new List<int>();
            for (int i = 0; i < n; i++)
            {
                // Vertex i lies on the bottom ring and vertex n + i straight above it; angle 0 is
                // at (r, y0, 0).
                float angle = 2f * Mathf.PI * i / n;
                vertices[i] = new Vector3(r * Mathf.Cos(angle), y0, r * Mathf.Sin(angle));
                vertices[n + i] = new Vector3(r * Mathf.Cos(angle), y1, r * Mathf.Sin(angle));
                int j = (i + 1) % n;
                // j wraps to 0 after the last side, and each side is two triangles over i, n + i,
                // n + j and j.
                triangles.AddRange(new[] { i, n + i, n + j, i, n + j, j });
            }
            // Both caps are fans from vertex 0 and vertex n, with n - 2 triangles each and the top
            // wound the other way; for n = 8 that makes 16 side and 12 cap triangles on 16
            // vertices.
            for (int i = 1; i < n - 1; i++) triangles.AddRange(new[] { 0, i, i + 1, n, n + i + 1, n + i });
            var mesh = new Mesh { name = name };
            mesh.vertices = vertices;
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    /// <summary>
    /// Extension used by World to give a BoxCollider its centre and size in one call.
    /// </summary>
    internal static class ColliderSetup
    {
        /// <summary>
        /// Returns the same box so the call can be chained, as with .isTrigger = true on the
        /// portals.
        /// </summary>
        internal static BoxCollider Set(this BoxCollider box, Vector3 center, Vector3 size)
        {
            box.center = center;
            box.size = size;
            return box;
        }
    }
}
