/*
 * Checks that asset reads build a mesh with its name, bind poses, vertices, triangles, weights and
 * UVs, and that they fail with messages naming the file and the problem. The helper builds a
 * renderer with a chosen bone count, which the mesh read is checked against.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BrigitteEnforcer.Tests
{
    public class AssetsTests
    {
        /// <summary>
        /// Builds a renderer whose bones array holds the given number of fresh transforms.
        /// </summary>
        static SkinnedMeshRenderer Renderer(int bones)
        {
            var renderer = new GameObject("Renderer").AddComponent<SkinnedMeshRenderer>();
            renderer.bones = Enumerable.Range(0, bones).Select(i => new GameObject("Bone" + i).transform).ToArray();
            return renderer;
        }

        [Fact]
        public void MeshIsReadWithItsWeightsOnTheRenderersBones()
        {
            var renderer = Renderer(3);
            var bones = renderer.bones;
            var poses = Assets.ReadBindposes("bindposes.bin");
            var mesh = Assets.ReadSkinnedMesh("bg_body.hkm", renderer, poses);
            Assert.Equal("bg_body", mesh.name);
            Assert.Equal(3, poses.Length);
            Assert.Equal(new Vector4(0, 1, 0, 0), poses[2].column1);
            Assert.Same(poses, mesh.bindposes);
            // The read must leave the renderer's bones array as the same instance.
            Assert.Same(bones, renderer.bones);
            Assert.Equal(4, mesh.vertices.Length);
            Assert.Equal(new[] { 0, 2, 1, 1, 2, 3 }, mesh.triangles);
            // Every vertex weight sits fully on bone 0.
            Assert.All(mesh.boneWeights, w => Assert.Equal((0, 1f), (w.boneIndex0, w.weight0)));
            Assert.Equal(new Vector2(1, 1), mesh.uv[3]);
        }

        [Fact]
        public void ReadsThrowOnMissingOrWrongData()
        {
            Assert.Equal("Missing asset nothing.png",
                Assert.Throws<Exception>(() => Assets.ReadTexture("nothing.png")).Message);
            Assert.Throws<Exception>(() => Assets.ReadTexture("bindposes.bin"));
            var poses = Assets.ReadBindposes("bindposes.bin");
            Assert.Contains("bg_hair.hkm: 3 bind poses for 2 bones",
                Assert.Throws<Exception>(() => Assets.ReadSkinnedMesh("bg_hair.hkm", Renderer(2), poses)).Message);
            // With zero bones and no poses the counts agree, so the failure comes from a vertex
            // weight naming a bone that does not exist.
            Assert.Contains("bg_hair.hkm: vertex 0 names bone 0 of 0",
                Assert.Throws<Exception>(() => Assets.ReadSkinnedMesh("bg_hair.hkm", Renderer(0), new Matrix4x4[0])).Message);
        }
    }
}
