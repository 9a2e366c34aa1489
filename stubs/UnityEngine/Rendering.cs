// Part of the Unity engine stand-in: textures, materials, meshes, renderers, cameras, lights, particles,
// physics and immediate drawing. Nothing is drawn or simulated; data that is set is kept.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum TextureFormat
	{
		Alpha8 = 1,
		ARGB32 = 5
	}

	public enum FilterMode
	{
		Point,
		Bilinear
	}

	public enum TextureWrapMode
	{
		Repeat,
		Clamp
	}

	public enum CameraClearFlags
	{
		Skybox = 1,
		Color = 2,
		SolidColor = 2,
		Depth = 3,
		Nothing = 4
	}

	public enum LightType
	{
		Spot,
		Directional,
		Point
	}

	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
		public FilterMode filterMode { get; set; }
		public TextureWrapMode wrapMode { get; set; }
	}

	public class Texture2D : Texture
	{
		private Color[] pixels;

		public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, true) { }

		public Texture2D(int width, int height, TextureFormat format, bool mipmap)
		{
			this.width = width;
			this.height = height;
			this.format = format;
			this.pixels = new Color[Math.Max(0, width * height)];
		}

		internal override void OnCloned() { this.pixels = (Color[])this.pixels.Clone(); }

		public TextureFormat format { get; private set; }

		public Color GetPixel(int x, int y)
		{
			if (this.pixels.Length == 0)
			{
				return Color.clear;
			}
			// Coordinates are always clamped here, whatever wrapMode says; Unity repeats them
			// instead when the wrap mode is Repeat.
			x = Mathf.Clamp(x, 0, this.width - 1);
			y = Mathf.Clamp(y, 0, this.height - 1);
			return this.pixels[y * this.width + x];
		}

		public void SetPixel(int x, int y, Color color)
		{
			if (x >= 0 && y >= 0 && x < this.width && y < this.height)
			{
				this.pixels[y * this.width + x] = color;
			}
		}

		public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
		{
			Color[] block = new Color[blockWidth * blockHeight];
			for (int j = 0; j < blockHeight; j++)
			{
				for (int i = 0; i < blockWidth; i++)
				{
					block[j * blockWidth + i] = this.GetPixel(x + i, y + j);
				}
			}
			return block;
		}

		public void SetPixels(Color[] colors)
		{
			Array.Copy(colors, this.pixels, Math.Min(colors.Length, this.pixels.Length));
		}

		public void Apply() { }
		/// <summary>
		/// This stub always gives an empty array, while Unity returns the texture encoded as PNG
		/// bytes.
		/// </summary>
		public byte[] EncodeToPNG() { return new byte[0]; }

		/// <summary>
		/// Every rect comes back as zero in this stub and no atlas is built, unlike Unity, which
		/// packs the textures and returns each one's UV rect.
		/// </summary>
		public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize, bool makeNoLongerReadable)
		{
			Rect[] rects = new Rect[textures.Length];
			for (int index = 0; index < rects.Length; index++)
			{
				rects[index] = new Rect(0f, 0f, 0f, 0f);
			}
			return rects;
		}
	}

	public class RenderTexture : Texture
	{
	}

	public class MovieTexture : Texture
	{
		public bool loop { get; set; }
		public float duration { get { return 0f; } }
		public bool isPlaying { get { return false; } }
		public AudioClip audioClip { get { return null; } }

		public void Play() { }
		public void Stop() { }
	}

	public class Shader : Object
	{
		/// <summary>
		/// An unknown shader name still gives a new shader in this stub, unlike Unity, which
		/// returns null when no shader of that name is found.
		/// </summary>
		public static Shader Find(string name) { return new Shader { name = name }; }

		public static void SetGlobalFloat(string propertyName, float value) { }
		public static void SetGlobalVector(string propertyName, Vector4 vec) { }
	}

	// Keeps the properties set on it; a material "has" a property once it is set or named in its shader's standard set.
	public class Material : Object
	{
		private static readonly string[] standardProperties = { "_MainTex", "_Color", "_BumpMap", "_Illum", "_SpecColor", "_Shininess" };
		private Dictionary<string, object> properties = new Dictionary<string, object>();

		internal override void OnCloned() { this.properties = new Dictionary<string, object>(this.properties); }

		public Material(Shader shader) { this.shader = shader; this.name = shader != null ? shader.name : string.Empty; }

		public Material(Material source)
		{
			this.shader = source.shader;
			this.name = source.name;
			this.properties = new Dictionary<string, object>(source.properties);
			this.renderQueue = source.renderQueue;
		}

		public Shader shader { get; set; }
		public int renderQueue { get; set; }

		public Color color { get { return this.GetColor("_Color"); } set { this.SetColor("_Color", value); } }
		public Texture mainTexture { get { return this.GetTexture("_MainTex"); } set { this.SetTexture("_MainTex", value); } }

		public bool HasProperty(string propertyName)
		{
			return this.properties.ContainsKey(propertyName) || Array.IndexOf(standardProperties, propertyName) >= 0;
		}

		private T Get<T>(string key, T fallback) { return this.properties.TryGetValue(key, out object value) && value is T t ? t : fallback; }

		public void SetColor(string propertyName, Color color) { this.properties[propertyName] = color; }
		public Color GetColor(string propertyName) { return this.Get(propertyName, Color.white); }
		public void SetFloat(string propertyName, float value) { this.properties[propertyName] = value; }
		public void SetVector(string propertyName, Vector4 vector) { this.properties[propertyName] = vector; }
		public void SetTexture(string propertyName, Texture texture) { this.properties[propertyName] = texture; }
		public Texture GetTexture(string propertyName) { return this.Get<Texture>(propertyName, null); }
		public bool SetPass(int pass) { return true; }
	}

	public class Mesh : Object
	{
		private Vector3[] meshVertices = new Vector3[0];
		private List<int[]> submeshes = new List<int[]> { new int[0] };

		internal override void OnCloned() { this.submeshes = new List<int[]>(this.submeshes); }

		public Vector3[] vertices
		{
			get { return (Vector3[])this.meshVertices.Clone(); }
			set { this.meshVertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
		}

		public int vertexCount { get { return this.meshVertices.Length; } }
		public Vector3[] normals { get; set; } = new Vector3[0];
		public Vector4[] tangents { get; set; } = new Vector4[0];
		public Vector2[] uv { get; set; } = new Vector2[0];
		public Color[] colors { get; set; } = new Color[0];
		public Bounds bounds { get; set; }

		public int subMeshCount
		{
			get { return this.submeshes.Count; }
			set
			{
				while (this.submeshes.Count < value) this.submeshes.Add(new int[0]);
				while (this.submeshes.Count > Math.Max(1, value)) this.submeshes.RemoveAt(this.submeshes.Count - 1);
			}
		}

		public int[] triangles
		{
			get
			{
				List<int> all = new List<int>();
				foreach (int[] submesh in this.submeshes) all.AddRange(submesh);
				return all.ToArray();
			}
			set
			{
				this.submeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
			}
		}

		public void SetTriangles(int[] triangles, int submesh)
		{
			this.subMeshCount = Math.Max(this.subMeshCount, submesh + 1);
			this.submeshes[submesh] = (int[])triangles.Clone();
		}

		public void Clear() { this.Clear(true); }

		public void Clear(bool keepVertexLayout)
		{
			this.meshVertices = new Vector3[0];
			this.normals = new Vector3[0];
			this.tangents = new Vector4[0];
			this.uv = new Vector2[0];
			this.colors = new Color[0];
			this.submeshes = new List<int[]> { new int[0] };
		}

		public void RecalculateNormals()
		{
			Vector3[] result = new Vector3[this.meshVertices.Length];
			int[] all = this.triangles;
			for (int index = 0; index + 2 < all.Length; index += 3)
			{
				int a = all[index], b = all[index + 1], c = all[index + 2];
				if (a >= result.Length || b >= result.Length || c >= result.Length)
				{
					continue;
				}
				Vector3 normal = Vector3.Cross(this.meshVertices[b] - this.meshVertices[a], this.meshVertices[c] - this.meshVertices[a]);
				result[a] += normal;
				result[b] += normal;
				result[c] += normal;
			}
			for (int index = 0; index < result.Length; index++)
			{
				result[index] = result[index].normalized;
			}
			this.normals = result;
		}

		public void Optimize() { }
	}

	public class MeshFilter : Component
	{
		private Mesh meshInstance;

		internal override void OnCloned() { this.meshInstance = null; }

		public Mesh sharedMesh { get; set; }

		public Mesh mesh
		{
			get
			{
				if (this.meshInstance == null && this.sharedMesh != null)
				{
					this.meshInstance = (Mesh)Object.Instantiate(this.sharedMesh);
					this.meshInstance.name = this.sharedMesh.name + " Instance";
				}
				else if (this.meshInstance == null)
				{
					this.meshInstance = new Mesh();
				}
				return this.meshInstance;
			}
			set
			{
				this.meshInstance = value;
				this.sharedMesh = value;
			}
		}
	}

	public class Renderer : Component
	{
		private Material[] shared = new Material[0];

		public bool enabled { get; set; } = true;

		public Bounds bounds
		{
			get
			{
				MeshFilter filter = this.GetComponent<MeshFilter>();
				Bounds local = filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds();
				return new Bounds(this.transform.TransformPoint(local.center), Vector3.Scale(local.size, this.transform.lossyScale));
			}
		}

		public Material sharedMaterial
		{
			get { return this.shared.Length > 0 ? this.shared[0] : null; }
			set { this.shared = new[] { value }; }
		}

		public Material[] sharedMaterials
		{
			get { return (Material[])this.shared.Clone(); }
			set { this.shared = value != null ? (Material[])value.Clone() : new Material[0]; }
		}

		// Like the engine, reading a material gives this renderer its own copies.
		public Material material
		{
			get
			{
				this.Instantiate();
				return this.shared.Length > 0 ? this.shared[0] : null;
			}
			set { this.sharedMaterial = value; this.instanced = true; }
		}

		public Material[] materials
		{
			get
			{
				this.Instantiate();
				return (Material[])this.shared.Clone();
			}
			set { this.sharedMaterials = value; this.instanced = true; }
		}

		private bool instanced;

		private void Instantiate()
		{
			if (this.instanced)
			{
				return;
			}
			this.instanced = true;
			for (int index = 0; index < this.shared.Length; index++)
			{
				if (this.shared[index] != null)
				{
					Material copy = new Material(this.shared[index]);
					copy.name = this.shared[index].name + " (Instance)";
					this.shared[index] = copy;
				}
			}
		}

		internal override void ResetForClone(GameObject owner)
		{
			base.ResetForClone(owner);
			this.shared = (Material[])this.shared.Clone();
			this.instanced = false;
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public class TrailRenderer : Renderer
	{
		public float time { get; set; }
		public float startWidth { get; set; }
		public float endWidth { get; set; }
		public bool autodestruct { get; set; }
	}

	public class ParticleRenderer : Renderer
	{
	}

	public class ParticleSystemRenderer : Renderer
	{
	}

	public class Skybox : Behaviour
	{
		public Material material { get; set; }
	}

	public class LensFlare : Behaviour
	{
		public float brightness { get; set; } = 1f;
	}

	public class AnimationClip : Object
	{
		public float length { get; set; }
	}

	public class AnimationState
	{
		public float time { get; set; }
		public float speed { get; set; } = 1f;
		public float length { get; set; }
		public string name { get; set; }
		public AnimationClip clip { get; set; }
	}

	// Keeps its clips' states; nothing animates.
	public class Animation : Behaviour
	{
		private Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();

		internal override void OnCloned() { this.states = new Dictionary<string, AnimationState>(); }

		public AnimationClip clip { get; set; }

		public AnimationState this[string name]
		{
			get
			{
				if (!this.states.TryGetValue(name, out AnimationState state) && this.clip != null && this.clip.name == name)
				{
					state = new AnimationState { name = name, clip = this.clip, length = this.clip.length };
					this.states[name] = state;
				}
				return state;
			}
		}
	}

	public class ParticleSystem : Component
	{
		public bool isPlaying { get; private set; }
		public bool loop { get; set; }
		public bool enableEmission { get; set; } = true;
		public float startDelay { get; set; }
		public float startSize { get; set; }
		public bool IsAlive() { return false; }

		/// <summary>
		/// Play does nothing here, so isPlaying stays false, while Unity starts the system and
		/// reports it as playing.
		/// </summary>
		public void Play() { }
		public void Stop() { this.isPlaying = false; }
	}

	public class ParticleEmitter : Component
	{
		public bool emit { get; set; }
		public float minSize { get; set; }
		public float maxSize { get; set; }
		public int particleCount { get { return 0; } }
	}

	public class Light : Behaviour
	{
		public LightType type { get; set; } = LightType.Point;
		public float intensity { get; set; } = 1f;
		public float range { get; set; } = 10f;
	}

	// A camera of the screen's size: points project with a plain pinhole model so the code's math holds.
	public class Camera : Behaviour
	{
		public static Camera main
		{
			get
			{
				foreach (GameObject gameObject in GameObject.FindGameObjectsWithTag("MainCamera"))
				{
					Camera camera = gameObject.GetComponent<Camera>();
					if (camera != null && camera.enabled)
					{
						return camera;
					}
				}
				return null;
			}
		}

		public static Camera current { get { return null; } }

		public float fieldOfView { get; set; } = 60f;
		public float fov { get { return this.fieldOfView; } set { this.fieldOfView = value; } }
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public float depth { get; set; }
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public int cullingMask { get; set; } = -1;
		public Color backgroundColor { get; set; } = Color.black;
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public RenderTexture targetTexture { get; set; }
		public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

		public Rect pixelRect
		{
			get { Rect r = this.rect; return new Rect(r.x * Screen.width, r.y * Screen.height, r.width * Screen.width, r.height * Screen.height); }
			set { this.rect = new Rect(value.x / Screen.width, value.y / Screen.height, value.width / Screen.width, value.height / Screen.height); }
		}

		public float pixelHeight { get { return this.pixelRect.height; } }
		/// <summary>
		/// Setting aspect is ignored in this stub, unlike Unity, where the set value overrides the
		/// screen ratio until it is reset.
		/// </summary>
		public float aspect { get { Rect p = this.pixelRect; return p.height > 0f ? p.width / p.height : 1f; } set { } }

		private float FocalLength { get { return this.pixelHeight * 0.5f / Mathf.Tan(this.fieldOfView * 0.5f * Mathf.Deg2Rad); } }

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 local = this.transform.InverseTransformPoint(position);
			Rect p = this.pixelRect;
			if (this.orthographic)
			{
				float scale = p.height * 0.5f / this.orthographicSize;
				return new Vector3(p.center.x + local.x * scale, p.center.y + local.y * scale, local.z);
			}
			float z = Mathf.Abs(local.z) < 1E-06f ? 1E-06f : local.z;
			return new Vector3(p.center.x + local.x * this.FocalLength / z, p.center.y + local.y * this.FocalLength / z, local.z);
		}

		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			Rect p = this.pixelRect;
			Vector3 local;
			if (this.orthographic)
			{
				float scale = this.orthographicSize / (p.height * 0.5f);
				local = new Vector3((position.x - p.center.x) * scale, (position.y - p.center.y) * scale, position.z);
			}
			else
			{
				local = new Vector3((position.x - p.center.x) * position.z / this.FocalLength, (position.y - p.center.y) * position.z / this.FocalLength, position.z);
			}
			return this.transform.TransformPoint(local);
		}

		public Ray ScreenPointToRay(Vector3 position)
		{
			Vector3 origin = this.orthographic ? this.ScreenToWorldPoint(new Vector3(position.x, position.y, this.nearClipPlane)) : this.transform.position;
			Vector3 through = this.ScreenToWorldPoint(new Vector3(position.x, position.y, Mathf.Max(this.nearClipPlane, 1f)));
			return new Ray(origin, this.orthographic ? this.transform.forward : through - origin);
		}

		public Vector3 ScreenToViewportPoint(Vector3 position)
		{
			Rect p = this.pixelRect;
			return new Vector3((position.x - p.x) / p.width, (position.y - p.y) / p.height, position.z);
		}
	}

	// Stands for the engine's standard blur image effect script.
	public class BlurEffect : MonoBehaviour
	{
	}

	public static class GeometryUtility
	{
		// Left, right, bottom, top, near and far planes of the camera's view, normals inward.
		public static Plane[] CalculateFrustumPlanes(Camera camera)
		{
			Transform transform = camera.transform;
			Vector3 position = transform.position;
			Vector3 forward = transform.forward;
			Vector3 up = transform.up;
			Vector3 right = transform.right;
			float halfHeight = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
			float halfWidth = halfHeight * camera.aspect;
			return new[]
			{
				new Plane(Vector3.Cross(up, forward - right * halfWidth), position),
				new Plane(Vector3.Cross(forward + right * halfWidth, up), position),
				new Plane(Vector3.Cross(forward - up * halfHeight, right), position),
				new Plane(Vector3.Cross(right, forward + up * halfHeight), position),
				new Plane(forward, position + forward * camera.nearClipPlane),
				new Plane(-forward, position + forward * camera.farClipPlane)
			};
		}

		public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
		{
			foreach (Plane plane in planes)
			{
				Vector3 n = plane.normal;
				Vector3 e = bounds.extents;
				float reach = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
				if (plane.GetDistanceToPoint(bounds.center) + reach < 0f)
				{
					return false;
				}
			}
			return true;
		}
	}

	public struct RaycastHit
	{
		public float distance { get; set; }
		public Collider collider { get; set; }
		public Transform transform { get { return this.collider != null ? this.collider.transform : null; } }
	}

	public class Collider : Component
	{
		public bool enabled { get; set; } = true;

		public virtual Bounds bounds { get { return new Bounds(this.transform.position, Vector3.zero); } }

		/// <summary>
		/// This stub never reports a hit, unlike Unity, which tests the ray against this collider.
		/// </summary>
		public bool Raycast(Ray ray, out RaycastHit hitInfo, float distance)
		{
			hitInfo = new RaycastHit();
			return false;
		}
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }
		public Vector3 size { get; set; } = Vector3.one;
		public Vector3 extents { get { return this.size * 0.5f; } set { this.size = value * 2f; } }

		public override Bounds bounds
		{
			get { return new Bounds(this.transform.TransformPoint(this.center), Vector3.Scale(this.size, this.transform.lossyScale)); }
		}
	}

	public class SphereCollider : Collider
	{
		public float radius { get; set; } = 0.5f;
	}

	public class MeshCollider : Collider
	{
		public Mesh sharedMesh { get; set; }
	}

	public static class Physics
	{
		/// <summary>
		/// No collider is ever hit in this stub, unlike Unity, which casts against the scene's
		/// colliders, so callers always see false and an empty hit.
		/// </summary>
		public static bool Raycast(Ray ray, out RaycastHit hitInfo) { hitInfo = new RaycastHit(); return false; }
		public static RaycastHit[] RaycastAll(Ray ray) { return new RaycastHit[0]; }
	}

	public static class GL
	{
		public const int QUADS = 7;

		public static void Begin(int mode) { }
		public static void End() { }
		public static void Vertex3(float x, float y, float z) { }
		public static void TexCoord2(float x, float y) { }
		public static void Color(Color c) { }
		public static void PushMatrix() { }
		public static void PopMatrix() { }
		public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
		public static void Viewport(Rect pixelRect) { }
	}

	public static class Graphics
	{
		public static void Blit(Texture source, RenderTexture dest) { }
	}

	public static class Gizmos
	{
		public static Color color { get; set; }

		public static void DrawLine(Vector3 from, Vector3 to) { }
		public static void DrawSphere(Vector3 center, float radius) { }
		public static void DrawWireSphere(Vector3 center, float radius) { }
	}

	public class AudioClip : Object
	{
	}

	public class AudioSource : Behaviour
	{
		public AudioClip clip { get; set; }

		public void Play() { }
		public void Stop() { }
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode
	{
		Off,
		On
	}
}
