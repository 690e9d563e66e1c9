/*
 * Core declarations for the landing splash: the timing constant, the per-point `Bank` record, row
 * counts, shader property IDs and the shared fields. The constructor creates the hidden container,
 * both textures and both materials. The geometry is only added later by `ConfigureCoast`, so
 * `Play` and `Tick` have no effect until then.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace GiantsDeep
{
    /// <summary>登陆浪花：沿海岸线播放一次浪裙与飞沫带动画。</summary>
    internal sealed partial class DeepLandingSplash : IDisposable
    {
        /// <summary>
        /// Total splash lifetime in seconds. `age` starts here so the splash is idle until `Play`.
        /// </summary>
        internal const float Duration = 1.64f;

        /// <summary>
        /// One coastline sample: flattened position, outward and tangent directions, running arc
        /// length, sea-facing (`Left`) and shelter-facing (`Right`) weights from 0 to 1, and
        /// `Scallop` in [-1, 1].
        /// </summary>
        private readonly struct Bank
        {
            internal readonly Vector3 Point, Outward, Tangent;
            internal readonly float Distance, Left, Right, Scallop;
            internal Bank(Vector3 point, Vector3 outward, Vector3 tangent, float distance, float left, float right, float scallop)
            {
                Point = point; Outward = outward; Tangent = tangent; Distance = distance;
                Left = left; Right = right; Scallop = scallop;
            }
        }

        /// <summary>
        /// Vertices across each strip per bank.
        /// </summary>
        private const int ApronRows = 4, RibbonRows = 3;
        private static readonly int UnlitColor = Shader.PropertyToID("_UnlitColor");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int LegacyColor = Shader.PropertyToID("_Color");

        private readonly GameObject container;
        private readonly Material apronMaterial, ribbonMaterial;
        private readonly Texture2D apronTexture, ribbonTexture;
        /// <summary>
        /// Color property IDs from `TintProperty`, or -1 when the material has none.
        /// </summary>
        private readonly int apronTint, ribbonTint;
        private Mesh apronMesh, ribbonMesh;
        private Bank[] shore;
        private Vector3[] apron, ribbons;
        private Vector2[] apronUv, ribbonUv;
        private float tiles;
        private float age = Duration;

        /// <remarks>只销毁这面地表自己创建的贴图、材质、网格和物体。</remarks>
        internal DeepLandingSplash(Transform root)
        {
            // Prefers HDRP's unlit shader. If neither shader exists, every field stays null and
            // `ConfigureCoast` exits early.
            var shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Transparent");
            if (shader == null) return;
            var template = DeepAtmosphere.FindTransparentTemplate(shader);

            container = new GameObject("Deep.LandingSplash");
            container.transform.SetParent(root, false);
            // Kept hidden until `Play`.
            container.SetActive(false);
            apronTexture = MakeTexture("Deep.ImpactApron", 256, 96, SampleApron);
            ribbonTexture = MakeTexture("Deep.ImpactRibbon", 256, 96, SampleRibbon);
            // Queues 3003 and 3004 fall in Unity's transparent range, and the higher value draws
            // the ribbons after the apron.
            apronMaterial = MakeMaterial(shader, template, apronTexture, 3003);
            ribbonMaterial = MakeMaterial(shader, template, ribbonTexture, 3004);
            apronTint = TintProperty(apronMaterial);
            ribbonTint = TintProperty(ribbonMaterial);
        }
    }
}
