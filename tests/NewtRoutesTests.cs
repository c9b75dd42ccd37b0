using BepInEx;
using BepInEx.Bootstrap;
using LocateNewt;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// The stand-ins keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NewtRoutes.Tests
{
    // Reads the console log and leaves nothing loaded behind.
    public sealed class NewtRoutesTests : IDisposable
    {
        private static readonly Vector3 First = new(10f, 0f, 5f);
        private static readonly Vector3 Second = new(-20f, 3f, 8f);
        /// <summary>
        /// A loose altar model with no altar above it; the tests expect it to be marked only when
        /// the stage has fewer than two real altars.
        /// </summary>
        private static readonly Vector3 Decoration = new(4f, 0f, 4f);
        /// <summary>
        /// Kept so Dispose can put the real console back once the test's log has been read.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new();

        public NewtRoutesTests() => Console.SetOut(log);

        public void Dispose()
        {
            // Run.instance is null when a test ended the run or never started one; Destroy then
            // returns at once.
            Object.Destroy(Run.instance?.gameObject);
            // UnloadScene removes the scene from the loaded list, so index 0 moves on each pass
            // until none are left.
            while (SceneManager.sceneCount > 0)
                SceneManager.UnloadScene(SceneManager.GetSceneAt(0));
            // Destroying the manager sends OnDestroy to every plug-in on it, so handlers on the
            // static game events are unhooked. The destroyed object then compares equal to null,
            // so the next LoadPlugins makes a fresh manager.
            Object.Destroy(Chainloader.ManagerObject);
            Chainloader.PluginInfos.Clear();
            Console.SetOut(console);
        }

        private static BaseUnityPlugin Plugin => Chainloader.PluginInfos[NewtRoutesPlugin.Guid].Instance;
        private static GameObject FirstMarker => Host.Roots("NewtRoutes_Candidate")[0];
        /// <summary>
        /// Instantiate names copies with (Clone) and adds them to the last loaded scene's roots,
        /// which is where these are found.
        /// </summary>
        private static int OtherAddOnIndicators => Host.Roots("TeleporterChargingPositionIndicator(Clone)").Count;

        /// <summary>
        /// Order follows scene order, then root order, so the expected arrays list spots in
        /// creation order.
        /// </summary>
        private static Vector3[] MarkerSpots() =>
            Host.Roots("NewtRoutes_Candidate").Select(marker => marker.transform.position - Vector3.up * 2f).ToArray();

        // Loads the plug-in, starts a run and a stage on the given objects, and steps one frame.
        private static void StartStage(params GameObject[] roots)
        {
            Chainloader.LoadPlugins(typeof(NewtRoutesPlugin));
            // Awake sets Run.instance; a later test shows that no markers are made without a live
            // run.
            new GameObject("Run").AddComponent<Run>();
            // The scene is loaded before the stage begins, so the altars already exist when the
            // stage-start event fires.
            SceneManager.LoadScene(roots);
            Stage.Begin("golemplains");
            MonoBehaviour.StepFrame();
        }

        /// <summary>
        /// Second is inactive and Decoration is a loose model; the test below expects both altars
        /// to be marked and the model not.
        /// </summary>
        private static void StartTwoAltarStage() =>
            StartStage(Host.Altar(First), Host.Altar(Second, active: false), Host.Model("mdlNewtStatue (1)", Decoration));

        [Fact]
        public void LoadingBindsIconScaleAndLogsTheVersion()
        {
            Chainloader.LoadPlugins(typeof(NewtRoutesPlugin));

            // Bind returns the entry the plug-in already bound, so the 0f default here is ignored
            // and 0.5 is the plug-in's own default.
            Assert.Equal(0.5f, Plugin.Config.Bind("Markers", "IconScale", 0f).Value);
            Assert.Contains("[Info : ShowAllPossibleNewtLocations] ShowAllPossibleNewtLocations 1.1.0", log.ToString());
        }

        [Fact]
        public void AStageMarksItsRealAltarsInactiveOnesTooWithTheGameIndicatorInCyan()
        {
            StartTwoAltarStage();

            Assert.Equal(new[] { First, Second }, MarkerSpots());
            Assert.Null(FirstMarker.GetComponent<PositionIndicator>().targetTransform);
            Assert.Equal(new Vector3(0.5f, 0.5f, 0.5f), FirstMarker.transform.localScale);
            // Passing true finds the controller even on an inactive child; Single also checks that
            // the copied prefab has exactly one.
            var charge = FirstMarker.GetComponentsInChildren<ChargeIndicatorController>(true).Single();
            Assert.False(charge.enabled);
            Assert.False(charge.chargingText.gameObject.activeSelf);
            var icon = charge.iconSprites.Single();
            // Load hands back the same Sprite instance from the dictionary each time, so identity
            // is what is compared.
            Assert.Same(LegacyResourcesAPI.Load<Sprite>("Textures/MiscIcons/texShopPortalIcon"), icon.sprite);
            Assert.Equal(Color.cyan, icon.color);
        }

        [Fact]
        public void WithFewerThanTwoRealAltarsEveryModelIsMarkedLateOnesAfterTheRescanButNoneWhenExcludedOrWithoutARun()
        {
            StartStage(Host.Altar(First), Host.Model("mdlNewtStatue (1)", Decoration));
            Assert.Equal(new[] { First, Decoration }, MarkerSpots());
            // The source model from Host.Model belongs to no scene, so only its clone at Second is
            // visible to a scene search.
            Object.Instantiate(Host.Model("mdlNewtStatue", Second), Second, Quaternion.identity);
            // 1.1 s is 55 frames of at least 20 ms each; a later rescan must place the new model's
            // marker within that time.
            Host.StepFor(1.1f);
            Assert.Equal(new[] { First, Decoration, Second }, MarkerSpots());
            Assert.Contains("3 locais possíveis marcados (mapa sem altares do jogo suficientes; usando todos", log.ToString());

            // The same run on another stage name is expected to get no markers at all.
            Stage.Begin("bazaar");
            MonoBehaviour.StepFrame();
            Assert.Empty(MarkerSpots());

            Object.Destroy(Run.instance.gameObject);
            Stage.Begin("golemplains");
            MonoBehaviour.StepFrame();
            Assert.Empty(MarkerSpots());
        }

        [Fact]
        public void ChangingIconScaleRebuildsTheMarkersWithinItsRange()
        {
            StartTwoAltarStage();

            var iconScale = Plugin.Config.Bind("Markers", "IconScale", 0f);
            iconScale.Value = 1f;
            Assert.Equal(new Vector3(1f, 1f, 1f), FirstMarker.transform.localScale);
            // The stub's entry clamps 5 through the bound range before SettingChanged fires; the
            // test expects the top of the range to be 2.
            iconScale.Value = 5f;
            Assert.Equal(new Vector3(2f, 2f, 2f), FirstMarker.transform.localScale);
        }

        [Fact]
        public void UnloadingASceneLeavesMarkersOverTheOtherScenesSpotsOnly()
        {
            var other = SceneManager.LoadScene(Host.Altar(new(50f, 0f, 0f)), Host.Altar(new(60f, 0f, 0f)));
            StartTwoAltarStage();
            // The plug-in's markers are copied into the last loaded scene, the stage's own, so
            // unloading the other scene does not destroy them. Only the plug-in reacting to
            // sceneUnloaded can remove any it placed over that scene's altars.
            SceneManager.UnloadScene(other);

            Assert.Equal(new[] { First, Second }, MarkerSpots());
        }

        [Fact]
        public void EndingTheRunClearsTheMarkersAndThePendingRefresh()
        {
            StartTwoAltarStage();

            // onRunDestroyGlobal fires inside Destroy, so the markers are expected to be gone
            // before the next line.
            Object.Destroy(Run.instance.gameObject);
            Assert.Empty(MarkerSpots());
            new GameObject("Run").AddComponent<Run>();
            // A refresh still pending from the ended run would place markers during these frames
            // under the new run.
            Host.StepFor(1.1f);
            Assert.Empty(MarkerSpots());
        }

        [Fact]
        public void WithoutTheIndicatorPrefabNoMarkerIsMadeAndTheErrorIsLogged()
        {
            const string path = "Prefabs/PositionIndicators/TeleporterChargingPositionIndicator";
            var prefab = LegacyResourcesAPI.assets[path];
            LegacyResourcesAPI.assets.Remove(path);
            StartTwoAltarStage();
            // The prefab is put back before the asserts, so a failing assert cannot leave it
            // missing for later tests.
            LegacyResourcesAPI.assets[path] = prefab;

            Assert.Empty(MarkerSpots());
            Assert.Contains("[Error : ShowAllPossibleNewtLocations] Indicador nativo indisponível.", log.ToString());
        }

        [Fact]
        public void TheOtherAddOnIsSilencedWhileThePluginIsLoadedAndHandedBackAfter()
        {
            Chainloader.LoadPlugins(typeof(LocateNewtPlugin));
            SceneManager.LoadScene(Host.Altar(First));
            Stage.Begin("golemplains");
            Assert.Equal(1, OtherAddOnIndicators);

            // Loading the plug-in is expected to remove the indicator already placed, not only to
            // stop new ones.
            Chainloader.LoadPlugins(typeof(NewtRoutesPlugin));
            Assert.Equal(0, OtherAddOnIndicators);
            Stage.Begin("golemplains");
            Assert.Equal(0, OtherAddOnIndicators);

            // Only the plug-in component is destroyed; its OnDestroy is expected to hand stage
            // starts back to the other add-on.
            Object.Destroy(Plugin);
            Stage.Begin("golemplains");
            Assert.Equal(1, OtherAddOnIndicators);
        }

        [Fact]
        public void AnAddOnWithoutTheHandlerLeavesAnErrorAndTheStageIsStillMarked()
        {
            // Loaded first, so it holds the other add-on's identifier when NewtRoutes looks for
            // it, but it has no stage-start handler.
            Chainloader.LoadPlugins(typeof(AddOnWithoutHandler));
            StartTwoAltarStage();

            Assert.Contains("[Error : ShowAllPossibleNewtLocations] Não foi possível suprimir", log.ToString());
            Assert.Equal(new[] { First, Second }, MarkerSpots());
        }

        [Fact]
        public void AcceptsTheThreeAltarModelNamesOnly()
        {
            Assert.All(new[] { "mdlNewtStatue", "mdlNewtStatue(Clone)", "mdlNewtStatue (2)" },
                name => Assert.True(CandidateCollector.IsAltarModel(name)));
            // The names accepted are the exact name, the (Clone) suffix, and a space followed by a
            // number in brackets; a longer name and null are refused.
            Assert.False(CandidateCollector.IsAltarModel("mdlNewtStatueBroken"));
            Assert.False(CandidateCollector.IsAltarModel(null));
        }

        [Fact]
        public void MergesSpotsUnderHalfAUnitApartAndDropsNaNOrInfinity()
        {
            var points = new List<Vector3> { new(0f, 0f, 0f) };

            // 0.4 away is under half a unit, so it is merged, while 0.6 is kept, leaving two
            // points.
            Assert.False(CandidateCollector.AddUnique(points, new(0.4f, 0f, 0f)));
            Assert.True(CandidateCollector.AddUnique(points, new(0f, 0.6f, 0f)));
            Assert.False(CandidateCollector.AddUnique(points, new(float.NaN, 5f, 5f)));
            Assert.False(CandidateCollector.AddUnique(points, new(5f, float.PositiveInfinity, 5f)));
            Assert.Equal(2, points.Count);
        }

        [Fact]
        public void TheSamePointsInAnotherOrderAreNotTheSame()
        {
            var first = new List<Vector3> { new(0f, 0f, 0f), new(5f, 0f, 0f) };

            Assert.True(CandidateCollector.SamePoints(first, new() { new(0.1f, 0f, 0f), new(5f, 0f, 0f) }));
            // Points are matched index by index, so the same two points swapped do not match,
            // while a shift of 0.1 still does.
            Assert.False(CandidateCollector.SamePoints(first, new() { new(5f, 0f, 0f), new(0f, 0f, 0f) }));
        }

        [BepInPlugin("com.yourname.NewtAltarBeacon", "LocateNewt", "0.9.0")]
        private sealed class AddOnWithoutHandler : BaseUnityPlugin
        {
        }
    }
}
