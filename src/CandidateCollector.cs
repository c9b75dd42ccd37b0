/*
 * Finds newt-statue models anywhere in a loaded scene's hierarchy and records their world
 * positions in a ScenePoints pair. Every matching model goes into All, and models with a
 * PortalStatueBehavior on themselves or an ancestor also go into Real. Positions closer than 0.5
 * units count as one, so scanning again into the same ScenePoints only adds new spots.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NewtRoutes
{
    /// <summary>
    /// Points found for one scene; each Real point is also added to All, or already sits within 0.5
    /// units of a point there.
    /// </summary>
    internal sealed class ScenePoints
    {
        internal readonly List<Vector3> Real = new();
        internal readonly List<Vector3> All = new();
    }

    internal static class CandidateCollector
    {
        /// <summary>
        /// Matches the base name, Unity's "(Clone)" copy and numbered duplicates such as
        /// "mdlNewtStatue (2)"; a null name fails every branch.
        /// </summary>
        internal static bool IsAltarModel(string name) =>
            string.Equals(name, "mdlNewtStatue", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "mdlNewtStatue(Clone)", StringComparison.OrdinalIgnoreCase)
            || (name is not null && name.StartsWith("mdlNewtStatue (", StringComparison.OrdinalIgnoreCase));

        internal static bool BelongsToRealAltar(Transform model)
        {
            // Walks up to the root, so the component on any ancestor counts, not only on the model
            // itself.
            for (var current = model; current != null; current = current.parent)
            {
                if (current.GetComponent<PortalStatueBehavior>() != null)
                    return true;
            }

            return false;
        }

        internal static ScenePoints Collect(Scene scene)
        {
            var output = new ScenePoints();
            CollectInto(scene, output);
            return output;
        }

        internal static void CollectInto(Scene scene, ScenePoints points)
        {
            if (!scene.IsValid() || !scene.isLoaded)
                return;

            foreach (var root in scene.GetRootGameObjects())
            {
                // includeInactive also picks up statues whose objects are currently disabled.
                foreach (var transform in root.GetComponentsInChildren<Transform>(includeInactive: true))
                {
                    if (!IsAltarModel(transform.name))
                        continue;

                    var position = transform.position;
                    AddUnique(points.All, position);
                    if (BelongsToRealAltar(transform))
                        AddUnique(points.Real, position);
                }
            }
        }

        internal static bool AddUnique(List<Vector3> points, Vector3 point)
        {
            // Rejects non-finite coordinates so they never become marker positions.
            if (float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsNaN(point.z) ||
                float.IsInfinity(point.x) || float.IsInfinity(point.y) || float.IsInfinity(point.z))
                return false;

            foreach (var existing in points)
            {
                // A squared distance below 0.25 means the points are closer than 0.5 units:
                // (0,0,0) and (0.4,0,0) give 0.16 and count as the same spot.
                if ((existing - point).sqrMagnitude < 0.25f)
                    return false;
            }

            points.Add(point);
            return true;
        }

        internal static bool SamePoints(List<Vector3> first, List<Vector3> second)
        {
            if (first.Count != second.Count)
                return false;

            for (var index = 0; index < first.Count; index++)
            {
                // The check is order-sensitive, so the same points in a different order compare as
                // different.
                if ((first[index] - second[index]).sqrMagnitude >= 0.25f)
                    return false;
            }

            return true;
        }
    }
}
