// Stand-in for the Unity engine: objects, components, transforms and the player loop that sends
// their messages. Prefabs are objects that the host builds out of the scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
  public class Object {
    public virtual string name { get; set; }

    internal virtual bool destroyed { get { return false; } }

    static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
    public static bool operator ==(Object a, Object b) { return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b); }
    public static bool operator !=(Object a, Object b) { return !(a == b); }
    public static implicit operator bool(Object o) { return !IsNull(o); }

    static GameObject Owner(Object o) { return o as GameObject ?? ((Component)o).gameObject; }

    // The copy is a scene object at the root, in the original's world pose.
    public static T Instantiate<T>(T original) where T : Object {
      GameObject source = Owner(original);
      var map = new Dictionary<Object, Object>();
      // The copy keeps the original's name, without Unity's "(Clone)" suffix, and copied fields
      // still point at the original's objects, where Unity remaps references inside the copied
      // hierarchy.
      GameObject copy = source.CloneTree(map);
      map[source] = copy;
      copy.transform.localPosition = source.transform.position;
      copy.transform.localRotation = source.transform.rotation;
      Scene.Wake(copy);
      return (T)map[original];
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object {
      T copy = Instantiate(original);
      Owner(copy).transform.localPosition = position;
      Owner(copy).transform.localRotation = rotation;
      return copy;
    }

    // Deferred to the end of the frame, as in the engine.
    public static void Destroy(Object obj) { Scene.pendingDestroys.Add((GameObject)obj); }

    public static void DestroyImmediate(Object obj) {
      // Only GameObjects are accepted: a component throws an InvalidCastException here, where
      // Unity removes just that component.
      GameObject go = (GameObject)obj;
      go.transform.parentTransform?.children.Remove(go.transform);
      go.MarkDestroyed();
    }

    public static T FindObjectOfType<T>() where T : Object {
      foreach (GameObject go in Scene.objects) {
        T c = go.InScene && go.activeInHierarchy ? go.GetComponent<T>() : null;
        if (c != null) return c;
      }
      return null;
    }

    internal Object Copy() { return (Object)MemberwiseClone(); }
  }

  public class GameObject : Object {
    internal List<Component> components = new List<Component>();
    internal bool isDestroyed;
    public bool isPrefab;
    public Transform transform;
    public int layer;
    public bool isStatic;
    public bool activeSelf { get; private set; } = true;

    public GameObject() : this("New Game Object") {}

    public GameObject(string name) {
      this.name = name;
      transform = AddComponent<Transform>();
      Scene.objects.Add(this);
    }

    internal override bool destroyed { get { return isDestroyed; } }

    public bool activeInHierarchy {
      get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
    }

    // Out of the scene while its root is a prefab or it is destroyed.
    internal bool InScene { get { return !isDestroyed && !transform.root.gameObject.isPrefab; } }

    /// <summary>
    /// This stub only sets the flag; Unity also sends OnEnable or OnDisable to the object's
    /// behaviours.
    /// </summary>
    public void SetActive(bool value) { activeSelf = value; }

    public T AddComponent<T>() where T : Component, new() {
      T c = new T();
      c.gameObject = this;
      components.Add(c);
      Scene.Register(c);
      if (c is MonoBehaviour mb && InScene && activeInHierarchy) Scene.Wake(mb);
      return c;
    }

    public T GetComponent<T>() {
      foreach (Component c in components) {
        if (c is T t) return t;
      }
      return default(T);
    }

    public static GameObject Find(string name) {
      foreach (GameObject go in Scene.objects) {
        if (go.name == name && go.InScene && go.activeInHierarchy) return go;
      }
      return null;
    }

    // Clones this object and its children with a shallow copy of each component's fields.
    internal GameObject CloneTree(Dictionary<Object, Object> map) {
      GameObject copy = (GameObject)Copy();
      copy.isPrefab = false;
      copy.components = new List<Component>();
      foreach (Component c in components) {
        Component cc = (Component)c.Copy();
        cc.gameObject = copy;
        if (cc is MonoBehaviour mb) mb.awoken = mb.started = false;
        copy.components.Add(cc);
        Scene.Register(cc);
        map[c] = cc;
      }
      copy.transform = (Transform)map[transform];
      copy.transform.parentTransform = null;
      copy.transform.children = new List<Transform>();
      foreach (Transform child in transform.children) {
        Transform ct = child.gameObject.CloneTree(map).transform;
        ct.parentTransform = copy.transform;
        copy.transform.children.Add(ct);
      }
      copy.transform.Invalidate();
      Scene.objects.Add(copy);
      return copy;
    }

    internal void MarkDestroyed() {
      isDestroyed = true;
      foreach (Transform child in transform.children) child.gameObject.MarkDestroyed();
    }
  }

  public class Component : Object {
    public GameObject gameObject;
    public Transform transform { get { return gameObject.transform; } }
    public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
    internal override bool destroyed { get { return gameObject.isDestroyed; } }
    public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
  }

  public class Behaviour : Component {
    /// <summary>
    /// A plain field, so toggling it sends no OnEnable or OnDisable, unlike Unity's enabled
    /// property.
    /// </summary>
    public bool enabled = true;
  }

  public class MonoBehaviour : Behaviour {
    internal bool awoken, started;

    // Runs the routine to its first yield at once; it resumes after each later Update.
    public void StartCoroutine(IEnumerator routine) {
      // Each yielded value, WaitForSeconds included, waits just one frame here, where Unity
      // honours the yield instruction.
      if (routine.MoveNext()) Scene.coroutines.Add(new Scene.Coroutine { owner = this, routine = routine, frame = Scene.frame });
    }
  }

  public class Transform : Component {
    internal Transform parentTransform;
    internal List<Transform> children = new List<Transform>();
    Vector3 local = Vector3.zero, scale = Vector3.one, worldPosition, worldScale;
    Quaternion localRot = Quaternion.identity, worldRotation;
    bool dirty = true;

    // The world pose is cached until this transform or one above it changes.
    internal void Invalidate() {
      dirty = true;
      foreach (Transform child in children) child.Invalidate();
    }

    void Update() {
      if (!dirty) return;
      if (parentTransform == null) {
        worldPosition = local;
        worldRotation = localRot;
        worldScale = scale;
      } else {
        worldRotation = parentTransform.rotation * localRot;
        worldScale = Vector3.Scale(parentTransform.lossyScale, scale);
        worldPosition = parentTransform.position + parentTransform.rotation * Vector3.Scale(parentTransform.lossyScale, local);
      }
      dirty = false;
    }

    public Vector3 localPosition { get { return local; } set { local = value; Invalidate(); } }
    public Quaternion localRotation { get { return localRot; } set { localRot = value; Invalidate(); } }
    public Vector3 localScale { get { return scale; } set { scale = value; Invalidate(); } }

    // Setting the parent keeps the world position and rotation.
    public Transform parent {
      get { return parentTransform; }
      set {
        Vector3 p = position;
        Quaternion r = rotation;
        parentTransform?.children.Remove(this);
        parentTransform = value;
        value?.children.Add(this);
        position = p;
        rotation = r;
      }
    }

    public Transform root { get { return parentTransform == null ? this : parentTransform.root; } }

    public Vector3 position {
      get {
        Update();
        return worldPosition;
      }
      set {
        if (parentTransform == null) {
          localPosition = value;
        } else {
          Vector3 s = parentTransform.lossyScale;
          Vector3 q = Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
          localPosition = new Vector3(q.x / s.x, q.y / s.y, q.z / s.z);
        }
      }
    }

    public Quaternion rotation {
      get {
        Update();
        return worldRotation;
      }
      set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
    }

    public Vector3 lossyScale {
      get {
        Update();
        return worldScale;
      }
    }

    public Vector3 up { get { return rotation * Vector3.up; } }

    public int childCount { get { return children.Count; } }

    public Transform GetChild(int index) { return children[index]; }

    public void Rotate(float x, float y, float z) { localRotation = localRotation * Quaternion.Euler(x, y, z); }
  }

  // The player loop over the one global scene: the host builds the scene, calls Load once, then
  // Frame for each frame.
  public static class Scene {
    internal class Coroutine {
      public MonoBehaviour owner;
      public IEnumerator routine;
      public int frame;
    }

    internal static List<GameObject> objects = new List<GameObject>();
    internal static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
    internal static List<BoxCollider2D> colliders = new List<BoxCollider2D>();
    internal static List<Coroutine> coroutines = new List<Coroutine>();
    internal static List<GameObject> pendingDestroys = new List<GameObject>();
    public static int frame { get; private set; }
    static bool loaded;
    static Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

    // Empties the scene, so the host can build a new one.
    public static void Clear() {
      objects.Clear();
      behaviours.Clear();
      colliders.Clear();
      coroutines.Clear();
      pendingDestroys.Clear();
      frame = 0;
      loaded = false;
      Input.axes.Clear();
      Application.hasQuit = false;
    }

    internal static void Register(Component c) {
      if (c is MonoBehaviour mb) behaviours.Add(mb);
      if (c is BoxCollider2D box) colliders.Add(box);
    }

    // Sends Awake, then OnEnable, to every behaviour of the scene.
    public static void Load() {
      loaded = true;
      List<MonoBehaviour> live = Live();
      foreach (MonoBehaviour b in live) {
        b.awoken = true;
        Send(b, "Awake");
      }
      Send(live, "OnEnable");
    }

    // Awake and OnEnable for behaviours made after the scene loaded.
    internal static void Wake(GameObject go) {
      foreach (Component c in go.components) {
        if (c is MonoBehaviour mb && go.InScene && go.activeInHierarchy) Wake(mb);
      }
      foreach (Transform child in go.transform.children) Wake(child.gameObject);
    }

    internal static void Wake(MonoBehaviour b) {
      if (!loaded || b.awoken) return;
      b.awoken = true;
      Send(b, "Awake");
      Send(b, "OnEnable");
    }

    public static void Frame() {
      frame++;
      List<MonoBehaviour> live = Live();
      foreach (MonoBehaviour b in live) {
        if (b.started || !IsLive(b)) continue;
        b.started = true;
        Send(b, "Start");
      }
      // FixedUpdate runs exactly once per frame here, where Unity runs it zero or more times to
      // keep a fixed timestep.
      Send(live, "FixedUpdate");
      Send(live, "Update");
      foreach (Coroutine c in coroutines.ToArray()) {
        if (c.frame == frame) continue;
        if (!c.owner.gameObject.InScene || !c.owner.gameObject.activeInHierarchy || !c.routine.MoveNext()) coroutines.Remove(c);
      }
      Send(live, "LateUpdate");
      foreach (GameObject go in pendingDestroys.ToArray()) Object.DestroyImmediate(go);
      pendingDestroys.Clear();
      objects.RemoveAll(o => o.isDestroyed);
      behaviours.RemoveAll(b => b.gameObject.isDestroyed);
      colliders.RemoveAll(b => b.gameObject.isDestroyed);
    }

    static bool IsLive(Behaviour b) { return b.enabled && b.gameObject.InScene && b.gameObject.activeInHierarchy; }

    static List<MonoBehaviour> Live() { return behaviours.FindAll(IsLive); }

    static void Send(List<MonoBehaviour> live, string message) {
      foreach (MonoBehaviour b in live) {
        if (IsLive(b)) Send(b, message);
      }
    }

    static void Send(MonoBehaviour b, string message) {
      var key = (b.GetType(), message);
      if (!methods.TryGetValue(key, out MethodInfo m)) {
        m = methods[key] = b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
      }
      // An exception from a message ends the frame here, where Unity logs it and goes on with the
      // other behaviours.
      m?.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
  }
}
