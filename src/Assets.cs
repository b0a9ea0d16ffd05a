using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;
using Stream = System.IO.Stream;

namespace TetoRailgunner
{
    // Loads the raw assets from the embedded resources
    // and turns them into meshes, textures and materials.
    internal static class Assets
    {
        private static Stream Open(string name)
        {
            // A null result means no resource with this exact manifest name, so it is turned into
            // an exception carrying the name.
            var stream = typeof(Assets).Assembly
                                        .GetManifestResourceStream(name);
            if (stream == null)
                throw new FileNotFoundException("Embedded resource missing: " + name);

            return stream;
        }

        // bone name -> bind pose
        public static Dictionary<string, Matrix4x4> ReadBindposes(string name)
        {
            const int ROW_LENGTH = 4; // floats in a row of the matrix
            const int MATRIX_SIZE = 16; // number of floats in the matrix
            using BinaryReader r = new BinaryReader(Open(name));
            var bindposes = new Dictionary<string, Matrix4x4>();

            // Layout is an int32 count, then per bone a length-prefixed UTF-8 name followed by 16
            // floats; a repeated bone name keeps the last matrix read.
            int count = r.ReadInt32();
            for(int i = 0; i < count; i++)
            {
                string bone = ReadString(r);
                Matrix4x4 m = default;
                for(int v = 0; v < MATRIX_SIZE; v++)
                {
                    // Floats fill the matrix row by row: v = 6 lands at row 1, column 2.
                    m[v / ROW_LENGTH, v % ROW_LENGTH] = r.ReadSingle();
                }

                bindposes[bone] = m;
            }

            return bindposes;
        }

        // rebuild a skinned mesh against the target renderer's rig.
        public static Mesh ReadSkinnedMesh(
                                             string name,
                                             SkinnedMeshRenderer target,
                                             Dictionary<string, Matrix4x4> bindposes)
        {
            using BinaryReader r = new BinaryReader(Open(name));

            // magic check for file
            string magic = new string(r.ReadChars(4));
            if (magic != "HKM1")
                throw new InvalidDataException(name);

            // Bone names come first because every later bone index in the file refers to this list
            // and must be remapped before use.
            int boneCount = r.ReadInt32();
            var boneNames = new string[boneCount];
            for(int i = 0; i < boneCount; i++)
            {
                boneNames[i] = ReadString(r);
            }

            // map the mesh's bones onto the target rig, bone by bone, by name.
            // a mesh that names a bone the target doesn't have is refused outright.
            Transform[] targetBones = target.bones;
            var byName = new Dictionary<string, int>();
            for(int i = 0; i < targetBones.Length; i++)
            {
                // Null bone slots are skipped, and when two bones share a name the first index
                // wins, so lookups by name stay stable.
                if (targetBones[i] && !byName.ContainsKey(targetBones[i].name))
                {
                    byName[targetBones[i].name] = i;
                }
            }

            // bone names -> indices, checking for invalid
            int[] boneMap = boneNames.Select(delegate(string b)
            {
                if (!byName.TryGetValue(b, out int i))
                {
                    throw new Exception(name + ": bone " + b + " not on " + target.name);
                }

                return i;
            }).ToArray();

            // Positions, normals and UVs are stored as three separate blocks of vertCount entries
            // each, in that order, so the read order here must match the file.
            int vertCount = r.ReadInt32();
            var vertices = new Vector3[vertCount];
            var normals = new Vector3[vertCount];
            var uvs = new Vector2[vertCount];

            for(int i = 0; i < vertCount; i++)
            {
                vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            }

            for(int i = 0; i < vertCount; i++)
            {
                normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            }

            for(int i = 0; i < vertCount; i++)
            {
                uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
            }

            // bone weights, since they're pretty much already vertex attributes ,
            // it makes sense to chuck them all in as arrays of components (which is how they're serialized in the HKM file)
            // (not really mesh "pure", but it does make our lives easier)
            int[] boneIndices = new int[vertCount * 4];
            for(int i = 0; i < boneIndices.Length; i++)
            {
                // File bone indices point into this file's own bone list; boneMap turns each into
                // an index into target.bones, and an out-of-range file index throws here.
                boneIndices[i] = boneMap[r.ReadInt32()];
            }

            BoneWeight[] boneWeights = new BoneWeight[vertCount];
            for(int i = 0; i < vertCount; i++)
            {
                // The four weights are used exactly as read, with no normalising, so the file must
                // already supply sums of one.
                float w0 = r.ReadSingle(),
                      w1 = r.ReadSingle(),
                      w2 = r.ReadSingle(),
                      w3 = r.ReadSingle();
                boneWeights[i] = new BoneWeight
                {
                    boneIndex0 = boneIndices[i * 4],
                    boneIndex1 = boneIndices[i * 4 + 1],
                    boneIndex2 = boneIndices[i * 4 + 2],
                    boneIndex3 = boneIndices[i * 4 + 3],
                    weight0 = w0,
                    weight1 = w1,
                    weight2 = w2,
                    weight3 = w3
                };
            }

            // indices that decide the triangle list
            int indexCount = r.ReadInt32();
            var indices = new int[indexCount];
            for(int i = 0; i < indexCount; i++)
            {
                indices[i] = r.ReadInt32();
            }

            // new mesh from the temp vertex, normal, uv, and index arrays
            var m = new Mesh { name = Path.GetFileNameWithoutExtension(name) };

            // force 32-bit indices for large meshes
            if (vertCount > UInt16.MaxValue)
                m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

            // with those temp arrays, we can now compose back a usable mesh with all the pretty details!
            m.vertices = vertices;
            m.normals = normals;
            m.uv = uvs;
            // Every index is treated as part of one triangle list in submesh 0, so indexCount
            // should be a multiple of three.
            m.SetIndices(indices, MeshTopology.Triangles, 0);
            m.boneWeights = boneWeights;
            // Bind poses follow target.bones slot by slot so they line up with the remapped bone
            // indices; a bone missing from the table, or a null slot, gets identity.
            m.bindposes = targetBones.Select(delegate(Transform b)
            {
                return b && bindposes.TryGetValue(b.name, out Matrix4x4 pose) ? pose : Matrix4x4.identity;
            }).ToArray();
            m.RecalculateTangents(); // didn't want another mesh, so recalculating on the fly is good enough
            m.RecalculateBounds();

            return m;
        }

