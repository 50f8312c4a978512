/*
 * Checks the plug-in's start and stop through World and the mod loader. Loading logs its version
 * and patches six game methods; destroying the plug-in host removes every patch and the template.
 * It also checks that the captured copy of the menu truck, TalbeNo.Template, has the right scale,
 * heading and parts and carries no effects. Finally, it checks that a truck with too few visible
 * meshes is refused, diagnosed once, and captured after it is made whole.
 */
using System.Linq;
using ExampleHost;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TalbeNo.Tests
{
    /// <summary>The mod loader starts the plug-in; the menu truck becomes the template.</summary>
    public class LoadTests
    {
        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, which matters because the template
        /// is kept inactive. FirstOrDefault gives null once no such object exists.
        /// </summary>
        private static GameObject Template() =>
            Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(go => go.name == "TalbeNo.Template");

        [Fact]
        public void LoadPatchesTheGameAndDestroyUndoesIt()
        {
            using var world = new World();
            Assert.Contains("[TalbeNo] loaded v3.0.0 forceSpawn=False patchedMethods=6", world.Log);
            // Names are sorted so the comparison does not depend on the order Harmony lists them
            // in.
            string[] patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();
            Assert.Equal(new[]
            {
                "EnemyDirector.PickEnemies", "EnemyDirector.SetInvestigate", "HurtCollider.EnemyHurtRigidbody",
                "LevelGenerator.Start", "NetworkManager.OnPlayerLeftRoom", "RunManager.ChangeLevel"
            }, patched);
            Assert.NotNull(Template());

            Object.DestroyImmediate(ExampleWorld.PluginHost);
            world.Run(0.05f);
            // After a short run, every method still listed as patched has no owner left, so all of
            // the plug-in's patches are gone.
            Assert.All(Harmony.GetAllPatchedMethods(), m => Assert.Empty(Harmony.GetPatchInfo(m).Owners));
            Assert.Null(Template());
        }

        [Fact]
        public void CaptureScalesAndTurnsTheMenuTruck()
        {
            using var world = new World();
            Assert.Contains("CAPTURE ok root=Main Menu/Menu Truck scene=Main Menu", world.Log);
            // The truck is 4.6 m long toward its own +X: scaled to 2.25 and yawed -90° onto +Z.
            Assert.Contains("finalSize=(1.125,1.418,2.250) scale=0.4891 forward=antennaBackTransform->frontPanelTransform dirXZ=(1.000,0.000,0.000) yaw=-90.0 wheels=4", world.Log);
            Assert.Contains("effectsSkipped=2", world.Log);
            Assert.Contains("wheel spin enabled", world.Log);

            GameObject template = Template();
            Assert.False(template.activeSelf);
            Transform visual = template.transform.Find("Visual");
            // The -90° yaw from the log reads back as 270, since euler angles come in the 0–360
            // range.
            Assert.Equal(270f, visual.localEulerAngles.y, 2);
            Assert.Equal(new[] { "[FRONT SHELL]", "[MIDDLE SHELL]", "[BACK SHELL]", "Wheel FL", "Wheel FR", "Wheel BL", "Wheel BR" },
                Enumerable.Range(0, visual.childCount).Select(i => visual.GetChild(i).name));
            // includeInactive is true, so even disabled particle systems would be caught; the log
            // reports two effects skipped.
            Assert.Empty(visual.GetComponentsInChildren<ParticleSystem>(true));

            // The template is kept across the level load.
            ExampleWorld.StartLevel();
            world.Run(0.1f);
            Assert.NotNull(Template());
        }

        [Fact]
        public void CaptureRefusesATruckWithTooFewVisibleMeshesThenRetries()
        {
            using var world = new World(menu: false);
            ExampleWorld.ShowMainMenu();
            Transform truck = GameObject.Find("Menu Truck").transform;
            foreach (string part in new[] { "[FRONT SHELL]", "[MIDDLE SHELL]", "[BACK SHELL]", "Wheel FL" })
                truck.Find(part).gameObject.SetActive(false);
            world.Run(3f);
            Assert.Contains("diag: reason=Main Menu/Menu Truck has 3 visible MeshRenderer(s) (<4); disabled=", world.Log);
            // Over 3 s of retries, the full diagnostic is written only once.
            Assert.Equal(1, world.Count("diag: TruckMenuAnimated total="));
            Assert.DoesNotContain("CAPTURE ok", world.Log);

            // Showing one shell again makes 4 meshes visible, which is enough. Wheel FL stays
            // hidden, so only 3 wheels are found.
            truck.Find("[MIDDLE SHELL]").gameObject.SetActive(true);
            world.RunUntilLog("CAPTURE ok", 2f);
            Assert.Contains("wheels=3", world.Log);
        }
    }
}
