using System;
using System.IO;
using UnityEngine;

namespace BrigitteEnforcer
{
    // Reads the files embedded from src/assets/; a name that isn't there throws.
    // A .hkm mesh is little-endian: int32 vertex count; per vertex float32 x3 position, x3 normal,
    // x2 uv, int32 x4 bone index, float32 x4 bone weight; int32 index count; int32 triangle indices.
    // bindposes.bin holds 16 little-endian float32 a matrix, column by column.
    internal static class Assets
    {
        static byte[] Read(string file)
        {
            using (var stream = typeof(Assets).Assembly.GetManifestResourceStream(file))
            {
                if (stream == null)
                    throw new Exception("Missing asset " + file);
                return new BinaryReader(stream).ReadBytes((int)stream.Length);
            }
        }

        static BinaryReader Reader(string file) => new BinaryReader(new MemoryStream(Read(file)));

        public static Texture2D ReadTexture(string file, bool mipmaps = true, TextureWrapMode wrap = TextureWrapMode.Clamp)
        {
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps)
            {
                name = Path.GetFileNameWithoutExtension(file),
                wrapMode = wrap,
            };
            if (!ImageConversion.LoadImage(tex, Read(file)))
                throw new Exception("Not an image: " + file);
            return tex;
        }

        public static Matrix4x4[] ReadBindposes(string file)
        {
            var r = Reader(file);
            var poses = new Matrix4x4[r.BaseStream.Length / 64];
            for (var i = 0; i < poses.Length; i++)
                poses[i] = new Matrix4x4(Vector4(r), Vector4(r), Vector4(r), Vector4(r));
            return poses;
        }

        static Vector4 Vector4(BinaryReader r) =>
            new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        static Vector3 Vector3(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        /// <summary>
        /// The bone indices point into the renderer's bones, which are kept as they are.
        /// </summary>
        public static Mesh ReadSkinnedMesh(string file, SkinnedMeshRenderer renderer, Matrix4x4[] bindposes)
        {
            var bones = renderer.bones.Length;
            if (bindposes.Length != bones)
                throw new Exception($"{file}: {bindposes.Length} bind poses for {bones} bones");
            var r = Reader(file);
            var count = r.ReadInt32();
            var vertices = new Vector3[count];
            var normals = new Vector3[count];
            var uv = new Vector2[count];
            var weights = new BoneWeight[count];
            for (var i = 0; i < count; i++)
            {
                vertices[i] = Vector3(r);
                normals[i] = Vector3(r);
                uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                var w = new BoneWeight
                {
                    boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(),
                    boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(),
                    weight0 = r.ReadSingle(), weight1 = r.ReadSingle(),
                    weight2 = r.ReadSingle(), weight3 = r.ReadSingle(),
                };
                foreach (var bone in new[] { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 })
                    if (bone < 0 || bone >= bones)
                        throw new Exception($"{file}: vertex {i} names bone {bone} of {bones}");
                weights[i] = w;
            }
            var triangles = new int[r.ReadInt32()];
            for (var i = 0; i < triangles.Length; i++)
                triangles[i] = r.ReadInt32();
            var mesh = new Mesh
            {
                name = Path.GetFileNameWithoutExtension(file),
                vertices = vertices,
                normals = normals,
                uv = uv,
                triangles = triangles,
                boneWeights = weights,
                bindposes = bindposes,
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The template's normal and emission maps are made for Enforcer's mesh, so they are
        /// cleared; unlit makes the texture its own emission, so the light does not change it.
        /// </summary>
        public static Material MakeMaterial(Material template, string name, Texture2D texture, bool unlit = false)
        {
            var m = new Material(template) { name = name };
            m.SetTexture("_MainTex", texture);
            m.SetTexture("_NormalTex", null);
            m.SetTexture("_EmTex", unlit ? texture : null);
            if (unlit)
            {
                m.SetColor("_EmColor", Color.white);
                m.SetFloat("_EmPower", 1);
            }
            return m;
        }
    }
}
