/*
 * Bakes one colour texture for a ground surface, pixel by pixel, then builds the stone ruins that
 * sit on it. BakeGround reads the ground's bounds, radii, shore outline, shape field and point
 * lists, and turns the lists into byte masks. It blends soil, moss, route, trail, litter, shore
 * and waterline colours in a fixed order, uploads the result as a mipmapped texture and clears the
 * ground's lists. MakeNomaiStructures builds three palettes that share many Material instances and
 * hands them to four builders. MakeNomaiMain fills two facet buffers with mirrored parts, turns
 * them into meshes and adds collision boxes.
 */
namespace GiantsDeep
{
    internal sealed partial class DeepTerrain : System.IDisposable
    {
        /// <summary>
        /// Each mask from Rasterize is indexed with the same row-major pixel index as the output,
        /// so each must hold size·size bytes. The shore must hold at least one point, because the
        /// shore lookup divides by its length and indexes modulo it. The six point lists are
        /// cleared at the end. A second call on the same ground would therefore rasterize empty
        /// lists: the trail, contact and verge masks would be null and the tree, root and stone
        /// masks would carry no marks.
        /// </summary>
        private void BakeGround(DeepTerrain.GroundSurface ground)
        {
            int size = ground.Size;
            int seed = ground.Seed;
            UnityEngine.Vector2 bounds = ground.Bounds;
            UnityEngine.Color32[] pixels = new UnityEngine.Color32[size * size];
            DeepTerrain.GroundShapeField field = new DeepTerrain.GroundShapeField(ground.Shape, bounds);
            byte[] treeMask = ground.Rasterize(ground.Trees);
            byte[] rootMask = ground.Rasterize(ground.Roots);
            byte[] stoneMask = ground.Rasterize(ground.Stones);
            // An empty list gives a null mask, and a null mask skips its layer. Contact and verge
            // masks are only read inside the trail branch, so they have no effect when the trail
            // list is empty, even if they hold points.
            byte[] trailMask = (ground.RepairTrail.Count == 0) ? null : ground.Rasterize(ground.RepairTrail);
            byte[] contactMask = (ground.RepairContacts.Count == 0) ? null : ground.Rasterize(ground.RepairContacts);
            byte[] vergeMask = (ground.RepairVerge.Count == 0) ? null : ground.Rasterize(ground.RepairVerge);
            UnityEngine.Vector3[] shore = ground.Shore;
            float[] shoreDistances = new float[shore.Length];
            // Each shore point is stored as its distance from the centre in radius units, the same
            // units as ellipseUv. A point at x equal to Radius.x and z 0 gives 1.
            for (int i = 0; i < shore.Length; i++)
            {
                shoreDistances[i] = new UnityEngine.Vector2(shore[i].x / ground.Radius.x, shore[i].z / ground.Radius.y).magnitude;
            }
            UnityEngine.Color darkSoil = new UnityEngine.Color(0.027f, 0.034f, 0.022f);
            UnityEngine.Color drySoil = new UnityEngine.Color(0.074f, 0.065f, 0.044f);
            UnityEngine.Color brownSoil = new UnityEngine.Color(0.081f, 0.052f, 0.03f);
            UnityEngine.Color paleSoil = new UnityEngine.Color(0.099f, 0.077f, 0.047f);
            UnityEngine.Color greySilt = new UnityEngine.Color(0.073f, 0.072f, 0.058f);
            UnityEngine.Color greenSilt = new UnityEngine.Color(0.073f, 0.083f, 0.061f);
            UnityEngine.Color shoreSilt = new UnityEngine.Color(0.085f, 0.092f, 0.076f);
            UnityEngine.Color paleSand = new UnityEngine.Color(0.106f, 0.11f, 0.079f);
            UnityEngine.Color darkMoss = new UnityEngine.Color(0.028f, 0.054f, 0.019f);
            UnityEngine.Color lightMoss = new UnityEngine.Color(0.065f, 0.098f, 0.032f);
            UnityEngine.Color darkRootMoss = new UnityEngine.Color(0.043f, 0.071f, 0.021f);
            UnityEngine.Color lightRootMoss = new UnityEngine.Color(0.085f, 0.117f, 0.037f);
            UnityEngine.Color darkLitter = new UnityEngine.Color(0.029f, 0.031f, 0.016f);
            UnityEngine.Color barkLitter = new UnityEngine.Color(0.091f, 0.055f, 0.024f);
            UnityEngine.Color darkTrail = new UnityEngine.Color(0.046f, 0.044f, 0.035f);
            UnityEngine.Color lightTrail = new UnityEngine.Color(0.063f, 0.054f, 0.039f);
            // Used after the shore test to turn the inland gap, which is measured in radius units,
            // back into world units.
            float smallerRadius = UnityEngine.Mathf.Min(ground.Radius.x, ground.Radius.y);
            // Noise cell counts grow with the ground's size so that features keep about the same
            // size in world units. The floors of 4 and 12 stop the coarse layers from collapsing
            // on small grounds. The caps at size/3 and size/2 stop the fine layers from dropping
            // below about three and two pixels per cell. Example: bounds.x 40 gives 12, 42, 150 and
            // 284 cells before the caps.
            int coarseCellsX = UnityEngine.Mathf.Max(4, UnityEngine.Mathf.RoundToInt(bounds.x * 0.29f));
            int coarseCellsY = UnityEngine.Mathf.Max(4, UnityEngine.Mathf.RoundToInt(bounds.y * 0.29f));
            int mediumCellsX = UnityEngine.Mathf.Max(12, UnityEngine.Mathf.RoundToInt(bounds.x * 1.05f));
            int mediumCellsY = UnityEngine.Mathf.Max(12, UnityEngine.Mathf.RoundToInt(bounds.y * 1.05f));
            int fineCellsX = UnityEngine.Mathf.Min(size / 3, UnityEngine.Mathf.RoundToInt(bounds.x * 3.75f));
            int fineCellsY = UnityEngine.Mathf.Min(size / 3, UnityEngine.Mathf.RoundToInt(bounds.y * 3.75f));
            int rootCellsX = UnityEngine.Mathf.Min(size / 2, UnityEngine.Mathf.RoundToInt(bounds.x * 7.1f));
            int rootCellsY = UnityEngine.Mathf.Min(size / 2, UnityEngine.Mathf.RoundToInt(bounds.y * 7.1f));
            for (int j = 0; j < size; j++)
            {
                for (int k = 0; k < size; k++)
                {
                    // This is a row-major index, so every rasterized mask must have size·size
                    // entries in the same layout.
                    int index = j * size + k;
                    UnityEngine.Vector2 uv = new UnityEngine.Vector2((k + 0.5f) / size, (j + 0.5f) / size);
                    // uv is moved to -1..1, scaled by Bounds and divided by Radius, which matches
                    // the units of shoreDistances. Example: uv.x 0.75, Bounds.x 50 and Radius.x 40 give
                    // 0.5 · 50 / 40 = 0.625.
                    UnityEngine.Vector2 ellipseUv = new UnityEngine.Vector2((uv.x * 2f - 1f) * bounds.x / ground.Radius.x, (uv.y * 2f - 1f) * bounds.y / ground.Radius.y);
                    // Atan2 gives the pixel's angle in -π..π. Multiplying by N/2π maps it to
                    // -N/2..N/2, and Repeat wraps it into 0..N, so shore points are read as if
                    // spread evenly by angle. Example with N 64: an angle of π/2 gives 16, and
                    // -π/2 gives -16, which wraps to 48.
                    float shorePosition = UnityEngine.Mathf.Repeat(UnityEngine.Mathf.Atan2(ellipseUv.y, ellipseUv.x) * (shore.Length / 6.2831855f), shore.Length);
                    int shoreIndex = UnityEngine.Mathf.FloorToInt(shorePosition);
                    // The fraction blends neighbouring shore points, and the modulo joins the last
                    // point to the first. Example: shorePosition 16.25 gives 0.75 of point 16 plus
                    // 0.25 of point 17.
                    float shoreDistance = UnityEngine.Mathf.Lerp(shoreDistances[shoreIndex % shore.Length], shoreDistances[(shoreIndex + 1) % shore.Length], shorePosition - shoreIndex);
                    float distance = ellipseUv.magnitude;
                    // The noise layers differ only by cell count and seed offset. Later code
                    // centres them by subtracting 0.5 before using them as signed jitter.
                    float coarse = DeepTerrain.TileNoise(uv.x, uv.y, coarseCellsX, coarseCellsY, seed);
                    float medium = DeepTerrain.TileNoise(uv.x, uv.y, mediumCellsX, mediumCellsY, seed + 71);
                    float fine = DeepTerrain.TileNoise(uv.x, uv.y, fineCellsX, fineCellsY, seed + 197);
                    // This is the finest layer, at size/2 cells or two pixels per cell, and is used
                    // as grain.
                    float grain = DeepTerrain.TileNoise(uv.x, uv.y, size / 2, size / 2, seed + 109);
                    // The field packs four values in one vector and returns a fifth through track.
                    // Below, x drives height, y slope, z hollow and w route, and track drives
                    // route wear. Noise is added before some Ramps so that their edges wobble.
                    UnityEngine.Vector4 shape = field.Sample(uv, out float track);
                    float height = DeepTerrain.Ramp(0.25f, 5.8f, shape.x);
                    float slope = DeepTerrain.Ramp(0.22f, 0.92f, shape.y);
                    float hollow = DeepTerrain.Ramp(0.025f, 0.38f, shape.z + (coarse - 0.5f) * 0.18f);
                    // Route is inverted, so a small shape.w gives a strong route. Medium noise
                    // moves the edge by up to ±0.145.
                    float route = 1f - DeepTerrain.Ramp(0.12f, 0.64f, shape.w + 0.29f * (medium - 0.5f));
                    // Low ground and hollows raise damp, routes lower it by up to 56%, and coarse
                    // noise shifts it by ±0.165 before the clamp. Example: height 0, hollow 1,
                    // route 0 and coarse 0.5 give 0.46 + 0.77 = 1.23, which clamps to 1, so the
                    // soil is fully darkSoil.
                    float damp = UnityEngine.Mathf.Clamp01((0.46f * (1f - height) + 0.77f * hollow) * (1f - 0.56f * route) + 0.33f * (coarse - 0.5f));
                    // Each later Lerp paints over the result so far, so the order of these blends
                    // sets which layer wins. Color.Lerp clamps its weight to 0..1, so weights that
                    // overshoot simply give the target colour.
                    UnityEngine.Color soil = UnityEngine.Color.Lerp(drySoil, darkSoil, damp);
                    float brownPatch = DeepTerrain.Ramp(0.37f, 0.64f, 0.42f * coarse + 0.42f * medium + 0.16f * fine);
                    // Brown patches show less on damp ground: their weight is scaled by 0.75 at
                    // damp 0 and by 0.30 at damp 1.
                    soil = UnityEngine.Color.Lerp(soil, brownSoil, brownPatch * (0.75f - 0.45f * damp));
                    float greenPatch = DeepTerrain.Ramp(0.43f, 0.8f, slope * 0.48f + height * 0.19f + medium * 0.3f + fine * 0.23f - hollow * 0.16f);
                    soil = UnityEngine.Color.Lerp(soil, greenSilt, greenPatch * (1f - 0.75f * route));
                    float mossPatch = DeepTerrain.Ramp(0.43f, 0.57f, coarse * 0.28f + medium * 0.42f + fine * 0.3f + hollow * 0.21f - slope * 0.12f);
                    UnityEngine.Color moss = UnityEngine.Color.Lerp(darkMoss, lightMoss, DeepTerrain.Ramp(0.26f, 0.72f, medium * 0.5f + fine * 0.4f + grain * 0.1f));
                    // Moss is held back by both route and the 0.83 cap, so no pixel becomes pure
                    // moss.
                    soil = UnityEngine.Color.Lerp(soil, moss, mossPatch * (1f - route) * 0.83f);
                    float pebbles = DeepTerrain.Ramp(0.32f, 0.68f, 0.46f * fine + 0.54f * grain);
                    UnityEngine.Color lightRoute = UnityEngine.Color.Lerp(drySoil * 0.64f, paleSoil, 0.19f + 0.57f * brownPatch + 0.24f * pebbles);
                    UnityEngine.Color darkRoute = UnityEngine.Color.Lerp(darkSoil * 1.16f, greySilt, 0.28f + 0.65f * brownPatch);
                    float wear = DeepTerrain.Ramp(0.13f, 0.87f, track + 0.26f * (fine - 0.5f));
                    // Routes cover up to 93% of what is below. Wear from the field's track value
                    // picks between the dark and light route colours, with fine noise breaking the
                    // edge.
                    soil = UnityEngine.Color.Lerp(soil, UnityEngine.Color.Lerp(darkRoute, lightRoute, wear), route * 0.93f);
                    float palePatch = DeepTerrain.Ramp(0.62f, 0.76f, medium * 0.28f + fine * 0.52f + grain * 0.2f);
                    // Pale sandy patches grow on slopes and fade where wear is high, losing up to
                    // 65% at full wear.
                    soil = UnityEngine.Color.Lerp(soil, UnityEngine.Color.Lerp(greenSilt, paleSand, grain * 0.49f), palePatch * (0.24f + 0.33f * slope) * (1f - wear * 0.65f));
                    // The trail, contact and verge layers share trailNoise, so their edges wobble
                    // together.
                    if (trailMask != null)
                    {
                        float trailMark = trailMask[index] / 255f;
                        float trailNoise = 0.31f * (fine - 0.5f) + 0.15f * (medium - 0.5f);
                        float trailWeight = DeepTerrain.Ramp(0.16f, 0.74f, trailMark + trailNoise);
                        UnityEngine.Color trail = UnityEngine.Color.Lerp(darkTrail, lightTrail, 0.21f + 0.51f * medium + 0.18f * grain);
                        float trailPale = DeepTerrain.Ramp(0.57f, 0.78f, fine * 0.62f + grain * 0.38f);
                        trail = UnityEngine.Color.Lerp(trail, paleSoil, 0.36f * trailPale * (1f - 0.55f * trailWeight));
                        soil = UnityEngine.Color.Lerp(soil, trail, trailWeight * 0.93f);
                        // A missing contact or verge mask counts as 0 at every pixel, which turns
                        // its blend off.
                        float contact = (contactMask == null) ? 0f : (contactMask[index] / 255f);
                        float verge = (vergeMask == null) ? 0f : (vergeMask[index] / 255f);
                        // Contact marks are weaker where the trail is already strong: their weight
                        // loses up to 60% at full trail weight.
                        float contactWeight = DeepTerrain.Ramp(0.13f, 0.79f, contact + trailNoise) * (1f - 0.6f * trailWeight);
                        float vergeMoss = DeepTerrain.Ramp(0.24f, 0.71f, verge * 0.65f + 0.47f * fine + 0.18f * medium - 0.36f * trailWeight);
                        soil = UnityEngine.Color.Lerp(soil, UnityEngine.Color.Lerp(darkSoil, greenSilt, 0.2f + 0.37f * medium), contactWeight * 0.8f);
                        soil = UnityEngine.Color.Lerp(soil, UnityEngine.Color.Lerp(darkMoss, lightMoss, grain * 0.65f), vergeMoss * verge * 0.76f);
                        // Contacts also darken the finished colour by up to 22%, on top of the
                        // blend.
                        soil *= 1f - 0.22f * DeepTerrain.Ramp(0.25f, 0.88f, contact);
                    }
                    // The tree and root branch runs only where either mask is nonzero, and
                    // rootNoise is sampled only here. Elsewhere the soil from the earlier layers
                    // passes through unchanged.
                    if (treeMask[index] != 0 || rootMask[index] != 0)
                    {
                        float tree = treeMask[index] / 255f;
                        float root = rootMask[index] / 255f;
                        float rootNoise = DeepTerrain.TileNoise(uv.x, uv.y, rootCellsX, rootCellsY, seed + 283);
                        float litterNoise = 0.25f * (medium - 0.5f) + 0.57f * (fine - 0.5f) + 0.32f * (rootNoise - 0.5f);
                        // The stronger of the scaled tree and root marks wins. Roots are scaled by
                        // 0.98 against 0.66 for trees, so a full root mark gives heavier litter
                        // than a full tree mark.
                        float litterWeight = DeepTerrain.Ramp(0.25f, 0.77f, UnityEngine.Mathf.Max(tree * 0.66f, root * 0.98f) + litterNoise);
                        float rootMossWeight = DeepTerrain.Ramp(0.51f, 0.7f, medium * 0.18f + fine * 0.37f + rootNoise * 0.45f + root * 0.27f - tree * 0.13f);
                        float barkWeight = DeepTerrain.Ramp(0.4f, 0.72f, medium * 0.36f + fine * 0.33f + grain * 0.31f);
                        UnityEngine.Color litter = UnityEngine.Color.Lerp(darkLitter, barkLitter, barkWeight * 0.82f);
                        UnityEngine.Color rootMoss = UnityEngine.Color.Lerp(darkRootMoss, lightRootMoss, DeepTerrain.Ramp(0.43f, 0.77f, fine * 0.28f + rootNoise * 0.47f + grain * 0.25f));
                        soil = UnityEngine.Color.Lerp(soil, UnityEngine.Color.Lerp(litter, rootMoss, rootMossWeight), litterWeight * 0.94f);
                        // Only the densest marks darken: up to 22% under trees and 13% under
                        // roots, and never both added together.
                        float darkening = UnityEngine.Mathf.Max(0.22f * DeepTerrain.Ramp(0.64f, 1f, tree), 0.13f * DeepTerrain.Ramp(0.66f, 1f, root));
                        soil *= 1f - darkening;
                    }
                    // The ratio is 1 on the interpolated shore, below 1 inside and above 1
                    // outside. Shore silt blends in across 0.925 to 1.025, with noise moving that
                    // band by up to ±0.022 and ±0.0135.
                    float shoreRatio = distance / shoreDistance;
                    float shoreWeight = DeepTerrain.Ramp(0.925f, 1.025f, shoreRatio + 0.044f * (coarse - 0.5f) + 0.027f * (medium - 0.5f));
                    UnityEngine.Color shoreColor = shoreSilt * (0.66f + 0.39f * medium + 0.28f * grain);
                    // Hash adds a per-pixel speckle. With every input at 1, the brightness factor
                    // reaches 0.79 + 0.17 + 0.12 + 0.09 = 1.17, so values above 1 can appear
                    // before the final conversion.
                    UnityEngine.Color shaded = UnityEngine.Color.Lerp(soil, shoreColor, shoreWeight) * (0.79f + 0.17f * grain + 0.12f * fine + 0.09f * DeepTerrain.Hash(k, j, seed));
                    // This is the distance inside the shore, scaled back to world units by the
                    // smaller radius. Example: shoreDistance 1.0, distance 0.9 and smallerRadius 30 give 3 units.
                    float inland = (shoreDistance - distance) * smallerRadius;
                    // Pixels on or beyond the shore have an inland value of zero or less, below
                    // the lower edge, so they take the full sand blend. Pale sand fades out over
                    // roughly 0.15 to 1.35 world units inland, with noise moving that distance.
                    float waterline = 1f - DeepTerrain.Ramp(0.15f, 1.35f, inland + 0.68f * (medium - 0.5f) + 0.36f * (coarse - 0.5f));
                    float stoneShade = 0.19f * DeepTerrain.Ramp(0.08f, 0.84f, stoneMask[index] / 255f);
                    // Stones darken by up to 19%. .gamma turns the linear colour into gamma space,
                    // and the implicit Color32 conversion clamps each channel to 0..1 before it
                    // becomes a byte.
                    pixels[index] = (UnityEngine.Color.Lerp(shaded, paleSand * (0.86f + 0.2f * grain), waterline) * (1f - stoneShade)).gamma;
                }
            }
            // The texture is created with mipmaps. Apply(true, true) builds the mip chain and
            // drops the CPU copy, so the pixels cannot be read or set again afterwards.
            UnityEngine.Texture2D mainTexture = new UnityEngine.Texture2D(size, size, UnityEngine.TextureFormat.RGBA32, true)
            {
                name = "Giant's Deep · 潮湿土层与树根苔藓"
            };
            mainTexture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            mainTexture.filterMode = UnityEngine.FilterMode.Trilinear;
            mainTexture.anisoLevel = 8;
            mainTexture.SetPixels32(pixels);
            mainTexture.Apply(true, true);
            // The texture is kept in the textures list, which holds every texture this instance
            // creates.
            this.textures.Add(mainTexture);
            // The HDRP Lit shader takes its base colour from _BaseColorMap, and the built-in
            // shaders use _MainTex. The first one the material has is used.
            string name = ground.Material.HasProperty("_BaseColorMap") ? "_BaseColorMap" : "_MainTex";
            ground.Material.SetTexture(name, mainTexture);
            ground.Trees.Clear();
            ground.Roots.Clear();
            ground.Stones.Clear();
            ground.RepairTrail.Clear();
            ground.RepairContacts.Clear();
            ground.RepairVerge.Clear();
        }

