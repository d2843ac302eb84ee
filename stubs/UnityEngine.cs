// Stand-in for Unity (the engine): the UnityEngine types and members the plugin, the game stand-in, the example and the
// tests call. Transforms, meshes, materials and PNG headers do their real work; rendering itself has nothing to compute here.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
	public class Object
	{
		public string name;
	}

	public sealed class GameObject : Object
	{
		readonly List<Component> components = new List<Component>();
		public int layer;
		public bool activeSelf { get; private set; } = true;
		public Transform transform { get; }

		public GameObject(string name)
		{
			this.name = name;
			transform = AddComponent<Transform>();
		}

		public void SetActive(bool value) => activeSelf = value;
		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			var found = new List<T>();
			Collect(found, includeInactive);
			return found.ToArray();
		}

		void Collect<T>(List<T> found, bool includeInactive)
		{
			if (!includeInactive && !activeSelf) return;
			found.AddRange(components.OfType<T>());
			foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		/// <summary>
		/// Calls the new component's Awake where it has one, as Unity does.
		/// </summary>
		public Component AddComponent(Type type)
		{
			var component = (Component)Activator.CreateInstance(type, true);
			component.gameObject = this;
			components.Add(component);
			// Awake runs here even when the GameObject is inactive, unlike Unity, which waits to
			// call Awake until the object first becomes active.
			type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(component, null);
			return component;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
	}

	public class MonoBehaviour : Component { }

	public sealed class Transform : Component
	{
		Transform parent;
		internal readonly List<Transform> children = new List<Transform>();
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = new Vector3(1, 1, 1);

		public Vector3 position => parent == null ? localPosition : parent.TransformPoint(localPosition);
		public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;
		public Vector3 up => rotation * Vector3.up;
		public Vector3 lossyScale => parent == null ? localScale : Scale(parent.lossyScale, localScale);

		static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
		Vector3 TransformPoint(Vector3 point) => parent == null ? Local(point) : parent.TransformPoint(Local(point));
		Vector3 Local(Vector3 point) => localPosition + localRotation * Scale(localScale, point);

		public Vector3 InverseTransformPoint(Vector3 point)
		{
			Vector3 local = Quaternion.Inverse(localRotation) * ((parent == null ? point : parent.InverseTransformPoint(point)) - localPosition);
			return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
		}

		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			Vector3 world = position;
			Quaternion worldRotation = rotation;
			parent?.children.Remove(this);
			parent = newParent;
			newParent?.children.Add(this);
			// World position and rotation are kept, but localScale is left as it was, unlike
			// Unity, which also adjusts the local scale to keep the world scale.
			if (!worldPositionStays || newParent == null) return;
			localPosition = newParent.InverseTransformPoint(world);
			localRotation = Quaternion.Inverse(newParent.rotation) * worldRotation;
		}

		/// <summary>
		/// Finds a descendant by a path of child names such as "attach/visual".
		/// </summary>
		public Transform Find(string path)
		{
			Transform found = this;
			foreach (string step in path.Split('/')) if ((found = found.children.FirstOrDefault(child => child.gameObject.name == step)) == null) return null;
			return found;
		}
	}

	public class Renderer : Component
	{
		public bool enabled = true;
		public Material[] sharedMaterials = new Material[0];
		public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

		public Material sharedMaterial
		{
			get => sharedMaterials.FirstOrDefault();
			set => sharedMaterials = new[] { value };
		}
	}

	public sealed class MeshRenderer : Renderer { }

	public sealed class MeshFilter : Component
	{
		public Mesh sharedMesh;
	}

	public class Collider : Component
	{
		public bool isTrigger;
		public bool enabled = true;
	}

	public sealed class BoxCollider : Collider
	{
		public Vector3 center;
		public Vector3 size = new Vector3(1, 1, 1);
	}

	public sealed class Mesh : Object
	{
		public Vector3[] vertices = new Vector3[0];
		public Vector2[] uv;
		public int[] triangles;
		public Bounds bounds;
		public int vertexCount => vertices.Length;

		/// <summary>
		/// Both bodies are empty, so normals stay unset and the mesh stays readable, unlike Unity,
		/// which computes normals and can free the CPU copy.
		/// </summary>
		public void RecalculateNormals() { }
		public void UploadMeshData(bool markNoLongerReadable) { }

		public void RecalculateBounds()
		{
			if (vertices.Length == 0) { bounds = default; return; }
			var min = new Vector3(vertices.Min(vertex => vertex.x), vertices.Min(vertex => vertex.y), vertices.Min(vertex => vertex.z));
			var max = new Vector3(vertices.Max(vertex => vertex.x), vertices.Max(vertex => vertex.y), vertices.Max(vertex => vertex.z));
			bounds = new Bounds((min + max) * .5f, max - min);
		}
	}

	public struct Bounds
	{
		public Vector3 center, size;

		public Bounds(Vector3 center, Vector3 size)
		{
			this.center = center;
			this.size = size;
		}
	}

	/// <summary>
	/// A shader that the world holds. Shader.Find answers only for these.
	/// </summary>
	public sealed class Shader : Object
	{
		static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
		internal readonly HashSet<string> properties;
		public bool isSupported;

		public Shader(string name, bool isSupported, params string[] properties)
		{
			this.name = name;
			this.isSupported = isSupported;
			this.properties = new HashSet<string>(properties);
			Loaded[name] = this;
		}

		public static Shader Find(string name) => Loaded.TryGetValue(name, out Shader shader) ? shader : null;
	}

	public sealed class Material : Object
	{
		public Shader shader;
		readonly Dictionary<string, object> values;
		readonly HashSet<string> keywords;

		public Material(Shader shader)
		{
			this.shader = shader;
			values = new Dictionary<string, object>();
			keywords = new HashSet<string>();
		}

		public Material(Material source)
		{
			name = source.name;
			shader = source.shader;
			values = new Dictionary<string, object>(source.values);
			keywords = new HashSet<string>(source.keywords);
		}

		public bool HasProperty(string property) => shader.properties.Contains(property);
		public void SetTexture(string property, Texture2D texture) => values[property] = texture;
		public void SetColor(string property, Color color) => values[property] = color;
		public void SetFloat(string property, float value) => values[property] = value;
		public void EnableKeyword(string keyword) => keywords.Add(keyword);
	}

	public enum TextureFormat { RGBA32 = 4 }
	public enum TextureWrapMode { Repeat, Clamp }
	public enum FilterMode { Point, Bilinear }

	public sealed class Texture2D : Object
	{
		public int width { get; internal set; }
		public int height { get; internal set; }
		public TextureWrapMode wrapMode;
		public FilterMode filterMode;

		/// <summary>
		/// The format and mipChain arguments are ignored, and Compress and Apply do nothing. Only
		/// width and height are kept.
		/// </summary>
		public Texture2D(int width, int height, TextureFormat format, bool mipChain)
		{
			this.width = width;
			this.height = height;
		}

		public void Compress(bool highQuality) { }
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
	}

	public static class ImageConversion
	{
		static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

		/// <summary>
		/// Reads a PNG's size from its header into the texture; other bytes are refused.
		/// </summary>
		public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
		{
			// Only the width and height in the IHDR header are read, and no pixels are decoded.
			// JPEG data, which Unity also loads, returns false here.
			if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)) return false;
			texture.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
			texture.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
			return true;
		}
	}

	public enum SpriteMeshType { FullRect }

	public sealed class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => new Sprite { texture = texture, rect = rect };
	}

	public struct Rect
	{
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}
	}

	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}
	}

	public struct Vector3
	{
		public float x, y, z;
		public static Vector3 up => new Vector3(0, 1, 0);

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
	}

	public struct Quaternion
	{
		public float x, y, z, w;
		public static Quaternion identity => new Quaternion(0, 0, 0, 1);

		public Quaternion(float x, float y, float z, float w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

		public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
			a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
			a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
			a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
			a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

		/// <summary>
		/// Rotates the point: v + 2w(u x v) + 2u x (u x v), with u the vector part.
		/// </summary>
		public static Vector3 operator *(Quaternion q, Vector3 v)
		{
			var u = new Vector3(q.x, q.y, q.z);
			Vector3 t = Cross(u, v) * 2;
			return v + t * q.w + Cross(u, t);
		}

		static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
	}

	public struct Color
	{
		public float r, g, b, a;
		public static Color white => new Color(1, 1, 1, 1);

		public Color(float r, float g, float b, float a)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public static Color operator *(Color color, float d) => new Color(color.r * d, color.g * d, color.b * d, color.a * d);
	}

	public static class JsonUtility
	{
		/// <summary>
		/// Reads the public fields of T, as Unity's serializer does.
		/// </summary>
		public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
	}

	public static class Random
	{
		public static int Range(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode { Off, On }
}
