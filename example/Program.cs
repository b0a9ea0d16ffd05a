// Does the host's part on the stand-ins, and no more: the game loads its content, BepInEx loads
// the plug-in, the game fires its load event, and then the skins are worn and shown, a frame each.
using System;
using System.Linq;
using RoR2;
using TetoRailgunner;
using UnityEngine;

var body = RailgunnerContent.Load();
// BepInEx's chainloader adds each plug-in to a GameObject, which runs the plug-in's Awake.
new GameObject("BepInEx_Manager").AddComponent<TetoRailgunnerPlugin>();
RoR2Application.onLoad?.Invoke();

var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
var skins = model.GetComponent<ModelSkinController>();
var display = SurvivorCatalog.FindSurvivorDefFromBody(body).displayPrefab;

Console.WriteLine("Skins on the body:");
foreach (var skin in skins.skins)
{
    Console.WriteLine($"  {skin.name}: {Language.GetString(skin.nameToken)}");
}

var teto = TetoRailgunnerPlugin.Skin.skinDefParams;
Console.WriteLine("Kasane Teto meshes:");
foreach (var mr in teto.meshReplacements)
{
    Console.WriteLine($"  {mr.renderer.name}: {mr.mesh.name}, {mr.mesh.vertexCount} vertices");
}

Console.WriteLine("Kasane Teto materials:");
foreach (var ri in teto.rendererInfos)
{
    var m = ri.defaultMaterial;
    Console.WriteLine($"  {ri.renderer.name}: {m.name}, texture {m.GetTexture("_MainTex")?.name ?? "none"}, cutout {m.IsKeywordEnabled("CUTOUT")}");
}

Console.WriteLine("Kasane Teto deactivates:");
foreach (var ga in teto.gameObjectActivations.Where(ga => !ga.shouldActivate))
{
    Console.WriteLine($"  {ga.gameObject.name}");
}

skins.ApplySkin(1);
RunFrame("Kasane Teto worn");
skins.ApplySkin(0);
RunFrame("default skin worn");
TetoRailgunnerPlugin.Skin.Apply(display.GetComponentInChildren<CharacterModel>(true).gameObject);
RunFrame("Kasane Teto shown on the display");

void RunFrame(string what)
{
    Frame.Run(body);
    Frame.Run(display);
    Console.WriteLine($"{what}: backpack on the body {Lit(body)}; on the display {Lit(display)}");
}

// How many of the backpack's renderers and lights are on.
static string Lit(GameObject root)
{
    var backpack = root.GetComponentsInChildren<Transform>(true).First(t => t.name == "backpack");
    var renderers = backpack.GetComponentsInChildren<Renderer>(true);
    var lights = backpack.GetComponentsInChildren<Light>(true);
    return $"{renderers.Count(r => r.enabled)}/{renderers.Length} renderers, {lights.Count(l => l.enabled)}/{lights.Length} lights";
}
