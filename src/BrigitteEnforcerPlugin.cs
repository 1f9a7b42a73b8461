/*
 * Registers a Brigitte skin for the Enforcer when the plugin loads. It adds the name token, builds
 * the skin from four replacement meshes and materials read through Assets, registers it with
 * R2API's skin API, attaches BrigitteController to the Enforcer model prefab, and then installs
 * the barrier hit patch. Any exception along the way is logged as an error and stops the remaining
 * steps, so a failed skin also means no hit patch. Load and FindRenderer throw on a missing asset
 * or renderer instead of returning null, which sends such failures to that log.
 */
using System;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace BrigitteEnforcer
{
    [BepInEx.BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInEx.BepInDependency("com.bepis.r2api.skins")]
    [BepInEx.BepInDependency("com.bepis.r2api.language")]
    public class BrigitteEnforcerPlugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance that applies the patch.
        /// </summary>
        public const string PluginGUID = "com.tellato.brigitteenforcer";
        public const string PluginName = "BrigitteEnforcer";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Registered with LanguageAPI and used as the skin's NameToken.
        /// </summary>
        const string SkinNameToken = "TELLATO_BRIGITTEENFORCER_SKIN_NAME";
        internal static BepInEx.Logging.ManualLogSource Log;
        public static SkinDef Skin { get; private set; }

        void Awake()
        {
            // Set first so the other classes can log through it.
            Log = Logger;
            try
            {
                LanguageAPI.Add(SkinNameToken, "Brigitte");
                AddSkin();
                // Reached only if the skin was added without an exception.
                BarrierHits.Setup(new Harmony(PluginGUID));
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to add Brigitte skin: " + ex);
            }
        }

        void AddSkin()
        {
            var body = Load<GameObject>("RoR2/DLC4/Enforcer/Enforcer2Body.prefab");
            // Everything below works on the prefab's model, so bodies spawned from it later carry
            // the skin and the controller.
            var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            var controller = model.GetComponent<ModelSkinController>();

            // Each path must exist under the model, or FindRenderer throws.
            var bodyR = FindRenderer(model, "Enforcer_geo");
            var flailR = FindRenderer(model, "Enforcer_Gun_low");
            var shieldR = FindRenderer(model, "Enforcer_Shield_low");
            var hairR = FindRenderer(model, "FootLights");
            var shoulderR = FindRenderer(model, "ShoulderLights");

            // One set of bind poses is shared by all four replacement meshes.
            var bind = Assets.ReadBindposes("bindposes.bin");
            var bodyMesh = Assets.ReadSkinnedMesh("bg_body.hkm", bodyR, bind);
            var flailMesh = Assets.ReadSkinnedMesh("bg_flail.hkm", flailR, bind);
            var shieldMesh = Assets.ReadSkinnedMesh("bg_shield.hkm", shieldR, bind);
            var hairMesh = Assets.ReadSkinnedMesh("bg_hair.hkm", hairR, bind);

            // All four materials start from the stock body material.
            var template = Load<Material>("RoR2/DLC4/Enforcer/matEnforcer2Body.mat");
            var bodyMat = Assets.MakeMaterial(template, "matBrigitteBody",
                Assets.ReadTexture("bg_body.png"));
            var flailMat = Assets.MakeMaterial(template, "matBrigitteFlail",
                Assets.ReadTexture("bg_flail.png"));
            var shieldMat = Assets.MakeMaterial(template, "matBrigitteShield",
                Assets.ReadTexture("bg_shield.png"));
            shieldMat.SetTexture("_EmTex", Assets.ReadTexture("bg_shield_em.png"));
            shieldMat.SetColor("_EmColor", new Color(0.45f, 0.8f, 1f));
            shieldMat.SetFloat("_EmPower", 2f);
            // The hair rides on the foot lights renderer and gets an unlit
            // material of its own.
            var hairMat = Assets.MakeMaterial(template, "matBrigitteHair",
                Assets.ReadTexture("bg_hair.png"), unlit: true);

            // The model's first existing skin is the base; the renderer infos and mesh
            // replacements cover the same four renderers.
            Skin = R2API.Skins.CreateNewSkinDef(new R2API.SkinDefParamsInfo
            {
                Name = "skinEnforcerBrigitte",
                NameToken = SkinNameToken,
                Icon = R2API.Skins.CreateSkinIcon(
                    new Color32(150, 156, 162, 255),
                    new Color32(232, 160, 48, 255),
                    new Color32(140, 58, 28, 255),
                    new Color32(120, 205, 255, 255)),
                RootObject = model,
                BaseSkins = new[] { controller.skins[0] },
                RendererInfos = new[]
                {
                    RendererInfo(bodyR, bodyMat),
                    RendererInfo(flailR, flailMat),
                    RendererInfo(shieldR, shieldMat),
                    RendererInfo(hairR, hairMat),
                },
                MeshReplacements = new[]
                {
                    new RoR2.SkinDefParams.MeshReplacement { renderer = bodyR, mesh = bodyMesh },
                    new RoR2.SkinDefParams.MeshReplacement { renderer = flailR, mesh = flailMesh },
                    new RoR2.SkinDefParams.MeshReplacement { renderer = shieldR, mesh = shieldMesh },
                    new RoR2.SkinDefParams.MeshReplacement { renderer = hairR, mesh = hairMesh },
                },
                GameObjectActivations = new[]
                {
                    new RoR2.SkinDefParams.GameObjectActivation
                    {
                        // The FootLights object, which carries the hair mesh, is switched on, and
                        // the shoulder lights are switched off.
                        gameObject = hairR.gameObject, shouldActivate = true,
                    },
                    new RoR2.SkinDefParams.GameObjectActivation
                    {
                        gameObject = shoulderR.gameObject, shouldActivate = false,
                    },
                },
                ProjectileGhostReplacements = Array.Empty<RoR2.SkinDefParams.ProjectileGhostReplacement>(),
                MinionSkinReplacements = Array.Empty<RoR2.SkinDefParams.MinionSkinReplacement>(),
            });
            // A refused skin throws, so Awake logs it and skips the controller and the hit patch.
            if (!R2API.Skins.AddSkinToCharacter(body, Skin))
                throw new Exception("R2API refused the skin");
            // Set before the component is added so SkinActive can match this skin on any model.
            BrigitteController.skin = Skin;
            // Added to the prefab's model, so each model instantiated from it gets its own
            // controller.
            model.AddComponent<BrigitteController>();
            Logger.LogInfo("Added Brigitte skin to Enforcer");
        }

        internal static T Load<T>(string key) where T : UnityEngine.Object
        {
            // WaitForCompletion blocks until the Addressables load finishes; a missing asset
            // throws instead of returning null.
            var asset = Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
            if (!asset)
                throw new Exception("Missing addressable " + key);
            return asset;
        }

        static SkinnedMeshRenderer FindRenderer(GameObject model, string path)
        {
            // Transform.Find takes a path relative to the model root; a missing object, or one
            // without a SkinnedMeshRenderer, throws.
            var t = model.transform.Find(path);
            var smr = t ? t.GetComponent<SkinnedMeshRenderer>() : null;
            if (!smr)
                throw new Exception("Renderer not found: " + path);
            return smr;
        }

        /// <summary>
        /// Every replaced renderer casts shadows and still accepts overlays.
        /// </summary>
        static CharacterModel.RendererInfo RendererInfo(Renderer r, Material m) => new CharacterModel.RendererInfo
        {
            renderer = r,
            defaultMaterial = m,
            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
            ignoreOverlays = false,
        };
    }
}
