// Stand-in for the game's Railgunner content, which ships in the game's own asset bundles: the
// body prefab under its Addressables key, its default skin, whose params and one material are
// reached by address, the survivor with its character-select display, and the skin's name.
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public static class RailgunnerContent
    {
        public const string BodyKey = "RoR2/DLC1/Railgunner/RailgunnerBody.prefab";
        private const string ParamsKey = "RoR2/DLC1/Railgunner/skinRailGunnerDefault_params.asset";
        private const string BaseMaterialKey = "RoR2/DLC1/Railgunner/matRailGunnerBase.mat";
        private const string Backpack = "RailGunnerArmature/ROOT/base/stomach/backpack";

        // The first five are skinned; the last two are the backpack's LEDs, each with a Light.
        private static readonly string[] RendererPaths =
        {
            "mdlRailGunnerBase",
            "mdlRailGunnerMetal",
            "mdlRailgunBackpackMesh",
            "mdlRailGunBackpackScreen",
            Backpack + "/AllBackpackVFX Root/Idle/Monitor, Charging",
            Backpack + "/StatusLED, Backpack",
            Backpack + "/PowerLED, Barrel"
        };

        // Builds the content anew, as the game loads it, and returns the body prefab.
        public static GameObject Load()
        {
            var meshes = RendererPaths.Take(5).Select(p => new Mesh { name = Path.GetFileName(p) }).ToArray();
            var materials = RendererPaths.Select(p => new Material { name = "mat " + Path.GetFileName(p) }).ToArray();

            // The default skin's params point at the renderers of a copy of the model of their own.
            var template = BuildModel(meshes, materials).GetComponent<CharacterModel>().baseRendererInfos;
            var rendererInfos = template.ToArray();
            rendererInfos[0].defaultMaterial = null;
            rendererInfos[0].defaultMaterialAddress = new AssetReferenceT<Material>(BaseMaterialKey);
            Addressables.assets[BaseMaterialKey] = materials[0];
            Addressables.assets[ParamsKey] = new SkinDefParams
            {
                rendererInfos = rendererInfos,
                // The charging monitor is a VFX mesh, which skins leave alone.
                meshReplacements = template.Take(4).Select(ri => new SkinDefParams.MeshReplacement
                {
                    renderer = ri.renderer,
                    mesh = ((SkinnedMeshRenderer)ri.renderer).sharedMesh
                }).ToArray(),
                gameObjectActivations = new SkinDefParams.GameObjectActivation[0]
            };
            var defaultSkin = new SkinDef
            {
                name = "skinRailGunnerDefault",
                nameToken = "RAILGUNNER_DEFAULT_SKIN_NAME",
                skinDefParamsAddress = new AssetReferenceT<SkinDefParams>(ParamsKey)
            };
            Language.strings[defaultSkin.nameToken] = "Default";

            var body = new GameObject("RailgunnerBody");
            var model = BuildModel(meshes, materials);
            model.transform.parent = body.transform;
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            model.GetComponent<ModelSkinController>().skins = new[] { defaultSkin };
            defaultSkin.rootObject = model;
            Addressables.assets[BodyKey] = body;

            // Character select shows a skin on the display with SkinDef.Apply, and leaves the
            // display's own index outside its skins.
            var display = new GameObject("RailgunnerDisplay");
            var displayModel = BuildModel(meshes, materials);
            displayModel.transform.parent = display.transform;
            var displaySkins = displayModel.GetComponent<ModelSkinController>();
            displaySkins.skins = new[] { defaultSkin };
            displaySkins.currentSkinIndex = -1;

            SurvivorCatalog.survivorDefs.Clear();
            SurvivorCatalog.survivorDefs.Add(new SurvivorDef { bodyPrefab = body, displayPrefab = display });
            return body;
        }

        // One copy of the model: its renderers with their default meshes and materials, skinned
        // ones bound to the armature, a CharacterModel and a ModelSkinController.
        private static GameObject BuildModel(Mesh[] meshes, Material[] materials)
        {
            var model = new GameObject("mdlRailGunner");
            Create(model.transform, Backpack);
            var bones = model.transform.Find("RailGunnerArmature/ROOT").GetComponentsInChildren<Transform>(true);

            var infos = new CharacterModel.RendererInfo[RendererPaths.Length];
            for (var i = 0; i < RendererPaths.Length; i++)
            {
                var go = Create(model.transform, RendererPaths[i]).gameObject;
                Renderer renderer;
                if (i < meshes.Length)
                {
                    var smr = go.AddComponent<SkinnedMeshRenderer>();
                    smr.bones = bones;
                    smr.sharedMesh = meshes[i];
                    renderer = smr;
                }
                else
                {
                    renderer = go.AddComponent<MeshRenderer>();
                    go.AddComponent<Light>();
                }

                renderer.sharedMaterial = materials[i];
                infos[i] = new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = materials[i] };
            }

            model.AddComponent<CharacterModel>().baseRendererInfos = infos;
            model.AddComponent<ModelSkinController>();
            return model;
        }

        // Finds or makes each object along path under parent, and returns the last.
        private static Transform Create(Transform parent, string path)
        {
            foreach (var name in path.Split('/'))
            {
                var child = parent.Find(name);
                if (!child)
                {
                    child = new GameObject(name).transform;
                    child.parent = parent;
                }

                parent = child;
            }

            return parent;
        }
    }
}