        /// <summary>
        /// textureSource may be null, and every lookup then yields null. A lookup that returns null
        /// is passed on as is, except for the workshop stone, which falls back to stone. The order
        /// of steps matters: detail normals are set on basePalette first, then the later palettes
        /// copy references and replace some slots before setting their own strengths.
        /// </summary>
        private void MakeNomaiStructures(System.Func<string, UnityEngine.Texture2D> textureSource)
        {
            UnityEngine.Texture2D stone = (textureSource != null) ? textureSource("NomaiStone") : null;
            UnityEngine.Texture2D inlay = (textureSource != null) ? textureSource("NomaiInlay") : null;
            // Slot positions are fixed by how the builders index them. Slots 5 and 6 are the only
            // ones with a nonzero fifth Paint argument, and they are the ones given the emissive
            // tweak below.
            UnityEngine.Material[] basePalette = new UnityEngine.Material[]
            {
                this.Paint("挪麦 · 风化浅石", new UnityEngine.Color(0.75f, 0.67f, 0.54f), 0.2f, 0f, 0f, stone),
                this.Paint("挪麦 · 阴湿石", new UnityEngine.Color(0.61f, 0.55f, 0.43f), 0.17f, 0f, 0f, stone),
                this.Paint("挪麦 · 深色基石", new UnityEngine.Color(0.44f, 0.42f, 0.34f), 0.2f, 0f, 0f, stone),
                this.Paint("挪麦 · 彩绘几何镶板", new UnityEngine.Color(0.66f, 0.58f, 0.46f), 0.14f, 0f, 0f, inlay),
                this.Paint("挪麦 · 青铜绿釉", new UnityEngine.Color(0.24f, 0.43f, 0.36f), 0.29f, 0.08f, 0f, stone),
                this.Paint("挪麦 · 琥珀灯", new UnityEngine.Color(1f, 0.58f, 0.23f), 0.3f, 0f, 3.4f, null),
                this.Paint("挪麦 · 蓝色装置", new UnityEngine.Color(0.28f, 0.65f, 1f), 0.28f, 0f, 2.9f, null),
                this.Paint("挪麦 · 褪色刻纹", new UnityEngine.Color(0.68f, 0.65f, 0.49f), 0.19f, 0f, 0f, stone),
                this.Paint("挪麦 · 磨蚀赭金", new UnityEngine.Color(0.67f, 0.48f, 0.26f), 0.22f, 0f, 0f, stone),
                this.Paint("挪麦 · 暗色砂浆", new UnityEngine.Color(0.32f, 0.3f, 0.24f), 0.14f, 0f, 0f, stone),
                this.Paint("挪麦 · 雨水苔痕", new UnityEngine.Color(0.33f, 0.38f, 0.22f), 0.14f, 0f, 0f, stone)
            };
            // For slots 5 and 6, _EmissiveExposureWeight is set to 0 when the shader has that
            // property. Other shaders are left untouched.
            foreach (UnityEngine.Material material in new UnityEngine.Material[]
            {
                basePalette[5],
                basePalette[6]
            })
            {
                if (material.HasProperty("_EmissiveExposureWeight"))
                {
                    material.SetFloat("_EmissiveExposureWeight", 0f);
                }
            }
            // The same stone detail normal goes onto six Ruin slots at strength 0.49. The inlay
            // slot gets its own normal map at a lower strength.
            UnityEngine.Texture2D detailTexture = (textureSource != null) ? textureSource("NomaiStoneNormal") : null;
            foreach (DeepTerrain.Ruin ruin in new DeepTerrain.Ruin[]
            {
                DeepTerrain.Ruin.Limestone,
                DeepTerrain.Ruin.Weathered,
                DeepTerrain.Ruin.Bedstone,
                DeepTerrain.Ruin.Mortar,
                DeepTerrain.Ruin.Moss,
                DeepTerrain.Ruin.Gold
            })
            {
                // Materials are looked up by (int)Ruin, so the order of basePalette must follow the
                // numeric values of the Ruin enum.
                DeepTerrain.ApplyDetailNormal(basePalette[(int)ruin], detailTexture, 0.49f);
            }
            DeepTerrain.ApplyDetailNormal(basePalette[3], (textureSource != null) ? textureSource("NomaiInlayNormal") : null, 0.37f);
            // The ?? fallback applies only to the workshop stone. A missing bronze texture stays
            // null.
            UnityEngine.Texture2D workshopStone = ((textureSource != null) ? textureSource("NomaiWorkshopStone") : null) ?? stone;
            UnityEngine.Texture2D bronze = (textureSource != null) ? textureSource("NomaiWorkshopBronze") : null;
            // The array is sized 13: slots 0 to 10 come from basePalette, and slots 11 and 12 are
            // new bronze materials.
            UnityEngine.Material[] mainPalette = new UnityEngine.Material[13];
            // Array.Copy and the Clone below copy references only. Slots not replaced afterwards
            // are the same Material instances as in basePalette, so they keep the 0.49 detail normal
            // from the first loop. Changing one of them changes it in every palette.
            System.Array.Copy(basePalette, mainPalette, basePalette.Length);
            // Slots 0 to 2 get new Material instances here, so the basePalette materials in those
            // slots keep their own settings.
            mainPalette[0] = this.Paint("挪麦建筑 · 浅黄整石", new UnityEngine.Color(0.83f, 0.79f, 0.74f), 0.17f, 0f, 0f, workshopStone);
            mainPalette[1] = this.Paint("挪麦建筑 · 蜜黄石面", new UnityEngine.Color(0.78f, 0.73f, 0.66f), 0.16f, 0f, 0f, workshopStone);
            mainPalette[2] = this.Paint("挪麦建筑 · 深赭石边", new UnityEngine.Color(0.64f, 0.53f, 0.44f), 0.16f, 0f, 0f, workshopStone);
            mainPalette[11] = this.Paint("挪麦建筑 · 深赭铜边", new UnityEngine.Color(0.92f, 0.91f, 0.85f), 0.38f, 0.29f, 0f, bronze);
            mainPalette[12] = this.Paint("挪麦建筑 · 磨亮铜折边", new UnityEngine.Color(1f, 0.96f, 0.87f), 0.48f, 0.31f, 0f, bronze);
            foreach (DeepTerrain.Ruin ruin in new DeepTerrain.Ruin[]
            {
                DeepTerrain.Ruin.Limestone,
                DeepTerrain.Ruin.Weathered,
                DeepTerrain.Ruin.Bedstone
            })
            {
                // The 0.21 strength is applied after the replacements, so it acts on whichever
                // instances now sit in these slots of mainPalette.
                DeepTerrain.ApplyDetailNormal(mainPalette[(int)ruin], detailTexture, 0.21f);
            }
            // This starts from mainPalette, so slots 11 and 12 and all shared slots are the same
            // instances as in the main palette.
            UnityEngine.Material[] workshopPalette = (UnityEngine.Material[])mainPalette.Clone();
            // The workshop replaces slots 0, 1, 2, 7 and 8. Slot 7 gets no texture at all, and
            // slot 8 uses the workshop stone.
            workshopPalette[0] = this.Paint("工坊 · 浅黄整石", new UnityEngine.Color(1f, 0.98f, 0.91f), 0.17f, 0f, 0f, workshopStone);
            workshopPalette[1] = this.Paint("工坊 · 蜜黄石面", new UnityEngine.Color(0.96f, 0.91f, 0.78f), 0.16f, 0f, 0f, workshopStone);
            workshopPalette[2] = this.Paint("工坊 · 深赭石边", new UnityEngine.Color(0.76f, 0.62f, 0.45f), 0.16f, 0f, 0f, workshopStone);
            workshopPalette[7] = this.Paint("工坊 · 刻板浅纹", new UnityEngine.Color(0.84f, 0.68f, 0.43f), 0.16f, 0f, 0f, null);
            workshopPalette[8] = this.Paint("工坊 · 风化赭色嵌条", new UnityEngine.Color(0.62f, 0.39f, 0.2f), 0.2f, 0f, 0f, workshopStone);
            foreach (DeepTerrain.Ruin ruin in new DeepTerrain.Ruin[]
            {
                DeepTerrain.Ruin.Limestone,
                DeepTerrain.Ruin.Weathered,
                DeepTerrain.Ruin.Bedstone
            })
            {
                // These slots get the weakest detail strength, 0.12, on the instances now held in
                // workshopPalette.
                DeepTerrain.ApplyDetailNormal(workshopPalette[(int)ruin], detailTexture, 0.12f);
            }
            // Main and observatory share mainPalette, and the workshop gets workshopPalette. The landing relics
            // get the original 11-entry basePalette, which has no slots 11 or 12.
            this.MakeNomaiMain(mainPalette);
            this.MakeNomaiWorkshop(workshopPalette);
            this.MakeNomaiObservatory(mainPalette);
            this.MakeNomaiLandingRelics(basePalette);
        }

