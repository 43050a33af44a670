/*
 * Reads an embedded binary model and two embedded textures into static storage once, then builds
 * station hierarchies from them. Load must run before Instantiate, and Ready reports that parts
 * exist. Meshes and textures are shared by every instance and freed only by Dispose. Each
 * Instantiate creates its own materials, which ModelMaterialOwner destroys together with that
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Horse.Floppy
{
	internal static class ModelAssets
	{
		static readonly List<Part> parts = new();
		static readonly List<Surface> surfaces = new();
		static Texture2D plastic, metal;
		/// <summary>
		/// Remembers the last shader logged, so the log line is written only when the chosen shader
		/// changes.
		/// </summary>
		static string loggedShader;
		internal static bool Ready => parts.Count > 0;

		internal static void Load()
		{
			// Layout: an 8-byte header, up to 64 surfaces (name, RGBA, emission), then up to 64
			// meshes (assembly name, material index, vertex count, then 8 floats per vertex).
			using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Floppy.Model") ?? throw new InvalidDataException("Embedded Floppy model missing.");
			using var reader = new BinaryReader(stream, Encoding.UTF8);
			if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "FLOPPY01") throw new InvalidDataException("Unknown Floppy mesh version.");
			int surfaceCount = Count(reader, 64);
			// C# evaluates arguments left to right, so the reads follow the file order of R, G, B,
			// A and then emission.
			for (int i = 0; i < surfaceCount; i++) surfaces.Add(new Surface { Name = ReadString(reader), Color = new Color(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()), Emission = reader.ReadSingle() });
			int meshCount = Count(reader, 64);
			for (int i = 0; i < meshCount; i++)
			{
				string assembly = ReadString(reader); int material = reader.ReadInt32();
				if (material < 0 || material >= surfaces.Count) throw new InvalidDataException("Bad material index.");
				int vertexCount = Count(reader, 300_000);
				// Vertices are not indexed: each run of three forms one triangle, and the index
				// array is simply 0 to n-1.
				if (vertexCount % 3 != 0) throw new InvalidDataException("Incomplete triangle.");
				var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount]; var uvs = new Vector2[vertexCount]; var triangles = new int[vertexCount];
				for (int v = 0; v < vertexCount; v++) { vertices[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); normals[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); uvs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle()); triangles[v] = v; }
				// Above 65535 vertices, 16-bit indices cannot address them all; for example 70002
				// vertices use UInt32.
				var mesh = new Mesh { name = "Floppy_" + assembly + "_" + i, indexFormat = vertexCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
				// Bounds are computed before UploadMeshData(true) drops the CPU-side copy and
				// makes the mesh unreadable.
				mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs; mesh.triangles = triangles; mesh.RecalculateBounds(); mesh.UploadMeshData(true);
				parts.Add(new Part { Assembly = assembly, Mesh = mesh, Material = material });
			}
			// The file must be consumed exactly, with no bytes left over.
			if (stream.Position != stream.Length) throw new InvalidDataException("Trailing model data.");
			plastic = LoadTexture("Plastic"); metal = LoadTexture("Metal");
		}

		static int Count(BinaryReader reader, int maximum) { int value = reader.ReadInt32(); if (value < 0 || value > maximum) throw new InvalidDataException("Invalid mesh count."); return value; }
		/// <summary>
		/// Strings carry an Int32 length prefix of at most 1024 bytes.
		/// </summary>
		static string ReadString(BinaryReader reader) => Encoding.UTF8.GetString(reader.ReadBytes(Count(reader, 1024)));

		internal static GameObject Instantiate(Transform parent)
		{
			// The root starts inactive, so nothing under it renders or runs until the caller
			// activates it.
			var root = new GameObject("Floppy"); root.SetActive(false); root.transform.SetParent(parent, false);
			try
			{
				var tray = new GameObject("Tray").transform; tray.SetParent(root.transform, false);
				var carriage = new GameObject("RailCarriage").transform; carriage.SetParent(root.transform, false);
				tray.gameObject.layer = 12;
				var trayCollider = tray.gameObject.AddComponent<BoxCollider>(); trayCollider.isTrigger = true; trayCollider.center = ModelMetrics.TrayCenter; trayCollider.size = ModelMetrics.TraySize;
				// Takes the first shader from this list that is found and supported.
				var shader = FindShader("Shader Graphs/PastelObjUV") ?? FindShader("Shader Graphs/Pastel") ?? FindShader("Universal Render Pipeline/Unlit");
				if (shader == null) throw new InvalidOperationException("No supported loaded shader found.");
				if (loggedShader != shader.name) { loggedShader = shader.name; FloppyPlugin.Log.LogInfo("Floppy surfaces: " + shader.name + "; embedded Plastic/Metal 512x512; shop module scale 0.5."); }
				var materials = new Material[surfaces.Count];
				for (int i = 0; i < materials.Length; i++)
				{
					var data = surfaces[i]; var mat = new Material(shader) { name = data.Name }; SetColor(mat, data.Color);
					// The shadow colour is 72% of the base; (1, .5, 0) becomes (.72, .36, 0).
					if (mat.HasProperty("_ShadowColor")) mat.SetColor("_ShadowColor", new Color(data.Color.r * .72f, data.Color.g * .72f, data.Color.b * .72f));
					// The texture is chosen by name: "Steel" surfaces take the metal texture and a
					// metallic value of .65, the four plastic names take plastic, and all others
					// take white.
					bool body = data.Name.Contains("Steel"); var tex = body ? metal : data.Name.Contains("Ivory") || data.Name.Contains("Bezel") || data.Name.Contains("Rubber") || data.Name.Contains("Badge") ? plastic : Texture2D.whiteTexture;
					// Each property is set only if the shader has it, so the same code works for
					// every fallback shader.
					if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
					if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
					if (mat.HasProperty("_SecondaryTex")) mat.SetTexture("_SecondaryTex", tex);
					if (mat.HasProperty("_MainTexTile")) mat.SetFloat("_MainTexTile", 1f);
					if (mat.HasProperty("_SecondaryTexTile")) mat.SetFloat("_SecondaryTexTile", 1f);
					if (mat.HasProperty("_MainBlend")) mat.SetFloat("_MainBlend", 0);
					if (mat.HasProperty("_SunColorIntensity")) mat.SetFloat("_SunColorIntensity", .5f);
					if (mat.HasProperty("_Infection")) mat.SetFloat("_Infection", 0);
					if (mat.HasProperty("_SpecularMap")) mat.SetTexture("_SpecularMap", Texture2D.blackTexture);
					if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", .22f);
					if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", body ? .65f : 0);
					if (mat.HasProperty("_Emission")) mat.SetFloat("_Emission", data.Emission);
					if (mat.HasProperty("_UseEmission")) mat.SetFloat("_UseEmission", data.Emission > 0 ? 1 : 0);
					if (data.Emission > 0)
					{
						mat.EnableKeyword("_EMISSION");
						if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", data.Color * data.Emission);
					}
					materials[i] = mat;
				}
				root.AddComponent<ModelMaterialOwner>().Materials = materials;
				foreach (var part in parts)
				{
					// Tray and RailCarriage parts go under their moving parents so they slide with
					// them; all other parts stay on the root.
					var obj = new GameObject(part.Assembly + "_Mesh"); obj.transform.SetParent(part.Assembly == "Tray" ? tray : part.Assembly == "RailCarriage" ? carriage : root.transform, false);
					obj.AddComponent<MeshFilter>().sharedMesh = part.Mesh; obj.AddComponent<MeshRenderer>().sharedMaterial = materials[part.Material];
				}
				// The socket sits under the tray, so a module preview travels with it.
				var socket = new GameObject("ModuleSocket").transform; socket.SetParent(tray, false); socket.localPosition = ModelMetrics.SocketCenter;
				root.layer = 12; var collider = root.AddComponent<BoxCollider>(); collider.center = ModelMetrics.CaseCenter; collider.size = ModelMetrics.CaseSize;
				return root;
			}
			catch
			{
				// Destroys the partly built root and rethrows the original exception.
				UnityEngine.Object.Destroy(root);
				throw;
			}
		}

		internal static void SetColor(Material material, Color color)
		{
			if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
			if (material.HasProperty("_Color")) material.SetColor("_Color", color);
		}

		static Shader FindShader(string name)
		{
			var shader = Shader.Find(name);
			// A found but unsupported shader counts as missing, so the next fallback is tried.
			return shader != null && shader.isSupported ? shader : null;
		}

		static Texture2D LoadTexture(string name)
		{
			using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Floppy.Texture." + name) ?? throw new InvalidDataException("Embedded Floppy surface missing: " + name);
			using var reader = new BinaryReader(stream, Encoding.UTF8);
			if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "FLPTEX01") throw new InvalidDataException("Unknown Floppy surface format: " + name);
			int width = reader.ReadInt32(), height = reader.ReadInt32();
			// The payload must be exactly width × height × 3 RGB bytes; 512 × 512 needs 786432.
			if (width <= 0 || height <= 0 || width > 1024 || height > 1024 || stream.Length - stream.Position != width * height * 3) throw new InvalidDataException("Invalid Floppy surface dimensions: " + name);
			byte[] pixels = reader.ReadBytes(width * height * 3);
			var texture = new Texture2D(width, height, TextureFormat.RGB24, true) { name = "Floppy_" + name, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 2 };
			// Apply(true, true) builds mipmaps and then makes the texture unreadable.
			try { texture.SetPixelData(pixels, 0); texture.Apply(true, true); return texture; }
			catch { UnityEngine.Object.Destroy(texture); throw; }
		}

		/// <summary>
		/// Frees the shared meshes and textures and clears the lists, after which Ready is false
		/// until Load runs again.
		/// </summary>
		internal static void Dispose()
		{
			foreach (var part in parts) if (part.Mesh != null) UnityEngine.Object.Destroy(part.Mesh);
			parts.Clear(); surfaces.Clear();
			if (plastic != null) UnityEngine.Object.Destroy(plastic);
			if (metal != null) UnityEngine.Object.Destroy(metal);
			metal = null; plastic = null; loggedShader = null;
		}

		sealed class Part { internal string Assembly; internal Mesh Mesh; internal int Material; }
		sealed class Surface { internal string Name; internal Color Color; internal float Emission; }
	}

	internal sealed class ModelMaterialOwner : MonoBehaviour
	{
		internal Material[] Materials;
		void OnDestroy()
		{
			// Destroys the materials this instance created; shared meshes and textures are left to
			// Dispose.
			if (Materials != null)
				foreach (var material in Materials) if (material != null) Destroy(material);
		}
	}
}
