// Part of the Unity engine stand-in: objects, game objects, components and the transform hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public enum SendMessageOptions
	{
		RequireReceiver,
		DontRequireReceiver
	}

	public enum Space
	{
		World,
		Self
	}

	public class Object
	{
		private static int nextInstanceId = 1;

		internal bool destroyed;
		private int instanceId = nextInstanceId++;
		private string objectName = string.Empty;

		public string name
		{
			get { Component component = this as Component; return component != null && (object)component.gameObjectRef != null ? component.gameObjectRef.name : this.objectName; }
			set { Component component = this as Component; if (component != null && (object)component.gameObjectRef != null) component.gameObjectRef.name = value; else this.objectName = value; }
		}

		public override bool Equals(object other) { return other is Object o ? this == o : other == null && this.destroyed; }
		public override int GetHashCode() { return this.instanceId; }
		public override string ToString() { return this.name + " (" + this.GetType().FullName + ")"; }

		public static implicit operator bool(Object exists) { return (object)exists != null && !exists.destroyed; }

		public static bool operator ==(Object a, Object b)
		{
			bool aNull = (object)a == null || a.destroyed;
			bool bNull = (object)b == null || b.destroyed;
			if (aNull || bNull)
			{
				return aNull && bNull;
			}
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) { return !(a == b); }

		#region destruction

		public static void Destroy(Object obj) { Destroy(obj, 0f); }

		public static void Destroy(Object obj, float t)
		{
			if (obj)
			{
				PlayerLoop.ScheduleDestroy(obj, Time.time + t);
			}
		}

		public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }

		/// <summary>
		/// allowDestroyingAssets is ignored in this stub, which has no notion of assets. Unity
		/// refuses to destroy an asset unless this argument is true.
		/// </summary>
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
		{
			if (!obj)
			{
				return;
			}
			if (obj is GameObject gameObject)
			{
				gameObject.DestroyHierarchy();
			}
			else if (obj is Component component)
			{
				component.DestroyComponent();
			}
			else
			{
				obj.destroyed = true;
			}
		}

		#endregion

		#region instantiation

		public static Object Instantiate(Object original)
		{
			return CloneObject(original, null, null, null);
		}

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			return CloneObject(original, position, rotation, null);
		}

		public static T Instantiate<T>(T original) where T : Object
		{
			return (T)CloneObject(original, null, null, null);
		}

		private static Object CloneObject(Object original, Vector3? position, Quaternion? rotation, Transform parent)
		{
			if (!original)
			{
				throw new ArgumentException("The Object you want to instantiate is null.");
			}
			GameObject sourceObject = original as GameObject ?? (original as Component)?.gameObject;
			if (sourceObject == null)
			{
				Object copy = original.ShallowCopy();
				copy.objectName = original.objectName + "(Clone)";
				return copy;
			}
			Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			GameObject clone = sourceObject.CloneHierarchy(map);
			clone.name = sourceObject.name + "(Clone)";
			Transform cloneTransform = clone.transform;
			if (parent != null)
			{
				cloneTransform.SetParent(parent, false);
			}
			if (position.HasValue)
			{
				cloneTransform.position = position.Value;
			}
			if (rotation.HasValue)
			{
				cloneTransform.rotation = rotation.Value;
			}
			foreach (Object copy in map.Values)
			{
				RemapFields(copy, map);
			}
			clone.Activate();
			return map[original];
		}

		private static void RemapFields(Object copy, Dictionary<Object, Object> map)
		{
			if (!(copy is Component) || copy is Transform)
			{
				return;
			}
			for (Type type = copy.GetType(); type != null && type != typeof(Component); type = type.BaseType)
			{
				foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					object value = field.GetValue(copy);
					if (value is Object reference && map.TryGetValue(reference, out Object replacement))
					{
						field.SetValue(copy, replacement);
					}
					else if (value is Object[] array && array.GetType().GetElementType() != null)
					{
						Array newArray = null;
						for (int index = 0; index < array.Length; index++)
						{
							if ((object)array[index] != null && map.TryGetValue(array[index], out Object element))
							{
								newArray = newArray ?? (Array)array.Clone();
								newArray.SetValue(element, index);
							}
						}
						if (newArray != null)
						{
							field.SetValue(copy, newArray);
						}
					}
				}
			}
		}

		internal Object ShallowCopy()
		{
			Object copy = (Object)this.MemberwiseClone();
			copy.instanceId = nextInstanceId++;
			copy.OnCloned();
			return copy;
		}

		// Gives a copy its own containers where the original's must not be shared.
		internal virtual void OnCloned() { }

		internal static void RemoveReference<T>(List<T> list, T item) where T : class
		{
			int index = list.FindIndex(element => ReferenceEquals(element, item));
			if (index >= 0)
			{
				list.RemoveAt(index);
			}
		}

		#endregion

		#region lookup

		public static Object FindObjectOfType(Type type)
		{
			Object[] found = FindObjectsOfType(type);
			return found.Length > 0 ? found[0] : null;
		}

		public static Object[] FindObjectsOfType(Type type)
		{
			List<Object> result = new List<Object>();
			foreach (GameObject gameObject in PlayerLoop.AllGameObjects())
			{
				if (!gameObject.activeInHierarchy)
				{
					continue;
				}
				if (type.IsInstanceOfType(gameObject))
				{
					result.Add(gameObject);
					continue;
				}
				foreach (Component component in gameObject.ComponentList)
				{
					if (type.IsInstanceOfType(component))
					{
						result.Add(component);
					}
				}
			}
			return result.ToArray();
		}

		#endregion
	}

	public class GameObject : Object
	{
		private readonly List<Component> components = new List<Component>();
		private bool activeSelfFlag = true;
		private Transform transformComponent;

		public GameObject() : this("New Game Object") { }

		public GameObject(string name) : this(name, new Type[0]) { }

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			this.tag = "Untagged";
			this.transformComponent = new Transform();
			this.transformComponent.gameObjectRef = this;
			this.components.Add(this.transformComponent);
			PlayerLoop.Register(this);
			foreach (Type type in components)
			{
				this.AddComponent(type);
			}
		}

		private GameObject(bool unregistered) { }

		internal List<Component> ComponentList { get { return this.components; } }

		public string tag { get; set; }
		public int layer { get; set; }
		public Transform transform { get { return this.transformComponent; } }

		public Renderer renderer { get { return this.GetComponent<Renderer>(); } }
		public Camera camera { get { return this.GetComponent<Camera>(); } }

		#region activity

		public bool activeSelf { get { return this.activeSelfFlag; } }

		public bool activeInHierarchy
		{
			get
			{
				for (Transform current = this.transformComponent; current != null; current = current.ParentRef)
				{
					if (!current.gameObjectRef.activeSelfFlag)
					{
						return false;
					}
				}
				return !this.destroyed;
			}
		}

		public void SetActive(bool value)
		{
			if (this.activeSelfFlag == value)
			{
				return;
			}
			bool wasActive = this.activeInHierarchy;
			this.activeSelfFlag = value;
			bool isActive = this.activeInHierarchy;
			if (wasActive != isActive)
			{
				this.transformComponent.HierarchyActivityChanged(isActive);
			}
		}

		public void SetActiveRecursively(bool state)
		{
			foreach (Transform child in this.transformComponent.Children.ToArray())
			{
				child.gameObject.SetActiveRecursively(state);
			}
			this.SetActive(state);
		}

		internal void Activate()
		{
			if (this.activeInHierarchy)
			{
				this.transformComponent.HierarchyActivityChanged(true);
			}
		}

		#endregion

		#region components

		public Component AddComponent(Type componentType)
		{
			foreach (RequireComponent requirement in componentType.GetCustomAttributes(typeof(RequireComponent), true))
			{
				foreach (Type required in new[] { requirement.m_Type0 })
				{
					if (required != null && this.GetComponent(required) == null)
					{
						this.AddComponent(required);
					}
				}
			}
			Component component = (Component)Activator.CreateInstance(componentType, true);
			component.gameObjectRef = this;
			this.components.Add(component);
			if (this.activeInHierarchy)
			{
				component.OnActivated();
			}
			return component;
		}

		public Component AddComponent(string className)
		{
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type type = assembly.GetType(className, false);
				if (type != null && typeof(Component).IsAssignableFrom(type))
				{
					return this.AddComponent(type);
				}
			}
			Debug.LogError("AddComponent: class '" + className + "' not found.");
			return null;
		}

		public T AddComponent<T>() where T : Component
		{
			return (T)this.AddComponent(typeof(T));
		}

		public Component GetComponent(Type type)
		{
			foreach (Component component in this.components)
			{
				if (type.IsInstanceOfType(component) && !component.destroyed)
				{
					return component;
				}
			}
			return null;
		}

		public T GetComponent<T>() { return (T)(object)this.GetComponent(typeof(T)); }

		public Component[] GetComponents(Type type)
		{
			return this.components.FindAll(component => type.IsInstanceOfType(component) && !component.destroyed).ToArray();
		}

		public T[] GetComponents<T>() { return Cast<T>(this.GetComponents(typeof(T))); }

		public Component GetComponentInChildren(Type type)
		{
			Component[] found = this.GetComponentsInChildren(type, false);
			return found.Length > 0 ? found[0] : null;
		}

		public T GetComponentInChildren<T>() { return (T)(object)this.GetComponentInChildren(typeof(T)); }

		public Component[] GetComponentsInChildren(Type type, bool includeInactive)
		{
			List<Component> result = new List<Component>();
			this.CollectInChildren(type, includeInactive, result);
			return result.ToArray();
		}

		public T[] GetComponentsInChildren<T>() { return this.GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return Cast<T>(this.GetComponentsInChildren(typeof(T), includeInactive)); }

		private void CollectInChildren(Type type, bool includeInactive, List<Component> result)
		{
			if (!includeInactive && !this.activeInHierarchy)
			{
				return;
			}
			foreach (Component component in this.components)
			{
				if (type.IsInstanceOfType(component) && !component.destroyed)
				{
					result.Add(component);
				}
			}
			foreach (Transform child in this.transformComponent.Children)
			{
				child.gameObjectRef.CollectInChildren(type, includeInactive, result);
			}
		}

		internal static T[] Cast<T>(Component[] components)
		{
			T[] result = new T[components.Length];
			for (int index = 0; index < components.Length; index++)
			{
				result[index] = (T)(object)components[index];
			}
			return result;
		}

		#endregion

		#region messages

		public void SendMessage(string methodName) { this.SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, object value) { this.SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, SendMessageOptions options) { this.SendMessage(methodName, null, options); }

		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			if (!this.Deliver(methodName, value) && options == SendMessageOptions.RequireReceiver)
			{
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
			}
		}

		internal bool Deliver(string methodName, object value)
		{
			bool received = false;
			foreach (Component component in this.components.ToArray())
			{
				if (component is MonoBehaviour behaviour && !behaviour.destroyed)
				{
					received |= PlayerLoop.Invoke(behaviour, methodName, value, true);
				}
			}
			return received;
		}

		#endregion

		#region lookup

		public static GameObject Find(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}
			bool rooted = name.StartsWith("/");
			string[] parts = name.Trim('/').Split('/');
			foreach (GameObject candidate in PlayerLoop.AllGameObjects())
			{
				if (candidate.name != parts[parts.Length - 1] || !candidate.activeInHierarchy)
				{
					continue;
				}
				Transform current = candidate.transformComponent;
				int index = parts.Length - 1;
				while (index > 0 && current.ParentRef != null && current.ParentRef.name == parts[index - 1])
				{
					current = current.ParentRef;
					index--;
				}
				if (index == 0 && (!rooted || current.ParentRef == null))
				{
					return candidate;
				}
			}
			return null;
		}

		public static GameObject FindGameObjectWithTag(string tag)
		{
			GameObject[] found = FindGameObjectsWithTag(tag);
			return found.Length > 0 ? found[0] : null;
		}

		public static GameObject[] FindGameObjectsWithTag(string tag)
		{
			List<GameObject> result = new List<GameObject>();
			foreach (GameObject candidate in PlayerLoop.AllGameObjects())
			{
				if (candidate.tag == tag && candidate.activeInHierarchy)
				{
					result.Add(candidate);
				}
			}
			return result.ToArray();
		}

		#endregion

		#region lifetime

		internal GameObject CloneHierarchy(Dictionary<Object, Object> map)
		{
			GameObject clone = new GameObject(true);
			clone.name = this.name;
			clone.tag = this.tag;
			clone.layer = this.layer;
			clone.activeSelfFlag = this.activeSelfFlag;
			map[this] = clone;
			foreach (Component component in this.components)
			{
				if (component.destroyed)
				{
					continue;
				}
				Component copy = (Component)component.ShallowCopy();
				copy.ResetForClone(clone);
				clone.components.Add(copy);
				map[component] = copy;
				if (copy is Transform transform)
				{
					clone.transformComponent = transform;
				}
			}
			PlayerLoop.Register(clone);
			foreach (Transform child in this.transformComponent.Children)
			{
				if (!child.destroyed)
				{
					GameObject childClone = child.gameObjectRef.CloneHierarchy(map);
					childClone.transformComponent.ParentRef = clone.transformComponent;
					clone.transformComponent.Children.Add(childClone.transformComponent);
				}
			}
			return clone;
		}

		internal void DestroyHierarchy()
		{
			if (this.destroyed)
			{
				return;
			}
			if (this.activeInHierarchy)
			{
				this.transformComponent.HierarchyActivityChanged(false);
			}
			this.DestroyRecursively();
			Transform parent = this.transformComponent.ParentRef;
			if (parent != null)
			{
				RemoveReference(parent.Children, this.transformComponent);
				this.transformComponent.ParentRef = null;
			}
		}

		private void DestroyRecursively()
		{
			foreach (Transform child in this.transformComponent.Children.ToArray())
			{
				child.gameObjectRef.DestroyRecursively();
			}
			foreach (Component component in this.components.ToArray())
			{
				if (component is MonoBehaviour behaviour && behaviour.awoken)
				{
					PlayerLoop.Invoke(behaviour, "OnDestroy", null, false);
				}
				PlayerLoop.Unregister(component);
				component.destroyed = true;
			}
			this.destroyed = true;
			PlayerLoop.Unregister(this);
		}

		#endregion
	}

	public class Component : Object
	{
		internal GameObject gameObjectRef;

		public GameObject gameObject { get { return this.gameObjectRef; } }
		public Transform transform { get { return (object)this.gameObjectRef != null ? this.gameObjectRef.transform : null; } }

		public Renderer renderer { get { return this.GetComponent<Renderer>(); } }
		public Collider collider { get { return this.GetComponent<Collider>(); } }
		public Camera camera { get { return this.GetComponent<Camera>(); } }
		public AudioSource audio { get { return this.GetComponent<AudioSource>(); } }

		public Component GetComponent(Type type) { return this.gameObjectRef.GetComponent(type); }
		public T GetComponent<T>() { return this.gameObjectRef.GetComponent<T>(); }
		public T[] GetComponents<T>() { return this.gameObjectRef.GetComponents<T>(); }
		public T GetComponentInChildren<T>() { return this.gameObjectRef.GetComponentInChildren<T>(); }
		public T[] GetComponentsInChildren<T>() { return this.gameObjectRef.GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return this.gameObjectRef.GetComponentsInChildren<T>(includeInactive); }

		public void SendMessage(string methodName) { this.gameObjectRef.SendMessage(methodName); }

		internal virtual void ResetForClone(GameObject owner)
		{
			this.gameObjectRef = owner;
			this.destroyed = false;
		}

		internal virtual void OnActivated() { }

		internal virtual void OnDeactivated() { }

		internal void DestroyComponent()
		{
			if (this is Transform)
			{
				Debug.LogError("Can't destroy Transform component of '" + this.name + "'.");
				return;
			}
			if (this.gameObjectRef.activeInHierarchy)
			{
				this.OnDeactivated();
			}
			if (this is MonoBehaviour behaviour && behaviour.awoken)
			{
				PlayerLoop.Invoke(behaviour, "OnDestroy", null, false);
			}
			PlayerLoop.Unregister(this);
			RemoveReference(this.gameObjectRef.ComponentList, this);
			this.destroyed = true;
		}
	}

	public class Transform : Component, IEnumerable
	{
		internal Transform ParentRef;
		internal List<Transform> Children = new List<Transform>();
		private Vector3 m_LocalPosition = Vector3.zero;
		private Quaternion m_LocalRotation = Quaternion.identity;
		private Vector3 m_LocalScale = Vector3.one;

		internal override void ResetForClone(GameObject owner)
		{
			base.ResetForClone(owner);
			this.ParentRef = null;
			this.Children = new List<Transform>();
		}

		#region hierarchy

		public Transform parent
		{
			get { return this.ParentRef; }
			set { this.SetParent(value, true); }
		}

		public void SetParent(Transform parent, bool worldPositionStays)
		{
			if (parent == this.ParentRef)
			{
				return;
			}
			for (Transform ancestor = parent; ancestor != null; ancestor = ancestor.ParentRef)
			{
				if (ancestor == this)
				{
					Debug.LogError("A transform cannot become a child of itself or of its descendants.");
					return;
				}
			}
			Vector3 worldPosition = this.position;
			Quaternion worldRotation = this.rotation;
			Vector3 worldScale = this.lossyScale;
			bool wasActive = this.gameObjectRef.activeInHierarchy;
			if (this.ParentRef != null)
			{
				RemoveReference(this.ParentRef.Children, this);
			}
			this.ParentRef = parent;
			if (parent != null)
			{
				parent.Children.Add(this);
			}
			if (worldPositionStays)
			{
				this.position = worldPosition;
				this.rotation = worldRotation;
				Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
				this.m_LocalScale = new Vector3(SafeDivide(worldScale.x, parentScale.x), SafeDivide(worldScale.y, parentScale.y), SafeDivide(worldScale.z, parentScale.z));
			}
			bool isActive = this.gameObjectRef.activeInHierarchy;
			if (wasActive != isActive)
			{
				this.HierarchyActivityChanged(isActive);
			}
		}

		public int childCount { get { return this.Children.Count; } }

		public int GetChildCount() { return this.Children.Count; }

		public Transform GetChild(int index) { return this.Children[index]; }

		public Transform Find(string name)
		{
			Transform current = this;
			foreach (string part in name.Split('/'))
			{
				Transform next = null;
				foreach (Transform child in current.Children)
				{
					if (child.name == part)
					{
						next = child;
						break;
					}
				}
				if (next == null)
				{
					return null;
				}
				current = next;
			}
			return current;
		}

		public Transform FindChild(string name) { return this.Find(name); }

		public IEnumerator GetEnumerator() { return this.Children.ToArray().GetEnumerator(); }

		internal void HierarchyActivityChanged(bool isActive)
		{
			if (isActive)
			{
				foreach (Component component in this.gameObjectRef.ComponentList.ToArray())
				{
					if (!component.destroyed && this.gameObjectRef.activeInHierarchy)
					{
						component.OnActivated();
					}
				}
			}
			foreach (Transform child in this.Children.ToArray())
			{
				if (child.gameObjectRef.activeSelf)
				{
					child.HierarchyActivityChanged(isActive);
				}
			}
			if (!isActive)
			{
				foreach (Component component in this.gameObjectRef.ComponentList.ToArray())
				{
					if (!component.destroyed)
					{
						component.OnDeactivated();
					}
				}
			}
		}

		#endregion

		#region space

		public Vector3 localPosition { get { return this.m_LocalPosition; } set { this.m_LocalPosition = value; } }
		public Quaternion localRotation { get { return this.m_LocalRotation; } set { this.m_LocalRotation = value; } }
		public Vector3 localScale { get { return this.m_LocalScale; } set { this.m_LocalScale = value; } }

		public Vector3 position
		{
			get { return this.ParentRef != null ? this.ParentRef.TransformPoint(this.m_LocalPosition) : this.m_LocalPosition; }
			set { this.m_LocalPosition = this.ParentRef != null ? this.ParentRef.InverseTransformPoint(value) : value; }
		}

		public Quaternion rotation
		{
			get { return this.ParentRef != null ? this.ParentRef.rotation * this.m_LocalRotation : this.m_LocalRotation; }
			set { this.m_LocalRotation = this.ParentRef != null ? Quaternion.Inverse(this.ParentRef.rotation) * value : value; }
		}

		public Vector3 lossyScale
		{
			get { return this.ParentRef != null ? Vector3.Scale(this.ParentRef.lossyScale, this.m_LocalScale) : this.m_LocalScale; }
		}

		public Vector3 eulerAngles { get { return this.rotation.eulerAngles; } set { this.rotation = Quaternion.Euler(value); } }
		public Vector3 localEulerAngles { get { return this.m_LocalRotation.eulerAngles; } set { this.m_LocalRotation = Quaternion.Euler(value); } }

		public Vector3 forward { get { return this.rotation * Vector3.forward; } set { this.rotation = Quaternion.LookRotation(value); } }
		public Vector3 up { get { return this.rotation * Vector3.up; } set { this.rotation = Quaternion.FromToRotation(Vector3.up, value); } }
		public Vector3 right { get { return this.rotation * Vector3.right; } set { this.rotation = Quaternion.FromToRotation(Vector3.right, value); } }

		public Vector3 TransformPoint(Vector3 point)
		{
			Vector3 result = this.m_LocalRotation * Vector3.Scale(this.m_LocalScale, point) + this.m_LocalPosition;
			return this.ParentRef != null ? this.ParentRef.TransformPoint(result) : result;
		}

		public Vector3 InverseTransformPoint(Vector3 point)
		{
			if (this.ParentRef != null)
			{
				point = this.ParentRef.InverseTransformPoint(point);
			}
			Vector3 local = Quaternion.Inverse(this.m_LocalRotation) * (point - this.m_LocalPosition);
			return new Vector3(SafeDivide(local.x, this.m_LocalScale.x), SafeDivide(local.y, this.m_LocalScale.y), SafeDivide(local.z, this.m_LocalScale.z));
		}

		public Vector3 TransformDirection(Vector3 direction) { return this.rotation * direction; }

		public void Translate(Vector3 translation) { this.Translate(translation, Space.Self); }

		public void Translate(Vector3 translation, Space relativeTo)
		{
			this.position += relativeTo == Space.World ? translation : this.TransformDirection(translation);
		}

		public void Rotate(Vector3 eulerAngles) { this.Rotate(eulerAngles, Space.Self); }

		public void Rotate(Vector3 eulerAngles, Space relativeTo)
		{
			Quaternion delta = Quaternion.Euler(eulerAngles);
			if (relativeTo == Space.Self)
			{
				this.m_LocalRotation = this.m_LocalRotation * delta;
			}
			else
			{
				this.rotation = delta * this.rotation;
			}
		}

		public void Rotate(Vector3 axis, float angle) { this.Rotate(axis, angle, Space.Self); }

		public void Rotate(Vector3 axis, float angle, Space relativeTo)
		{
			if (relativeTo == Space.Self)
			{
				this.m_LocalRotation = this.m_LocalRotation * Quaternion.AngleAxis(angle, axis);
			}
			else
			{
				this.rotation = Quaternion.AngleAxis(angle, axis) * this.rotation;
			}
		}

		public void RotateAround(Vector3 point, Vector3 axis, float angle)
		{
			Quaternion delta = Quaternion.AngleAxis(angle, axis);
			this.position = point + delta * (this.position - point);
			this.rotation = delta * this.rotation;
		}

		public void LookAt(Transform target) { this.LookAt(target.position, Vector3.up); }
		public void LookAt(Vector3 worldPosition) { this.LookAt(worldPosition, Vector3.up); }

		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 direction = worldPosition - this.position;
			if (direction != Vector3.zero)
			{
				this.rotation = Quaternion.LookRotation(direction, worldUp);
			}
		}

		private static float SafeDivide(float a, float b) { return b != 0f ? a / b : 0f; }

		#endregion
	}

	public class Behaviour : Component
	{
		private bool enabledFlag = true;

		public bool enabled
		{
			get { return this.enabledFlag; }
			set
			{
				if (this.enabledFlag == value)
				{
					return;
				}
				this.enabledFlag = value;
				if ((object)this.gameObjectRef != null && this.gameObjectRef.activeInHierarchy && this is MonoBehaviour behaviour && behaviour.awoken)
				{
					PlayerLoop.Invoke(behaviour, value ? "OnEnable" : "OnDisable", null, false);
				}
			}
		}

		public bool isActiveAndEnabled { get { return this.enabledFlag && (object)this.gameObjectRef != null && this.gameObjectRef.activeInHierarchy; } }
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool awoken;
		internal bool started;
		internal List<Coroutine> coroutines = new List<Coroutine>();

		internal override void ResetForClone(GameObject owner)
		{
			base.ResetForClone(owner);
			this.awoken = false;
			this.started = false;
			this.coroutines = new List<Coroutine>();
		}

		internal override void OnActivated()
		{
			PlayerLoop.Register(this);
			if (!this.awoken)
			{
				this.awoken = true;
				PlayerLoop.Invoke(this, "Awake", null, false);
			}
			if (this.enabled && !this.destroyed && this.gameObjectRef.activeInHierarchy)
			{
				PlayerLoop.Invoke(this, "OnEnable", null, false);
			}
		}

		internal override void OnDeactivated()
		{
			if (this.enabled && this.awoken)
			{
				PlayerLoop.Invoke(this, "OnDisable", null, false);
			}
			this.StopAllCoroutines();
		}

		public static void print(object message) { Debug.Log(message); }

		#region coroutines

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine == null)
			{
				return null;
			}
			if (!this.gameObjectRef.activeInHierarchy || this.destroyed)
			{
				Debug.LogError("Coroutine couldn't be started because the game object '" + this.name + "' is inactive!");
				return null;
			}
			Coroutine coroutine = new Coroutine(this, routine);
			this.coroutines.Add(coroutine);
			coroutine.Step();
			return coroutine;
		}

		public Coroutine StartCoroutine(string methodName) { return this.StartCoroutine(methodName, null); }

		public Coroutine StartCoroutine(string methodName, object value)
		{
			IEnumerator routine = PlayerLoop.Call(this, methodName, value) as IEnumerator;
			if (routine == null)
			{
				return null;
			}
			Coroutine coroutine = this.StartCoroutine(routine);
			if (coroutine != null)
			{
				coroutine.MethodName = methodName;
			}
			return coroutine;
		}

		public void StopCoroutine(string methodName)
		{
			foreach (Coroutine coroutine in this.coroutines.ToArray())
			{
				if (coroutine.MethodName == methodName)
				{
					coroutine.Stop();
				}
			}
		}

		public void StopCoroutine(Coroutine routine)
		{
			if (routine != null)
			{
				routine.Stop();
			}
		}

		public void StopAllCoroutines()
		{
			foreach (Coroutine coroutine in this.coroutines.ToArray())
			{
				coroutine.Stop();
			}
		}

		#endregion

		#region invoke

		public void Invoke(string methodName, float time) { PlayerLoop.AddInvoke(this, methodName, time, -1f); }

		#endregion
	}

	public class ScriptableObject : Object
	{
		public static ScriptableObject CreateInstance(Type type)
		{
			ScriptableObject instance = (ScriptableObject)Activator.CreateInstance(type, true);
			PlayerLoop.Call(instance, "Awake", null);
			PlayerLoop.Call(instance, "OnEnable", null);
			return instance;
		}

		public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RequireComponent : Attribute
	{
		public Type m_Type0;

		/// <summary>
		/// Only one required type is accepted. Unity's attribute also has constructors taking two
		/// or three types, which this stub lacks, so AddComponent only ever reads m_Type0.
		/// </summary>
		public RequireComponent(Type requiredComponent) { this.m_Type0 = requiredComponent; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ExecuteInEditMode : Attribute { }

	public struct LayerMask
	{
		// The project's layer settings are not shipped: the built-in names keep their numbers, a new name takes the next user layer.
		private static readonly Dictionary<string, int> layerNames = new Dictionary<string, int> { { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 } };

		public static int NameToLayer(string layerName)
		{
			if (layerName != null && layerNames.TryGetValue(layerName, out int layer))
			{
				return layer;
			}
			// Any other non-empty name is given a new layer here. Unity instead returns -1 for a
			// name that is not defined in the project's layer settings. With the five built-in
			// names, the first new name gets 8 + 5 - 5 = 8, and the next gets 9.
			if (layerName != null && layerName.Length > 0)
			{
				int next = 8 + layerNames.Count - 5;
				if (next < 32)
				{
					layerNames[layerName] = next;
					return next;
				}
			}
			return -1;
		}
	}
}
