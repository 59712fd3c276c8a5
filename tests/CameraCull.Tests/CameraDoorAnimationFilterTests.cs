using System;
using CameraCull;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CameraCull.Tests
{
    public class CameraDoorAnimationFilterTests
    {
        // Stands for the game's Door when the game is not loaded; the filter finds it by name.
        private sealed class Door : MonoBehaviour
        {
        }

        [Fact]
        public void DoorLeafCountsAsMovingOnlyWhileItTurns()
        {
            Type doorType = AccessTools.TypeByName("Door");
            var piece = new GameObject("wood_door");
            var leaf = new GameObject("door");
            var wall = new GameObject("wood_wall");
            try
            {
                piece.AddComponent(doorType);
                leaf.transform.SetParent(piece.transform, false);
                BoxCollider leafCollider = leaf.AddComponent<BoxCollider>();
                BoxCollider wallCollider = wall.AddComponent<BoxCollider>();
                // Initialize is not called, as when the setting is switched on after start.
                var filter = new CameraDoorAnimationFilter();

                Assert.False(filter.IsMoving(leafCollider));
                Time.Step(1f / 60f);
                Assert.False(filter.IsMoving(leafCollider));

                leaf.transform.localRotation = Quaternion.Euler(0f, 3f, 0f);
                wall.transform.localRotation = Quaternion.Euler(0f, 3f, 0f);
                Time.Step(1f / 60f);
                Assert.True(filter.IsMoving(leafCollider));
                Assert.False(filter.IsMoving(wallCollider));

                // Fully open: the leaf holds still again.
                Time.Step(1f / 60f);
                Assert.False(filter.IsMoving(leafCollider));

                // The whole door carried along (as on a ship) is not the door moving.
                filter.IsMoving(leafCollider);
                piece.transform.position += new Vector3(0.5f, 0f, 0f);
                piece.transform.rotation = Quaternion.Euler(0f, 20f, 0f);
                Time.Step(1f / 60f);
                Assert.False(filter.IsMoving(leafCollider));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(piece);
                UnityEngine.Object.DestroyImmediate(wall);
            }
        }
    }
}
