/*
 * Drives the first-person camera through a scripted world and checks the results. Most tests send
 * input through Run commands (scrolls, frames, keys, mouse, settings). They then read back the
 * camera transform, renderer flags, per-slot property blocks and private fields by reflection. The
 * rest build their own colliders, cameras, renderers or a skinned mesh and call
 * FirstPersonScrollGate, FirstPersonWorldCollision, FirstPersonMotionBlurGuard,
 * CameraEnvironmentCull and FirstPersonBodyMesh directly, with a finally block that resets the
 * helper and destroys the objects so no state reaches the next test. Three shared helpers read the
 * camera distance, find player renderers and tell whether a slot's _CamCull is zeroed.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.PostProcessing;
using Object = UnityEngine.Object;
using Xunit;

namespace CameraCull.Tests
{
    public class FirstPersonCameraTests : TestWorld
    {
        /// <summary>
        /// Property id looked up once; Culled reads _CamCull through it.
        /// </summary>
        private static readonly int CamCull = Shader.PropertyToID("_CamCull");
        /// <summary>
        /// Private instance fields, used for GameCamera.m_distance and Player.m_dodgeDir.
        /// </summary>
        private static readonly BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Private camera distance read by reflection: after an exit scroll is swallowed it still
        /// reads 0, and after leaving first person it reads 2.5.
        /// </summary>
        private static float Distance => (float)typeof(GameCamera).GetField("m_distance", Fields).GetValue(GameCamera.instance);

        /// <summary>
        /// Includes inactive children; First throws if no renderer has the name.
        /// </summary>
        private Renderer PlayerRenderer(string name) => World.Player.GetComponentsInChildren<Renderer>(true).First(r => r.name == name);

        /// <summary>
        /// A slot counts as culled only when it carries a block whose _CamCull is exactly 0.
        /// </summary>
        private static bool Culled(Renderer renderer, int slot = 0)
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block, slot);
            // The isEmpty check matters because an unset float reads back as 0, so a slot with no
            // block would otherwise look culled.
            return !block.isEmpty && block.GetFloat(CamCull) == 0f;
        }

        // The first notch eases the camera from 4 m to 2 m; the second reaches the 0.5 m minimum.
        private void EnterFirstPerson() => Run("scroll 1", "frames 60", "scroll 1", "frames 10");

        /// <summary>
        /// The body mesh is captured before entering so the test can later confirm that the same
        /// instance comes back. Blur and the beech's cull state are sampled inside a pre-render
        /// callback, because after the frame both must be restored.
        /// </summary>
        [Fact]
        public void ScrollingIn_EntersFirstPersonAtTheEye_RendersHeadlessWithoutBlur_AndTwoScrollsOutReturn()
        {
            Run("equip sword");
            SkinnedMeshRenderer body = (SkinnedMeshRenderer)PlayerRenderer("body");
            Mesh given = body.sharedMesh;
            EnterFirstPerson();
            Camera camera = World.Camera;
            MotionBlurModel blur = camera.GetComponent<PostProcessingBehaviour>().profile.motionBlur;
            Renderer beech = Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).First(r => r.name == "beech_lod0");
            bool blurDuring = true, beechCulledDuring = false;
            Camera.CameraCallback look = c => { blurDuring = blur.enabled; beechCulledDuring = Culled(beech); };
            Camera.onPreRender += look;
            // The finally block unhooks the static callback even if the frame throws, so it cannot
            // fire during later tests.
            try { Run("frames 1"); }
            finally { Camera.onPreRender -= look; }

            Assert.Equal(0f, Vector3.Distance(World.Player.m_eye.position, camera.transform.position), 3);
            // First person sets near clip to 0.05; after the exit it must rise back above 0.4.
            Assert.Equal(0.05f, camera.nearClipPlane, 3);
            Assert.EndsWith("(First Person Body)", body.sharedMesh.name);
            Assert.False(body.forceRenderingOff || PlayerRenderer("attach(Clone)").forceRenderingOff);
            Assert.False(blurDuring);
            Assert.True(beechCulledDuring);
            Assert.True(blur.enabled);
            Assert.False(Culled(beech));

            // The two-scroll rule is on here, so the first outward tick is swallowed and the
            // distance stays 0; only the second returns the camera to 2.5.
            Run("scroll -1", "frames 5");
            Assert.Equal(0f, Distance);
            Run("scroll -1", "frames 5");
            Assert.Equal(2.5f, Distance, 2);
            Assert.Same(given, body.sharedMesh);
            Assert.True(camera.nearClipPlane > 0.4f);
        }

        /// <summary>
        /// An outward, inward, outward sequence stays in first person, and with the rule off a
        /// single outward scroll exits.
        /// </summary>
        [Fact]
        public void OneScrollOutLeaves_WhenTwoAreNotRequired_AndAnInwardScrollCancelsAPendingExit()
        {
            EnterFirstPerson();
            // The first -1 is swallowed, the +1 cancels the pending exit, and the last -1 is
            // swallowed afresh, so the distance is still 0.
            Run("scroll -1", "frames 5", "scroll 1", "frames 5", "scroll -1", "frames 5");
            Assert.Equal(0f, Distance);
            Run("set Camera RequireTwoScrollsToExitFirstPerson false", "scroll -1", "frames 5");
            Assert.Equal(2.5f, Distance, 2);
        }

        /// <summary>
        /// Checks that the body and held-item renderers follow their settings, and that held items
        /// hide while button 3 is held past a high zoom.
        /// </summary>
        [Fact]
        public void PlayerRenderers_FollowTheBodyAndHeldItemSettings_AndHeldItemsHideAboveFiveTimesZoom()
        {
            Run("equip sword");
            EnterFirstPerson();
            Renderer body = PlayerRenderer("body"), sword = PlayerRenderer("attach(Clone)");
            // Two frames let each setting take effect before the flags are read.
            Run("set Camera ShowFirstPersonBody false", "frames 2");
            Assert.True(body.forceRenderingOff);
            Assert.False(sword.forceRenderingOff);
            Run("set Camera ShowFirstPersonWeaponsAndTools false", "frames 2");
            Assert.True(sword.forceRenderingOff);
            Run("set Camera ShowFirstPersonWeaponsAndTools true", "set Camera ShowFirstPersonBody true", "frames 2", "button down 3", "frames 10");
            Assert.False(sword.forceRenderingOff);
            // Seven inward scrolls with button 3 held pass the zoom level that hides the sword
            // while leaving the body shown; releasing the button shows the sword again.
            Run("scroll 1", "scroll 1", "scroll 1", "scroll 1", "scroll 1", "scroll 1", "scroll 1", "frames 30");
            Assert.True(sword.forceRenderingOff);
            Assert.False(body.forceRenderingOff);
            Run("button up 3", "frames 30");
            Assert.False(sword.forceRenderingOff);
        }

        [Fact]
        public void TheView_Crouches_Sways_AndKeepsTheLensOutOfALowBeam()
        {
            // Bodycam steps are turned off so the crouch height is checked without step bob added.
            Run("set Camera EnableFirstPersonCameraAnimations true", "set Camera EnableFirstPersonBodycamSteps false");
            EnterFirstPerson();
            Transform camera = World.Camera.transform, eye = World.Player.m_eye;
            Run("key down LeftControl", "key up LeftControl", "frames 30");
            // Expected crouched height is 1.6 − 0.54 = 1.06.
            Assert.Equal(1.6f - 0.3f * 1.8f, camera.position.y, 2);
            Run("key down LeftControl", "key up LeftControl", "frames 30", "key down W", "frames 20");
            // Measures the x and z parts of the camera's rotation relative to the eye, so yaw is
            // ignored and only pitch or roll sway counts.
            float Tilt() { Quaternion d = Quaternion.Inverse(eye.rotation) * camera.rotation; return Mathf.Abs(d.x) + Mathf.Abs(d.z); }
            Assert.True(Tilt() > 0.0005f);
            Run("key up W", "set Camera EnableFirstPersonCameraSway false", "frames 40");
            // With sway off, the residual tilt must fall ten times below the walking threshold.
            Assert.True(Tilt() < 0.00005f);


            // Under the beam (underside at 1.6) the lens (radius 0.109 at near 0.05, FOV 80) stops 0.01 short.
            Run("walk 0 20");
            // The expected height is 1.6 − 0.109 − 0.01 = 1.481.
            Assert.Equal(1.6f - 0.109f - 0.01f, camera.position.y, 2);
        }

        /// <summary>
        /// Checks the bodycam: vertical bob while walking with steps on, no offset with steps off,
        /// a bounded roll once sway is off, and a crouch drop.
        /// </summary>
        [Fact]
        public void Bodycam_FollowsTheWalkingHeadsBobWithFootsteps_ItsRollWithoutSway_AndItsCrouch()
        {
            EnterFirstPerson();
            Transform camera = World.Camera.transform, eye = World.Player.m_eye;
            // The camera's height over the eye, lowest and highest over a second of walking, and the most roll.
            (float Low, float High, float Roll) Walk()
            {
                // The start values lie beyond any real offset, so the first frame sets both low
                // and high.
                float low = 9f, high = -9f, roll = 0f;
                Run("key down W");
                for (int i = 0; i < 60; i++)
                {
                    Run("frames 1");
                    low = Mathf.Min(low, camera.position.y - eye.position.y);
                    high = Mathf.Max(high, camera.position.y - eye.position.y);
                    // DeltaAngle maps eulerAngles.z from 0–360 into −180–180, so a small leftward
                    // roll counts as small rather than near 360.
                    roll = Mathf.Max(roll, Mathf.Abs(Mathf.DeltaAngle(0f, (Quaternion.Inverse(eye.rotation) * camera.rotation).eulerAngles.z)));
                }
                Run("key up W", "frames 5");
                return (low, high, roll);
            }

            var steps = Walk();
            // With steps on, the bob must span 0.025 to 0.035 m over 60 frames.
            Assert.InRange(steps.High - steps.Low, 0.025f, 0.035f);
            Run("set Camera EnableFirstPersonBodycamSteps false");
            var steady = Walk();
            Assert.Equal(0f, steady.Low, 3);
            Assert.Equal(0f, steady.High, 3);
            Run("set Camera EnableFirstPersonCameraSway false");
            // With both steps and sway off, the remaining roll peaks at about 2 degrees.
            Assert.InRange(Walk().Roll, 1.9f, 2.01f);

            Run("set Camera EnableFirstPersonBodycamSteps true", "key down LeftControl", "key up LeftControl", "frames 30");
            // With steps back on, crouching sets the camera 0.5 below the eye.
            Assert.Equal(eye.position.y - 0.5f, camera.position.y, 2);
        }

        /// <summary>
        /// Checks that free look turns only the view and stops at its limits, and that the view
        /// eases back after release. It also checks that a dodge in first person takes the move
        /// direction instead of the passed one.
        /// </summary>
        [Fact]
        public void FreeLook_TurnsOnlyTheViewToItsLimits_EasesBack_AndAFirstPersonDodgeFollowsTheMoveDirection()
        {
            EnterFirstPerson();
            Player player = World.Player;
            Transform camera = World.Camera.transform;
            // The oversized mouse delta drives yaw to its limit, which the next line expects at
            // 120°.
            Run("key down LeftAlt", "mouse 3000 0");
            Assert.Equal(0f, Vector3.Distance(Quaternion.Euler(0f, 120f, 0f) * Vector3.forward, camera.forward), 3);
            Run("mouse 0 -3000");
            // Pitch stops at straight down, and the eye's forward stays unchanged, so only the
            // view turned.
            Assert.Equal(-1f, camera.forward.y, 3);
            Assert.Equal(Vector3.forward, player.m_eye.forward);
            Run("key up LeftAlt", "frames 5");
            float easing = Quaternion.Angle(camera.rotation, player.m_eye.rotation);
            // Five frames after release the view is partway back, between 1 and 100 degrees off
            // the eye; after 60 more frames it is within 0.01.
            Assert.InRange(easing, 1f, 100f);
            Run("frames 60");
            Assert.True(Quaternion.Angle(camera.rotation, player.m_eye.rotation) < 0.01f);

            FieldInfo dodgeDir = typeof(Player).GetField("m_dodgeDir", Fields);
            Run("key down W", "frames 5");
            player.Dodge(Vector3.right);
            // In first person, a dodge passed Vector3.right is stored as the forward move
            // direction.
            Assert.Equal(Vector3.forward, (Vector3)dodgeDir.GetValue(player));
            // Two outward scrolls leave first person, after which the dodge keeps the direction it
            // was given.
            Run("key up W", "scroll -1", "scroll -1", "frames 40", "key down W", "frames 5");
            player.Dodge(Vector3.right);
            Assert.Equal(Vector3.right, (Vector3)dodgeDir.GetValue(player));
        }

        [Fact]
        public void ScrollGate_SwallowsTheFirstOutwardTickOnlyInFirstPersonWithTheRuleOn()
        {
            var gate = new FirstPersonScrollGate();
            Assert.Equal(-0.1f, gate.Filter(-0.1f, false, true));
            Assert.Equal(-0.1f, gate.Filter(-0.1f, true, false));
            Assert.Equal(0f, gate.Filter(-0.1f, true, true));
            // An inward tick as small as 0.0005 passes through without cancelling the pending
            // exit, so the next outward tick passes.
            Assert.Equal(0.0005f, gate.Filter(0.0005f, true, true));
            // Once an outward tick has passed, the gate is armed again, so the next one is
            // swallowed.
            Assert.Equal(-0.1f, gate.Filter(-0.1f, true, true));
            // An inward tick disarms it again.
            Assert.Equal(0f, gate.Filter(-0.1f, true, true));
            Assert.Equal(0.1f, gate.Filter(0.1f, true, true));
            // Without the 0.1 inward tick this would be the second outward tick and would pass.
            Assert.Equal(0f, gate.Filter(-0.1f, true, true));
        }

        [Fact]
        public void Lens_RadiusCoversTheNearPlane_AndNearClipKeepsOnlyAStricterGameValue()
        {
            // 0.0872 matches the distance from the eye to a near-plane corner (about 0.077 for
            // near 0.05, FOV 60, aspect 1.778) plus 0.01. The same sum gives the 0.109 used for
            // FOV 80.
            Assert.Equal(0.0872f, FirstPersonWorldCollision.LensRadius(0.05f, 60f, 1.778f), 3);
            // The wide and tiny cases expect the exact values 0.25 and 0.035, which fit a result
            // held between those two.
            Assert.Equal(0.25f, FirstPersonWorldCollision.LensRadius(0.1f, 150f, 1.778f));
            Assert.Equal(0.035f, FirstPersonWorldCollision.LensRadius(0.001f, 1f, 0.2f));
            // A game near clip above 0.05 or NaN yields 0.05; a smaller one, such as 0.01, is
            // kept.
            Assert.Equal(0.05f, FirstPersonEquipmentPolicy.StableNearClip(0.3f));
            Assert.Equal(0.01f, FirstPersonEquipmentPolicy.StableNearClip(0.01f));
            Assert.Equal(0.05f, FirstPersonEquipmentPolicy.StableNearClip(float.NaN));
        }

        /// <summary>
        /// The wall spans z 1.9 to 2.1. The block spans z 6 to 14 and encloses the path's x and y.
        /// Both sit at x 1000, away from the scene.
        /// </summary>
        [Fact]
        public void WorldCollision_StopsShortOfSolids_PushesOut_AndFallsBackToTheLastClearSpot()
        {
            var wall = new GameObject("fp wall");
            wall.transform.position = new Vector3(1000f, 1f, 2f);
            BoxCollider wallBox = wall.AddComponent<BoxCollider>();
            wallBox.size = new Vector3(2f, 2f, 0.2f);
            var block = new GameObject("fp block");
            block.transform.position = new Vector3(1000f, 1f, 10f);
            block.AddComponent<BoxCollider>().size = new Vector3(8f, 8f, 8f);
            var lens = new FirstPersonWorldCollision();
            Vector3 At(float z) => new Vector3(1000f, 1f, z);
            try
            {
                // A sphere of radius 0.1 moving toward z 3 touches the wall at 1.8 and stops 0.01
                // short, at 1.79.
                Assert.Equal(1.79f, lens.Resolve(At(0f), At(3f), 0.1f, null).z, 3);
                // The same inputs in the same frame give the cached answer until invalidated.
                Assert.Equal(1.79f, lens.Resolve(At(0f), At(3f), 0.1f, c => c == wallBox).z, 3);
                lens.Invalidate();
                // After Invalidate, the filter that ignores the wall box is honoured and the full
                // move to 3 is returned.
                Assert.Equal(3f, lens.Resolve(At(0f), At(3f), 0.1f, c => c == wallBox).z, 3);
                // Starting at 1.85, the sphere already overlaps the wall face at 1.9, so it is
                // pushed back out to 1.79.
                Assert.Equal(1.79f, lens.Resolve(At(1.85f), At(1.5f), 0.1f, null).z, 3);
                wallBox.isTrigger = true;
                // A trigger collider does not block.
                Assert.Equal(3f, lens.Resolve(At(0.5f), At(3f), 0.1f, null).z, 3);

                // Inside the block, 1.7 deep, nothing clears; the last clear spot lies within 2 m.
                Assert.Equal(5.7f, lens.Resolve(At(5f), At(5.7f), 0.1f, null).z, 3);
                // 7.6 lies inside the block and 7.6 − 5.7 = 1.9, within the 2 m reach, so the
                // stored 5.7 is returned.
                Assert.Equal(5.7f, lens.Resolve(At(7.6f), At(7.8f), 0.1f, null).z, 3);
                lens.Reset();
                // Reset forgets both the last clear spot and the cached answer for these same
                // inputs, so the start point 7.6 comes back.
                Assert.Equal(7.6f, lens.Resolve(At(7.6f), At(7.8f), 0.1f, null).z, 3);
            }
            finally
            {
                // Resetting in finally keeps the stored spot and cache from carrying over.
                lens.Reset();
                Object.DestroyImmediate(wall);
                Object.DestroyImmediate(block);
            }
        }

        /// <summary>
        /// Checks that the guard turns blur off for a render, restores it only for the matching
        /// camera, and restores only a change it made itself.
        /// </summary>
        [Fact]
        public void MotionBlurGuard_TurnsBlurOffForOneRender_RestoresItsOwnChangeOnly()
        {
            var cameraObject = new GameObject("fp blur camera");
            Camera camera = cameraObject.AddComponent<Camera>();
            var other = new GameObject("fp other camera").AddComponent<Camera>();
            var guard = new FirstPersonMotionBlurGuard();
            try
            {
                // Found only on a later look-up once the behaviour exists.
                guard.BeginRender(camera, true);
                PostProcessingBehaviour post = cameraObject.AddComponent<PostProcessingBehaviour>();
                PostProcessingProfile first = post.profile = new PostProcessingProfile { motionBlur = { enabled = true } };
                guard.BeginRender(camera, true);
                // Blur stays on here, since the behaviour was not found on this look-up.
                Assert.True(first.motionBlur.enabled);
                guard.Reset();

                guard.BeginRender(camera, true);
                // A second BeginRender during the same render must not take the already-disabled
                // blur as the value to restore.
                guard.BeginRender(camera, true);
                Assert.False(first.motionBlur.enabled);
                Assert.True(guard.Suppressed);
                // Ending a different camera's render leaves the suppression in place.
                guard.EndRender(other);
                Assert.False(first.motionBlur.enabled);
                guard.EndRender(camera);
                Assert.True(first.motionBlur.enabled);

                // A new profile in the middle of a render gets the old one back first.
                guard.BeginRender(camera, true);
                PostProcessingProfile second = post.profile = new PostProcessingProfile();
                guard.BeginRender(camera, true);
                // Swapping the profile mid-render restores the first profile and leaves nothing
                // suppressed.
                Assert.True(first.motionBlur.enabled);
                Assert.False(guard.Suppressed);
                guard.EndRender(camera);
                // The second profile's blur was never on, so ending the render leaves it off
                // rather than copying the first's value.
                Assert.False(second.motionBlur.enabled);
                post.profile = first;
                guard.BeginRender(camera, true);
                // A BeginRender with false gives back the blur that the previous call took away.
                guard.BeginRender(camera, false);
                Assert.True(first.motionBlur.enabled);
            }
            finally
            {
                Object.DestroyImmediate(cameraObject);
                Object.DestroyImmediate(other.gameObject);
            }
        }

        [Fact]
        public void EnvironmentCull_ZeroesCamCullPerSlotForOneCamera_KeepingAndRestoringOtherValues()
        {
            Shader fading = Shader.Find("Test/Fading");
            // Adds _CamCull to the fading test shader so that only its slots are candidates; the
            // plain shader's slot is left alone.
            fading.Properties.Add(CamCull);
            int tint = Shader.PropertyToID("_Tint");
            var camera = new GameObject("fp cull camera").AddComponent<Camera>();
            var other = new GameObject("fp cull other").AddComponent<Camera>();
            var rock = new GameObject("fp rock").AddComponent<MeshRenderer>();
            rock.sharedMaterials = new[] { new Material(fading), new Material(Shader.Find("Test/Plain")) };
            var off = new GameObject("fp off rock").AddComponent<MeshRenderer>();
            off.sharedMaterials = new[] { new Material(fading) };
            off.enabled = false;
            var wide = new MaterialPropertyBlock();
            wide.SetFloat(tint, 2f);
            // A renderer-wide tint block checks that culling keeps values it did not set.
            rock.SetPropertyBlock(wide);
            var cull = new CameraEnvironmentCull();
            var read = new MaterialPropertyBlock();
            try
            {
                // The duplicate rock and the disabled renderer check that repeats are tolerated
                // and that disabled renderers are skipped.
                cull.Begin(camera, new Renderer[] { rock, rock, off });
                rock.GetPropertyBlock(read, 0);
                Assert.Equal(2f, read.GetFloat(tint));
                Assert.True(Culled(rock));
                Assert.False(Culled(rock, 1) || Culled(off));
                // End for a different camera leaves the cull in place.
                cull.End(other);
                Assert.True(Culled(rock));
                cull.End(camera);
                rock.GetPropertyBlock(read, 0);
                // After End, slot 0 has no block again, so the tint lives on only in the
                // renderer-wide block.
                Assert.True(read.isEmpty);

                var own = new MaterialPropertyBlock();
                own.SetFloat(CamCull, 1f);
                rock.SetPropertyBlock(own, 0);
                // A slot's own _CamCull of 1 is overridden with 0 while culling.
                cull.Begin(camera, new Renderer[] { rock });
                Assert.True(Culled(rock));
                // Beginning for another camera ends the first cull and restores the slot's own
                // value of 1.
                cull.Begin(other, new Renderer[0]);
                rock.GetPropertyBlock(read, 0);
                Assert.Equal(1f, read.GetFloat(CamCull));
            }
            finally
            {
                cull.End(null);
                foreach (Component item in new Component[] { camera, other, rock, off }) Object.DestroyImmediate(item.gameObject);
            }
        }

        /// <summary>
        /// Checks that the body mesh drops triangles weighted to the head bone, caps the open neck
        /// with upward-facing triangles, and restores the given mesh. It also checks that nothing
        /// changes when no bone name matches.
        /// </summary>
        [Fact]
        public void BodyMesh_DropsHeadWeightedTriangles_CapsTheNeckFacingUp_AndPutsTheMeshBack()
        {
            // A square column: rings at y 0 and 1 skinned to the spine, the ring at 1.8 to the head.
            var root = new GameObject("fp body");
            Transform spine = new GameObject("Spine").transform, head = new GameObject("Rig:Head").transform;
            spine.SetParent(root.transform, false);
            head.SetParent(spine, false);
            var corners = new[] { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f) };
            // Twelve vertices: indices 0–3 at y 0, 4–7 at y 1, and 8–11 at y 1.8.
            var vertices = new[] { 0f, 1f, 1.8f }.SelectMany(y => corners.Select(c => new Vector3(c.x * 0.2f, y, c.y * 0.1f))).ToArray();
            // Two bands of four quads, 16 triangles in all; the upper band joins ring 4–7 to ring
            // 8–11.
            var triangles = Enumerable.Range(0, 2).SelectMany(ring => Enumerable.Range(0, 4).SelectMany(i =>
            {
                int a = ring * 4 + i, b = ring * 4 + (i + 1) % 4;
                return new[] { a, b + 4, b, a, a + 4, b + 4 };
            })).ToArray();
            var mesh = new Mesh { name = "column", vertices = vertices, triangles = triangles };
            // Only the y 1.8 ring is weighted to bone 1, the head.
            mesh.boneWeights = vertices.Select(v => new BoneWeight { boneIndex0 = v.y > 1.5f ? 1 : 0, weight0 = 1f }).ToArray();
            SkinnedMeshRenderer skin = root.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
            skin.bones = new[] { spine, head };
            var body = new FirstPersonBodyMesh();
            try
            {
                Assert.True(body.Refresh(skin, true));
                Assert.True(body.Visible);
                int[] kept = skin.sharedMesh.GetTriangles(0);
                // The 8 lower-band triangles survive, plus 2 cap triangles closing the four-vertex
                // ring at y 1; no index from the head ring remains.
                Assert.Equal(8 * 3 + 2 * 3, kept.Length);
                Assert.DoesNotContain(kept, i => i >= 8);
                for (int t = 24; t < kept.Length; t += 3)
                {
                    Vector3 normal = Vector3.Cross(vertices[kept[t + 1]] - vertices[kept[t]], vertices[kept[t + 2]] - vertices[kept[t]]);
                    // Each cap triangle's normal points up.
                    Assert.True(normal.y > 0f);
                }
                Assert.True(body.Refresh(skin, false));
                // Passing false restores the exact mesh instance that was given.
                Assert.Same(mesh, skin.sharedMesh);

                // With the head bone renamed to NeckTwist, no bone matches, and Refresh returns
                // false without replacing the mesh.
                head.name = "NeckTwist";
                var unmatched = new FirstPersonBodyMesh();
                Assert.False(unmatched.Refresh(skin, true));
                Assert.Same(mesh, skin.sharedMesh);
            }
            finally
            {
                body.Reset();
                Object.DestroyImmediate(root);
            }
        }
    }
}
