using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CameraCull
{
    // The camera passes through a door only while it opens or closes. The game's Door swings its
    // leaf, the child that holds the colliders, between the closed and open poses, so a collider is
    // moving while its pose relative to the Door changes between two looks taken close together.
    // Fully open and fully closed doors hold still and stay solid.
    internal sealed class CameraDoorAnimationFilter
    {
        // A look older than this cannot tell a door that is moving now from one that moved while
        // it was out of the camera's path, so it counts as still.
        private const float SampleWindow = 0.25f;

        private struct Sample
        {
            internal int Frame;
            internal float Time;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal bool Moving;
        }

        private readonly Dictionary<Collider, Component> doors = new Dictionary<Collider, Component>();
        private readonly Dictionary<Collider, Sample> samples = new Dictionary<Collider, Sample>();
        private bool initialized;
        private Type doorType;

        // The Door type is resolved once, here or on the first query, so the filter also works when
        // the setting is switched on after start.
        internal void Initialize()
        {
            if (initialized) return;
            initialized = true;
            doorType = AccessTools.TypeByName("Door");
        }

        internal bool IsMoving(Collider collider)
        {
            if (!collider) return false;
            Initialize();
            if (doorType == null) return false;

            if (!doors.TryGetValue(collider, out Component door))
            {
                door = collider.GetComponentInParent(doorType);
                doors[collider] = door;
            }
            if (!door) return false;

            int frame = Time.frameCount;
            bool seen = samples.TryGetValue(collider, out Sample last);
            if (seen && last.Frame == frame) return last.Moving;

            GetPoseInDoor(collider.transform, door.transform, out Vector3 position, out Quaternion rotation);
            float now = Time.unscaledTime;
            bool moving = seen
                && now - last.Time <= SampleWindow
                && (Changed(position, last.Position) || Changed(rotation, last.Rotation));
            samples[collider] = new Sample { Frame = frame, Time = now, Position = position, Rotation = rotation, Moving = moving };
            return moving;
        }

        internal void Clear()
        {
            doors.Clear();
            samples.Clear();
        }

        // The pose is composed from the local poses up to the Door, so a door on a moving ship or
        // far from the world origin reads the same while its leaf holds still.
        private static void GetPoseInDoor(Transform leaf, Transform door, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            for (Transform current = leaf; current && current != door; current = current.parent)
            {
                position = current.localPosition + current.localRotation * Vector3.Scale(current.localScale, position);
                rotation = current.localRotation * rotation;
            }
        }

        // About 0.1 mm of travel or a few thousandths of a degree of turn counts as movement.
        private static bool Changed(Vector3 a, Vector3 b)
        {
            return (a - b).sqrMagnitude > 1e-8f;
        }

        private static bool Changed(Quaternion a, Quaternion b)
        {
            float x = a.x - b.x, y = a.y - b.y, z = a.z - b.z, w = a.w - b.w;
            return x * x + y * y + z * z + w * w > 1e-10f;
        }
    }
}
