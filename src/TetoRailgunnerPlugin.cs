/*
 * Builds an extra skin for the body prefab loaded from Addressables by copying that body's default
 * skin parameters and swapping in meshes and materials that Assets makes from embedded resources.
 * AddSkin remaps each renderer and game object in those parameters onto the loaded model by
 * transform path, then overrides materials and meshes for the renderers it found and deactivates
 * the backpack light objects it can locate. The finished SkinDef is stored in Skin and in
 * TetoController.skin before the controller is attached, so the controller can compare the applied
 * skin against it. The display prefab gets its controller later, once the catalogs have loaded.
 */
using BepInEx;
using BepInEx.Logging;
using R2API;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace TetoRailgunner
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.bepis.r2api.skins", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    public class TetoRailgunnerPlugin : BaseUnityPlugin
    {
        public static SkinDef Skin { get; private set; }

        public const string PluginGUID    = "com.tellato.tetorailgunner";
        public const string PluginName    = "TetoRailgunner";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// The same token is registered with LanguageAPI in Awake and set as NameToken on the skin,
        /// so the skin's shown name comes from that registration.
        /// </summary>
        private const string SkinNameToken = "TELLATO_TETORAILGUNNER_SKIN_NAME";

        // path of the backpack bone in the railgunner rig
        private const string Backpack = "RailGunnerArmature/ROOT/base/stomach/backpack";

        internal static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;

            // register the skin name, then the skin itself
            try
            {
                LanguageAPI.Add(SkinNameToken, "Kasane Teto");
                AddSkin();
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to add Teto skin: " + e); // whoopty doo that's a bummer
            }
        }

        private void AddSkin()
        {
            // we're modifying not only the skin, but lighting (teehee)
            var body  = Load<GameObject>("RoR2/DLC1/Railgunner/RailgunnerBody.prefab");
            var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;

            // The first skin in the list is used as the template for every parameter and is also
            // passed as the only base skin.
            SkinDef baseSkin = model.GetComponent<ModelSkinController>().skins[0];

            // The parameters may be held inline or only as an addressable reference; LoadRef
            // returns null for an invalid reference, which the check below turns into an
            // exception.
            SkinDefParams p = baseSkin.skinDefParams ? baseSkin.skinDefParams
                                                      : LoadRef(baseSkin.skinDefParamsAddress);
            if (!p) throw new Exception("Railgunner default skin params not found");

            // the two live renderers
            var body_renderer   = (SkinnedMeshRenderer)FindRenderer(model, "mdlRailGunnerBase");
            // The casts throw if the renderer at either path is not skinned; ReadSkinnedMesh needs
            // target.bones to map the mesh's bone names.
            var hair_renderer = (SkinnedMeshRenderer)FindRenderer(model, "mdlRailGunnerMetal");

            // these get an empty mesh
            var backpackRenderer = FindRenderer(model, "mdlRailgunBackpackMesh");
            var screenRenderer = FindRenderer(model, "mdlRailGunBackpackScreen");
            // Unlike the other two renderers, this one sits under the backpack bone, so it is
            // found by its full path. FindRenderer throws if the path is missing.
            var monitorRenderer = FindRenderer(model,
                                                 Backpack + "/AllBackpackVFX Root/Idle/Monitor, Charging");

            // mesh and bind poses and stuff
            var bindposes   = Assets.ReadBindposes("bindposes.bin");
            var bodyMesh = Assets.ReadSkinnedMesh("teto_body.hkm", body_renderer, bindposes);
            var hairMesh = Assets.ReadSkinnedMesh("teto_hair.hkm", hair_renderer, bindposes);
            // A single empty mesh is shared by the three backpack renderers, which hides them
            // while their objects stay active.
            var emptyMesh = new Mesh { name = "tetoEmpty" };
            // Both materials are copies of the body renderer's default material; only the hair
            // gets an alpha texture and cutout.
            var baseMaterial = MaterialOf(p, body_renderer);
            Material bodyMaterial = Assets.MakeMaterial(baseMaterial, "matTetoBody",
                                               Assets.ReadTexture("teto_body.png", false), false, 0.06f, 10f);
            Material hairMaterial = Assets.MakeMaterial(baseMaterial, "matTetoHair",
                                               Assets.ReadTexture("teto_hair.png", true), true, 0.06f, 10f);

            // These tables are keyed by renderers of this model, so the lookups below only hit
            // when Resolve returns the same instance.
            var materials = new Dictionary<Renderer, Material>
            {
                [body_renderer] = bodyMaterial,
                [hair_renderer] = hairMaterial
            };
            var meshes = new Dictionary<Renderer, Mesh>
            {
                [body_renderer]   = bodyMesh,
                [hair_renderer] = hairMesh,
                [backpackRenderer] = emptyMesh,
                [screenRenderer] = emptyMesh,
                [monitorRenderer] = emptyMesh
            };

            // the skin params point at renderers of another copy of the model,
            // so map each one onto this model's renderer at the same path
            RoR2.CharacterModel.RendererInfo[] rendererInfos = p.rendererInfos.Select(delegate(CharacterModel.RendererInfo ri)
            {
                // Entries whose renderer resolves to one in the materials table get the new
                // material, and the address is cleared with it so the entry holds only that
                // material. Other entries keep their remapped renderer and original material.
                ri.renderer = Resolve(model, ri.renderer);
                if (ri.renderer && materials.TryGetValue(ri.renderer, out Material m))
                {
                    ri.defaultMaterial        = m;
                    ri.defaultMaterialAddress = null;
                }

                return ri;
            }).ToArray();
            // Existing mesh replacements are remapped the same way and overridden only for
            // renderers listed in meshes.
            List<SkinDefParams.MeshReplacement> meshReplacements = p.meshReplacements.Select(delegate(SkinDefParams.MeshReplacement mr)
             {
                 mr.renderer = Resolve(model, mr.renderer);
                 if (mr.renderer && meshes.TryGetValue(mr.renderer, out Mesh m))
                 {
                     mr.mesh        = m;
                     mr.meshAddress = null;
                 }

                 return mr;
             }).ToList();
            // Renderers in meshes that the default parameters don't already replace get a new
            // entry. For example, if only the body had a replacement, the hair and three backpack
            // renderers are appended, while the body entry was overwritten above.
            foreach (KeyValuePair<Renderer, Mesh> kv in meshes)
            {
                if (!meshReplacements.Any(delegate(SkinDefParams.MeshReplacement mr)
                {
                    return mr.renderer == kv.Key;
                }))
                {
                    meshReplacements.Add(new SkinDefParams.MeshReplacement
                    {
                        renderer  = kv.Key,
                        mesh = kv.Value
                    });
                }
            }

            // Object activations are kept as in the default skin and only remapped onto this
            // model.
            List<SkinDefParams.GameObjectActivation> gameObjectActivations =
                    p.gameObjectActivations.Select(delegate(SkinDefParams.GameObjectActivation ga)
            {
                ga.gameObject = ResolveObject(model, ga.gameObject);
                return ga;
            }).ToList();

            // no more beeps, no more booting up
            string[] leds = new[]
            {
                    Backpack + "/AllBackpackVFX Root",
                    Backpack + "/StatusLED, Backpack",
                    Backpack + "/PowerLED, Barrel"
            };
            // A missing light path only logs a warning, unlike FindRenderer, so the skin is still
            // built without that activation.
            foreach (string path in leds)
            {
                Transform t = model.transform.Find(path);
                if (t)
                {
                    gameObjectActivations.Add(new SkinDefParams.GameObjectActivation
                    {
                        gameObject     = t.gameObject,
                        shouldActivate = false
                    });
                }
                else
                    Logger.LogWarning("Not found: " + path);
            }

            var icon = R2API.Skins.CreateSkinIcon(new Color32(0xCE, 0x34, 0x46, 0xFF),
                                                   new Color32(0x34, 0x54, 0x70, 0xFF),
                                                   new Color32(0xE8, 0x70, 0x8C, 0xFF),
                                                   new Color32(0x20, 0x1A, 0x20, 0xFF));

            var info = new SkinDefParamsInfo
            {
                Name                    = "skinRailGunnerTeto",
                NameToken               = SkinNameToken,
                Icon                    = icon,
                RootObject              = model,
                BaseSkins               = new SkinDef[] { baseSkin },
                RendererInfos           = rendererInfos,
                MeshReplacements        = meshReplacements.ToArray(),
                ProjectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>(),
                GameObjectActivations   = gameObjectActivations.ToArray(),
                MinionSkinReplacements  = Array.Empty<SkinDefParams.MinionSkinReplacement>()
            };

            Skin = R2API.Skins.CreateNewSkinDef(info);

            if (!R2API.Skins.AddSkinToCharacter(body, Skin))
                throw new Exception("R2API refused the skin");

            // hand the def to the TetoController so it knows whether KT is the one currently applied
            TetoController.skin = Skin;
            // The controller goes on the prefab's model object, so model instances made from this
            // prefab carry it too.
            model.AddComponent<TetoController>();

            // the survivor's display prefab has its own model;
            // give it a controller too once the catalogs are loaded.
            RoR2Application.onLoad += () =>
            {
                // The survivor lookup may find nothing, and the null-conditional leaves display
                // null. The GetComponent check stops a second controller being added if this
                // handler runs again.
                GameObject display = SurvivorCatalog.FindSurvivorDefFromBody(body)?.displayPrefab;
                CharacterModel displayModel = display
                    ? display.GetComponentInChildren<CharacterModel>(true) : null;
                if (displayModel && !displayModel.GetComponent<TetoController>())
                    displayModel.gameObject.AddComponent<TetoController>();
            };

            Logger.LogInfo("Added Kasane Teto skin to Railgunner");
        }

        /// <summary>
        /// Matches by renderer name against the default parameters, preferring an inline material
        /// over an addressable one, then falls back to the renderer's shared material. It throws if
        /// neither gives a material.
        /// </summary>
        private static Material MaterialOf(SkinDefParams p, Renderer r)
        {
            foreach (CharacterModel.RendererInfo ri in p.rendererInfos)
            {
                if (ri.renderer && ri.renderer.name == r.name)
                {
                    Material m = ri.defaultMaterial ? ri.defaultMaterial
                                                     : LoadRef(ri.defaultMaterialAddress);
                    if (m) return m;
                }
            }

            Material shared = r.sharedMaterial;
            if (shared) return shared;

            throw new Exception("No material for " + r.name);
        }

        private static T Load<T>(string key) where T : UnityEngine.Object
        {
            // WaitForCompletion blocks until the asset is loaded, so every load in AddSkin
            // finishes before the next step.
            T o = Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
            if (!o) throw new Exception("Missing addressable " + key);
            return o;
        }

        private static T LoadRef<T>(AssetReferenceT<T> r) where T : UnityEngine.Object
        {
            // A null or invalid reference yields null instead of an exception, so callers can fall
            // back or throw their own error.
            if (r == null || !r.RuntimeKeyIsValid())
                return null;
            return Addressables.LoadAssetAsync<T>(r.RuntimeKey).WaitForCompletion();
        }

        /// <summary>
        /// The path is relative to the model root; a missing transform and a transform without a
        /// Renderer both throw.
        /// </summary>
        private static Renderer FindRenderer(GameObject model, string path)
        {
            Transform t = model.transform.Find(path);
            var r = t ? t.GetComponent<Renderer>() : null;
            if (!r) throw new Exception("Renderer not found: " + path);
            return r;
        }

        /// <summary>
        /// Walks up the parents until it reaches one named modelName. For a chain Model &gt;
        /// Armature &gt; Mesh with modelName "Model" it returns "Armature/Mesh". If no ancestor has
        /// that name, the root's name is included as well.
        /// </summary>
        private static string PathUnderModel(Transform t, string modelName)
        {
            var parts = new List<string>();
            while (t && t.name != modelName)
            {
                parts.Add(t.name);
                t = t.parent;
            }

            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Returns r unchanged when it is null or its path doesn't exist under model. It returns
        /// null when the transform found has no component of r's exact runtime type.
        /// </summary>
        private static Renderer Resolve(GameObject model, Renderer r)
        {
            if (!r) return r;
            Transform t = model.transform.Find(PathUnderModel(r.transform, model.name));
            if (!t) return r;

            return t.GetComponent(r.GetType()) as Renderer;
        }

        /// <summary>
        /// The same path remapping as Resolve, applied to a game object; it falls back to the
        /// original object when the path is not found.
        /// </summary>
        private static GameObject ResolveObject(GameObject model, GameObject g)
        {
            if (!g) return g;
            Transform t = model.transform.Find(PathUnderModel(g.transform, model.name));
            return t ? t.gameObject : g;
        }
    }
}