        public static Texture2D ReadTexture(string name, bool alpha)
        {
            using Stream stream = Open(name);
            using MemoryStream mem = new MemoryStream();
            stream.CopyTo(mem);

            // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the
            // decoded image.
            var tex = new Texture2D(2, 2, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, true);
            tex.name = Path.GetFileNameWithoutExtension(name);

            // big guy loads the image, too (for PNG's)
            tex.LoadImage(mem.ToArray());
            // Compress needs readable pixels, so it runs before Apply marks the texture
            // unreadable; Apply leaves the mipmaps as they are.
            tex.Compress(true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            return tex;
        }

        // copy of the railgunner's own material so the shader matches the rest of the cast
        public static Material MakeMaterial(
                                             Material template,
                                             string name,
                                             Texture2D tex,
                                             bool cutout,
                                             float specular,
                                             float exponent)
        {
            // Copying the template keeps its shader and every property not overridden below.
            var m = new Material(template) { name = name };

            m.SetTexture("_MainTex", tex);
            m.SetColor("_Color", Color.white);

            m.SetTexture("_NormalTex", null);
            m.SetFloat("_NormalStrength", 0f);

            m.SetColor("_EmColor", Color.black);
            m.SetTexture("_EmTex", null);
            m.SetFloat("_EmPower", 0f);

            m.SetFloat("_SpecularStrength", specular);
            m.SetFloat("_SpecularExponent", exponent);

            // switches the keywords off explicitly
            m.SetFloat("_FEON", 0f);
            // The float and the keyword are both set because the shader variant follows the
            // keyword while the inspector shows the float.
            m.DisableKeyword("FRESNEL_EMISSION");
            m.SetFloat("_LimbRemovalOn", 0f);
            m.DisableKeyword("LIMBREMOVAL");

            m.SetFloat("_EnableCutout", cutout ? 1f : 0f);
            // Cutout enables alpha clipping, which the hair texture needs because it is loaded
            // with alpha.
            if (cutout)
                m.EnableKeyword("CUTOUT");
            else
                m.DisableKeyword("CUTOUT");

            return m;
        }

        private static string ReadString(BinaryReader r)
        {
            // Strings are an int32 byte length followed by UTF-8 bytes with no terminator.
            int length = r.ReadInt32();
            byte[] bytes = r.ReadBytes(length);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
