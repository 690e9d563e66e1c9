/*
 * Builds procedural camp props and surface textures for the island terrain. MakeGabbroCamp reads
 * terrain heights at two trunk spots and grows two trees with WindTree into one shared Facets
 * buffer. AddHammock then slings cloth between them, and AddCampGear adds a tripod telescope and a
 * sleeping bag, before the buffer becomes a single mesh under the island root. Each builder
 * receives material slots as integer indices into the array MakeGabbroCamp assembles, so those
 * indices must follow that array's order. Generated textures are appended to the textures
 * collection. CreateGroundDetail turns a readable texture into a tiling detail map that
 * ApplyGroundDetail binds, while MakeCanopyMaterial and ApplyDetailNormal set whichever material
 * property names the shader exposes.
 */
namespace GiantsDeep
{
    internal sealed partial class DeepTerrain : System.IDisposable
    {
        private DeepTerrain.RingVisualAssets ringVisualAssets;
        private const int GroundLayer = 8;
        private const float BridgeWidth = 5.8f;
        private const float RingLaneOffset = 2.45f;
        private const float RingPadWidth = 9.8f;
        private const float RingLandingInset = 1.65f;
        internal const float SeaLevel = -0.75f;

        private readonly UnityEngine.Transform surface;
        private readonly DeepTerrain.Island[] islands;
        private readonly DeepTerrain.Bridge[] bridges;
        private readonly UnityEngine.Material[] geology;
        private readonly UnityEngine.Material[] shoreRock;
        private readonly UnityEngine.Material flightBedrock;
        /// <summary>
        /// MakeGabbroCamp passes tree archetype -1 to WindTree when this is null and 1 otherwise.
        /// </summary>
        private readonly UnityEngine.Material windCanopy;
        private readonly UnityEngine.Material treeBark;
        private readonly UnityEngine.Material frame;
        private readonly UnityEngine.Material deck;
        private readonly UnityEngine.Material rail;
        private readonly UnityEngine.Material ringPad;
        private readonly UnityEngine.Material ringDepartureMark;
        private readonly UnityEngine.Material ringArrivalMark;
        private readonly UnityEngine.Material wall;
        private readonly UnityEngine.Material wornPaint;
        private readonly UnityEngine.Material warmLamp;
        private readonly UnityEngine.Material coldLamp;
        private readonly UnityEngine.Material[] detailPalette;
        /// <summary>
        /// CreateGroundDetail checks this shader for a _DetailMap property and builds no detail
        /// texture when it has none.
        /// </summary>
        private readonly UnityEngine.Shader shader;
        private readonly DeepTerrain.DeepCampfire campfire;
        private bool collectCladding;
        private bool disposed;
        private const int GroundDetailSize = 512;
        private const float RockGroundOverlap = 0.68f;
        /// <summary>
        /// Detail map bound by ApplyGroundDetail; while it is null that method leaves terrain
        /// materials untouched.
        /// </summary>
        private readonly UnityEngine.Texture2D groundDetail;

        internal const string OutdoorSolidPrefix = "户外实体 · ";

