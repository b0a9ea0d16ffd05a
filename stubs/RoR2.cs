// Stand-in for the game's own types (namespace RoR2) that the plug-in uses: skins and their
// params, the character model, its locator and skin controller, the survivor catalog, the
// language table and the event the game fires once its catalogs are loaded. Skins are applied
// plainly: meshes and materials, by path under the model.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace RoR2
{
    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public SkinDefParams skinDefParams;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress;

        // Puts each mesh replacement's mesh, and each renderer info's material, on the renderer at
        // the same path under model; params, meshes and materials may be given by address.
        public void Apply(GameObject model)
        {
            var p = skinDefParams ? skinDefParams : Load(skinDefParamsAddress);
            foreach (var mr in p.meshReplacements)
            {
                if (Find(model, mr.renderer) is SkinnedMeshRenderer smr)
                    smr.sharedMesh = mr.mesh ? mr.mesh : Load(mr.meshAddress);
            }

            foreach (var ri in p.rendererInfos)
            {
                var r = Find(model, ri.renderer);
                if (r)
                    r.sharedMaterial = ri.defaultMaterial ? ri.defaultMaterial : Load(ri.defaultMaterialAddress);
            }
        }

        private static T Load<T>(AssetReferenceT<T> address) where T : Object
        {
            return address == null ? null : Addressables.LoadAssetAsync<T>(address.RuntimeKey).WaitForCompletion();
        }

        // The path that r has under its own model (the object holding the CharacterModel) names
        // the renderer it stands for on every copy of that model.
        private static Renderer Find(GameObject model, Renderer r)
        {
            if (!r)
                return null;

            var parts = new List<string>();
            for (var t = r.transform; !t.GetComponent<CharacterModel>(); t = t.parent)
            {
                parts.Insert(0, t.name);
            }

            var found = model.transform.Find(string.Join("/", parts));
            return found ? found.GetComponent<Renderer>() : null;
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public GameObjectActivation[] gameObjectActivations;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
            public AssetReferenceT<Mesh> meshAddress;
        }

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public struct ProjectileGhostReplacement
        {
        }

        public struct MinionSkinReplacement
        {
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        public RendererInfo[] baseRendererInfos;

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public AssetReferenceT<Material> defaultMaterialAddress;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
        public int currentSkinIndex;

        public void ApplySkin(int skinIndex)
        {
            currentSkinIndex = skinIndex;
            skins[skinIndex].Apply(gameObject);
        }
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
    }

    public static class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();

        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) => survivorDefs.FirstOrDefault(s => s.bodyPrefab == body);
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        // A token with no text reads as itself, as the game shows it.
        public static string GetString(string token) => strings.TryGetValue(token, out var text) ? text : token;
    }

    public static class RoR2Application
    {
        // Fired by the game once its catalogs are loaded.
        public static Action onLoad;
    }
}
