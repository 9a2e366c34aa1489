// Part of the Unity engine stand-in: the player loop, coroutines, time, application, logging and files.
//
// Host hooks (not part of the engine's API): PlayerLoop.RunFrame / Run / Reset / QuitRequested /
// FrameDuration, Application.RegisterLevel(name, builder), Application.dataPath
// setter, Resources.Root. A host (the console start or a test) registers its
// level builders, creates its first GameObject and runs PlayerLoop.Run until Application.Quit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
	public static class PlayerLoop
	{
		private static readonly List<GameObject> gameObjects = new List<GameObject>();
		private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		private static readonly HashSet<MonoBehaviour> behaviourSet = new HashSet<MonoBehaviour>(ReferenceEqualityComparer.Instance);
		private static readonly List<Coroutine> coroutines = new List<Coroutine>();
		private static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
		private static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
		private static readonly List<KeyValuePair<string, AsyncOperation>> levelQueue = new List<KeyValuePair<string, AsyncOperation>>();
		private static readonly Dictionary<Type, Dictionary<string, MethodInfo[]>> methodCache = new Dictionary<Type, Dictionary<string, MethodInfo[]>>();

		// Game time that one frame lasts (before Time.timeScale).
		public static float FrameDuration = 0.02f;

		public static bool QuitRequested { get; private set; }

		// A quit asked for during a frame takes effect once the frame is over, as in the engine.
		private static bool inFrame;
		private static bool quitPending;

		#region running

		// Runs frames until Application.Quit, until the predicate answers true, or maxFrames ran; returns frames run.
		public static int Run(Func<bool> until = null, int maxFrames = int.MaxValue)
		{
			int frames = 0;
			while (!QuitRequested && frames < maxFrames && (until == null || !until()))
			{
				RunFrame();
				frames++;
			}
			return frames;
		}

		public static void RunFrame()
		{
			if (Time.frameCount > 0)
			{
				// Every frame here advances game time by exactly FrameDuration times timeScale, so
				// with the defaults each frame lasts 0.02 s. Unity measures deltaTime from the
				// real clock.
				Time.deltaTime = FrameDuration * Time.timeScale;
				Time.time += Time.deltaTime;
			}
			inFrame = true;
			LoadQueuedLevels();
			foreach (MonoBehaviour behaviour in behaviours.ToArray())
			{
				if (!behaviour.started && behaviour.awoken && !behaviour.destroyed && behaviour.isActiveAndEnabled)
				{
					behaviour.started = true;
					Invoke(behaviour, "Start", null, false);
				}
			}
			while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1E-05f)
			{
				Time.fixedTime += Time.fixedDeltaTime;
				CallAll("FixedUpdate");
			}
			CallAll("Update");
			RunInvokes();
			PumpCoroutines(false);
			CallAll("LateUpdate");
			Event.current = new Event { type = EventType.Repaint };
			CallAll("OnGUI");
			PumpCoroutines(true);
			ProcessDestroyQueue();
			Time.frameCount++;
			inFrame = false;
			if (quitPending)
			{
				RequestQuit();
			}
		}

		private static void CallAll(string message)
		{
			foreach (MonoBehaviour behaviour in behaviours.ToArray())
			{
				if (behaviour.started && !behaviour.destroyed && behaviour.isActiveAndEnabled)
				{
					Invoke(behaviour, message, null, false);
				}
			}
		}

		public static void RequestQuit()
		{
			if (QuitRequested)
			{
				return;
			}
			quitPending = inFrame;
			if (inFrame)
			{
				return;
			}
			QuitRequested = true;
			foreach (MonoBehaviour behaviour in behaviours.ToArray())
			{
				if (!behaviour.destroyed)
				{
					Invoke(behaviour, "OnApplicationQuit", null, false);
				}
			}
		}

		// Destroys every object and clears the loop's state (between tests). Registered levels and the data folders stay.
		public static void Reset()
		{
			foreach (GameObject gameObject in gameObjects.ToArray())
			{
				if (!gameObject.destroyed && gameObject.transform.parent == null)
				{
					Object.DestroyImmediate(gameObject);
				}
			}
			gameObjects.Clear();
			behaviours.Clear();
			behaviourSet.Clear();
			coroutines.Clear();
			destroyQueue.Clear();
			invokes.Clear();
			levelQueue.Clear();
			QuitRequested = false;
			quitPending = false;
			Time.Reset();
			Application.ResetState();
			Random.InitState(0);
			Screen.SetResolution(1920, 1080, false);
		}

		#endregion

		#region registry

		internal static void Register(GameObject gameObject) { gameObjects.Add(gameObject); }

		internal static void Unregister(GameObject gameObject) { Object.RemoveReference(gameObjects, gameObject); }

		internal static void Register(MonoBehaviour behaviour)
		{
			if (behaviourSet.Add(behaviour))
			{
				behaviours.Add(behaviour);
			}
		}

		internal static void Unregister(Component component)
		{
			if (component is MonoBehaviour behaviour && behaviourSet.Remove(behaviour))
			{
				Object.RemoveReference(behaviours, behaviour);
				behaviour.StopAllCoroutines();
				invokes.RemoveAll(entry => ReferenceEquals(entry.Behaviour, behaviour));
			}
		}

		internal static List<GameObject> AllGameObjects() { return gameObjects; }

		internal static void ScheduleDestroy(Object obj, float time)
		{
			destroyQueue.Add(new KeyValuePair<Object, float>(obj, time));
		}

		private static void ProcessDestroyQueue()
		{
			List<KeyValuePair<Object, float>> due = destroyQueue.FindAll(pair => pair.Value <= Time.time);
			destroyQueue.RemoveAll(pair => pair.Value <= Time.time);
			foreach (KeyValuePair<Object, float> pair in due)
			{
				Object.DestroyImmediate(pair.Key);
			}
		}

		#endregion

		#region levels

		internal static void QueueLevel(string name, AsyncOperation operation)
		{
			levelQueue.Add(new KeyValuePair<string, AsyncOperation>(name, operation));
		}

		private static void LoadQueuedLevels()
		{
			while (levelQueue.Count > 0)
			{
				KeyValuePair<string, AsyncOperation> pair = levelQueue[0];
				levelQueue.RemoveAt(0);
				Application.BuildLevel(pair.Key);
				pair.Value.Complete();
			}
		}

		#endregion

		#region messages

		private static MethodInfo[] FindMethods(Type type, string name)
		{
			if (!methodCache.TryGetValue(type, out Dictionary<string, MethodInfo[]> byName))
			{
				byName = new Dictionary<string, MethodInfo[]>();
				methodCache[type] = byName;
			}
			if (!byName.TryGetValue(name, out MethodInfo[] methods))
			{
				List<MethodInfo> found = new List<MethodInfo>();
				for (Type current = type; current != null && current != typeof(MonoBehaviour) && current != typeof(ScriptableObject) && current != typeof(object); current = current.BaseType)
				{
					foreach (MethodInfo method in current.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						if (method.Name == name && method.GetParameters().Length <= 1 && !method.ContainsGenericParameters)
						{
							found.Add(method);
						}
					}
					if (found.Count > 0)
					{
						break;
					}
				}
				methods = found.ToArray();
				byName[name] = methods;
			}
			return methods;
		}

		// Calls the named method (no parameter, or one taking value); an IEnumerator result runs as a coroutine.
		internal static bool Invoke(MonoBehaviour behaviour, string name, object value, bool withValue)
		{
			MethodInfo[] methods = FindMethods(behaviour.GetType(), name);
			if (methods.Length == 0)
			{
				return false;
			}
			object result = CallMethod(behaviour, methods, value, withValue);
			if (result is IEnumerator routine && !behaviour.destroyed && behaviour.gameObject.activeInHierarchy)
			{
				behaviour.StartCoroutine(routine);
			}
			return true;
		}

		internal static object Call(object target, string name, object value)
		{
			MethodInfo[] methods = FindMethods(target.GetType(), name);
			if (methods.Length == 0)
			{
				return null;
			}
			return CallMethod(target, methods, value, value != null);
		}

		private static object CallMethod(object target, MethodInfo[] methods, object value, bool withValue)
		{
			MethodInfo chosen = null;
			foreach (MethodInfo method in methods)
			{
				int count = method.GetParameters().Length;
				if ((withValue && value != null) == (count == 1))
				{
					chosen = method;
					break;
				}
			}
			chosen = chosen ?? methods[0];
			object[] arguments = new object[0];
			if (chosen.GetParameters().Length == 1)
			{
				Type parameterType = chosen.GetParameters()[0].ParameterType;
				arguments = new object[] { value ?? (parameterType.IsValueType ? Activator.CreateInstance(parameterType) : null) };
			}
			try
			{
				return chosen.Invoke(target, arguments);
			}
			catch (TargetInvocationException exception)
			{
				Debug.LogException(exception.InnerException ?? exception);
			}
			catch (ArgumentException exception)
			{
				Debug.LogException(exception);
			}
			return null;
		}

		#endregion

		#region coroutines and invokes

		internal static void AddCoroutine(Coroutine coroutine) { coroutines.Add(coroutine); }

		internal static void RemoveCoroutine(Coroutine coroutine) { coroutines.Remove(coroutine); }

		private static void PumpCoroutines(bool endOfFrame)
		{
			foreach (Coroutine coroutine in coroutines.ToArray())
			{
				if (!coroutine.Done && coroutine.IsDue(endOfFrame))
				{
					coroutine.Step();
				}
			}
		}

		private sealed class InvokeEntry
		{
			public MonoBehaviour Behaviour;
			public string MethodName;
			public float Time;
			public float RepeatRate;
		}

		internal static void AddInvoke(MonoBehaviour behaviour, string methodName, float time, float repeatRate)
		{
			invokes.Add(new InvokeEntry { Behaviour = behaviour, MethodName = methodName, Time = Time.time + time, RepeatRate = repeatRate });
		}

		private static void RunInvokes()
		{
			foreach (InvokeEntry entry in invokes.ToArray())
			{
				if (entry.Time > Time.time || !invokes.Contains(entry))
				{
					continue;
				}
				if (entry.RepeatRate > 0f)
				{
					entry.Time += entry.RepeatRate;
				}
				else
				{
					invokes.Remove(entry);
				}
				if (!entry.Behaviour.destroyed && entry.Behaviour.gameObject.activeInHierarchy)
				{
					Invoke(entry.Behaviour, entry.MethodName, null, false);
				}
			}
		}

		#endregion
	}

	public class YieldInstruction
	{
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float Seconds;

		public WaitForSeconds(float seconds) { this.Seconds = seconds; }
	}

	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	public sealed class Coroutine : YieldInstruction
	{
		private readonly MonoBehaviour owner;
		private readonly List<Coroutine> waiters = new List<Coroutine>();
		private float resumeTime;
		private bool endOfFrame;
		private int steppedFrame = -1;
		private Coroutine child;
		private Func<bool> condition;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			this.Routine = routine;
			PlayerLoop.AddCoroutine(this);
		}

		internal IEnumerator Routine { get; private set; }
		internal string MethodName { get; set; }
		internal bool Done { get; private set; }

		internal bool IsDue(bool atEndOfFrame)
		{
			if (this.child != null || this.endOfFrame != atEndOfFrame)
			{
				return false;
			}
			if (!atEndOfFrame && this.steppedFrame == Time.frameCount)
			{
				return false;
			}
			if (this.condition != null)
			{
				return this.condition();
			}
			return Time.time >= this.resumeTime;
		}

		internal void Step()
		{
			if (this.Done)
			{
				return;
			}
			if (this.owner.destroyed || !this.owner.gameObject.activeInHierarchy)
			{
				this.Stop();
				return;
			}
			this.steppedFrame = Time.frameCount;
			this.child = null;
			this.condition = null;
			this.endOfFrame = false;
			this.resumeTime = 0f;
			bool hasNext;
			try
			{
				hasNext = this.Routine.MoveNext();
			}
			catch (Exception exception)
			{
				Debug.LogException(exception);
				hasNext = false;
			}
			if (!hasNext)
			{
				this.Finish();
				return;
			}
			object yielded = this.Routine.Current;
			if (yielded is WaitForSeconds wait)
			{
				this.resumeTime = Time.time + wait.Seconds;
			}
			else if (yielded is WaitForEndOfFrame)
			{
				this.endOfFrame = true;
			}
			else if (yielded is Coroutine other)
			{
				if (!other.Done)
				{
					this.child = other;
					other.waiters.Add(this);
				}
			}
			else if (yielded is IEnumerator nested)
			{
				Coroutine nestedCoroutine = new Coroutine(this.owner, nested);
				this.owner.coroutines.Add(nestedCoroutine);
				this.child = nestedCoroutine;
				nestedCoroutine.waiters.Add(this);
				nestedCoroutine.Step();
			}
			else if (yielded is AsyncOperation operation)
			{
				this.condition = () => operation.isDone;
			}
			else if (yielded is WWW www)
			{
				this.condition = () => www.isDone;
			}
		}

		internal void Stop()
		{
			if (this.Done)
			{
				return;
			}
			this.Done = true;
			PlayerLoop.RemoveCoroutine(this);
			this.owner.coroutines.Remove(this);
			if (this.child != null)
			{
				this.child.Stop();
			}
		}

		private void Finish()
		{
			this.Stop();
			foreach (Coroutine waiter in this.waiters.ToArray())
			{
				if (waiter.child == this)
				{
					waiter.child = null;
					waiter.Step();
				}
			}
			this.waiters.Clear();
		}
	}

	public class AsyncOperation : YieldInstruction
	{
		private bool done;

		public bool isDone { get { return this.done; } }

		internal void Complete() { this.done = true; }
	}

	public static class Time
	{
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; } = 0.02f;
		public static float timeScale { get; set; } = 1f;
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static float fixedTime { get; internal set; }
		public static int frameCount { get; internal set; }

		internal static void Reset()
		{
			time = 0f;
			fixedTime = 0f;
			deltaTime = PlayerLoop.FrameDuration;
			timeScale = 1f;
			frameCount = 0;
		}
	}

	public enum LogType
	{
		Error,
		Assert,
		Warning,
		Log,
		Exception
	}

	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		OSXWebPlayer = 3,
		OSXDashboardPlayer = 4,
		WindowsWebPlayer = 5,
		WiiPlayer = 6,
		WindowsEditor = 7,
		IPhonePlayer = 8,
		XBOX360 = 10,
		PS3 = 9,
		Android = 11,
		LinuxPlayer = 13
	}

	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		private static readonly Dictionary<string, Action> levels = new Dictionary<string, Action>();
		private static LogCallback logCallback;
		private static string data;

		public static event LogCallback logMessageReceived;

		public static bool isPlaying { get { return true; } }
		public static bool runInBackground { get; set; }
		public static int targetFrameRate { get; set; } = -1;

		public static RuntimePlatform platform
		{
			get
			{
				if (OperatingSystem.IsWindows())
				{
					return RuntimePlatform.WindowsPlayer;
				}
				return OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
			}
		}

		// The host may set the data folder; by default it lies beside the program.
		public static string dataPath
		{
			get { return data ?? Path.Combine(AppContext.BaseDirectory, "Data").Replace('\\', '/'); }
			set { data = value; }
		}

		public static void Quit() { PlayerLoop.RequestQuit(); }

		#region logging

		public static void RegisterLogCallback(LogCallback handler) { logCallback = handler; }

		internal static void DispatchLog(string condition, string stackTrace, LogType type)
		{
			LogCallback handler = logCallback;
			LogCallback listeners = logMessageReceived;
			handler?.Invoke(condition, stackTrace, type);
			listeners?.Invoke(condition, stackTrace, type);
		}

		#endregion

		#region levels

		// Host hook: the builder creates the objects of the level loaded under that name.
		public static void RegisterLevel(string name, Action builder) { levels[name] = builder; }

		public static AsyncOperation LoadLevelAdditiveAsync(string name)
		{
			AsyncOperation operation = new AsyncOperation();
			PlayerLoop.QueueLevel(name, operation);
			return operation;
		}

		internal static void BuildLevel(string name)
		{
			if (name == null || !levels.TryGetValue(name, out Action builder))
			{
				Debug.LogWarning("Level '" + name + "' (-1) couldn't be loaded because it has not been added to the build settings.");
				return;
			}
			builder();
		}

		internal static void ResetState()
		{
			logCallback = null;
			logMessageReceived = null;
		}

		#endregion
	}

	public static class Debug
	{
		public static void Log(object message) { Write(message, LogType.Log, string.Empty); }
		public static void LogWarning(object message) { Write(message, LogType.Warning, string.Empty); }
		public static void LogError(object message) { Write(message, LogType.Error, Environment.StackTrace); }

		public static void LogException(Exception exception)
		{
			Write(exception.GetType().Name + ": " + exception.Message, LogType.Exception, exception.StackTrace ?? string.Empty);
		}

		/// <summary>
		/// Does nothing in this stub. In Unity it pauses the editor.
		/// </summary>
		public static void Break() { }

		/// <summary>
		/// Draws nothing in this stub. Unity draws the line in the scene view.
		/// </summary>
		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }

		private static bool dispatching;

		private static void Write(object message, LogType type, string stackTrace)
		{
			string text = message != null ? message.ToString() : "Null";
			if (type == LogType.Log)
			{
				Console.WriteLine(text);
			}
			else
			{
				Console.WriteLine(type + ": " + text + (type == LogType.Exception ? Environment.NewLine + stackTrace : string.Empty));
			}
			if (dispatching)
			{
				return;
			}
			dispatching = true;
			try
			{
				Application.DispatchLog(text, stackTrace, type);
			}
			catch (Exception exception)
			{
				Console.WriteLine("Exception in a log callback: " + exception);
			}
			finally
			{
				dispatching = false;
			}
		}
	}

	public class TextAsset : Object
	{
		private string path;
		private byte[] content;

		public TextAsset() : this(string.Empty) { }

		public TextAsset(string text) { this.content = Encoding.UTF8.GetBytes(text ?? string.Empty); }

		// The file is read when the asset's text or bytes are first asked for.
		internal static TextAsset FromFile(string path)
		{
			return new TextAsset { path = path, content = null, name = Path.GetFileNameWithoutExtension(path) };
		}

		public byte[] bytes { get { return this.content ?? (this.content = File.ReadAllBytes(this.path)); } }

		public string text
		{
			get
			{
				using (StreamReader reader = new StreamReader(new MemoryStream(this.bytes), Encoding.UTF8, true))
				{
					return reader.ReadToEnd();
				}
			}
		}

		public override string ToString() { return this.text; }
	}

	public static class Resources
	{
		private static readonly string[] extensions = { "", ".txt", ".xml", ".bytes", ".json", ".csv", ".htm", ".html", ".yaml" };

		// Host hook: the folder that stands for the project's Resources folders.
		public static string Root { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

		private static string FindFile(string path)
		{
			if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(Root))
			{
				return null;
			}
			foreach (string extension in extensions)
			{
				string candidate = Path.Combine(Root, path + extension);
				if (File.Exists(candidate))
				{
					return candidate;
				}
			}
			return null;
		}

		public static Object Load(string path) { return Load(path, typeof(Object)); }

		public static Object Load(string path, Type systemTypeInstance)
		{
			// Only text assets load in this stub: any type that TextAsset cannot be assigned to
			// gives null. Unity loads every kind of asset.
			if (!systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
			{
				return null;
			}
			string file = FindFile(path);
			return file != null ? TextAsset.FromFile(file) : null;
		}

		public static Object[] LoadAll(string path, Type systemTypeInstance)
		{
			List<Object> result = new List<Object>();
			string folder = string.IsNullOrEmpty(Root) ? null : Path.Combine(Root, path ?? string.Empty);
			if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)) && folder != null && Directory.Exists(folder))
			{
				string[] files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
				Array.Sort(files, StringComparer.Ordinal);
				foreach (string file in files)
				{
					result.Add(TextAsset.FromFile(file));
				}
			}
			return result.ToArray();
		}

		public static AsyncOperation UnloadUnusedAssets()
		{
			// Nothing is unloaded in this stub and the operation is already done when returned.
			// Unity frees the assets that are no longer referenced.
			AsyncOperation operation = new AsyncOperation();
			operation.Complete();
			return operation;
		}
	}

	// Reads file:// URLs and local paths; other URLs answer an error.
	public class WWW : IDisposable
	{
		public WWW(string url)
		{
			this.url = url;
			string path = url;
			if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
			{
				path = Uri.UnescapeDataString(path.Substring("file://".Length));
				if (path.Length > 2 && path[0] == '/' && path[2] == ':')
				{
					path = path.Substring(1);
				}
			}
			if (path.Contains("://"))
			{
				this.error = "Couldn't resolve host for " + url;
			}
			else
			{
				try
				{
					this.bytes = File.ReadAllBytes(path);
				}
				catch (Exception exception)
				{
					this.error = exception.Message;
				}
			}
			this.bytes = this.bytes ?? new byte[0];
		}

		/// <summary>
		/// The form is ignored here and the URL is read as a plain request. Unity posts the form's
		/// fields.
		/// </summary>
		public WWW(string url, WWWForm form) : this(url) { }

		public string url { get; private set; }
		public byte[] bytes { get; private set; }
		public string error { get; private set; }
		public bool isDone { get { return true; } }

		public string text
		{
			get
			{
				using (StreamReader reader = new StreamReader(new MemoryStream(this.bytes), Encoding.UTF8, true))
				{
					return reader.ReadToEnd();
				}
			}
		}

		/// <summary>
		/// Gives a new 2x2 texture whatever the bytes hold. Unity decodes the downloaded image into
		/// the texture.
		/// </summary>
		public Texture2D texture { get { return new Texture2D(2, 2); } }

		public void Dispose() { }
	}

	public class WWWForm
	{
		private readonly Dictionary<string, string> fields = new Dictionary<string, string>();

		public void AddField(string fieldName, string value) { this.fields[fieldName] = value; }

		public byte[] data
		{
			get
			{
				List<string> pairs = new List<string>();
				foreach (KeyValuePair<string, string> pair in this.fields)
				{
					pairs.Add(Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value));
				}
				return Encoding.UTF8.GetBytes(string.Join("&", pairs.ToArray()));
			}
		}
	}

	public static class Screen
	{
		private static readonly Resolution[] modes =
		{
			new Resolution { width = 1280, height = 720, refreshRate = 60 },
			new Resolution { width = 1600, height = 900, refreshRate = 60 },
			new Resolution { width = 1920, height = 1080, refreshRate = 60 }
		};

		public static int width { get; private set; } = 1920;
		public static int height { get; private set; } = 1080;
		public static bool fullScreen { get; set; }
		public static bool showCursor { get; set; } = true;
		public static Resolution[] resolutions { get { return (Resolution[])modes.Clone(); } }
		public static Resolution currentResolution { get { return new Resolution { width = width, height = height, refreshRate = 60 }; } }

		public static void SetResolution(int width, int height, bool fullscreen) { SetResolution(width, height, fullscreen, 0); }

		public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
		{
			Screen.width = width;
			Screen.height = height;
			fullScreen = fullscreen;
		}
	}

	public static class QualitySettings
	{
		private static int level = 3;

		public static string[] names { get { return new[] { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" }; } }
		public static int vSyncCount { get; set; }

		public static int GetQualityLevel() { return level; }
		public static void SetQualityLevel(int index) { level = Mathf.Clamp(index, 0, names.Length - 1); }
		public static void SetQualityLevel(int index, bool applyExpensiveChanges) { SetQualityLevel(index); }
	}
}
