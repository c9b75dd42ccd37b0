/*
 * Marks every possible newt altar location on each stage with a cyan copy of the game's teleporter
 * position indicator, giving real and decoy spots the same look. Scene loads fill
 * candidatesByScene through CandidateCollector. RefreshStage waits one frame, scans all loaded
 * scenes and builds markers, then rescans after one real-time second and rebuilds only if the
 * point list changed. If the other locator plugin is loaded, its stage-start handler is
 * unsubscribed and its indicator destroyed, and OnDestroy subscribes that handler again. The end
 * of a run clears the markers and the cached points.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NewtRoutes
{
    /// <summary>
    /// The soft dependency makes BepInEx load the other locator first when it is installed, so its
    /// instance is already registered while Awake runs.
    /// </summary>
    [BepInPlugin(Guid, "ShowAllPossibleNewtLocations", Version)]
    [BepInDependency("com.yourname.NewtAltarBeacon", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class NewtRoutesPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.briberia.newtroutes";
        public const string Version = "1.1.0";
        private const string LocateNewtGuid = "com.yourname.NewtAltarBeacon";
        private const string IndicatorPath = "Prefabs/PositionIndicators/TeleporterChargingPositionIndicator";
        /// <summary>
        /// With fewer game-backed altars than this, the markers fall back to every statue model
        /// found.
        /// </summary>
        private const int MinRealAltars = 2;
        /// <summary>
        /// Compared case-insensitively with sceneDef.baseSceneName; these stages never get markers.
        /// </summary>
        private static readonly string[] StagesWithoutNewtAltars = { "bazaar", "limbo", "mysteryspace" };

        /// <summary>
        /// Keyed by Scene.handle. Each entry only grows across scans until its scene unloads or the
        /// run ends.
        /// </summary>
        private readonly Dictionary<int, ScenePoints> candidatesByScene = new();
        private readonly List<GameObject> markers = new();
        private ConfigEntry<float> iconScale;
        private Coroutine refreshCoroutine;
        private System.Action<Stage> originalLocateNewtHandler;
        private BaseUnityPlugin originalLocateNewt;

        private void Awake()
        {
            // AcceptableValueRange limits the scale to between 0.1 and 2.
            iconScale = Config.Bind("Markers", "IconScale", 0.5f,
                new ConfigDescription(
                    "Icon width and height relative to LocateNewt/vanilla. 0.5 = 50% smaller.",
                    new AcceptableValueRange<float>(0.1f, 2f)));
            iconScale.SettingChanged += OnScaleChanged;
            SuppressOriginalLocator();

            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            Stage.onStageStartGlobal += OnStageStart;
            Run.onRunDestroyGlobal += OnRunDestroyed;
            Logger.LogInfo(
                $"ShowAllPossibleNewtLocations {Version}: todos os pontos possíveis, sem revelar o altar sorteado. " +
                $"Escala: {iconScale.Value}");
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            Stage.onStageStartGlobal -= OnStageStart;
            Run.onRunDestroyGlobal -= OnRunDestroyed;
            if (iconScale != null)
                iconScale.SettingChanged -= OnScaleChanged;
            // Reuses the run cleanup to stop the coroutine, destroy the markers and drop the
            // cached points.
            OnRunDestroyed(null);
            // Subscribes the other plugin's handler again, so its marker returns once this plugin
            // is gone.
            if (originalLocateNewt != null && originalLocateNewtHandler != null)
                Stage.onStageStartGlobal += originalLocateNewtHandler;
        }

        private void SuppressOriginalLocator()
        {
            if (!Chainloader.PluginInfos.TryGetValue(LocateNewtGuid, out var info))
                return;

            try
            {
                var plugin = info.Instance;
                var method = plugin.GetType().GetMethod(
                    "OnStageStart",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic,
                    null,
                    new[] { typeof(Stage) },
                    null) ?? throw new System.MissingMethodException("LocateNewt.OnStageStart");
                // A delegate built on the same instance and method compares equal to the one that
                // plugin subscribed, which is what lets the removal below work.
                var handler = (System.Action<Stage>)System.Delegate.CreateDelegate(
                    typeof(System.Action<Stage>), plugin, method);
                // Any reflection failure before this point, such as OnStageStart not being found,
                // goes to the catch block and leaves the other plugin's handler subscribed.
                Stage.onStageStartGlobal -= handler;
                originalLocateNewt = plugin;
                originalLocateNewtHandler = handler;

                var indicatorField = plugin.GetType().GetField(
                    "altarIndicator",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);
                // If the field is missing or empty, the destroy step is skipped; the handler
                // removal above still holds.
                var indicator = indicatorField?.GetValue(plugin) as Component;
                if (indicator != null)
                    Destroy(indicator.gameObject);

                Logger.LogInfo("Marcador do LocateNewt original suprimido nesta sessão; DLL original preservada.");
            }
            catch (System.Exception error)
            {
                Logger.LogError("Não foi possível suprimir esta versão do LocateNewt. " +
                                "Desative-o no gerenciador para não revelar o altar real. " + error.Message);
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Replaces any earlier entry for the same handle with a fresh collection.
            candidatesByScene[scene.handle] = CandidateCollector.Collect(scene);
        }

        private void OnSceneUnloaded(Scene scene)
        {
            candidatesByScene.Remove(scene.handle);
            // Markers are rebuilt from the remaining scenes, so the unloaded scene's points
            // disappear.
            ClearMarkers();
            if (CanShowForStage(Stage.instance))
                BuildMarkers();
        }

        private void OnStageStart(Stage stage)
        {
            // Stops any pending refresh so two coroutines never build markers for different
            // stages.
            ClearMarkers();
            if (refreshCoroutine != null) StopCoroutine(refreshCoroutine);
            refreshCoroutine = StartCoroutine(RefreshStage(stage));
        }

        private IEnumerator RefreshStage(Stage stage)
        {
            // Waits one frame so the stage's objects exist before the scan.
            yield return null;
            if (!CanShowForStage(stage))
            {
                refreshCoroutine = null;
                yield break;
            }

            ScanLoadedScenes();
            BuildMarkers();

            // Uses a real-time wait, so a paused game with time scale zero does not hold back the
            // second pass.
            yield return new WaitForSecondsRealtime(1f);
            // Checked again because the stage may have changed or the run may have ended during
            // the wait.
            if (CanShowForStage(stage))
            {
                // Taken before the rescan. Scanning only adds points, so a difference means new
                // spots appeared or the choice between real altars and all models changed.
                var before = GetCandidatePoints();
                ScanLoadedScenes();
                var after = GetCandidatePoints(out var usedAllModels);
                if (!CandidateCollector.SamePoints(before, after))
                    BuildMarkers();
                var format = usedAllModels
                    ? "{0}: {1} locais possíveis marcados (mapa sem altares do jogo suficientes; usando todos os modelos de altar)."
                    : "{0}: {1} locais possíveis marcados.";
                Logger.LogInfo(string.Format(format, stage.sceneDef.baseSceneName, markers.Count));
            }
            refreshCoroutine = null;
        }

        private static bool CanShowForStage(Stage stage)
        {
            // The Stage.instance check turns away a stale stage passed in by a coroutine started
            // for an earlier stage.
            if (Run.instance == null || stage == null || Stage.instance != stage || stage.sceneDef == null)
                return false;

            var sceneName = stage.sceneDef.baseSceneName;
            foreach (var excluded in StagesWithoutNewtAltars)
            {
                if (string.Equals(sceneName, excluded, System.StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        private void ScanLoadedScenes()
        {
            for (var index = 0; index < SceneManager.sceneCount; index++)
            {
                var scene = SceneManager.GetSceneAt(index);
                if (!scene.IsValid() || !scene.isLoaded)
                    continue;

                // Scenes missed by sceneLoaded get an entry here. Existing entries are scanned
                // into again, so their lists only grow.
                if (!candidatesByScene.TryGetValue(scene.handle, out var points))
                {
                    points = new ScenePoints();
                    candidatesByScene.Add(scene.handle, points);
                }
                CandidateCollector.CollectInto(scene, points);
            }
        }

        private List<Vector3> GetCandidatePoints()
        {
            return GetCandidatePoints(out _);
        }

        private List<Vector3> GetCandidatePoints(out bool usedAllModels)
        {
            var realPoints = new List<Vector3>();
            var allModels = new List<Vector3>();
            foreach (var scene in candidatesByScene.Values)
            {
                foreach (var point in scene.Real) CandidateCollector.AddUnique(realPoints, point);
                foreach (var point in scene.All) CandidateCollector.AddUnique(allModels, point);
            }

            // With 3 real and 5 models, the 3 real points are returned. With 1 real and 4 models,
            // the 4 models are returned and usedAllModels is true. With 0 and 0, the list is empty
            // and the flag is false.
            if (realPoints.Count >= MinRealAltars)
            {
                usedAllModels = false;
                return realPoints;
            }

            // Only reports the fallback when it actually adds points beyond the real ones.
            usedAllModels = allModels.Count > realPoints.Count;
            return allModels;
        }

        private void BuildMarkers()
        {
            ClearMarkers();
            var indicator = LegacyResourcesAPI.Load<GameObject>(IndicatorPath);
            if (indicator == null)
            {
                Logger.LogError("Indicador nativo indisponível.");
                return;
            }

            var icon = LegacyResourcesAPI.Load<Sprite>("Textures/MiscIcons/texShopPortalIcon");
            foreach (var point in GetCandidatePoints())
            {
                // Each marker floats 2 units above its statue position.
                var marker = Instantiate(indicator, point + Vector3.up * 2f, Quaternion.identity);
                marker.name = "NewtRoutes_Candidate";
                // Added before the component check; ClearMarkers later skips entries that are
                // already destroyed.
                markers.Add(marker);

                var native = marker.GetComponent<PositionIndicator>();
                if (native == null)
                {
                    Destroy(marker);
                    continue;
                }

                // Detaches the indicator from any target object.
                native.targetTransform = null;
                // Scales from the prefab's own scale on each build, so changing IconScale never
                // stacks.
                marker.transform.localScale = marker.transform.localScale * iconScale.Value;

                foreach (var charge in marker.GetComponentsInChildren<global::RoR2.UI.ChargeIndicatorController>(true))
                {
                    // With the controller off and its text hidden, no charge progress appears; its
                    // icons are switched to the shop portal icon.
                    charge.enabled = false;
                    if (charge.chargingText != null)
                        charge.chargingText.gameObject.SetActive(false);
                    if (icon != null && charge.iconSprites is not null)
                    {
                        foreach (var sprite in charge.iconSprites)
                        {
                            if (sprite != null) sprite.sprite = icon;
                        }
                    }
                }

                foreach (var renderer in marker.GetComponentsInChildren<SpriteRenderer>(true))
                    renderer.color = Color.cyan;
            }
        }

        private void OnScaleChanged(object sender, System.EventArgs args)
        {
            // Rebuilds at once so the new scale shows, but only on a stage that is allowed
            // markers.
            if (CanShowForStage(Stage.instance))
                BuildMarkers();
        }

        private void ClearMarkers()
        {
            foreach (var marker in markers)
            {
                // Unity's null check skips markers that were already destroyed.
                if (marker != null)
                    Destroy(marker);
            }
            markers.Clear();
        }

        private void OnRunDestroyed(Run run)
        {
            // Also reached from OnDestroy with a null run.
            if (refreshCoroutine != null) StopCoroutine(refreshCoroutine);
            refreshCoroutine = null;
            ClearMarkers();
            candidatesByScene.Clear();
        }
    }
}
