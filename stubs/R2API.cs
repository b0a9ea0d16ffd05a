// Stand-in for R2API's Language and Skins modules, which the plug-in depends on. Unlike the engine
// stand-ins it does the work for real: it keeps language strings for the game's Language, builds
// skin icons and skin defs, and adds a skin to a body's model.
using System.Linq;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.strings[key] = value;
    }

    public struct SkinDefParamsInfo
    {
        public string Name;
        public string NameToken;
        public Sprite Icon;
        public GameObject RootObject;
        public SkinDef[] BaseSkins;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDefParams.MeshReplacement[] MeshReplacements;
        public SkinDefParams.ProjectileGhostReplacement[] ProjectileGhostReplacements;
        public SkinDefParams.GameObjectActivation[] GameObjectActivations;
        public SkinDefParams.MinionSkinReplacement[] MinionSkinReplacements;
    }

    public static class Skins
    {
        // A 2x2 texture with one pixel for each colour, bottom row first as textures are stored.
        public static Sprite CreateSkinIcon(Color32 top, Color32 right, Color32 bottom, Color32 left)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.SetPixels32(new[] { left, bottom, top, right });
            texture.Apply(false, false);
            return new Sprite { texture = texture };
        }

        public static SkinDef CreateNewSkinDef(SkinDefParamsInfo info)
        {
            return new SkinDef
            {
                name = info.Name,
                nameToken = info.NameToken,
                icon = info.Icon,
                rootObject = info.RootObject,
                baseSkins = info.BaseSkins,
                skinDefParams = new SkinDefParams
                {
                    rendererInfos = info.RendererInfos,
                    meshReplacements = info.MeshReplacements,
                    gameObjectActivations = info.GameObjectActivations,
                    projectileGhostReplacements = info.ProjectileGhostReplacements,
                    minionSkinReplacements = info.MinionSkinReplacements
                }
            };
        }

        // Appends the skin to the skins of the body's model; false when there is no such model.
        public static bool AddSkinToCharacter(GameObject bodyPrefab, SkinDef skin)
        {
            var locator = bodyPrefab ? bodyPrefab.GetComponent<ModelLocator>() : null;
            var controller = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ModelSkinController>() : null;
            if (!controller)
                return false;

            controller.skins = controller.skins.Append(skin).ToArray();
            return true;
        }
    }
}