        /// <summary>
        /// Appends a tripod-mounted telescope and a quilted sleeping bag with a bedroll to mesh, at
        /// fixed island-local positions dropped onto the terrain by the local Ground helper. The
        /// six int arguments are material slots in the Facets buffer; MakeGabbroCamp passes 3
        /// through 8.
        /// </summary>
        private static void AddCampGear(DeepTerrain.Facets mesh, DeepTerrain.Island island, int wood, int darkMetal, int brass, int glass, int bag, int seam)
        {
            // Tripod centre; the mount top sits 1.2 above this ground point and the telescope axis
            // starts 0.21 higher still.
            UnityEngine.Vector3 stand = new UnityEngine.Vector3(-10f, 0f, -10.8f);
            stand.y = Ground(stand);
            // Telescope pointing direction; across is horizontal and perpendicular to it, and
            // around, the cross of two perpendicular unit vectors, completes an orthonormal frame
            // for laying out circular cross-sections.
            UnityEngine.Vector3 directionToSky = new UnityEngine.Vector3(-0.8f, 0.41f, 0.44f).normalized;
            UnityEngine.Vector3 across = UnityEngine.Vector3.Cross(directionToSky, UnityEngine.Vector3.up).normalized;
            UnityEngine.Vector3 around = UnityEngine.Vector3.Cross(directionToSky, across);
            UnityEngine.Vector3 tubeOrigin = stand + UnityEngine.Vector3.up * 1.2f + UnityEngine.Vector3.up * 0.21f;
            // Drops a point onto the island surface by its x and z; the point's own y is ignored.
            float Ground(UnityEngine.Vector3 point)
            {
                TryTerrainHeight(island, new UnityEngine.Vector2(point.x, point.z), out float height);
                return height;
            }

            UnityEngine.Vector3[] feet = new UnityEngine.Vector3[3];
            UnityEngine.Vector3[] heads = new UnityEngine.Vector3[3];
            for (int i = 0; i < feet.Length; i++)
            {
                // Legs are 120 degrees apart starting at 0.48 rad, and each foot sits a little
                // farther out than the last (0.51, 0.555, 0.6), lifted 0.024 above the terrain.
                float angle = 0.48f + i * (6.2831855f / feet.Length);
                UnityEngine.Vector3 outward = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle), 0f, UnityEngine.Mathf.Sin(angle));
                UnityEngine.Vector3 foot = stand + outward * (0.51f + 0.045f * i);
                foot.y = Ground(foot) + 0.024f;
                // Each head gathers near the mount, 0.085 under the 1.2 top and 0.076 out; the
                // knee bows the leg 0.034 outward at its midpoint, so Wood draws a bent leg
                // tapering from 0.049 at the head to 0.028 at the foot.
                UnityEngine.Vector3 head = stand + UnityEngine.Vector3.up * 1.2f + outward * 0.076f - UnityEngine.Vector3.up * 0.085f;
                UnityEngine.Vector3 knee = UnityEngine.Vector3.Lerp(foot, head, 0.5f) + outward * 0.034f;
                mesh.Wood(new UnityEngine.Vector3[3] { foot, knee, head }, new float[3] { 0.028f, 0.039f, 0.049f }, wood, 0.8f * i, 6);
                // Metal shoe over the lowest 22% of the foot-to-knee span, and a cap over the last
                // 17% of knee-to-head.
                mesh.Tube(foot, UnityEngine.Vector3.Lerp(foot, knee, 0.22f), 0.031f, darkMetal, 6);
                mesh.Tube(UnityEngine.Vector3.Lerp(knee, head, 0.83f), head, 0.057f, darkMetal, 6);
                feet[i] = foot;
                heads[i] = head;
            }
            // Spreader hub at 0.63 height: the centre column runs from 0.57 up to 1.3, and three
            // thin braces tie the hub to each leg 42% of the way from foot to head.
            UnityEngine.Vector3 spreader = stand + UnityEngine.Vector3.up * 0.63f;
            mesh.Tube(spreader - UnityEngine.Vector3.up * 0.06f, stand + UnityEngine.Vector3.up * 1.2f + UnityEngine.Vector3.up * 0.1f, 0.047f, darkMetal, 8);
            for (int j = 0; j < feet.Length; j++)
            {
                UnityEngine.Vector3 brace = UnityEngine.Vector3.Lerp(feet[j], heads[j], 0.42f);
                mesh.Tube(spreader, brace, 0.016f, darkMetal, 6);
            }

            // Brass mount collar straddling the 1.2 top, from 1.17 to 1.37.
            mesh.Tube(stand + UnityEngine.Vector3.up * 1.2f - UnityEngine.Vector3.up * 0.03f, stand + UnityEngine.Vector3.up * 1.2f + UnityEngine.Vector3.up * 0.17f, 0.103f, brass, 9);
            // Point on the telescope axis at a signed distance from tubeOrigin; the eyepiece parts
            // use negative lengths and the objective glass sits at 0.55 to 0.6.
            UnityEngine.Vector3 Along(float length)
            {
                return tubeOrigin + directionToSky * length;
            }

            // Vertex of a 12-sided ring: each index step is 30 degrees, so index 12 lands on index
            // 0's position and callers can use i + 1 without wrapping.
            UnityEngine.Vector3 Rim(float length, float radius, int index)
            {
                float angle = index * 0.5235988f;
                return Along(length) + radius * (UnityEngine.Mathf.Cos(angle) * across + UnityEngine.Mathf.Sin(angle) * around);
            }

            // Skins a 12-quad band between two cross-sections, flaring when the radii differ, e.g.
            // 0.137 to 0.186 between lengths 0.28 and 0.5.
            void Housing(float rear, float front, float rearRadius, float frontRadius, int material)
            {
                for (int i = 0; i < 12; i++)
                {
                    mesh.Quad(Rim(rear, rearRadius, i), Rim(rear, rearRadius, (i + 1)), Rim(front, frontRadius, (i + 1)), Rim(front, frontRadius, i), material);
                }
            }

            // Rear brass cap; the ring of quads after it closes the back as an annulus from radius
            // 0.047 to 0.08, wound opposite to FrontRing so it faces the other way.
            Housing(-0.43f, -0.28f, 0.08f, 0.104f, brass);
            for (int j = 0; j < 12; j++)
            {
                mesh.Quad(Rim(-0.43f, 0.047f, (j + 1)), Rim(-0.43f, 0.08f, (j + 1)), Rim(-0.43f, 0.08f, j), Rim(-0.43f, 0.047f, j), darkMetal);
            }

            // Main barrel from -0.28 to 0.28 with two thin brass bands, then the flared brass
            // shade to 0.5 and a straight dark rim to 0.6.
            Housing(-0.28f, 0.28f, 0.102f, 0.137f, darkMetal);
            Housing(-0.2f, -0.155f, 0.11f, 0.112f, brass);
            Housing(0.095f, 0.147f, 0.128f, 0.132f, brass);
            Housing(0.28f, 0.5f, 0.137f, 0.186f, brass);
            Housing(0.5f, 0.6f, 0.187f, 0.187f, darkMetal);
            void FrontRing(float depth, float inner, float outer, int material)
            {
                for (int i = 0; i < 12; i++)
                {
                    mesh.Quad(Rim(depth, inner, i), Rim(depth, outer, i), Rim(depth, outer, (i + 1)), Rim(depth, inner, (i + 1)), material);
                }
            }

