using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace TetoRailgunner
{
    /// <summary>
    /// A high execution order makes this LateUpdate run after the other scripts' LateUpdates, so
    /// lights are switched last in the frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class TetoController : MonoBehaviour
    {
        internal static SkinDef skin;

        private ModelSkinController skins;
        private CharacterModel model;
        private bool lightsHidden;
        private Renderer[] lightRenderers = new Renderer[0];
        private Light[] lights = new Light[0];

        void Awake()
        {
            skins = GetComponent<ModelSkinController>();
            model = GetComponent<CharacterModel>();

            var renderers = new List<Renderer>();
            var lts = new List<Light>();
            // Inactive children are included, so lights under an object that is disabled at Awake
            // are still collected.
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == "backpack")
                {
                    renderers.AddRange(t.GetComponentsInChildren<Renderer>(true));
                    lts.AddRange(t.GetComponentsInChildren<Light>(true));
                }

            lightRenderers = renderers.ToArray();
            lights = lts.ToArray();
        }

        // flips LED + any other lights on railgun under the same renderers + lights we found earlier.
        private void SetLights(bool on)
        {
            foreach (Renderer r in lightRenderers)
            {
                // make sure it's there, don't want to throw errors whenever we try to turn back on kasane teto, now do we?
                if (r != null)
                    r.enabled = on;
            }

            foreach (Light l in lights)
            {
                // also check here
                if (l != null)
                    l.enabled = on;
            }

            // Remembering the state means lights are only switched back on after this controller
            // hid them, not forced on every frame.
            lightsHidden = !on;
        }

        private bool SkinActive()
        {
            if (!skins || !skin || skins.skins == null)
                return false;

            int i = skins.currentSkinIndex;
            // The skin index is trusted when it is in range; otherwise the active skin is guessed
            // from whether a renderer carries the mesh named teto_body.
            if (i >= 0 && i < skins.skins.Length)
                return skins.skins[i] == skin;

            if (model && model.baseRendererInfos != null)
                return Array.Exists(model.baseRendererInfos, delegate(CharacterModel.RendererInfo r)
                {
                    var smr = r.renderer as SkinnedMeshRenderer;
                    return smr != null && smr.sharedMesh && smr.sharedMesh.name == "teto_body";
                });

            return false;
        }

        // LateUpdate, on account of LED needing to turn off after the other copy of model scripts fire in railgun
        private void LateUpdate()
        {
            // Runs each frame, so lights that other scripts re-enable are turned off again while
            // the skin is on.
            if (SkinActive())
                SetLights(false);
            else if (lightsHidden)
                SetLights(true);
        }
    }
}
