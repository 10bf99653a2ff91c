/*
 * Adds a road type cloned from the highest road template, one level higher and faster, and appends
 * it to the game's building list. It keeps the road's shop visibility, speed multiplier, build
 * cost, villager speed cap and tooltip in step with three config entries. RegisterOnInit must run
 * first: it builds the model and subscribes the config handler, and ApplyLiveConfigToModel and
 * OnSettlementStarted do nothing while the model is null. After each road mesh is built, a Harmony
 * postfix moves highway quads into a second submesh drawn with a gold-tinted copy of the road
 * atlas. The same tint routine, which maps luminance onto an amber ramp, also builds the shop
 * icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eremite.Buildings;
using Eremite.Controller.Roads;
using Eremite.Model;
using HarmonyLib;
using ATS_API.Helpers;
using ATS_API.Localization;
using ATS_ImperialLogistics.Helpers;
using UnityEngine;
using BepInEx.Configuration;

namespace ATS_ImperialLogistics.Roads
{
    /// <summary>
    /// Holds all state in static fields, so a single highway model, icon and gilded material are
    /// shared for the whole session.
    /// </summary>
    public static class ImperialHighwayManager
    {
        public const string HighwayShortName = "Imperial_Highway";
        /// <summary>
        /// Prefixing the plugin GUID keeps the name apart from the game's own buildings; the
        /// duplicate check in registration and the road matching in mesh styling both compare
        /// against this exact string.
        /// </summary>
        public static readonly string HighwayModelName = $"{Plugin.PluginGuid}_{HighwayShortName}";

        private static RoadModel _highwayModel;
        /// <summary>
        /// Template the model was cloned from; ApplyLiveConfigToModel reads its modificator so the
        /// highway stays at least 0.05 above it.
        /// </summary>
        private static RoadModel _reinforcedRoadRef;
        /// <summary>
        /// Vanilla speed cap, captured once so it can be restored when highways are disabled; zero
        /// means it has not been captured yet.
        /// </summary>
        private static float _vanillaMaxVillagerSpeed;
        /// <summary>
        /// Set only after a successful registration, so a call that returns early or throws is
        /// tried again on the next RegisterOnInit.
        /// </summary>
        private static bool _registered;

        // Gilded icon cache — built once and reused
        private static Texture2D _highwayIconTexture;
        private static Sprite    _highwayIconSprite;
        // Gilded copy of the road atlas material, rebuilt when the source material changes.
        private static Material  _sourceRoadMaterial;
        private static Material  _highwayRoadMaterial;
        /// <summary>
        /// Owned by the gilded material and destroyed together with it when the base material
        /// changes.
        /// </summary>
        private static Texture2D _highwayAtlasTexture;

        // Reflection caches for the road mesh styling.
        private static readonly FieldInfo RoadsGenRoadsField = AccessTools.Field(typeof(RoadsGenerator), "roads");
        /// <summary>
        /// Private fields of the road generator, resolved once; if any lookup fails the styling
        /// pass leaves the mesh untouched.
        /// </summary>
        private static readonly FieldInfo RoadsGenTrianglesField = AccessTools.Field(typeof(RoadsGenerator), "triangles");
        private static readonly FieldInfo RoadsGenMeshField = AccessTools.Field(typeof(RoadsGenerator), "mesh");
        private static readonly FieldInfo RoadsGenMeshFilterField = AccessTools.Field(typeof(RoadsGenerator), "meshFilter");

        /// <summary>
        /// Null until registration succeeds; the tooltip patch matches buildings by reference
        /// against this instance.
        /// </summary>
        public static RoadModel HighwayModel => _highwayModel;

        public static void RegisterOnInit()
        {
            // Needs the settings' building list; without it the method returns quietly so a later
            // call can register.
            if (_registered || Svc.Cfg?.Buildings == null) return;

            try
            {
                RoadModel reinforced = BuildingTypes.ReinforcedRoad.ToBuildingModel() as RoadModel;
                if (reinforced == null)
                {
                    // Fallback: highest level RoadModel
                    reinforced = Svc.Cfg.Buildings
                        .OfType<RoadModel>()
                        .OrderByDescending(r => r.level)
                        .FirstOrDefault();
                }

                RoadModel source = reinforced;
                if (source == null)
                {
                    Plugin.Log.LogWarning("ImperialHighwayManager: Could not locate Reinforced Road template.");
                    return;
                }

                _reinforcedRoadRef = source;

                // The cap is read only while the stored value is still zero, so it is taken before
                // ApplyLiveConfigToModel below raises it.
                if (Svc.Cfg.perksConfig != null && _vanillaMaxVillagerSpeed <= 0f)
                    _vanillaMaxVillagerSpeed = Svc.Cfg.perksConfig.maxVillagerAbsoluteSpeed;

                // Instantiate copies the template's serialized fields, so anything not overwritten
                // below keeps the template's value.
                _highwayModel = UnityEngine.Object.Instantiate(source);
                _highwayModel.name = HighwayModelName;
                // Keep the cloned ScriptableObject alive across scene loads.
                _highwayModel.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_highwayModel);

                // One level above the template, e.g. a level 3 template gives level 4.
                _highwayModel.level = source.level + 1;
                // Order the highway right after its template.
                FieldInfo orderField = AccessTools.Field(typeof(BuildingModel), "order");
                if (orderField != null)
                {
                    // The order field is private, so it is read and written by reflection; if it
                    // cannot be found the cloned order stays as is.
                    int baseOrder = (int)orderField.GetValue(source);
                    orderField.SetValue(_highwayModel, baseOrder + 1);
                }

                // Shop availability, unlocking and requirements
                _highwayModel.replaces = null;
                _highwayModel.isActive = true;
                // Shop visibility follows the enable setting here and again on every
                // ApplyLiveConfigToModel call.
                _highwayModel.isInShop = ModConfig.EnableImperialHighways.Value;
                _highwayModel.canBePicked = true;
                _highwayModel.initiallyEssential = false;
                _highwayModel.dlc = DLCType.Base;
                // Empty arrays, so the clone carries none of the template's requirements or
                // usability tags.
                _highwayModel.requirements = Array.Empty<BaseModelRequirement>();
                _highwayModel.usabilityTags = Array.Empty<ModelTag>();

                // Gilded gold/amber icon derived from the template's icon.
                _highwayModel.icon = CreateGildedIconSprite(source.icon) ?? source.icon;

                // Apply initial speed / cost configs
                ApplyLiveConfigToModel();

                // Localization strings
                _highwayModel.displayName = LocalizationManager.ToLocaText(Plugin.PluginGuid, HighwayShortName, "DisplayName", "Imperial Highway", SystemLanguage.English);
                // This text reflects config at registration time; the Description getter postfix
                // replaces it with fresh text on each read.
                var loca = LocalizationManager.ToLocaText(Plugin.PluginGuid, HighwayShortName, "Description", GetLiveDescriptionText(), SystemLanguage.English);

                // Set the private description field
                AccessTools.Field(typeof(BuildingModel), "description")?.SetValue(_highwayModel, loca);

                // Register so game scenes load it
                if (!Svc.Cfg.Buildings.Any(b => b != null && b.Name == HighwayModelName))
                {
                    // Grows the settings array in place by one slot; the name check above stops
                    // repeated registration from adding a second entry.
                    int len = Svc.Cfg.Buildings.Length;
                    Array.Resize(ref Svc.Cfg.Buildings, len + 1);
                    Svc.Cfg.Buildings[len] = _highwayModel;

                    // Flush cached model map to ensure immediate availability
                    object buildingsCacheObj = AccessTools.Field(typeof(Settings), "buildingsCache")?.GetValue(Svc.Cfg);
                    // buildingsCache and its cache field are private and reached by reflection; if
                    // either is missing the appended array entry stays and nothing is reset.
                    if (buildingsCacheObj != null)
                    {
                        AccessTools.Field(buildingsCacheObj.GetType(), "cache")?.SetValue(buildingsCacheObj, null);
                    }
                }

                // Listen for config changes
                ModConfig.HighwaySpeedBonus.SettingChanged += OnHighwayConfigChanged;
                // All three settings share one handler, which re-applies the whole config rather
                // than just the changed value.
                ModConfig.HighwayBuildPacksCost.SettingChanged += OnHighwayConfigChanged;
                ModConfig.EnableImperialHighways.SettingChanged += OnHighwayConfigChanged;

                _registered = true;
                // Percentage for the log, e.g. a modificator of 1.30 gives +30.
                int pct = Mathf.RoundToInt((_highwayModel.modificator - 1f) * 100f);
                Plugin.Log.LogInfo($"ImperialHighwayManager registered '{HighwayModelName}' (level={_highwayModel.level}, modificator={_highwayModel.modificator:F2} [+{pct}%], cost={ModConfig.HighwayBuildPacksCost.Value} Build Pack).");
            }
            catch (Exception ex)
            {
                // An exception leaves _registered false; fields assigned before the throw, such as
                // _highwayModel, keep their values.
                Plugin.Log.LogError($"Failed registering Imperial Highway: {ex}");
            }
        }

        private static void OnHighwayConfigChanged(object sender, EventArgs e)
        {
            // Re-applies config, then unlocks the model if a settlement is running and highways
            // are enabled; disabling only hides the road from the shop and does not lock it again.
            ApplyLiveConfigToModel();
            if (Svc.Active && ModConfig.EnableImperialHighways.Value)
            {
                EnsureUnlockedInActiveSettlement();
            }
        }

        public static void ApplyLiveConfigToModel()
        {
            // Every step writes to the cloned model, so nothing happens before registration.
            if (_highwayModel == null) return;

            bool introduced = ModConfig.EnableImperialHighways.Value;
            _highwayModel.isInShop = introduced;

            // Takes the larger of template modificator + 0.05 and 1 + bonus: with a template at
            // 1.25 and a bonus of 0.5 this is max(1.30, 1.50) = 1.50, and with a bonus of 0.1 it
            // stays 1.30; without a template the floor is 1.3.
            float dynamicModificator = Mathf.Max((_reinforcedRoadRef != null ? _reinforcedRoadRef.modificator + 0.05f : 1.3f), 1f + ModConfig.HighwaySpeedBonus.Value);
            _highwayModel.modificator = dynamicModificator;

            // Raise the villager max walk speed cap while highways are enabled
            if (Svc.Cfg?.perksConfig != null)
            {
                // Starting from the captured vanilla value keeps repeated calls from compounding
                // the raise.
                float baseMax = _vanillaMaxVillagerSpeed > 0f ? _vanillaMaxVillagerSpeed : Svc.Cfg.perksConfig.maxVillagerAbsoluteSpeed;
                // When enabled the cap becomes at least 3.5 times the multiplier, e.g. 3.5 × 1.5 =
                // 5.25 if the vanilla cap is lower; when disabled it goes back to the vanilla
                // value.
                Svc.Cfg.perksConfig.maxVillagerAbsoluteSpeed = introduced ? Mathf.Max(baseMax, 3.5f * dynamicModificator) : baseMax;
            }

            // Negative settings count as zero, which makes the highway free to build.
            int costAmount = Mathf.Max(0, ModConfig.HighwayBuildPacksCost.Value);
            if (costAmount > 0)
            {
                var packGood = GoodsTypes.BuildingMaterialsPack.ToGoodModel();
                // If the pack good cannot be resolved, requiredGoods keeps its previous value,
                // which on the first call is the template's cost.
                if (packGood != null)
                {
                    _highwayModel.requiredGoods = new[] { new GoodRef { good = packGood, amount = costAmount } };
                }
            }
            else
            {
                _highwayModel.requiredGoods = Array.Empty<GoodRef>();
            }
        }

        public static string GetLiveDescriptionText()
        {
            // Before registration this falls back to 1 + bonus, so a bonus of 0.25 reads +25;
            // afterwards the real multiplier, including the 0.05 floor over the template, is
            // shown.
            int pct = Mathf.RoundToInt(((_highwayModel != null ? _highwayModel.modificator : 1f + ModConfig.HighwaySpeedBonus.Value) - 1f) * 100f);
            return $"A masterwork arterial trunk road paved with packed building materials. Increases villager walk speed by +{pct}% and can be dragged directly over Dirt, Paved, or Reinforced Roads to upgrade them.";
        }

        public static void OnSettlementStarted()
        {
            if (_highwayModel == null) return;

            // Re-applies config so the shared settings match current values before the unlock
            // check.
            ApplyLiveConfigToModel();

            if (ModConfig.EnableImperialHighways.Value)
            {
                EnsureUnlockedInActiveSettlement();
            }
        }

        private static void EnsureUnlockedInActiveSettlement()
        {
            // No unlock happens while the save converter's revert lock is set.
            if (Persistence.VanillaSaveConverter.IsRevertLocked) return;

            if (_highwayModel != null && Svc.GameContent != null)
            {
                // Checking first means an already unlocked model is neither unlocked again nor
                // logged.
                if (!Svc.GameContent.IsUnlocked(_highwayModel))
                {
                    Svc.GameContent.Unlock(_highwayModel);
                    Plugin.Log.LogInfo("Unlocked Imperial Highway in active settlement Roads build menu.");
                }
            }
        }

        // ── Highway submesh styling (gilded atlas) ──────────────────────────────
        // The game renders ALL roads through ONE mesh with ONE atlas material. Highway road
        // quads are moved into a second submesh that uses a gilded copy of the atlas material,
        // while all other roads keep the original material.
        internal static void ApplyHighwaySubmeshStyling(RoadsGenerator generator)
        {
            if (generator == null) return;
            // All four generator fields must resolve to the expected types, otherwise the mesh is
            // left as the generator built it.
            var meshFilter = RoadsGenMeshFilterField?.GetValue(generator) as MeshFilter;
            var mesh = RoadsGenMeshField?.GetValue(generator) as Mesh;
            var roads = RoadsGenRoadsField?.GetValue(generator) as List<Road>;
            var triangles = RoadsGenTrianglesField?.GetValue(generator) as int[];
            if (meshFilter == null || mesh == null || roads == null || triangles == null) return;

            var renderer = meshFilter.GetComponent<MeshRenderer>();
            if (renderer == null) return;

            Material baseMat = GetBaseRoadMaterial(renderer);
            if (baseMat == null) return;

            int count = roads.Count;
            // Road i is taken to own the six indices (two triangles) starting at i × 6; if the
            // index array is too short for that layout, the mesh keeps one material.
            if (count == 0 || triangles.Length < count * 6)
            {
                EnsureSingleMaterial(renderer, baseMat);
                return;
            }

            // Count the Imperial Highway roads
            int hwCount = 0;
            // This pass only counts, so both output arrays can be sized exactly.
            for (int i = 0; i < count; i++)
            {
                var road = roads[i];
                if (road?.model != null && string.Equals(road.model.Name, HighwayModelName, StringComparison.Ordinal))
                    hwCount++;
            }

            // With no highways the renderer goes back to one material, clearing a split left from
            // an earlier build.
            if (hwCount == 0)
            {
                EnsureSingleMaterial(renderer, baseMat);
                return;
            }

            Material hwMat = GetOrCreateHighwayRoadMaterial(baseMat);
            if (hwMat == null)
            {
                EnsureSingleMaterial(renderer, baseMat);
                return;
            }

            // Partition into two submeshes: [0] = non-highway, [1] = highway
            var outTris = new int[(count - hwCount) * 6];
            // E.g. 10 roads with 3 highways give 42 indices for submesh 0 and 18 for submesh 1.
            var hwTris = new int[hwCount * 6];
            int oi = 0, hi = 0;
            // Copies each road's six indices into the matching array, keeping road order within
            // each submesh.
            for (int i = 0; i < count; i++)
            {
                int src = i * 6;
                var road = roads[i];
                bool isHw = road?.model != null && string.Equals(road.model.Name, HighwayModelName, StringComparison.Ordinal);
                if (isHw)
                {
                    hwTris[hi++] = triangles[src]; hwTris[hi++] = triangles[src + 1]; hwTris[hi++] = triangles[src + 2];
                    hwTris[hi++] = triangles[src + 3]; hwTris[hi++] = triangles[src + 4]; hwTris[hi++] = triangles[src + 5];
                }
                else
                {
                    outTris[oi++] = triangles[src]; outTris[oi++] = triangles[src + 1]; outTris[oi++] = triangles[src + 2];
                    outTris[oi++] = triangles[src + 3]; outTris[oi++] = triangles[src + 4]; outTris[oi++] = triangles[src + 5];
                }
            }

            // Replaces the index list with the two partitions; vertex data is shared by both and
            // not changed.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(outTris, 0);
            mesh.SetTriangles(hwTris, 1);

            // Apply multi-material array
            var currentMats = renderer.sharedMaterials;
            // Compared by reference, so the material array is reassigned only when it differs.
            if (currentMats == null || currentMats.Length != 2 || (object)currentMats[0] != baseMat || (object)currentMats[1] != hwMat)
            {
                renderer.sharedMaterials = new Material[] { baseMat, hwMat };
            }
        }

        private static Material GetBaseRoadMaterial(MeshRenderer renderer)
        {
            var currentMats = renderer.sharedMaterials;
            // Slot 0 is the base unless it is empty or is the gilded copy; then the material
            // recorded at the last gilding is used, which is null before any gilding.
            if (currentMats != null && currentMats.Length > 0 && currentMats[0] != null && (object)currentMats[0] != _highwayRoadMaterial)
                return currentMats[0];
            return _sourceRoadMaterial; // fallback to cached source road material
        }

        private static void EnsureSingleMaterial(MeshRenderer renderer, Material baseMat)
        {
            var currentMats = renderer.sharedMaterials;
            // Reassigns only when the renderer does not already hold the base material alone.
            if (currentMats == null || currentMats.Length != 1 || (object)currentMats[0] != baseMat)
            {
                renderer.sharedMaterials = new Material[] { baseMat };
            }
        }

        private static Material GetOrCreateHighwayRoadMaterial(Material baseMat)
        {
            // The cached copy is reused only while the base material is the same object it was
            // built from.
            if (_highwayRoadMaterial != null && (object)_sourceRoadMaterial == baseMat)
                return _highwayRoadMaterial;

            try
            {
                // Clean up stale cached material/texture if source material changes
                if (_highwayRoadMaterial != null)
                {
                    // The old material and atlas were created here with HideAndDontSave, so they
                    // are destroyed explicitly before rebuilding.
                    UnityEngine.Object.Destroy(_highwayRoadMaterial);
                    _highwayRoadMaterial = null;
                }
                if (_highwayAtlasTexture != null)
                {
                    UnityEngine.Object.Destroy(_highwayAtlasTexture);
                    _highwayAtlasTexture = null;
                }

                _sourceRoadMaterial = baseMat;
                // The copy keeps the base shader and settings; only its texture or colour is
                // changed below.
                _highwayRoadMaterial = new Material(baseMat)
                {
                    name = "ImperialHighway_RoadMat",
                    hideFlags = HideFlags.HideAndDontSave
                };

                // Detect the texture property (_MainTex, _BaseMap or the material's main texture)
                Texture srcTex = null;
                string texProp = null;

                if (baseMat.HasProperty("_MainTex") && baseMat.GetTexture("_MainTex") != null)
                {
                    texProp = "_MainTex";
                    srcTex = baseMat.GetTexture("_MainTex");
                }
                else if (baseMat.HasProperty("_BaseMap") && baseMat.GetTexture("_BaseMap") != null)
                {
                    texProp = "_BaseMap";
                    srcTex = baseMat.GetTexture("_BaseMap");
                }
                else if (baseMat.mainTexture != null)
                {
                    // Marker value telling the assign step below to use the mainTexture property
                    // instead of a named property.
                    texProp = "__mainTexture";
                    srcTex = baseMat.mainTexture;
                }

                // Scale one and offset zero copy the whole atlas at its native size.
                if (srcTex != null && srcTex.width > 0 && srcTex.height > 0)
                {
                    // Gild the atlas texture!
                    _highwayAtlasTexture = CreateGildedTexture(srcTex, Vector2.one, Vector2.zero, srcTex.width, srcTex.height, addBorderGlow: false);
                    if (_highwayAtlasTexture != null)
                    {
                        if (texProp == "__mainTexture")
                        {
                            _highwayRoadMaterial.mainTexture = _highwayAtlasTexture;
                        }
                        else
                        {
                            _highwayRoadMaterial.SetTexture(texProp, _highwayAtlasTexture);
                            // With both properties present the gilded atlas also goes on _BaseMap,
                            // so a shader reading either one sees it.
                            if (texProp == "_MainTex" && _highwayRoadMaterial.HasProperty("_BaseMap"))
                            {
                                _highwayRoadMaterial.SetTexture("_BaseMap", _highwayAtlasTexture);
                            }
                        }
                    }
                }
                else
                {
                    // Texture-less flat-color material fallback: set the color property to an amber gold.
                    Color gold = new Color(1.0f, 0.82f, 0.32f, 1.0f);
                    if (_highwayRoadMaterial.HasProperty("_Color")) _highwayRoadMaterial.SetColor("_Color", gold);
                    if (_highwayRoadMaterial.HasProperty("_BaseColor")) _highwayRoadMaterial.SetColor("_BaseColor", gold);
                }

                Plugin.Log.LogInfo($"ImperialHighwayManager built gilded highway material (shader='{baseMat.shader?.name}', texProp='{texProp ?? "none"}', size={((object)srcTex != null ? srcTex.width : 0)}x{((object)srcTex != null ? srcTex.height : 0)}).");
                return _highwayRoadMaterial;
            }
            catch (Exception ex)
            {
                // Null makes the caller fall back to the single base material.
                Plugin.Log.LogWarning("Failed creating Imperial Highway material: " + ex.Message);
                return null;
            }
        }

        // ── Gilded Icon Generator ───────────────────────────────────────────────
        // Takes the original building icon and applies a luminance-preserving amber-to-gold palette ramp
        private static Sprite CreateGildedIconSprite(Sprite baseSprite)
        {
            // Built once; later calls return the cached sprite whatever sprite is passed.
            if (_highwayIconSprite != null) return _highwayIconSprite;
            if (baseSprite == null || baseSprite.texture == null) return null;

            try
            {
                Rect sprRect = baseSprite.textureRect;
                int w = Mathf.RoundToInt(sprRect.width);
                int h = Mathf.RoundToInt(sprRect.height);

                if (w <= 0 || h <= 0 || baseSprite.texture.width <= 0 || baseSprite.texture.height <= 0) return null;

                // The sprite may sit inside a larger texture, so its rect becomes a UV scale and
                // offset, e.g. a 128 px wide rect at x = 64 on a 512 px texture gives scale 0.25
                // and offset 0.125.
                Vector2 uvScale = new Vector2(sprRect.width / baseSprite.texture.width, sprRect.height / baseSprite.texture.height);
                Vector2 uvOffset = new Vector2(sprRect.x / baseSprite.texture.width, sprRect.y / baseSprite.texture.height);

                _highwayIconTexture = CreateGildedTexture(baseSprite.texture, uvScale, uvOffset, w, h, addBorderGlow: true);
                if (_highwayIconTexture == null) return null;

                // Centre pivot and the base sprite's pixels per unit keep the icon at the same
                // size.
                _highwayIconSprite = Sprite.Create(
                    _highwayIconTexture,
                    new Rect(0, 0, w, h),
                    new Vector2(0.5f, 0.5f),
                    baseSprite.pixelsPerUnit
                );
                _highwayIconSprite.name = "ImperialHighway_Icon";
                _highwayIconSprite.hideFlags = HideFlags.HideAndDontSave;
                return _highwayIconSprite;
            }
            catch (Exception ex)
            {
                // Null makes RegisterOnInit keep the template icon.
                Plugin.Log.LogWarning("Failed creating gilded Imperial Highway icon, using base icon: " + ex.Message);
                return null;
            }
        }

        // Shared GPU blit and CPU color-mapping helper to gild any texture atlas or sprite icon
        private static Texture2D CreateGildedTexture(Texture srcTex, Vector2 uvScale, Vector2 uvOffset, int targetWidth, int targetHeight, bool addBorderGlow)
        {
            // The active render target is saved because ReadPixels below reads from whichever
            // RenderTexture is active; finally restores it.
            RenderTexture prevRT = RenderTexture.active;
            // Temporary sRGB target sized to the output, released in finally even if an exception
            // is thrown.
            RenderTexture rt = RenderTexture.GetTemporary(targetWidth, targetHeight, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);

            try
            {
                // Blitting samples just the scaled and offset UV region on the GPU, so the source
                // texture need not be readable from script.
                Graphics.Blit(srcTex, rt, uvScale, uvOffset);
                RenderTexture.active = rt;

                // The atlas (addBorderGlow false) gets a mip chain; the icon is created without
                // one.
                Texture2D tex = new Texture2D(targetWidth, targetHeight, TextureFormat.RGBA32, !addBorderGlow, false)
                {
                    name = addBorderGlow ? "ImperialHighway_IconTex" : "ImperialHighway_AtlasTex",
                    hideFlags = HideFlags.HideAndDontSave
                };
                // Copying the sampling settings keeps the gilded texture filtering and wrapping
                // like its source.
                tex.wrapMode = srcTex.wrapMode;
                tex.filterMode = srcTex.filterMode;
                tex.anisoLevel = srcTex.anisoLevel;

                tex.ReadPixels(new Rect(0, 0, targetWidth, targetHeight), 0, 0, false);
                Color32[] pixels = tex.GetPixels32();

                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 c = pixels[i];
                    // Fully transparent pixels are left unchanged.
                    if (c.a == 0) continue;

                    // Weighted luminance
                    float lum = (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f;

                    // Highly metallic polished-gold shaping:
                    // 1. Perceptual gamma curve
                    float gCurve = Mathf.Pow(lum, 0.85f);
                    // 2. 1.15x brightness boost + 0.05 base to lift stone shadows
                    float lumBoosted = gCurve * 1.15f + 0.05f;
                    // Boosted values reach 1 once luminance is about 0.80, so all brighter pixels
                    // land at the top of the ramp.
                    float brightness = Mathf.Clamp01(lumBoosted);

                    float outR, outG, outB;
                    // The three bands join at 0.28 and 0.72 with matching colours, so the ramp has
                    // no steps. The 0.05 lift keeps brightness at or above 0.05. Black becomes
                    // brightness = 0.05, giving t ≈ 0.18 and R ≈ 0.25. White clamps to 1, giving
                    // (1.0, 0.93, 0.62). Mid-grey 128 becomes brightness ≈ 0.69, giving t ≈ 0.93
                    // and R ≈ 0.91.
                    if (brightness < 0.28f)
                    {
                        float t = brightness / 0.28f;
                        outR = Mathf.Lerp(0.18f, 0.56f, t);
                        outG = Mathf.Lerp(0.11f, 0.37f, t);
                        outB = Mathf.Lerp(0.05f, 0.11f, t);
                    }
                    else if (brightness < 0.72f)
                    {
                        // The middle band spans 0.44 of brightness, so brightness 0.50 gives t =
                        // 0.5 and R = 0.75.
                        float t = (brightness - 0.28f) / 0.44f;
                        outR = Mathf.Lerp(0.56f, 0.94f, t);
                        outG = Mathf.Lerp(0.37f, 0.74f, t);
                        outB = Mathf.Lerp(0.11f, 0.26f, t);
                    }
                    else
                    {
                        float t = (brightness - 0.72f) / 0.28f;
                        outR = Mathf.Lerp(0.94f, 1.0f, t);
                        outG = Mathf.Lerp(0.74f, 0.93f, t);
                        outB = Mathf.Lerp(0.26f, 0.62f, t);
                    }

                    // Alpha is kept so transparency and edges match the source; clamping guards
                    // rounding outside 0 to 255.
                    pixels[i] = new Color32(
                        (byte)Mathf.Clamp(Mathf.RoundToInt(outR * 255f), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt(outG * 255f), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt(outB * 255f), 0, 255),
                        c.a
                    );
                }

                if (addBorderGlow)
                {
                    // Border width scales with the shorter side: 144 px gives 144 / 36 = 4 px,
                    // while a 64 px icon gets the 2 px minimum.
                    int borderThickness = Math.Max(2, Math.Min(targetWidth, targetHeight) / 36);
                    Color32 goldenBorder = new Color32(255, 224, 118, 255); // Bright amber gold border
                    for (int y = 0; y < targetHeight; y++)
                    {
                        for (int x = 0; x < targetWidth; x++)
                        {
                            if (x < borderThickness || x >= targetWidth - borderThickness || y < borderThickness || y >= targetHeight - borderThickness)
                            {
                                // Pixels are stored row by row, so row y starts at y × width.
                                int idx = y * targetWidth + x;
                                // Only border pixels more than half opaque are recoloured, so
                                // transparent margins around the icon stay transparent.
                                if (pixels[idx].a > 128)
                                {
                                    pixels[idx] = goldenBorder;
                                }
                            }
                        }
                    }
                }

                // Apply pixel modifications back to graphics memory
                tex.SetPixels32(pixels);
                // Uploads the pixels, builds mipmaps only for the atlas, and marks the texture
                // unreadable so its CPU copy is released.
                tex.Apply(!addBorderGlow, true);

                return tex;
            }
            finally
            {
                RenderTexture.active = prevRT;
                RenderTexture.ReleaseTemporary(rt);
            }
        }
    }

    // ── Runtime Patches ───────────────────────────────────────────────
    [HarmonyPatch]
    internal static class ImperialHighwayPatches
    {
        // 1. Live-update tooltip descriptions when user changes config in-game.
        [HarmonyPatch(typeof(BuildingModel), "Description", MethodType.Getter)]
        [HarmonyPostfix]
        private static void BuildingModel_Description_Postfix(BuildingModel __instance, ref string __result)
        {
            try
            {
                // The reference comparison picks out the highway model; every other building keeps
                // its own description.
                if (__instance != null && (object)__instance == ImperialHighwayManager.HighwayModel)
                {
                    // Rebuilt on each read, so a speed change made in game shows in the next
                    // tooltip.
                    __result = ImperialHighwayManager.GetLiveDescriptionText();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Error updating highway tooltip: {ex.Message}");
            }
        }

        // 2. Visual submesh styling of highway road entries (gold tint)
        [HarmonyPatch(typeof(RoadsGenerator), "CreateMesh")]
        [HarmonyPostfix]
        private static void RoadsGenerator_CreateMesh_Postfix(RoadsGenerator __instance)
        {
            try
            {
                // Runs after each mesh creation so the split is re-applied to the freshly built
                // triangles.
                ImperialHighwayManager.ApplyHighwaySubmeshStyling(__instance);
            }
            catch (Exception ex)
            {
                // Logging here keeps an exception from escaping into the game's mesh creation.
                Plugin.Log.LogWarning($"Error styling Imperial Highway road mesh: {ex.Message}");
            }
        }
    }
}