            // Front annulus leaves an opening of radius 0.146; a short wall steps 0.05 back into
            // it and a 12-triangle glass fan closes it, centred at 0.561 so the lens bulges
            // slightly ahead of its 0.55 rim.
            FrontRing(0.6f, 0.146f, 0.187f, brass);
            for (int k = 0; k < 12; k++)
            {
                mesh.Quad(Rim(0.55f, 0.146f, k), Rim(0.6f, 0.146f, k), Rim(0.6f, 0.146f, (k + 1)), Rim(0.55f, 0.146f, (k + 1)), darkMetal);
                mesh.Triangle(Along(0.561f), Rim(0.55f, 0.146f, k), Rim(0.55f, 0.146f, (k + 1)), glass);
            }

            // Eyepiece parts behind the barrel: a dark tube to -0.61, a brass collar and a
            // 0.009-long glass disc at the very back.
            mesh.Tube(Along(-0.61f), Along(-0.42f), 0.047f, darkMetal, 8);
            mesh.Tube(Along(-0.63f), Along(-0.58f), 0.063f, brass, 8);
            mesh.Tube(Along(-0.62f), Along(-0.629f), 0.037f, glass, 8);
            // Focus knob sticks out sideways 0.12 from the axis; the finder scope runs parallel to
            // the barrel, offset 0.146 along around and 0.057 along across.
            UnityEngine.Vector3 knob = Along(-0.12f) + across * 0.12f;
            mesh.Tube(knob, knob + across * 0.075f, 0.037f, brass, 8);
            UnityEngine.Vector3 finderOffset = around * 0.146f + across * 0.057f;
            mesh.Tube(Along(-0.26f) + finderOffset, Along(0.07f) + finderOffset, 0.036f, darkMetal, 8);
            mesh.Tube(Along(0.035f) + finderOffset, Along(0.076f) + finderOffset, 0.044f, brass, 8);
            mesh.Tube(Along(0.073f) + finderOffset, Along(0.08f) + finderOffset, 0.029f, glass, 8);
            // Sleeping bag frame: lengthwise is a horizontal unit vector and crosswise is it
            // turned 90 degrees in the ground plane, so stations and widths below are world
            // distances.
            UnityEngine.Vector3 bed = new UnityEngine.Vector3(-7f, 0f, -12.8f);
            UnityEngine.Vector3 lengthwise = new UnityEngine.Vector3(0.37f, 0f, 0.929f).normalized;
            UnityEngine.Vector3 crosswise = new UnityEngine.Vector3(lengthwise.z, 0f, -lengthwise.x);
            // Per-station profile, the three arrays indexed together: position along the bag, half
            // width, and how high the quilt rises on its centre line.
            float[] stations = new float[8] { -0.87f, -0.72f, -0.45f, -0.17f, 0.12f, 0.42f, 0.65f, 0.77f };
            float[] halfWidths = new float[8] { 0.19f, 0.28f, 0.3f, 0.32f, 0.32f, 0.33f, 0.3f, 0.22f };
            float[] lofts = new float[8] { 0.021f, 0.047f, 0.075f, 0.064f, 0.084f, 0.078f, 0.115f, 0.045f };
            // Grid of 8 stations by 5 columns; columns map to offsets -1, -0.5, 0, 0.5, 1 of the
            // half width.
            UnityEngine.Vector3[,] quilt = new UnityEngine.Vector3[stations.Length, 5];
            // Converts bag coordinates to a world point resting loft above the terrain beneath it,
            // so the bag follows uneven ground.
            UnityEngine.Vector3 BedPoint(float length, float width, float loft)
            {
                UnityEngine.Vector3 point = bed + lengthwise * length + crosswise * width;
                point.y = Ground(point) + loft;
                return point;
            }

            for (int row = 0; row < stations.Length; row++)
            {
                for (int column = 0; column < 5; column++)
                {
                    float offset = (column - 2) * 0.5f;
                    // Small sine and cosine wobbles keep rows and columns from lining up exactly.
                    float sideways = halfWidths[row] * offset + 0.014f * UnityEngine.Mathf.Sin(row * 1.9f);
                    float along = stations[row] + 0.024f * UnityEngine.Mathf.Cos(row * 1.3f + column * 0.9f);
                    // Loft falls off toward the edges: at station 6, loft 0.115, the centre point
                    // rises 0.131 and the edge points 0.016 + 0.115 * 0.2 = 0.039.
                    float height = 0.016f + lofts[row] * (1f - 0.8f * UnityEngine.Mathf.Abs(offset));
                    quilt[row, column] = BedPoint(along, sideways, height);
                }
            }

