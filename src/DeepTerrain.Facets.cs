/*
 * Adds procedural shapes to a shared triangle builder and turns the result into a Unity mesh. Wood
 * sweeps a wobbling ring along a spine, Tube makes a capped cylinder and Dish a shallow tilted
 * bowl. Each of them emits triangles through Triangle with a material index. Build then makes one
 * submesh for each material section that received triangles and matches it to the palette entry
 * with the same index. It can also smooth normals across one section.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace GiantsDeep
{
	internal sealed partial class DeepTerrain : IDisposable
	{
		private enum Ruin
		{
			Limestone,
			Weathered,
			Bedstone,
			Inlay,
			Oxide,
			Amber,
			Blue,
			Engraving,
			Gold,
			Mortar,
			Moss,
			Bronze,
			BronzeEdge
		}

		private enum Finish
		{
			Frame,
			Deck,
			Rail,
			Wall,
			Brass,
			Warm,
			Cold,
			Dark
		}

		private enum Grain
		{
			Slate,
			Deck,
			Steel
		}

		private sealed partial class Facets
		{
			/// <summary>
			/// Four corner indices per face of an eight-corner box, one row per face.
			/// </summary>
			private static readonly int[,] BoxFaces = new int[6, 4]
			{
				{ 0, 3, 2, 1 },
				{ 4, 5, 6, 7 },
				{ 0, 4, 7, 3 },
				{ 1, 2, 6, 5 },
				{ 0, 1, 5, 4 },
				{ 3, 7, 6, 2 }
			};

			/// <summary>
			/// Width[i] is the ring radius at spine point i, so width needs at least spine.Length
			/// entries and spine at least two points. The ring frame is carried along by rotating
			/// the previous normal onto each new tangent, which keeps the rings from twisting. Only
			/// the far end gets a cap.
			/// </summary>
			internal void Wood(Vector3[] spine, float[] width, int material, float phase, int sides = 7)
			{
				Vector3[] previous = new Vector3[sides];
				Vector3[] current = new Vector3[sides];
				Vector3 forward = (spine[1] - spine[0]).normalized;
				// Up is swapped for right on a near-vertical first segment, where their cross
				// product would almost vanish.
				Vector3 normal = Vector3.Cross(forward, (Mathf.Abs(forward.y) > 0.84f) ? Vector3.right : Vector3.up).normalized;
				float distance = phase * 0.18f;
				for (int i = 0; i < spine.Length; i++)
				{
					Vector3 before = ((i == 0) ? forward : (spine[i] - spine[i - 1]).normalized);
					Vector3 after = ((i == spine.Length - 1) ? before : (spine[i + 1] - spine[i]).normalized);
					Vector3 tangent = (before + after).normalized;
					// When the incoming and outgoing directions nearly reverse, their average is
					// short, under 0.5 squared, and the outgoing direction is used.
					if (tangent.sqrMagnitude < 0.5f)
					{
						tangent = after;
					}
					normal = Quaternion.FromToRotation(forward, tangent) * normal;
					forward = tangent;
					Vector3 binormal = Vector3.Cross(forward, normal);
					float lastDistance = distance;
					if (i > 0)
					{
						// Texture v advances 0.83 per metre of spine, starting from phase × 0.18.
						distance += Vector3.Distance(spine[i], spine[i - 1]) * 0.83f;
					}
					for (int j = 0; j < sides; j++)
					{
						float angle = j * MathF.PI * 2f / sides;
						// The radius varies from 0.83 to 1.05 times width in three lobes around
						// the ring, and the lobes shift along the spine.
						float wobble = 0.94f + 0.11f * Mathf.Cos(angle * 3f + phase + i * 0.23f);
						current[j] = spine[i] + (normal * Mathf.Cos(angle) + binormal * Mathf.Sin(angle)) * (width[i] * wobble);
					}
					if (i > 0)
					{
						for (int k = 0; k < sides; k++)
						{
							int next = (k + 1) % sides;
							float u0 = (float)k / sides;
							float u1 = (float)(k + 1) / sides;
							Vector2 uvA = new Vector2(u0, lastDistance);
							Vector2 uvB = new Vector2(u1, lastDistance);
							Vector2 uvC = new Vector2(u1, distance);
							Vector2 uvD = new Vector2(u0, distance);
							Triangle(previous[k], previous[next], current[k], material, uvA, uvB, uvD);
							Triangle(previous[next], current[next], current[k], material, uvB, uvC, uvD);
						}
					}
					// After the swap, previous holds this ring for the next point; after the loop
					// it holds the last ring, which the end cap uses.
					Vector3[] swap = current;
					current = previous;
					previous = swap;
				}
				for (int l = 0; l < sides; l++)
				{
					// Fans the last ring into the final spine point; the first end stays open.
					Triangle(spine[spine.Length - 1], previous[l], previous[(l + 1) % sides], material);
				}
			}

			/// <summary>
			/// Both ends are capped by fans from the start and end points; the up axis is swapped
			/// for right only when the direction is within about 0.98 of vertical.
			/// </summary>
			internal void Tube(Vector3 start, Vector3 end, float radius, int material, int sides = 10)
			{
				Vector3 direction = (end - start).normalized;
				Vector3 across = Vector3.Cross(direction, (Mathf.Abs(direction.y) > 0.98f) ? Vector3.right : Vector3.up).normalized;
				Vector3 around = Vector3.Cross(direction, across);
				Vector3 Rim(int value)
				{
					float angle = (float)value / sides * MathF.PI * 2f;
					return (across * Mathf.Cos(angle) + around * Mathf.Sin(angle)) * radius;
				}
				for (int i = 0; i < sides; i++)
				{
					Vector3 rim = Rim(i);
					Vector3 nextRim = Rim(i + 1);
					Triangle(start + rim, start + nextRim, end + rim, material);
					Triangle(start + nextRim, end + nextRim, end + rim, material);
					Triangle(start, start + nextRim, start + rim, material);
					Triangle(end, end + rim, end + nextRim, material);
				}
			}

			/// <summary>
			/// Twenty sectors each get a centre fan (material 0) and an inner band alternating 1
			/// and 3. Each also gets a rim band (2) and an underside fan (7) to a point 0.28 m
			/// below origin along the tilted up axis. Height rises as 0.86 × fraction², so the rim
			/// stands 0.86 m above origin.
			/// </summary>
			internal void Dish(Vector3 origin, Quaternion tilt, float radius)
			{
				Vector3 Ring(int side, float fraction)
				{
					float angle = side / 20f * MathF.PI * 2f;
					return origin + tilt * new Vector3(Mathf.Cos(angle) * radius * fraction, 0.86f * fraction * fraction, Mathf.Sin(angle) * radius * fraction);
				}
				Vector3 bottom = origin - tilt * Vector3.up * 0.28f;
				for (int i = 0; i < 20; i++)
				{
					Vector3 inner = Ring(i, 0.54f);
					Vector3 innerNext = Ring(i + 1, 0.54f);
					Vector3 middle = Ring(i, 0.94f);
					Vector3 middleNext = Ring(i + 1, 0.94f);
					Vector3 rim = Ring(i, 1f);
					Vector3 rimNext = Ring(i + 1, 1f);
					int material = ((i % 2 == 0) ? 1 : 3);
					Triangle(origin, innerNext, inner, 0);
					Triangle(inner, innerNext, middle, material);
					Triangle(innerNext, middleNext, middle, material);
					Triangle(middle, middleNext, rim, 2);
					Triangle(middleNext, rimNext, rim, 2);
					Triangle(bottom, rim, rimNext, 7);
				}
			}

			internal Mesh Build(string title, Material[] palette, out Material[] usedMaterials, int smoothSlot = -1, bool tangents = true)
			{
				// Empty sections are skipped and the slots are packed. With sections 0 and 2
				// filled and 1 empty, there are two submeshes using palette[0] and palette[2].
				int count = 0;
				foreach (List<int> section in sections)
				{
					if (section.Count > 0)
					{
						count++;
					}
				}
				usedMaterials = new Material[count];
				Mesh mesh = new Mesh
				{
					name = title
				};
				// 16-bit indices address at most 65536 vertices, so larger meshes switch to
				// 32-bit.
				if (vertices.Count > 65535)
				{
					mesh.indexFormat = IndexFormat.UInt32;
				}
				mesh.subMeshCount = count;
				mesh.SetVertices(vertices);
				mesh.SetUVs(0, uv);
				int slot = 0;
				for (int i = 0; i < sections.Length; i++)
				{
					if (sections[i].Count != 0)
					{
						usedMaterials[slot] = palette[i];
						// Per-submesh bounds are skipped here because RecalculateBounds runs once
						// at the end.
						mesh.SetTriangles(sections[i], slot++, calculateBounds: false);
					}
				}
				mesh.RecalculateNormals();
				// SmoothSlot is a section index, not a packed slot. Unnormalised face normals are
				// summed by vertex position, so larger faces weigh more. Separate vertices at one
				// position in that section therefore share one normal. Other sections keep the
				// normals from RecalculateNormals.
				if (smoothSlot >= 0)
				{
					Dictionary<Vector3, Vector3> sums = new Dictionary<Vector3, Vector3>();
					Vector3[] normals = mesh.normals;
					List<int> triangles = sections[smoothSlot];
					for (int j = 0; j < triangles.Count; j += 3)
					{
						Vector3 first = vertices[triangles[j]];
						Vector3 second = vertices[triangles[j + 1]];
						Vector3 third = vertices[triangles[j + 2]];
						Vector3 face = Vector3.Cross(second - first, third - first);
						for (int k = j; k < j + 3; k++)
						{
							Vector3 key = vertices[triangles[k]];
							sums.TryGetValue(key, out Vector3 existing);
							sums[key] = existing + face;
						}
					}
					foreach (int vertex in triangles)
					{
						normals[vertex] = sums[vertices[vertex]].normalized;
					}
					mesh.normals = normals;
				}
				if (tangents)
				{
					// Tangents come after the final normals because they are derived from them and
					// the UVs.
					mesh.RecalculateTangents();
				}
				mesh.RecalculateBounds();
				return mesh;
			}
		}
	}
}