        /// <summary>
        /// Both buffers are sized to the palette, and the same palette is passed to AddRuinMesh, so
        /// every slot index used while building must exist in it. Indices 11 and 12 need the
        /// 13-slot palette. The shell holds the walls, pillars and roof, and the marks hold thin
        /// inlays, gems, moss and paving. Solid collision comes from the separate boxes at the end,
        /// not from the meshes.
        /// </summary>
        private void MakeNomaiMain(UnityEngine.Material[] palette)
        {
            UnityEngine.Transform anchor = DeepTerrain.Child(this.MainDoor, "挪麦正门 · 石造遗迹", UnityEngine.Vector3.zero);
            DeepTerrain.Facets shell = new DeepTerrain.Facets(palette.Length);
            DeepTerrain.Facets marks = new DeepTerrain.Facets(palette.Length);
            // The loop runs once for side = -1 and once for 1, mirroring each part across x = 0.
            // Seeds such as 421 + side give 420 and 422, so the two sides differ.
            for (int side = -1; side <= 1; side += 2)
            {
                DeepTerrain.Masonry(shell, new UnityEngine.Vector3(side * 3.86f, 1.72f, -0.96f), 4.42f, 3.94f, 2.64f, 4, 1, 421 + side, null);
                // The side walls turn by -90° on the left and 90° on the right, so each mirrored
                // copy faces the opposite way.
                DeepTerrain.Masonry(shell, new UnityEngine.Vector3(side * 5.9f, 1.82f, -3.97f), 7.4f, 4.04f, 1.33f, 4, 3, 297 + side, new UnityEngine.Quaternion?(UnityEngine.Quaternion.Euler(0f, side * 90f, 0f)));
                DeepTerrain.Masonry(shell, new UnityEngine.Vector3(side * 6.34f, 0.66f, -0.8f), 1.58f, 1.64f, 2.1f, 3, 1, 311 + side, null);
                DeepTerrain.TaperBlock(shell, new UnityEngine.Vector3(side * 1.86f, 1.52f, 0.35f), 0.64f, 0.61f, 3.27f, 0.78f, DeepTerrain.Ruin.Limestone);
                DeepTerrain.TaperBlock(shell, new UnityEngine.Vector3(side * 2.25f, 0.12f, 0.54f), 0.72f, 0.63f, 0.43f, 0.76f, DeepTerrain.Ruin.Bedstone);
                DeepTerrain.TaperBlock(shell, new UnityEngine.Vector3(side * 2.25f, 2.89f, 0.5f), 0.84f, 0.72f, 0.3f, 0.71f, DeepTerrain.Ruin.Limestone);
                DeepTerrain.NomaiBox(shell, new UnityEngine.Vector3(side * 1.66f, 1.32f, 0.72f), new UnityEngine.Vector3(0.22f, 2.91f, 0.23f), DeepTerrain.Ruin.Bronze);
                // The edge strip is thinner than the bronze post and sits further forward in z, so
                // it lies on the post's face in the marks mesh.
                DeepTerrain.NomaiBox(marks, new UnityEngine.Vector3(side * 1.58f, 1.33f, 0.843f), new UnityEngine.Vector3(0.031f, 2.89f, 0.025f), DeepTerrain.Ruin.BronzeEdge);
                DeepTerrain.TaperBlock(shell, new UnityEngine.Vector3(side * 2.22f, 1.54f, 0.56f), 0.42f, 0.35f, 2.45f, 0.26f, DeepTerrain.Ruin.Oxide);
                foreach (float offset in new float[]
                {
                    -0.25f,
                    0.25f
                })
                {
                    DeepTerrain.TaperBlock(shell, new UnityEngine.Vector3(side * 2.22f + offset, 1.54f, 0.63f), 0.13f, 0.1f, 2.56f, 0.18f, DeepTerrain.Ruin.Weathered);
                }
                // Five gems go up each pillar at heights 0.62, 1.04, 1.46, 1.88 and 2.30. Only the
                // middle one, i = 2 at 1.46, is Amber, and the rest are Gold.
                for (int i = 0; i < 5; i++)
                {
                    float height = 0.62f + i * 0.42f;
                    DeepTerrain.Diamond(marks, new UnityEngine.Vector3(side * 2.22f, height, 0.697f), 0.14f, 0.038f, (i == 2) ? DeepTerrain.Ruin.Amber : DeepTerrain.Ruin.Gold);
                }
                DeepTerrain.Masonry(shell, new UnityEngine.Vector3(side * 4.64f, 0.42f, 0.47f), 0.88f, 1.17f, 0.7f, 2, 1, 617 + side, null);
                DeepTerrain.TaperBlock(shell, new UnityEngine.Vector3(side * 4.64f, 1.06f, 0.56f), 0.99f, 0.73f, 0.19f, 0.61f, DeepTerrain.Ruin.Limestone);
                DeepTerrain.TaperBlock(shell, new UnityEngine.Vector3(side * 4.64f, 1.45f, 0.48f), 0.69f, 0.55f, 0.63f, 0.34f, DeepTerrain.Ruin.Bedstone);
                DeepTerrain.Diamond(marks, new UnityEngine.Vector3(side * 4.64f, 1.48f, 0.66f), 0.23f, 0.035f, DeepTerrain.Ruin.Gold);
                // The smaller amber diamond sits 0.007 further forward than the gold one, so it
                // lies over it instead of in the same plane.
                DeepTerrain.Diamond(marks, new UnityEngine.Vector3(side * 4.64f, 1.48f, 0.667f), 0.105f, 0.03f, DeepTerrain.Ruin.Amber);
                DeepTerrain.RainMoss(marks, new UnityEngine.Vector3(side * 3.52f, -0.03f, 0.373f), 1.17f, 0.23f, 619 + side);
                DeepTerrain.RainMoss(marks, new UnityEngine.Vector3(side * 5.47f, 0.75f, 0.367f), 0.53f, 0.15f, 721 + side);
                DeepTerrain.TaperBlock(marks, new UnityEngine.Vector3(side * 5.33f, 0.095f, 0.795f), 1.39f, 0.87f, 0.26f, 0.81f, DeepTerrain.Ruin.Bedstone);
                DeepTerrain.TaperBlock(marks, new UnityEngine.Vector3(side * 3.41f, 0.015f, 0.98f), 1.14f, 0.92f, 0.21f, 0.7f, DeepTerrain.Ruin.Weathered);
            }
            // The back wall turns 180° so that its front faces the doorway.
            DeepTerrain.Masonry(shell, new UnityEngine.Vector3(0f, 1.76f, -7.39f), 12.1f, 3.99f, 1.03f, 4, 4, 629, new UnityEngine.Quaternion?(UnityEngine.Quaternion.Euler(0f, 180f, 0f)));
            // Four slabs stack from y 3.74 to 4.2, each of a different Ruin type. The two Masonry
            // layers above them, narrower at each step, form the stepped roof.
            DeepTerrain.TaperBlock(shell, new UnityEngine.Vector3(0f, 3.74f, -3.42f), 12.95f, 13.17f, 0.22f, 8.54f, DeepTerrain.Ruin.Bronze);
            DeepTerrain.TaperBlock(shell, new UnityEngine.Vector3(0f, 3.865f, -3.42f), 13.17f, 13.11f, 0.042f, 8.53f, DeepTerrain.Ruin.BronzeEdge);
            DeepTerrain.TaperBlock(shell, new UnityEngine.Vector3(0f, 3.98f, -3.45f), 12.78f, 12.69f, 0.2f, 8.43f, DeepTerrain.Ruin.Oxide);
            DeepTerrain.TaperBlock(shell, new UnityEngine.Vector3(0f, 4.2f, -3.43f), 13.12f, 12.82f, 0.3f, 8.49f, DeepTerrain.Ruin.Limestone);
            DeepTerrain.Masonry(shell, new UnityEngine.Vector3(0f, 4.46f, -3.54f), 11.78f, 0.31f, 7.94f, 1, 4, 819, null);
            DeepTerrain.Masonry(shell, new UnityEngine.Vector3(-0.12f, 4.73f, -3.57f), 10.52f, 0.28f, 7.1f, 1, 4, 820, null);
            DeepTerrain.TaperBlock(shell, new UnityEngine.Vector3(0f, 3.155f, 0.37f), 4.43f, 4.16f, 0.39f, 0.88f, DeepTerrain.Ruin.Limestone);
            DeepTerrain.NomaiBox(shell, new UnityEngine.Vector3(0f, 2.84f, 0.72f), new UnityEngine.Vector3(3.53f, 0.22f, 0.23f), DeepTerrain.Ruin.Bronze);
            DeepTerrain.NomaiBox(marks, new UnityEngine.Vector3(0f, 2.875f, 0.843f), new UnityEngine.Vector3(3.34f, 0.029f, 0.025f), DeepTerrain.Ruin.BronzeEdge);
            foreach (float x in new float[]
            {
                -0.38f,
                0f,
                0.38f
            })
            {
                // Three small triangles sit across the lintel at x -0.38, 0 and 0.38, each 0.28
                // wide and 0.13 tall. Triangle takes the slot number 4 directly instead of a Ruin
                // value.
                marks.Triangle(new UnityEngine.Vector3(x - 0.14f, 3.115f, 0.817f), new UnityEngine.Vector3(x + 0.14f, 3.115f, 0.817f), new UnityEngine.Vector3(x, 3.245f, 0.817f), 4);
            }
            DeepTerrain.TaperBlock(shell, new UnityEngine.Vector3(0f, 4.49f, 0.33f), 1.51f, 1.22f, 0.63f, 0.42f, DeepTerrain.Ruin.Bedstone);
            DeepTerrain.Diamond(marks, new UnityEngine.Vector3(0f, 4.52f, 0.557f), 0.32f, 0.045f, DeepTerrain.Ruin.Gold);
            DeepTerrain.Diamond(marks, new UnityEngine.Vector3(0f, 4.52f, 0.567f), 0.16f, 0.032f, DeepTerrain.Ruin.Amber);
            // The arc spans -4° to 185° in 12 segments. The gold band in front of it spans 3° to
            // 179° in 15 segments.
            DeepTerrain.MasonryArc(shell, new UnityEngine.Vector3(0f, 4.89f, -2.4f), 1.33f, 1.85f, -4f, 185f, 0.59f, 12, UnityEngine.Quaternion.identity);
            DeepTerrain.BandXY(marks, new UnityEngine.Vector3(0f, 4.89f, -2.09f), 1.57f, 1.66f, 3f, 179f, 0.033f, 15, DeepTerrain.Ruin.Gold, null);
            DeepTerrain.TaperBlock(shell, new UnityEngine.Vector3(0f, 5.17f, -2.27f), 0.83f, 0.53f, 0.66f, 0.47f, DeepTerrain.Ruin.Bedstone);
            DeepTerrain.Diamond(marks, new UnityEngine.Vector3(0f, 5.33f, -2.026f), 0.16f, 0.033f, DeepTerrain.Ruin.Gold);
            DeepTerrain.NomaiBox(marks, new UnityEngine.Vector3(-0.93f, -0.115f, 1.2f), new UnityEngine.Vector3(0.4f, 0.025f, 2.15f), DeepTerrain.Ruin.Inlay);
            DeepTerrain.NomaiBox(marks, new UnityEngine.Vector3(0.93f, -0.113f, 1.2f), new UnityEngine.Vector3(0.4f, 0.025f, 2.15f), DeepTerrain.Ruin.Inlay);
            // Five pairs of paving stones run from z 2.72 to 5.20 in steps of 0.62. Because 3.18
            // is close to π, the sideways sway stays small. For example, j = 1 gives 0.19 · sin
            // 3.18 ≈ -0.007, and j = 2 gives about 0.015. The right stone of each pair is set 0.1
            // further along z.
            for (int j = 0; j < 5; j++)
            {
                float sway = 0.19f * UnityEngine.Mathf.Sin(j * 3.18f);
                float z = 2.72f + j * 0.62f;
                DeepTerrain.TaperBlock(marks, new UnityEngine.Vector3(sway - 0.62f, -0.123f, z), 1.06f, 0.94f, 0.027f, 0.42f, DeepTerrain.Ruin.Weathered);
                DeepTerrain.TaperBlock(marks, new UnityEngine.Vector3(sway + 0.62f, -0.121f, z + 0.1f), 1.12f, 1.03f, 0.027f, 0.39f, DeepTerrain.Ruin.Bedstone);
            }
            // The two meshes share the anchor and the palette, and differ only in their name and
            // the final flag.
            this.AddRuinMesh(anchor, "正门 · 石墙与阶梯屋顶", shell, palette, true);
            this.AddRuinMesh(anchor, "正门 · 刻石与发光件", marks, palette, false);
            foreach (int side in new int[]
            {
                -1,
                1
            })
            {
                // Each side gets a box for the front wall and one for the side wall. The pillar
                // base uses OutdoorBox with a null last argument instead of RuinCollision.
                DeepTerrain.RuinCollision(anchor, "正门石壁", new UnityEngine.Vector3(side * 3.82f, 1.5f, -1.1f), new UnityEngine.Vector3(4f, 3.7f, 2.7f));
                DeepTerrain.RuinCollision(anchor, "侧墙", new UnityEngine.Vector3(side * 5.87f, 1.53f, -4.8f), new UnityEngine.Vector3(1.15f, 3.6f, 5.1f));
                this.OutdoorBox(anchor, "正门侧柱基", new UnityEngine.Vector3(side * 4.64f, 0.49f, 0.47f), new UnityEngine.Vector3(0.66f, 1.08f, 0.52f), null);
            }
            // One box covers the back wall and one covers the whole stepped roof, rather than a
            // box for each slab.
            DeepTerrain.RuinCollision(anchor, "后墙", new UnityEngine.Vector3(0f, 1.53f, -7.39f), new UnityEngine.Vector3(11.5f, 3.6f, 0.94f));
            DeepTerrain.RuinCollision(anchor, "完整石顶", new UnityEngine.Vector3(0f, 3.96f, -3.6f), new UnityEngine.Vector3(12.1f, 0.46f, 7.9f));
        }
    }
}