            for (int row = 0; row < stations.Length - 1; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    mesh.Quad(quilt[row, column], quilt[row + 1, column], quilt[row + 1, column + 1], quilt[row, column + 1], bag);
                }

                // Each side gets a flat seam strip at about 0.02 height, from 0.04 outside the
                // half width to 0.044 inside it, plus piping tubes along the outermost quilt
                // columns.
                float nearStation = stations[row];
                float farStation = stations[row + 1];
                float nearEdge = halfWidths[row] + 0.04f;
                float farEdge = halfWidths[row + 1] + 0.04f;
                mesh.Quad(BedPoint(nearStation, 0f - nearEdge, 0.019f), BedPoint(farStation, 0f - farEdge, 0.019f), BedPoint(farStation, 0f - halfWidths[row + 1] + 0.044f, 0.02f), BedPoint(nearStation, 0f - halfWidths[row] + 0.044f, 0.02f), seam);
                mesh.Quad(BedPoint(nearStation, halfWidths[row] - 0.044f, 0.02f), BedPoint(farStation, halfWidths[row + 1] - 0.044f, 0.02f), BedPoint(farStation, farEdge, 0.019f), BedPoint(nearStation, nearEdge, 0.019f), seam);
                mesh.Tube(quilt[row, 0], quilt[row + 1, 0], 0.01f, seam, 5);
                mesh.Tube(quilt[row, 4], quilt[row + 1, 4], 0.01f, seam, 5);
            }

            // Piping across the first and last station; row 7 is the last of the eight stations.
            for (int column = 0; column < 4; column++)
            {
                mesh.Tube(quilt[0, column], quilt[0, column + 1], 0.01f, seam, 5);
                mesh.Tube(quilt[7, column], quilt[7, column + 1], 0.012f, seam, 5);
            }

            // Stitch lines across stations 2, 4 and 6, raised 0.002 above the quilt points.
            for (int row = 2; row <= 6; row += 2)
            {
                for (int column = 0; column < 4; column++)
                {
                    UnityEngine.Vector3 stitchStart = quilt[row, column] + UnityEngine.Vector3.up * 0.002f;
                    UnityEngine.Vector3 stitchEnd = quilt[row, column + 1] + UnityEngine.Vector3.up * 0.002f;
                    mesh.Tube(stitchStart, stitchEnd, 0.0038f, seam, 4);
                }
            }

            // Bedroll lying across the head end at station -0.83, 0.53 wide, drawn as a four-point
            // Wood that is thickest just off its middle.
            UnityEngine.Vector3 rollStart = BedPoint(-0.83f, -0.265f, 0.084f);
            UnityEngine.Vector3 rollEnd = BedPoint(-0.83f, 0.265f, 0.084f);
            mesh.Wood(
                new UnityEngine.Vector3[4]
                {
                    rollStart,
                    UnityEngine.Vector3.Lerp(rollStart, rollEnd, 0.35f),
                    UnityEngine.Vector3.Lerp(rollStart, rollEnd, 0.69f),
                    rollEnd
                },
                new float[4] { 0.066f, 0.081f, 0.075f, 0.062f },
                bag,
                0.47f,
                10
            );
            // Two straps at 23% and 79% along the roll, each 0.054 long with radius 0.09, wider
            // than the roll's 0.081 thickest point so they show around it.
            for (int strap = 0; strap < 2; strap++)
            {
                float position = ((strap == 0) ? 0.23f : 0.79f);
                mesh.Tube(UnityEngine.Vector3.Lerp(rollStart, rollEnd, position - 0.027f), UnityEngine.Vector3.Lerp(rollStart, rollEnd, position + 0.027f), 0.09f, seam, 10);
            }

            // End caps: 0.004-long discs, a bag disc and a smaller piping disc at the start and a
            // piping disc at the far end.
            mesh.Tube(rollStart, rollStart - crosswise * 0.004f, 0.066f, bag, 10);
            mesh.Tube(rollStart - crosswise * 0.004f, rollStart - crosswise * 0.008f, 0.038f, seam, 9);
            mesh.Tube(rollEnd, rollEnd + crosswise * 0.004f, 0.043f, seam, 9);
        }

        /// <summary>
        /// Binds a normal map on whichever property the shader has: _NormalMap with tangent-space
        /// settings (HDRP Lit names) is tried first, then _BumpMap (Standard shader name). A null
        /// texture changes nothing, and with neither property it returns before enabling
        /// _NORMALMAP.
        /// </summary>
        private static void ApplyDetailNormal(UnityEngine.Material material, UnityEngine.Texture2D normal, float strength)
        {
            if (normal == null)
            {
                return;
            }

            if (material.HasProperty("_NormalMap"))
            {
                material.SetTexture("_NormalMap", normal);
                material.SetFloat("_NormalScale", strength);
                material.SetFloat("_NormalMapSpace", 0f);
                material.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
            }
            else if (material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", normal);
                material.SetFloat("_BumpScale", strength);
            }
            else
            {
                return;
            }

            material.EnableKeyword("_NORMALMAP");
        }

        /// <summary>
        /// Builds the alpha-tested, double-sided foliage material from a foliage texture, or
        /// returns null without one; both shader paths discard below alpha 0.37.
        /// </summary>
        private UnityEngine.Material MakeCanopyMaterial(UnityEngine.Texture2D foliage)
        {
            if (foliage == null)
            {
                return null;
            }

            UnityEngine.Material material = Paint("迎风阔叶与细枝", new UnityEngine.Color(0.93f, 1f, 0.88f), 0.12f, 0f, 0f, foliage);
            // HDRP Lit path: alpha clipping on, two-sided with culling off, and both depth-test
            // properties set to Equal.
            if (material.HasProperty("_AlphaCutoffEnable"))
            {
                material.SetFloat("_AlphaCutoffEnable", 1f);
                material.SetFloat("_AlphaCutoff", 0.37f);
                material.SetFloat("_DoubleSidedEnable", 1f);
                material.SetFloat("_CullMode", 0f);
                material.SetFloat("_CullModeForward", 0f);
                // Double-sided constants (1, 1, -1) select HDRP's mirror normal mode for back
                // faces.
                material.SetVector("_DoubleSidedConstants", new UnityEngine.Vector4(1f, 1f, -1f, 0f));
                material.EnableKeyword("_DOUBLESIDED_ON");
                material.SetFloat("_ZTestGBuffer", (float)UnityEngine.Rendering.CompareFunction.Equal);
                material.SetFloat("_ZTestDepthEqualForOpaque", (float)UnityEngine.Rendering.CompareFunction.Equal);
            }
            else if (material.HasProperty("_Cutoff"))
            {
                material.SetFloat("_Cutoff", 0.37f);
                material.SetFloat("_Mode", 1f);
                material.SetFloat("_Cull", 0f);
            }

            // Applied on both paths: cutout render type and queue 2450, the AlphaTest queue.
            material.SetOverrideTag("RenderType", "TransparentCutout");
            material.renderQueue = 2450;
            material.EnableKeyword("_ALPHATEST_ON");
            // Lets HDRP re-derive keywords and passes from the properties set above; done only
            // when the HDRP alpha-cutoff property exists.
            if (material.HasProperty("_AlphaCutoffEnable"))
            {
                UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(material);
            }

            return material;
        }

        /// <summary>
        /// Assembles the camp on the given island as one mesh; if terrain height cannot be read at
        /// either trunk spot, nothing is built.
        /// </summary>
        private void MakeGabbroCamp(DeepTerrain.Island island)
        {
            UnityEngine.Vector2 firstTrunk = new UnityEngine.Vector2(-8f, -14.55f);
            UnityEngine.Vector2 secondTrunk = new UnityEngine.Vector2(-12f, -14.15f);
            float firstGround;
            float secondGround;
            if (!TryTerrainHeight(island, firstTrunk, out firstGround) || !TryTerrainHeight(island, secondTrunk, out secondGround))
            {
                return;
            }

            // Slot order matters: AddHammock uses 2 as canvas (with the generated weave), 3 as
            // rope and 5 as brass, and AddCampGear uses 3 to 8, so slot 3 also serves as the
            // tripod legs' wood; 0 and 1 hold bark and canopy.
            UnityEngine.Material[] materials = new UnityEngine.Material[9]
            {
                treeBark,
                windCanopy,
                Paint("吊床 · 旧帆布", new UnityEngine.Color(0.64f, 0.48f, 0.28f), 0.19f, 0f, 0f, MakeHammockWeave()),
                Paint("吊床 · 麻绳和包边", new UnityEngine.Color(0.46f, 0.35f, 0.21f), 0.16f, 0f, 0f, null),
                Paint("望远镜 · 氧化金属", new UnityEngine.Color(0.24f, 0.26f, 0.24f), 0.43f, 0.56f, 0f, null),
                Paint("望远镜 · 磨损铜圈", new UnityEngine.Color(0.56f, 0.35f, 0.19f), 0.48f, 0.62f, 0f, null),
                Paint("望远镜 · 镀膜镜片", new UnityEngine.Color(0.17f, 0.32f, 0.33f), 0.77f, 0.28f, 0f, null),
                Paint("睡袋 · 深青夹棉帆布", new UnityEngine.Color(0.22f, 0.36f, 0.34f), 0.21f, 0f, 0f, null),
                Paint("睡袋 · 褪色滚边", new UnityEngine.Color(0.54f, 0.32f, 0.18f), 0.23f, 0f, 0f, null)
            };
            DeepTerrain.Facets facets = new DeepTerrain.Facets(materials.Length);
            DeepTerrain.Landscape landscape = DeepTerrain.Landscape.For(1);
            int archetype = windCanopy == null ? -1 : 1;
            (UnityEngine.Vector3, float) firstTree = WindTree(
                facets,
                island,
                landscape,
                new UnityEngine.Vector3(firstTrunk.x, firstGround - 0.24f, firstTrunk.y),
                3.55f,
                new System.Random(5181),
                0,
                archetype,
                false
            );
            (UnityEngine.Vector3, float) secondTree = WindTree(
                facets,
                island,
                landscape,
                new UnityEngine.Vector3(secondTrunk.x, secondGround - 0.24f, secondTrunk.y),
                3.9f,
                new System.Random(5188),
                0,
                archetype,
                false
            );
            // WindTree results pass straight through; AddHammock reads each tuple's point and
            // distance to place the hammock ends.
            AddHammock(facets, firstTree, secondTree, 2, 3, 5);
            AddCampGear(facets, island, 3, 4, 5, 6, 7, 8);
            AddMesh(island.Root, "加布罗营地 · 两棵树、吊床和营具", facets, materials, false, null, 0, true);
        }

        /// <summary>
        /// Makes a 64 by 64 grey canvas texture: the cosine terms cycle every 4 pixels (1, 0.5, 0,
        /// 0.5), a fine basket weave that divides 64 evenly and so tiles without a seam under
        /// Repeat wrapping, with noise and hash adding variation.
        /// </summary>
        private UnityEngine.Texture2D MakeHammockWeave()
        {
            UnityEngine.Color32[] pixels = new UnityEngine.Color32[64 * 64];
            for (int i = 0; i < 64; i++)
            {
                for (int j = 0; j < 64; j++)
                {
                    float warp = 0.5f + 0.5f * UnityEngine.Mathf.Cos(j * UnityEngine.Mathf.PI * 0.5f);
                    float weft = 0.5f + 0.5f * UnityEngine.Mathf.Cos(i * UnityEngine.Mathf.PI * 0.5f);
                    float grain = TileNoise(j / 64f, i / 64f, 3, 4, 416);
                    byte shade = (byte)(178f + 14f * warp + 13f * weft + 30f * grain + 11f * Hash(j, i, 744));
                    pixels[i * 64 + j] = new UnityEngine.Color32(shade, shade, shade, byte.MaxValue);
                }
            }

            // Apply(true, true) builds the mip chain and drops the CPU-side copy, so the pixels
            // cannot be read back afterwards.
            UnityEngine.Texture2D weave = new UnityEngine.Texture2D(64, 64, UnityEngine.TextureFormat.RGB24, true)
            {
                name = "Deep.Gabbro.HammockCanvas"
            };
            weave.wrapMode = UnityEngine.TextureWrapMode.Repeat;
            weave.filterMode = UnityEngine.FilterMode.Trilinear;
            weave.SetPixels32(pixels);
            weave.Apply(true, true);
            textures.Add(weave);
            return weave;
        }

        // The hammock's rig, shared by reference with ClothPoint and LashCloth.
        private struct HammockRig
        {
            internal DeepTerrain.Facets mesh;
            internal int rope, brass;
            /// <summary>
            /// side is horizontal and perpendicular to the span; start and end are the cloth's two
            /// ends near the trunks.
            /// </summary>
            internal UnityEngine.Vector3 side, start, end;
        }

        private static void AddHammock(DeepTerrain.Facets mesh, (UnityEngine.Vector3, float) first, (UnityEngine.Vector3, float) second, int canvas, int rope, int brass)
        {
            DeepTerrain.HammockRig hammock;
            hammock.mesh = mesh;
            hammock.rope = rope;
            hammock.brass = brass;
            // Span direction projected flat, so ground sloping between the trees does not tilt
            // side.
            UnityEngine.Vector3 direction = UnityEngine.Vector3.ProjectOnPlane(second.Item1 - first.Item1, UnityEngine.Vector3.up).normalized;
            hammock.side = UnityEngine.Vector3.Cross(direction, UnityEngine.Vector3.up);
            // Each end is pulled in from its tree point by the tuple's float plus 0.64 or 0.62 and
            // dropped 0.14.
            hammock.start = first.Item1 + direction * (first.Item2 + 0.64f) - UnityEngine.Vector3.up * 0.14f;
            hammock.end = second.Item1 - direction * (second.Item2 + 0.62f) - UnityEngine.Vector3.up * 0.14f;
            // 14 by 6 cloth grid; across runs 0 to 1 and is remapped to -1 to 1 for ClothPoint,
            // and the UVs repeat the weave five times lengthwise and twice across.
            for (int i = 0; i < 14; i++)
            {
                for (int j = 0; j < 6; j++)
                {
                    float along0 = i / 14f;
                    float along1 = (i + 1) / 14f;
                    float across0 = j / 6f;
                    float across1 = (j + 1) / 6f;
                    UnityEngine.Vector3 nearLeft = ClothPoint(along0, 2f * across0 - 1f, ref hammock);
                    UnityEngine.Vector3 nearRight = ClothPoint(along0, 2f * across1 - 1f, ref hammock);
                    UnityEngine.Vector3 farRight = ClothPoint(along1, 2f * across1 - 1f, ref hammock);
                    UnityEngine.Vector3 farLeft = ClothPoint(along1, 2f * across0 - 1f, ref hammock);
                    UnityEngine.Vector2 uvNearLeft = new UnityEngine.Vector2(along0 * 5f, across0 * 2f);
                    UnityEngine.Vector2 uvNearRight = new UnityEngine.Vector2(along0 * 5f, across1 * 2f);
                    UnityEngine.Vector2 uvFarRight = new UnityEngine.Vector2(along1 * 5f, across1 * 2f);
                    UnityEngine.Vector2 uvFarLeft = new UnityEngine.Vector2(along1 * 5f, across0 * 2f);
                    // Each cell is emitted twice with opposite winding so the canvas shows from
                    // above and below with a one-sided material.
                    hammock.mesh.Triangle(nearLeft, farLeft, nearRight, canvas, uvNearLeft, uvFarLeft, uvNearRight);
                    hammock.mesh.Triangle(farLeft, farRight, nearRight, canvas, uvFarLeft, uvFarRight, uvNearRight);
                    hammock.mesh.Triangle(nearLeft, nearRight, farLeft, canvas, uvNearLeft, uvNearRight, uvFarLeft);
                    hammock.mesh.Triangle(farLeft, nearRight, farRight, canvas, uvFarLeft, uvNearRight, uvFarRight);
                }
            }

            // Rope hems along both long edges, at across -1 and 1, each a 15-point Wood of radius
            // 0.017 matching the grid's 14 segments.
            for (int edge = -1; edge <= 1; edge += 2)
            {
                UnityEngine.Vector3[] points = new UnityEngine.Vector3[15];
                float[] radii = new float[15];
                for (int n = 0; n <= 14; n++)
                {
                    points[n] = ClothPoint(n / 14f, edge, ref hammock);
                    radii[n] = 0.017f;
                }

                hammock.mesh.Wood(points, radii, hammock.rope, 2.2f, 5);
            }

            // Lash each end to its tree; the second end gets the reversed direction and cloth
            // position 1.
            LashCloth(first, direction, 0f, ref hammock);
            LashCloth(second, -direction, 1f, ref hammock);
        }

        /// <summary>
        /// Derives a tileable 512 by 512 detail map from the source's luminance, packed in HDRP's
        /// detail-map channel layout. Returns null with no source, a source that is not
        /// CPU-readable (GetPixels32 needs that), or a shader without _DetailMap.
        /// </summary>
        private UnityEngine.Texture2D CreateGroundDetail(UnityEngine.Texture2D source)
        {
            if (source == null || !source.isReadable || shader.FindPropertyIndex("_DetailMap") < 0)
            {
                return null;
            }

            UnityEngine.Color32[] pixels = source.GetPixels32();
            float[] luminance = new float[262144];
            float mean = 0f;
            float meanSquare = 0f;
            for (int i = 0; i < 512; i++)
            {
                for (int j = 0; j < 512; j++)
                {
                    // Downsamples by averaging the four corner pixels of each source block, not
                    // the whole block: with a 2048-wide source column 0 samples x 0 and 3, and for
                    // sources under 512 Max keeps right no less than left.
                    int left = j * source.width / 512;
                    int right = UnityEngine.Mathf.Max(left, (j + 1) * source.width / 512 - 1);
                    int bottom = i * source.height / 512;
                    int top = UnityEngine.Mathf.Max(bottom, (i + 1) * source.height / 512 - 1);
                    float sample = (GroundLuminance(pixels[(bottom * source.width) + left]) + GroundLuminance(pixels[(bottom * source.width) + right]) + GroundLuminance(pixels[(top * source.width) + left]) + GroundLuminance(pixels[(top * source.width) + right])) * 0.25f;
                    luminance[(i * 512) + j] = sample;
                    mean += sample;
                    meanSquare += sample * sample;
                }
            }

            mean /= luminance.Length;
            meanSquare /= luminance.Length;
            // Normalises detail strength to the source's spread: standard deviation 0.05 gives
            // 1.04, and a flat image is floored at 0.02, giving 2.6 before the clamp to 1.22.
            float contrast = UnityEngine.Mathf.Clamp(0.052f / UnityEngine.Mathf.Sqrt(UnityEngine.Mathf.Max(0.0004f, meanSquare - mean * mean)), 0.72f, 1.22f);
            float[] seamless = new float[luminance.Length];
            // Within 24 pixels of an edge each pixel is mixed toward its mirrored partners; pixels
            // equally far from opposite edges get the same weight, hiding the wrap seam.
            for (int row = 0; row < 512; row++)
            {
                for (int column = 0; column < 512; column++)
                {
                    int mirrorX = 511 - column;
                    int mirrorZ = 511 - row;
                    float blendX = 0.5f * (1f - Ramp(0f, 24f, UnityEngine.Mathf.Min(column, mirrorX)));
                    float blendZ = 0.5f * (1f - Ramp(0f, 24f, UnityEngine.Mathf.Min(row, mirrorZ)));
                    float nearRow = UnityEngine.Mathf.Lerp(luminance[(row * 512) + column], luminance[(row * 512) + mirrorX], blendX);
                    float farRow = UnityEngine.Mathf.Lerp(luminance[(mirrorZ * 512) + column], luminance[(mirrorZ * 512) + mirrorX], blendX);
                    seamless[(row * 512) + column] = UnityEngine.Mathf.Lerp(nearRow, farRow, blendZ);
                }
            }

            float[] smoothed = new float[seamless.Length];
            // Wrapping lookup; & 511 works because 512 is a power of two and also wraps negatives,
            // e.g. -2 & 511 = 510.
            static float At(float[] field, int x, int z)
            {
                return field[((z & 511) * 512) + (x & 511)];
            }

            float Around(float[] field, int x, int z, int radius)
            {
                return (At(field, x - radius, z) + At(field, x + radius, z) + At(field, x, z - radius) + At(field, x, z + radius)) * 0.25f;
            }

            // Light blur: 38% toward the radius-2 cross average.
            for (int row = 0; row < 512; row++)
            {
                for (int column = 0; column < 512; column++)
                {
                    int index = (row * 512) + column;
                    smoothed[index] = UnityEngine.Mathf.Lerp(seamless[index], Around(seamless, column, row, 2), 0.38f);
                }
            }

            UnityEngine.Color32[] colors = new UnityEngine.Color32[seamless.Length];
            for (int row = 0; row < 512; row++)
            {
                for (int column = 0; column < 512; column++)
                {
                    int index = (row * 512) + column;
                    float fine = seamless[index];
                    float soft = smoothed[index];
                    float broad = Around(smoothed, column, row, 13);
                    // Height mixes bands: broad deviation from the mean, broad minus a radius-29
                    // average, soft minus broad and fine minus soft, each weighted, then scaled by
                    // contrast.
                    float height = ((broad - mean) * 0.43f + (broad - Around(smoothed, column, row, 29)) * 0.83f + (soft - broad) * 2.36f + (fine - soft) * 1.9f) * contrast;
                    // Hollows are boosted more than bumps (1.53 against 1.28), 0.095 times a Ramp
                    // of where fine and soft dip below broad is subtracted, and the result is
                    // clamped to -0.31 to 0.185.
                    height = UnityEngine.Mathf.Clamp((height * ((height < 0f) ? 1.53f : 1.28f)) - 0.095f * Ramp(0.01f, 0.068f, (broad - soft + (soft - fine) * 0.5f) * contrast), -0.31f, 0.185f);
                    // Central differences on the blurred field, clamped to plus or minus 0.36.
                    float slopeX = UnityEngine.Mathf.Clamp((At(smoothed, column - 1, row) - At(smoothed, column + 1, row)) * (2.85f * contrast), -0.36f, 0.36f);
                    float slopeZ = UnityEngine.Mathf.Clamp((At(smoothed, column, row - 1) - At(smoothed, column, row + 1)) * (2.85f * contrast), -0.36f, 0.36f);
                    // Red carries the albedo offset around 0.5, green the normal's Y, blue a
                    // neutral smoothness and alpha the normal's X; red stays within 0.19 to 0.685
                    // and the normal channels within 0.32 to 0.68.
                    colors[index] = (UnityEngine.Color32)new UnityEngine.Color(0.5f + height, 0.5f + slopeZ * 0.5f, 0.5f, 0.5f + slopeX * 0.5f);
                }
            }

            // Linear texture (last argument true) so the packed values are not gamma-converted.
            UnityEngine.Texture2D detail = new UnityEngine.Texture2D(512, 512, UnityEngine.TextureFormat.RGBA32, true, true)
            {
                name = "Giant's Deep · 湿泥与细砾"
            };
            detail.wrapMode = UnityEngine.TextureWrapMode.Repeat;
            detail.filterMode = UnityEngine.FilterMode.Trilinear;
            detail.anisoLevel = 8;
            detail.SetPixels32(colors);
            detail.Apply(true, true);
            textures.Add(detail);
            return detail;
        }

        /// <summary>
        /// Tiling is 0.77 repeats per unit of bounds, e.g. bounds (40, 30) gives 30.8 by 23.1;
        /// detail tiling is unlinked from the base map and smoothness detail is off, matching the
        /// neutral blue channel.
        /// </summary>
        private void ApplyGroundDetail(UnityEngine.Material terrain, UnityEngine.Vector2 bounds)
        {
            if (groundDetail == null)
            {
                return;
            }

            terrain.SetTexture("_DetailMap", groundDetail);
            terrain.SetTextureScale("_DetailMap", bounds * 0.77f);
            terrain.SetFloat("_LinkDetailsWithBase", 0f);
            terrain.SetFloat("_DetailAlbedoScale", 0.94f);
            terrain.SetFloat("_DetailNormalScale", 0.56f);
            terrain.SetFloat("_DetailSmoothnessScale", 0f);
            terrain.EnableKeyword("_DETAIL_MAP");
        }

        /// <summary>
        /// Weighted luminance in 0 to 1, since the weights sum to 1.
        /// </summary>
        private static float GroundLuminance(UnityEngine.Color32 pixel)
        {
            return (pixel.r * 0.24f + pixel.g * 0.66f + pixel.b * 0.1f) / 255f;
        }
    }
}
