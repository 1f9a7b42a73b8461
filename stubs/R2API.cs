// A small working replacement for R2API, the modding library that no registry serves: only the
// language and skin calls that the plugin makes, written from those calls.
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        // Where the game's Language.GetString finds it.
        public static void Add(string key, string value) => Language.strings[key] = value;
    }

    public class SkinDefParamsInfo
    {
        public string Name;
        public string NameToken;
        public Sprite Icon;
        public GameObject RootObject;
        public SkinDef[] BaseSkins;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDefParams.MeshReplacement[] MeshReplacements;
        public SkinDefParams.GameObjectActivation[] GameObjectActivations;
        public SkinDefParams.ProjectileGhostReplacement[] ProjectileGhostReplacements;
        public SkinDefParams.MinionSkinReplacement[] MinionSkinReplacements;
    }

    public static class Skins
    {
        public static SkinDef CreateNewSkinDef(SkinDefParamsInfo info) => new SkinDef
        {
            name = info.Name,
            nameToken = info.NameToken,
            icon = info.Icon,
            baseSkins = info.BaseSkins ?? new SkinDef[0],
            skinDefParams = new SkinDefParams
            {
                name = info.Name + "Params",
                rendererInfos = info.RendererInfos,
                meshReplacements = info.MeshReplacements,
                gameObjectActivations = info.GameObjectActivations,
            },
        };

        // Paints the four colours into the four triangles between the icon's diagonals.
        public static Sprite CreateSkinIcon(Color32 top, Color32 right, Color32 bottom, Color32 left)
        {
            const int size = 16;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    float dx = x - (size - 1) / 2f, dy = y - (size - 1) / 2f;
                    tex.SetPixel(x, y, Math.Abs(dy) >= Math.Abs(dx) ? (dy > 0 ? top : bottom) : (dx > 0 ? right : left));
                }
            tex.Apply();
            return Sprite.Create(tex);
        }

        // Appends the skin to the body model's skin controller; false where there is none.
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
