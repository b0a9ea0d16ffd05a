// The readers behind the skin, on the embedded placeholder assets.
using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace TetoRailgunner.Tests
{
    public class AssetsTests
    {
        [Fact]
        public void ReadBindposesFillsRowByRow()
        {
            // The placeholder pose of stomach translates by (1, -1.5, 0.5).
            var pose = Assets.ReadBindposes("bindposes.bin")["stomach"];

            // The translation sits in column 3 and row 3 reads 0, 0, 0, 1, which holds only if the
            // sixteen floats fill each row before the next.
            Assert.Equal(new[] { 1f, -1.5f, 0.5f, 1f }, Enumerable.Range(0, 4).Select(row => pose[row, 3]));
            Assert.Equal(new[] { 0f, 0f, 0f, 1f }, Enumerable.Range(0, 4).Select(column => pose[3, column]));
        }

        [Fact]
        public void ReadSkinnedMeshMapsBonesOntoTheRigByName()
        {
            // The game's rig is ROOT, base, stomach, backpack; teto_body.hkm names stomach, then base.
            var model = RailgunnerContent.Load().GetComponent<ModelLocator>().modelTransform;
            // This renderer's bones are the rig the mesh is mapped onto: ROOT, base, stomach,
            // backpack, at indices 0 to 3 in the order BuildModel lists them.
            var rig = model.Find("mdlRailGunnerBase").GetComponent<SkinnedMeshRenderer>();
            var poses = Assets.ReadBindposes("bindposes.bin");

            var mesh = Assets.ReadSkinnedMesh("teto_body.hkm", rig, poses);

            // Each bone index is the named bone's place on the rig, so stomach reads 2 and base
            // reads 1.
            Assert.Equal(new[] { 2, 1, 2 }, mesh.boneWeights.Select(w => w.boneIndex0));
            Assert.Equal(1, mesh.boneWeights[2].boneIndex1);
            // Bind poses follow the rig's order, so slot 2 holds stomach's pose from the table.
            Assert.Equal(poses["stomach"], mesh.bindposes[2]);
            // ROOT has no bind pose in the table.
            Assert.Equal(Matrix4x4.identity, mesh.bindposes[0]);
        }

        [Fact]
        public void ReadersRefuseWhatTheyCannotUse()
        {
            var rig = new GameObject("rig").AddComponent<SkinnedMeshRenderer>();
            // The rig has stomach alone, so base, which the mesh names, has nowhere to map.
            rig.bones = new[] { new GameObject("stomach").transform };
            var poses = Assets.ReadBindposes("bindposes.bin");

            var e = Assert.Throws<Exception>(() => Assets.ReadSkinnedMesh("teto_body.hkm", rig, poses));
            Assert.Contains("bone base not on rig", e.Message);
            // A PNG handed to the mesh reader is refused as bad data.
            Assert.Throws<InvalidDataException>(() => Assets.ReadSkinnedMesh("teto_body.png", rig, poses));
            Assert.Throws<FileNotFoundException>(() => Assets.ReadTexture("teto_face.png", false));
        }

        [Fact]
        public void MakeMaterialTurnsCutoutOnForCutoutOnly()
        {
            var template = new Material();
            // The template already has CUTOUT, so the body case shows the keyword being turned
            // off, not just left unset.
            template.EnableKeyword("CUTOUT");
            var texture = Assets.ReadTexture("teto_hair.png", true);

            Assert.True(Assets.MakeMaterial(template, "hair", texture, true, 0f, 1f).IsKeywordEnabled("CUTOUT"));
            Assert.False(Assets.MakeMaterial(template, "body", texture, false, 0f, 1f).IsKeywordEnabled("CUTOUT"));
        }
    }
}
