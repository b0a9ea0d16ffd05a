// The plug-in joined as the example joins it: the stand-in game's content, the plug-in added to a
// GameObject as BepInEx adds it, the game's load event, skins and frames.
using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

// The game's content, the catalogs and the console are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TetoRailgunner.Tests
{
    public class PluginTests
    {
        private const string Backpack = "RailGunnerArmature/ROOT/base/stomach/backpack";

        // Loads the game's content, lets change alter the body's model, then loads the plug-in,
        // reading its log from the console as the BepInEx stand-in writes it.
        private static (GameObject body, GameObject model, string log) Load(Action<GameObject> change = null)
        {
            var body = RailgunnerContent.Load();
            var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            change?.Invoke(model);
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                new GameObject("BepInEx_Manager").AddComponent<TetoRailgunnerPlugin>();
            }
            finally
            {
                Console.SetOut(console);
            }

            return (body, model, log.ToString());
        }

        // On or off, each renderer and light under the backpack.
        private static bool[] Lights(GameObject root)
        {
            var backpack = root.GetComponentsInChildren<Transform>(true).First(t => t.name == "backpack");
            return backpack.GetComponentsInChildren<Renderer>(true).Select(r => r.enabled)
                           .Concat(backpack.GetComponentsInChildren<Light>(true).Select(l => l.enabled))
                           .ToArray();
        }

        [Fact]
        public void LoadingAddsTetoSkin()
        {
            var (_, model, log) = Load();

            Assert.Contains("Added Kasane Teto skin to Railgunner", log);
            var skins = model.GetComponent<ModelSkinController>().skins;
            Assert.Equal(2, skins.Length);
            Assert.Equal("Kasane Teto", Language.GetString(skins[1].nameToken));
            Assert.Equal(new[] { skins[0] }, skins[1].baseSkins);

            // Meshes and materials sit on this model's renderers, not the default params' copy.
            var p = skins[1].skinDefParams;
            Renderer At(string path) => model.transform.Find(path).GetComponent<Renderer>();
            string MeshOn(string path) => p.meshReplacements.Single(mr => mr.renderer == At(path)).mesh.name;
            Assert.Equal("teto_body", MeshOn("mdlRailGunnerBase"));
            Assert.Equal("teto_hair", MeshOn("mdlRailGunnerMetal"));
            foreach (var path in new[] { "mdlRailgunBackpackMesh", "mdlRailGunBackpackScreen", Backpack + "/AllBackpackVFX Root/Idle/Monitor, Charging" })
            {
                Assert.Equal("tetoEmpty", MeshOn(path));
            }

            string MaterialOn(string path)
            {
                var m = p.rendererInfos.Single(ri => ri.renderer == At(path)).defaultMaterial;
                return m.name + " " + m.GetTexture("_MainTex").name;
            }

            Assert.Equal("matTetoBody teto_body", MaterialOn("mdlRailGunnerBase"));
            Assert.Equal("matTetoHair teto_hair", MaterialOn("mdlRailGunnerMetal"));

            var hidden = new[] { "AllBackpackVFX Root", "StatusLED, Backpack", "PowerLED, Barrel" };
            Assert.Equal(hidden.Select(n => model.transform.Find(Backpack + "/" + n).gameObject),
                         p.gameObjectActivations.Where(ga => !ga.shouldActivate).Select(ga => ga.gameObject));
            Assert.NotNull(model.GetComponent<TetoController>());
        }

        [Fact]
        public void BackpackLightsAreOffWhileTetoIsWorn()
        {
            var (_, model, _) = Load();
            var skins = model.GetComponent<ModelSkinController>();

            skins.ApplySkin(1);
            Frame.Run(model);
            Assert.DoesNotContain(true, Lights(model));

            skins.ApplySkin(0);
            Frame.Run(model);
            Assert.DoesNotContain(false, Lights(model));
        }

        [Fact]
        public void DisplayGetsOneControllerThatHidesLightsWhileShowingTeto()
        {
            var (body, _, _) = Load();
            var display = SurvivorCatalog.FindSurvivorDefFromBody(body).displayPrefab;

            RoR2Application.onLoad();
            RoR2Application.onLoad();
            Assert.Single(display.GetComponentsInChildren<TetoController>(true));

            // The display's skin index is out of range, so only its meshes tell which skin it shows.
            Frame.Run(display);
            Assert.DoesNotContain(false, Lights(display));
            TetoRailgunnerPlugin.Skin.Apply(display.GetComponentInChildren<CharacterModel>(true).gameObject);
            Frame.Run(display);
            Assert.DoesNotContain(true, Lights(display));
        }

        [Fact]
        public void FailuresInsideAddSkinAreLoggedNotThrown()
        {
            var (_, model, log) = Load(m => m.GetComponent<ModelSkinController>().skins[0].skinDefParamsAddress = null);
            Assert.Contains("Failed to add Teto skin", log);
            Assert.Contains("Railgunner default skin params not found", log);
            Assert.Single(model.GetComponent<ModelSkinController>().skins);

            // A missing backpack object is only a warning; the skin still goes in.
            (_, model, log) = Load(m => m.transform.Find(Backpack + "/PowerLED, Barrel").name = "gone");
            Assert.Contains("Not found: " + Backpack + "/PowerLED, Barrel", log);
            Assert.Equal(2, model.GetComponent<ModelSkinController>().skins.Length);
        }

        [Fact]
        public void ControllerDoesNotSwitchOnLightsItDidNotHide()
        {
            var (_, model, _) = Load();
            var light = model.GetComponentInChildren<Light>(true);

            light.enabled = false;
            Frame.Run(model);
            Assert.False(light.enabled);
        }
    }
}
