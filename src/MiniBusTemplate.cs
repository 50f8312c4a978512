/*
 * Captures the main-menu truck as an inactive, reusable model. TryCapture picks the best-scoring
 * TruckMenuAnimated, Build copies its transform tree into a pruned Node tree while tallying the
 * renderers it leaves out, and the heading from the rear marker to the front marker gives a yaw.
 * Measure takes the combined bounds in that yawed frame, and from them come one uniform scale and
 * a pivot offset, which BuildHierarchy applies to Visual before recreating every kept node beneath
 * it. Marker and wheel paths are child-index sequences on the Node tree. They stay valid under
 * Visual because children are created in Node.Children order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TalbeNo
{
    /// <summary>
    /// Static copy of the game's menu truck (TruckMenuAnimated), rebuilt from its enabled mesh
    /// renderers. The copy is yawed so the rear-to-front marker direction faces +Z, scaled as a whole
    /// so its longest horizontal extent equals TargetLongestHorizontalExtent, and seated with the
    /// bottom center of its combined bounds on the container origin. Skinned renderers, effects,
    /// canvas meshes and inactive parts are counted and skipped. Wheel nodes are detected from their
    /// mesh bounds, and smoke material and sounds are taken from the truck and the bus item.
    /// The container is kept across scene loads and left inactive.
    /// </summary>
    internal sealed class MiniBusTemplate
    {
        /// <summary>Target length of the longest horizontal axis after scaling.</summary>
        public const float TargetLongestHorizontalExtent = 2.25f;

        /// <summary>
        /// A candidate must have at least this many counted MeshRenderers before it is scored, and
        /// a built copy must keep at least this many, or the capture fails.
        /// </summary>
        private const int MinRenderers = 4;
        /// <summary>
        /// Candidates above this count are rejected; CountMeshRenderers stops at one past it, so
        /// larger hierarchies are never fully scanned.
        /// </summary>
        private const int MaxRenderers = 500;

        /// <summary>
        /// Root object created by BuildHierarchy; it is kept across scene loads and left inactive.
        /// </summary>
        public GameObject Container;
        /// <summary>
        /// Child of Container that carries the alignment yaw, the uniform ScaleFactor and the pivot
        /// offset. Its i-th child is the copy of the Node tree's i-th child, and the root's own
        /// mesh, if any, is appended after them.
        /// </summary>
        public Transform Visual;

        public int RendererCount;
        /// <summary>
        /// 1 when the truck root itself carried a kept mesh, otherwise 0.
        /// </summary>
        public int RootMeshIncluded;
        public int SkinnedCount;
        public int EffectCount;
        public int SkippedCount;
        public int DisabledCount;
        /// <summary>
        /// Size of the combined bounds in the yawed frame, before scaling; FinalSize is this times
        /// ScaleFactor.
        /// </summary>
        public Vector3 SourceSize;
        public Vector3 FinalSize;
        public float ScaleFactor;
        public float AlignYawDeg;
        public string SourcePath;
        public string SourceScene;
        /// <summary>
        /// Stays "none" until TryCapture sets it to either the marker heading or a note that the
        /// geometry was left unrotated.
        /// </summary>
        public string ForwardEvidence = "none";

        /// <summary>Paths are child-index sequences down from <see cref="Visual"/>. A null path means
        /// the marker was not found among the copied nodes.</summary>
        public int[] FrontShellPath;
        /// <summary>
        /// Each of the shell paths points at the nearest ancestor (or the marker itself) with the
        /// exact shell name, found above the matching marker.
        /// </summary>
        public int[] MiddleShellPath;
        public int[] RearShellPath;
        public int[] FrontPanelPath;
        public int[] MiddleAntennaPath;
        public int[] RearAntennaPath;
        public int[] DishPath;
        /// <summary>
        /// Two entries, left window then right window; either entry can be null on its own.
        /// </summary>
        public int[][] RepairWindowPaths;

        /// <summary>Smoke material and audio references taken from the menu truck and the bus item.</summary>
        public Material SmokeMaterial;
        public AudioClip EngineRev;
        public AudioClip EngineDrive;
        public AudioMixerGroup EngineMixer;
        public AudioClip CouplerClick;
        public AudioClip ReverseBeep;
        public AudioClip Brakes;
        /// <summary>
        /// Kept only if the bus item's Sound has at least one non-null clip; otherwise the truck's
        /// Sound is used.
        /// </summary>
        public Sound HeavyImpact;
        public Sound MediumImpact;

        internal struct WheelInfo
        {
            /// <summary>Child-index path under <see cref="Visual"/>.</summary>
            public int[] Path;
            /// <summary>Spin axis in the wheel node's own local space.</summary>
            public Vector3 Axis;
            /// <summary>
            /// Half of the larger of the two disc dimensions, multiplied by ScaleFactor, so it is
            /// in final-size units.
            /// </summary>
            public float Radius;
        }

        /// <summary>
        /// Empty until capture, so Length checks work on a template without wheels.
        /// </summary>
        public WheelInfo[] Wheels = new WheelInfo[0];

        /// <summary>
        /// Returns null with reason set when no candidate truck exists or too few renderers survive
        /// the copy; diagnostics are logged only when asked. The work runs in a fixed order. The
        /// Node tree and its bounds come first, then scale and pivot, then the marker paths on the
        /// Node tree, then BuildHierarchy, which needs ScaleFactor already set, and last the
        /// wheels.
        /// </summary>
        public static MiniBusTemplate TryCapture(ManualLogSource log, bool dumpDiagnostics, out string reason)
        {
            reason = null;
            TruckMenuAnimated truck = FindMenuTruck(out string match, out string diagnostic);
            if (truck == null)
            {
                reason = diagnostic;
                if (dumpDiagnostics)
                {
                    LogDiagnostics(log, diagnostic);
                }

                return null;
            }

            Transform root = truck.transform;
            List<Node> rendererNodes = new List<Node>();
            // Build increments these counters in place while walking the hierarchy.
            int[] stats = new int[4]; // skinned, effect, skipped, disabled
            Node tree = Build(root, root, rendererNodes, stats, true);
            // The tree is null only when no node in the whole hierarchy kept a mesh.
            if (tree == null || rendererNodes.Count < MinRenderers)
            {
                reason = GetPath(root) + " has " + rendererNodes.Count + " visible MeshRenderer(s) (<" + MinRenderers + "); disabled=" + stats[3];
                if (dumpDiagnostics)
                {
                    LogDiagnostics(log, reason);
                }

                return null;
            }

            Quaternion align = Quaternion.identity;
            float yaw = 0f;
            string evidence = "markers unavailable; geometry left as authored";
            // Without usable markers the yaw stays 0 and align stays identity, so the copy keeps
            // the truck's own local orientation.
            if (TryComputeForward(truck, out Vector3 forward, out string from, out string to))
            {
                // Yaw that turns the marker heading onto +Z. For example, a heading of +X gives
                // -90, and Euler(0,-90,0) then maps +X to +Z.
                yaw = Vector3.SignedAngle(forward, Vector3.forward, Vector3.up);
                align = Quaternion.Euler(0f, yaw, 0f);
                evidence = from + "->" + to + " dirXZ=" + Fmt(forward) + " yaw=" + yaw.ToString("F1");
            }

            Bounds aligned = Measure(rendererNodes, align);
            Vector3 alignedSize = aligned.size;
            // The longest of the X and Z extents is scaled to the target. For example, an aligned
            // size of (3.0, 1.8, 4.5) gives 2.25 / 4.5 = 0.5.
            float scaleFactor = TargetLongestHorizontalExtent / Mathf.Max(alignedSize.x, alignedSize.z);
            // The offset is in Container space, so it is the negated bounds point times the scale.
            // With center (0.2, 1.0, -0.4), min.y 0.1 and scale 0.5 it comes to (-0.1, -0.05,
            // 0.2), which puts the bottom center at the origin.
            Vector3 visualPos = new Vector3(
                -aligned.center.x * scaleFactor,
                -aligned.min.y * scaleFactor,
                -aligned.center.z * scaleFactor);

            GameObject busPrefab = Resources.Load<GameObject>("Items/Item Vehicle Semiscooter");
            // When the prefab or its component is missing, busItem is null and the bus-based
            // sounds below fall back to truck sounds or stay null.
            ItemVehicle busItem = busPrefab != null ? busPrefab.GetComponent<ItemVehicle>() : null;

            MiniBusTemplate tpl = new MiniBusTemplate();
            tpl.RendererCount = rendererNodes.Count;
            tpl.RootMeshIncluded = tree.Mesh != null ? 1 : 0;
            tpl.SkinnedCount = stats[0];
            tpl.EffectCount = stats[1];
            tpl.SkippedCount = stats[2];
            tpl.DisabledCount = stats[3];
            tpl.SourceSize = alignedSize;
            tpl.ScaleFactor = scaleFactor;
            tpl.AlignYawDeg = yaw;
            tpl.ForwardEvidence = evidence;
            tpl.SourcePath = GetPath(root);
            // FindMenuTruck returns only instances whose scene is valid, so the "<asset>" branch
            // is not reached from here.
            tpl.SourceScene = root.gameObject.scene.IsValid() ? root.gameObject.scene.name : "<asset>";
            tpl.FinalSize = new Vector3(alignedSize.x * scaleFactor, alignedSize.y * scaleFactor, alignedSize.z * scaleFactor);
            // All marker paths are computed on the Node tree, so a marker whose subtree was pruned
            // yields null.
            tpl.FrontShellPath = FindShellPath(tree, truck.frontPanelTransform, "[FRONT SHELL]");
            tpl.MiddleShellPath = FindShellPath(tree, truck.antennaMiddleTransform, "[MIDDLE SHELL]");
            tpl.RearShellPath = FindShellPath(tree, truck.antennaBackTransform, "[BACK SHELL]");
            tpl.FrontPanelPath = FindPath(tree, truck.frontPanelTransform);
            tpl.MiddleAntennaPath = FindPath(tree, truck.antennaMiddleTransform);
            tpl.RearAntennaPath = FindPath(tree, truck.antennaBackTransform);
            tpl.DishPath = FindPath(tree, truck.dishTransform);
            tpl.RepairWindowPaths = new[] { FindPath(tree, truck.windowLeftTransform), FindPath(tree, truck.windowRightTransform) };
            tpl.SmokeMaterial = SmokeMaterialFrom(truck.particleSkeletonSmokeFirst) ?? SmokeMaterialFrom(truck.particleSkeletonSmokeLast);
            tpl.EngineRev = FirstClip(truck.soundSpeedUp);
            tpl.EngineDrive = FirstClip(truck.soundLoop);
            tpl.EngineMixer = truck.soundLoop?.Source?.outputAudioMixerGroup;
            tpl.CouplerClick = FirstClip(truck.soundBodyRustleShort01);
            tpl.ReverseBeep = FirstClip(busItem != null ? busItem.backingUpBeepSound : null);
            tpl.Brakes = FirstClip(truck.soundSwerveFast01) ?? FirstClip(truck.soundSlowDown);
            // The ternary reads busItem.impactSoundBig only when FirstClip found a clip, which
            // requires busItem to be non-null.
            tpl.HeavyImpact = FirstClip(busItem != null ? busItem.impactSoundBig : null) != null
                ? busItem.impactSoundBig : truck.soundSkeletonHit;
            tpl.MediumImpact = FirstClip(busItem != null ? busItem.impactSoundMedium : null) != null
                ? busItem.impactSoundMedium : truck.soundBodyRustleShort02;
            // Runs after ScaleFactor has been assigned, because BuildHierarchy reads that field
            // for Visual's scale.
            tpl.BuildHierarchy(tree, visualPos, align);
            tpl.Wheels = CollectWheels(tree, scaleFactor, log);
            // Deactivated right after construction, so the template itself is never rendered.
            tpl.Container.SetActive(false);
            log.LogInfo("[TalbeNo] CAPTURE ok root=" + tpl.SourcePath + " scene=" + tpl.SourceScene + " match=" + match
                + " meshRenderers=" + tpl.RendererCount + " rootMesh=" + tpl.RootMeshIncluded + " skinnedMeshRenderers=" + tpl.SkinnedCount
                + " effectsSkipped=" + tpl.EffectCount + " uiOrSurfacelessSkipped=" + tpl.SkippedCount + " disabledOrInactiveSkipped=" + tpl.DisabledCount
                + " sourceSize=" + Fmt(alignedSize) + " finalSize=" + Fmt(tpl.FinalSize) + " scale=" + scaleFactor.ToString("F4")
                + " forward=" + evidence + " wheels=" + tpl.Wheels.Length);
            tpl.LogWheels(log);
            return tpl;
        }

        private static Material SmokeMaterialFrom(ParticleSystem effect)
        {
            // Null when the effect is missing or has no ParticleSystemRenderer; the caller then
            // tries the second smoke effect.
            return effect != null && effect.TryGetComponent(out ParticleSystemRenderer pr) ? pr.sharedMaterial : null;
        }

        /// <summary>
        /// Returns the first non-null clip, scanning past null entries, or null when the Sound or
        /// its clip list is missing.
        /// </summary>
        private static AudioClip FirstClip(Sound sound)
        {
            if (sound?.Sounds == null)
            {
                return null;
            }

            foreach (AudioClip clip in sound.Sounds)
            {
                if (clip != null)
                {
                    return clip;
                }
            }

            return null;
        }

        /// <summary>
        /// Ranks every loaded TruckMenuAnimated, including inactive ones, and ignores those with no
        /// valid scene, such as prefab assets.
        /// </summary>
        private static TruckMenuAnimated FindMenuTruck(out string match, out string detail)
        {
            match = "none";
            detail = null;
            TruckMenuAnimated[] all = Resources.FindObjectsOfTypeAll<TruckMenuAnimated>();
            TruckMenuAnimated chosen = null;
            int bestScore = int.MinValue;
            string bestWhy = null;
            int sceneValid = 0;
            int withMesh = 0;
            for (int i = 0; i < all.Length; i++)
            {
                TruckMenuAnimated c = all[i];
                if (c == null)
                {
                    continue;
                }

                if (!c.gameObject.scene.IsValid())
                {
                    continue;
                }

                sceneValid++;
                // Capping at MaxRenderers + 1 is enough to reject an oversized hierarchy without
                // counting it all.
                int countedMeshRenderers = CountMeshRenderers(c.transform, MaxRenderers + 1);
                if (!(countedMeshRenderers >= MinRenderers && countedMeshRenderers <= MaxRenderers))
                {
                    continue;
                }

                withMesh++;
                bool menuRoom = PathHas(c.transform, "Main Menu");
                bool markers = c.frontPanelTransform != null && c.antennaBackTransform != null;
                // The weights make a "Main Menu" ancestor outweigh everything else, since renderer
                // counts stay at or below 500. For example, 120 renderers, menu room, markers and
                // inactive score 2620, while 300 renderers, markers and active score 1000. Because
                // the comparison is strict, the earlier candidate wins a tie.
                int score = countedMeshRenderers + (menuRoom ? 2000 : 0) + (markers ? MaxRenderers : 0) + (c.gameObject.activeInHierarchy ? 200 : 0);
                if (score > bestScore)
                {
                    bestScore = score;
                    chosen = c;
                    bestWhy = "component:TruckMenuAnimated renderers=" + countedMeshRenderers + " menuRoom=" + menuRoom + " markers=" + markers;
                }
            }

            if (chosen == null)
            {
                detail = "no usable TruckMenuAnimated instance (sceneValid=" + sceneValid + ", withMeshes=" + withMesh + ")";
                return null;
            }

            match = bestWhy;
            return chosen;
        }

        /// <summary>
        /// Measures the marker heading in the truck root's local space, so the resulting yaw
        /// applies to geometry expressed relative to that root, as RelMatrix is.
        /// </summary>
        private static bool TryComputeForward(TruckMenuAnimated host, out Vector3 forward, out string from, out string to)
        {
            forward = Vector3.zero;
            from = null;
            to = null;
            Transform rear = host.antennaBackTransform;
            Transform front = host.frontPanelTransform;
            if (rear == null || front == null)
            {
                return false;
            }

            Matrix4x4 localToHost = host.transform.worldToLocalMatrix;
            Vector3 rearToHost = localToHost.MultiplyPoint3x4(rear.position);
            Vector3 frontToHost = localToHost.MultiplyPoint3x4(front.position);
            Vector3 dir = frontToHost - rearToHost;
            // Only the horizontal direction matters, because the alignment is a pure yaw.
            dir.y = 0f;
            // A squared length under 0.25 means the markers are less than 0.5 local units apart
            // horizontally.
            if (dir.sqrMagnitude < 0.25f)
            {
                return false; // markers too close after projection - no reliable heading
            }

            forward = dir.normalized;
            from = "antennaBackTransform";
            to = "frontPanelTransform";
            return true;
        }

        /// <summary>
        /// Case-insensitive substring match against the node's own name and the name of each
        /// ancestor up to the scene root.
        /// </summary>
        private static bool PathHas(Transform t, string token)
        {
            for (Transform p = t; p != null; p = p.parent)
            {
                if (p.name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches this check of Build only in part: the type name must be exactly MeshRenderer
        /// (subclasses do not count), the renderer must be enabled, and its own GameObject must be
        /// active. A MeshFilter only has to exist; its mesh is not checked. Inactive ancestors do
        /// not exclude a renderer here.
        /// </summary>
        private static int CountMeshRenderers(Transform root, int cap)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            int count = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null)
                {
                    continue;
                }

                if (r.GetType().Name != "MeshRenderer")
                {
                    continue;
                }

                if (!r.enabled || !r.gameObject.activeSelf)
                {
                    continue;
                }

                if (r.transform.GetComponent<MeshFilter>() == null)
                {
                    continue;
                }

                count++;
                if (count >= cap)
                {
                    return count;
                }
            }

            return count;
        }

        /// <summary>
        /// Logs game and level state, then up to six scene-valid trucks with their renderer counts
        /// and marker presence.
        /// </summary>
        private static void LogDiagnostics(ManualLogSource log, string reason)
        {
            Scene scene = SceneManager.GetActiveScene();
            log.LogInfo("[TalbeNo] diag: reason=" + reason + " scene=" + scene.name + "(" + scene.buildIndex + ") loadedScenes=" + SceneManager.sceneCount
                + " gameState=" + (GameDirector.instance != null ? GameDirector.instance.currentState.ToString() : "<none>")
                + " levelGen=" + (LevelGenerator.Instance != null ? LevelGenerator.Instance.State + "/generated=" + LevelGenerator.Instance.Generated : "<none>"));
            TruckMenuAnimated[] trucks = Resources.FindObjectsOfTypeAll<TruckMenuAnimated>();
            int sceneValid = 0;
            int shown = 0;
            // The loop stops once six trucks are shown, so sceneValid counts only the instances
            // examined up to that point.
            for (int i = 0; i < trucks.Length && shown < 6; i++)
            {
                TruckMenuAnimated t = trucks[i];
                if (t == null)
                {
                    continue;
                }

                if (!t.gameObject.scene.IsValid())
                {
                    continue;
                }

                sceneValid++;
                Renderer[] renderers = t.GetComponentsInChildren<Renderer>(true);
                int meshRenderers = 0;
                int meshRenderersBound = 0;
                int skinned = 0;
                for (int j = 0; j < renderers.Length; j++)
                {
                    if (renderers[j] == null)
                    {
                        continue;
                    }

                    string n = renderers[j].GetType().Name;
                    if (n == "SkinnedMeshRenderer")
                    {
                        skinned++;
                        continue;
                    }

                    if (n != "MeshRenderer")
                    {
                        continue;
                    }

                    if (renderers[j].transform.GetComponent<MeshFilter>() == null)
                    {
                        continue;
                    }

                    meshRenderers++;
                    // The second number uses activeInHierarchy, which is stricter than the
                    // activeSelf test that CountMeshRenderers uses.
                    if (renderers[j].enabled && renderers[j].gameObject.activeInHierarchy)
                    {
                        meshRenderersBound++;
                    }
                }

                log.LogInfo("[TalbeNo] diag: host=" + GetPath(t.transform) + " scene=" + t.gameObject.scene.name
                    + " activeSelf=" + t.gameObject.activeSelf + " activeInHierarchy=" + t.gameObject.activeInHierarchy
                    + " meshRenderers=" + meshRenderers + "/" + meshRenderersBound + " skinned=" + skinned
                    + " markers=" + (t.frontPanelTransform != null) + "/" + (t.antennaBackTransform != null));
                shown++;
            }

            log.LogInfo("[TalbeNo] diag: TruckMenuAnimated total=" + trucks.Length + " sceneValid=" + sceneValid + " shown=" + shown);
        }

        /// <summary>One node copy of a source subtree. Only the transform pose, mesh and materials
        /// are kept; no other components are copied.</summary>
        private sealed class Node
        {
            /// <summary>
            /// Truck transform this node was copied from; FindPath and FindShellPath compare
            /// against it.
            /// </summary>
            public Transform Source;
            public string Name;
            /// <summary>
            /// The local pose is relative to the source parent. The copy can reuse it because
            /// pruning removes only whole empty subtrees, so every kept node keeps its real parent.
            /// </summary>
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;
            public Vector3 LocalScale;
            public Mesh Mesh;
            public Material[] Materials;
            /// <summary>
            /// Pose of this node in the truck root's local space. For the root it is the identity,
            /// and Measure and the wheel test rely on it.
            /// </summary>
            public Matrix4x4 RelMatrix;
            public readonly List<Node> Children = new List<Node>();
        }

        /// <summary>Copies the static subtree. <paramref name="ancestorActive"/> makes renderers
        /// under inactive ancestors count as disabled.</summary>
        private static Node Build(Transform src, Transform root, List<Node> rendererNodes, int[] stats, bool ancestorActive)
        {
            // The truck root counts as active even when its own GameObject is inactive; each
            // descendant also needs its own activeSelf and an active chain above it.
            bool here = ancestorActive && (src == root || src.gameObject.activeSelf);
            Node node = new Node
            {
                Source = src,
                Name = src.name,
                LocalPosition = src.localPosition,
                LocalRotation = src.localRotation,
                LocalScale = src.localScale,
                RelMatrix = root.worldToLocalMatrix * src.localToWorldMatrix
            };
            Component[] comps = src.GetComponents<Component>();
            for (int i = 0; i < comps.Length; i++)
            {
                if (!(comps[i] is Renderer renderer))
                {
                    continue;
                }

                string type = renderer.GetType().Name;
                // Classification order matters. Skinned renderers go to stats[0] and other
                // non-mesh renderers (particles, lines and the like) to stats[1]. A MeshRenderer
                // without a mesh counts as disabled, one under a Canvas as skipped, and an
                // inactive or disabled one as disabled. Only the remaining renderers are kept.
                if (type == "SkinnedMeshRenderer")
                {
                    stats[0]++;
                }
                else if (type != "MeshRenderer")
                {
                    stats[1]++;
                }
                else
                {
                    MeshFilter filter = src.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null)
                    {
                        stats[3]++;
                    }
                    else if (src.GetComponentInParent<Canvas>() != null)
                    {
                        stats[2]++;
                    }
                    else if (!here || !renderer.enabled || !renderer.gameObject.activeSelf)
                    {
                        stats[3]++;
                    }
                    else
                    {
                        // Mesh and materials are stored by reference and shared with the source
                        // truck, not duplicated.
                        node.Mesh = filter.sharedMesh;
                        node.Materials = renderer.sharedMaterials;
                        rendererNodes.Add(node);
                    }
                }
            }

            for (int i = 0; i < src.childCount; i++)
            {
                Node childNode = Build(src.GetChild(i), root, rendererNodes, stats, here);
                if (childNode != null)
                {
                    node.Children.Add(childNode);
                }
            }

            // A node survives if it has a kept mesh or any surviving child, so meshless parents of
            // kept meshes stay and keep the hierarchy intact.
            return node.Mesh == null && node.Children.Count == 0 ? null : node;
        }

        /// <summary>
        /// The caller guarantees a non-empty list; with no nodes the result would be a zero-size
        /// default Bounds.
        /// </summary>
        private static Bounds Measure(List<Node> nodes, Quaternion align)
        {
            Matrix4x4 rot = Matrix4x4.Rotate(align);
            bool first = true;
            Bounds combined = new Bounds();
            for (int i = 0; i < nodes.Count; i++)
            {
                // Each mesh box is placed by its root-relative matrix and then yawed, so the
                // combined box is axis-aligned in the final facing.
                Bounds wb = TransformBounds(nodes[i].Mesh.bounds, rot * nodes[i].RelMatrix);
                if (first)
                {
                    combined = wb;
                    first = false;
                }
                else
                {
                    combined.Encapsulate(wb);
                }
            }

            return combined;
        }

        /// <summary>Path of the nearest ancestor of a marker that carries the given shell name.</summary>
        private static int[] FindShellPath(Node tree, Transform marker, string shellName)
        {
            // The walk starts at the marker itself and stops before the tree root. A null marker
            // or a missing shell name gives null.
            for (Transform t = marker; t != null && t != tree.Source; t = t.parent)
            {
                if (t.name == shellName)
                {
                    return FindPath(tree, t);
                }
            }

            return null;
        }

        /// <summary>Child-index sequence from the tree root down to the template node whose
        /// source Transform is <paramref name="target"/>, or null if no such node survived.</summary>
        private static int[] FindPath(Node node, Transform target)
        {
            if (target == null)
            {
                return null;
            }

            if (node.Source == target)
            {
                return Array.Empty<int>();
            }

            for (int i = 0; i < node.Children.Count; i++)
            {
                int[] sub = FindPath(node.Children[i], target);
                if (sub != null)
                {
                    int[] path = new int[sub.Length + 1];
                    path[0] = i;
                    sub.CopyTo(path, 1);
                    return path;
                }
            }

            return null;
        }

        /// <summary>Bounds of a local box under any matrix (all eight corners).</summary>
        private static Bounds TransformBounds(Bounds local, Matrix4x4 matrix)
        {
            Vector3 center = local.center;
            Vector3 extents = local.extents;
            Bounds world = new Bounds();
            bool first = true;
            for (int x = -1; x <= 1; x += 2)
            {
                for (int y = -1; y <= 1; y += 2)
                {
                    for (int z = -1; z <= 1; z += 2)
                    {
                        Vector3 corner = matrix.MultiplyPoint3x4(center + new Vector3(extents.x * x, extents.y * y, extents.z * z));
                        if (first)
                        {
                            world = new Bounds(corner, Vector3.zero);
                            first = false;
                        }
                        else
                        {
                            world.Encapsulate(corner);
                        }
                    }
                }
            }

            return world;
        }

        private void BuildHierarchy(Node tree, Vector3 pivot, Quaternion align)
        {
            Container = new GameObject("TalbeNo.Template");
            // Container has no parent, which DontDestroyOnLoad requires for keeping the object
            // across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(Container);
            Visual = new GameObject("Visual").transform;
            Visual.SetParent(Container.transform, false);
            Visual.localRotation = align;
            Visual.localScale = Vector3.one * ScaleFactor;
            Visual.localPosition = pivot;
            // Children are created before the root mesh so that Visual's child indices match
            // Node.Children and the stored paths.
            for (int i = 0; i < tree.Children.Count; i++)
            {
                Create(tree.Children[i], Visual);
            }

            if (tree.Mesh != null)
            {
                // The root's own mesh goes into an extra child appended last, so the empty path
                // does not refer to a mesh object.
                CreateMeshNode(tree, Visual);
            }
        }

        private static void Create(Node node, Transform parent)
        {
            GameObject go = new GameObject(node.Name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = node.LocalPosition;
            go.transform.localRotation = node.LocalRotation;
            go.transform.localScale = node.LocalScale;
            ApplyMesh(go, node);
            for (int i = 0; i < node.Children.Count; i++)
            {
                Create(node.Children[i], go.transform);
            }
        }

        /// <summary>
        /// An identity local pose is correct here because Visual already stands for the truck
        /// root's frame.
        /// </summary>
        private static void CreateMeshNode(Node node, Transform parent)
        {
            GameObject go = new GameObject(node.Name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            ApplyMesh(go, node);
        }

        private static void ApplyMesh(GameObject go, Node node)
        {
            if (node.Mesh == null)
            {
                return;
            }

            go.AddComponent<MeshFilter>().sharedMesh = node.Mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            // With no materials the renderer keeps whatever default materials a new MeshRenderer
            // has.
            if (node.Materials != null && node.Materials.Length > 0)
            {
                mr.sharedMaterials = node.Materials;
            }

            // Shadow settings are forced on regardless of how the source renderer was set.
            mr.shadowCastingMode = ShadowCastingMode.On;
            mr.receiveShadows = true;
        }

        /// <summary>A wheel is a wheel-named mesh node whose bounds are much thinner on one axis than
        /// on the other two, which are close to each other. That thin axis is the spin axis. Meshless
        /// nodes are skipped.</summary>
        private static WheelInfo[] CollectWheels(Node tree, float scale, ManualLogSource log)
        {
            List<WheelInfo> wheels = new List<WheelInfo>();
            int[] stats = new int[2]; // named, failed disc/axle test
            List<int> path = new List<int>();
            WalkWheels(tree, scale, wheels, path, stats);
            log.LogInfo("[TalbeNo] wheel detection: named=" + stats[0] + " accepted=" + wheels.Count + " rejected=" + stats[1]);
            return wheels.ToArray();
        }

        private static void WalkWheels(Node node, float scale, List<WheelInfo> wheels, List<int> path, int[] stats)
        {
            for (int i = 0; i < node.Children.Count; i++)
            {
                Node child = node.Children[i];
                path.Add(i);
                // The name match is a case-insensitive substring test, so names like "WheelFront"
                // qualify.
                if (child.Mesh != null && child.Name.IndexOf("wheel", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    stats[0]++;
                    Bounds local = TransformBounds(child.Mesh.bounds, child.RelMatrix);
                    Vector3 size = local.size;
                    // The smallest dimension is taken as the thin axis; on a tie the lower index
                    // wins (X before Y before Z).
                    int axis = 0;
                    if (size.y < size[axis])
                    {
                        axis = 1;
                    }

                    if (size.z < size[axis])
                    {
                        axis = 2;
                    }

                    float thin = size[axis];
                    float rAxis = size[(axis + 1) % 3];
                    float fAxis = size[(axis + 2) % 3];
                    // Rejects the node if the thin side exceeds 75% of the smaller disc side or
                    // the two disc sides differ by more than 35% of the larger. For example, (0.3,
                    // 1.0, 0.96) passes and gives radius 0.5 × 1.0 × scale, which is 0.25 at scale
                    // 0.5.
                    if (thin > 0.75f * Mathf.Min(rAxis, fAxis) || Mathf.Abs(rAxis - fAxis) > 0.35f * Mathf.Max(rAxis, fAxis))
                    {
                        stats[1]++;
                    }
                    else
                    {
                        Vector3 rootAxis = Vector3.zero;
                        rootAxis[axis] = 1f;
                        // Maps the root-frame unit axis into the wheel node's own local space, so
                        // rotating that node about the result spins the wheel.
                        Vector3 localAxis = child.RelMatrix.inverse.MultiplyVector(rootAxis).normalized;
                        // Normalizing a near-zero vector returns zero, so a degenerate mapping
                        // lands below this threshold and is rejected.
                        if (localAxis.sqrMagnitude < 0.5f)
                        {
                            stats[1]++;
                        }
                        else
                        {
                            wheels.Add(new WheelInfo { Path = path.ToArray(), Axis = localAxis, Radius = 0.5f * Mathf.Max(rAxis, fAxis) * scale });
                        }
                    }
                }

                // The walk recurses whether or not the child was accepted, so wheel-named meshes
                // nested inside another wheel are tested too.
                WalkWheels(child, scale, wheels, path, stats);
                // Pops the index pushed for this child so that path always mirrors the current
                // recursion depth.
                path.RemoveAt(path.Count - 1);
            }
        }

        private void LogWheels(ManualLogSource log)
        {
            if (Wheels.Length == 0)
            {
                log.LogInfo("[TalbeNo] wheel spin disabled: no wheel node passed the disc/axle test, wheels stay static.");
                return;
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Wheels.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }

                // Produces entries such as "path=0.3.1 r=0.250 axis=(1.000,0.000,0.000)",
                // separated by commas.
                sb.Append("path=").Append(string.Join(".", Wheels[i].Path)).Append(" r=").Append(Wheels[i].Radius.ToString("F3")).Append(" axis=").Append(Fmt(Wheels[i].Axis));
            }

            log.LogInfo("[TalbeNo] wheel spin enabled (axle derived from mesh bounds; pivot needs the in-game check): " + sb);
        }

        /// <summary>
        /// Slash-joined names from the scene root down to t, or "&lt;null&gt;" for a missing
        /// transform.
        /// </summary>
        private static string GetPath(Transform t)
        {
            if (t == null)
            {
                return "<null>";
            }

            StringBuilder sb = new StringBuilder(t.name);
            for (Transform p = t.parent; p != null; p = p.parent)
            {
                sb.Insert(0, p.name + "/");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Each component is printed with three decimals.
        /// </summary>
        public static string Fmt(Vector3 v)
        {
            return "(" + v.x.ToString("F3") + "," + v.y.ToString("F3") + "," + v.z.ToString("F3") + ")";
        }
    }
}
