// Part of the UnityEngine stand-in: the object registry, message dispatch, coroutines, Invoke and the destroy queue.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Engine
    {
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<(float at, MonoBehaviour owner, string method)> _invokes = new List<(float, MonoBehaviour, string)>();
        static readonly List<Object> _destroyQueue = new List<Object>();
        static readonly List<(float at, Object obj)> _timedDestroys = new List<(float, Object)>();
        static readonly object FrameWait = new object();
        internal static readonly List<Action> NextFrame = new List<Action>();   // work for the next Step
        internal static int _suspend;   // > 0 while a scene is built or a hierarchy cloned: no messages yet

        // ---- registry ----
        internal static void Register(GameObject go)
        {
            go._scene = SceneManager.CreationScene;
            AddRoot(go);
            if (_suspend == 0) RefreshActive(go);
        }

        internal static void AddRoot(GameObject go)
        {
            if (!go._isAsset && go._scene != null && !go._scene.Roots.Contains(go)) go._scene.Roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go) => go._scene?.Roots.Remove(go);

        internal static IEnumerable<GameObject> Hierarchy(GameObject root)
        {
            yield return root;
            foreach (var child in root.transform._children.ToArray())
                foreach (var g in Hierarchy(child.gameObject)) yield return g;
        }

        internal static IEnumerable<Object> FindAll(Type type)
        {
            foreach (var scene in SceneManager.AllLive())
                foreach (var root in scene.Roots.ToArray())
                    foreach (var go in Hierarchy(root))
                    {
                        if (go._destroyed || !go.activeInHierarchy) continue;
                        if (type.IsInstanceOfType(go)) yield return go;
                        foreach (var c in go._components)
                            if (!c._destroyed && type.IsInstanceOfType(c)) yield return c;
                    }
        }

        // ---- messages ----
        internal static void OnComponentAdded(Component c)
        {
            if (_suspend == 0 && !c._gameObject.IsAsset && c._gameObject._activeState) Run(new List<Component> { c });
        }

        internal static void RefreshActive(GameObject go) => RefreshActive(new[] { go });

        /// <summary>Brings messages in line with activeInHierarchy: Awake/OnEnable for what became active
        /// (all of them in execution order), OnDisable for what became inactive.</summary>
        internal static void RefreshActive(IEnumerable<GameObject> roots)
        {
            if (_suspend > 0) return;
            var toRun = new List<Component>();
            foreach (var root in roots.ToArray())
            {
                if (root._destroyed || root.IsAsset) continue;
                foreach (var go in Hierarchy(root).ToArray())
                {
                    bool now = go.activeInHierarchy;
                    if (now == go._activeState) continue;
                    go._activeState = now;
                    if (now) toRun.AddRange(go._components);
                    else
                        foreach (var c in go._components.ToArray())
                        {
                            if (c is MonoBehaviour mb) StopAll(mb);
                            if (c is Behaviour b && b._enabledCalled)
                            {
                                b._enabledCalled = false;
                                if (c is MonoBehaviour) MessageTable.Call(c, "OnDisable");
                            }
                        }
                }
            }
            Run(toRun);
        }

        static void Run(List<Component> list)
        {
            var ordered = list.Where(c => !(c is Transform))
                .Select((c, i) => (c, i)).OrderBy(x => MessageTable.ExecutionOrder(x.c.GetType())).ThenBy(x => x.i).Select(x => x.c);
            foreach (var c in ordered.ToArray())
            {
                if (c._destroyed || !c._gameObject._activeState) continue;
                if (!c._awoken)
                {
                    c._awoken = true;
                    if (c is MonoBehaviour mb)
                    {
                        _behaviours.Add(mb);
                        MessageTable.Call(c, "Awake");
                    }
                }
                if (c is Behaviour b && b.enabled && !b._enabledCalled && !c._destroyed && c._gameObject._activeState)
                {
                    b._enabledCalled = true;
                    if (c is MonoBehaviour) MessageTable.Call(c, "OnEnable");
                }
            }
        }

        internal static void RefreshEnabled(Behaviour b)
        {
            if (!b._awoken || b._destroyed || !b._gameObject._activeState) return;
            if (b.enabled && !b._enabledCalled)
            {
                b._enabledCalled = true;
                if (b is MonoBehaviour) MessageTable.Call(b, "OnEnable");
            }
            else if (!b.enabled && b._enabledCalled)
            {
                b._enabledCalled = false;
                if (b is MonoBehaviour) MessageTable.Call(b, "OnDisable");
            }
        }

        static List<MonoBehaviour> Ordered() => _behaviours
            .Select((b, i) => (b, i)).OrderBy(x => MessageTable.ExecutionOrder(x.b.GetType())).ThenBy(x => x.i).Select(x => x.b).ToList();

        // ---- the frame ----
        internal static void RunStartAndUpdate()
        {
            var list = Ordered();
            foreach (var b in list)
                if (!b._started && !b._destroyed && b.isActiveAndEnabled && b._awoken)
                {
                    b._started = true;
                    MessageTable.Call(b, "Start");
                }
            Driver.RaiseBeforeUpdate();
            foreach (var b in list)
                if (b._started && !b._destroyed && b.isActiveAndEnabled) MessageTable.Call(b, "Update");
        }

        internal static void RunLateUpdate()
        {
            foreach (var b in Ordered())
                if (b._started && !b._destroyed && b.isActiveAndEnabled) MessageTable.Call(b, "LateUpdate");
        }

        internal static void RunInvokes()
        {
            foreach (var inv in _invokes.ToArray())
            {
                if (inv.at > Time.time) continue;
                _invokes.Remove(inv);
                if (inv.owner) MessageTable.Call(inv.owner, inv.method);
            }
        }

        internal static void RunNextFrameWork()
        {
            var work = NextFrame.ToArray();
            NextFrame.Clear();
            foreach (var w in work)
            {
                try { w(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void Invoke(MonoBehaviour owner, string method, float t) => _invokes.Add((Time.time + t, owner, method));

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string name)
        {
            if (routine == null) return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
                return null;
            }
            var c = new Coroutine { _owner = owner, _methodName = name, _lastStep = Time.frameCount };
            c._stack.Push(routine);
            _coroutines.Add(c);
            Advance(c);
            return c;
        }

        static void Advance(Coroutine c)
        {
            while (!c._done)
            {
                if (c._stack.Count == 0) { Finish(c); return; }
                var top = c._stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(c); return; }
                if (!moved) { c._stack.Pop(); continue; }
                var cur = top.Current;
                switch (cur)
                {
                    case IEnumerator nested: c._stack.Push(nested); continue;
                    case WaitForSeconds w: c._resumeAt = Time.time + w._seconds; c._wait = w; return;
                    case WaitForEndOfFrame e: c._wait = e; return;
                    case Coroutine other: c._wait = other; return;
                    case AsyncOperation op: c._wait = op; return;
                    // Any other yielded value, null and WaitForFixedUpdate included, resumes at
                    // the first StepCoroutines(false) pass of a later frame; Unity resumes
                    // WaitForFixedUpdate after the next physics step instead.
                    default: c._wait = FrameWait; return;
                }
            }
        }

        static void Finish(Coroutine c)
        {
            c._done = true;
            _coroutines.Remove(c);
        }

        internal static void StepCoroutines(bool endOfFrame)
        {
            foreach (var c in _coroutines.ToArray())
            {
                if (c._done) continue;
                if (!c._owner || !c._owner.gameObject.activeInHierarchy) { Finish(c); continue; }
                bool ready;
                if (endOfFrame) ready = c._wait is WaitForEndOfFrame;
                else if (c._lastStep == Time.frameCount) ready = false;
                else ready = c._wait switch
                {
                    WaitForSeconds _ => Time.time >= c._resumeAt,
                    WaitForEndOfFrame _ => false,
                    Coroutine other => other._done,
                    AsyncOperation op => op.isDone,
                    _ => true
                };
                if (!ready) continue;
                c._lastStep = Time.frameCount;
                Advance(c);
            }
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c != null) Finish(c);
        }

        internal static void StopCoroutines(MonoBehaviour owner, string name)
        {
            foreach (var c in _coroutines.ToArray())
                if (c._owner == (object)owner && c._methodName == name) Finish(c);
        }

        static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in _coroutines.ToArray())
                if (ReferenceEquals(c._owner, owner)) Finish(c);
        }

        // ---- destroy ----
        internal static void QueueDestroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null) || obj._destroyed) return;
            if (t > 0f) { _timedDestroys.Add((Time.time + t, obj)); return; }
            if (obj._destroyQueued) return;
            obj._destroyQueued = true;
            _destroyQueue.Add(obj);
        }

        internal static void ProcessDestroys()
        {
            foreach (var td in _timedDestroys.ToArray())
                if (td.at <= Time.time)
                {
                    _timedDestroys.Remove(td);
                    QueueDestroy(td.obj, 0f);
                }
            var queue = _destroyQueue.ToArray();
            _destroyQueue.Clear();
            foreach (var o in queue) DestroyNow(o);
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj._destroyed) return;
            if (obj is GameObject go)
            {
                var all = Hierarchy(go).ToList();
                foreach (var g in all)
                    foreach (var c in g._components.ToArray()) Teardown(c);
                foreach (var g in all)
                {
                    g._destroyed = true;
                    foreach (var c in g._components) c._destroyed = true;
                }
                var t = go.transform;
                if (t._parent != null) t._parent._children.Remove(t);
                else RemoveRoot(go);
            }
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not permitted.");
            else if (obj is Component c)
            {
                Teardown(c);
                c._destroyed = true;
                c._gameObject._components.Remove(c);
            }
            else obj._destroyed = true;
        }

        static void Teardown(Component c)
        {
            if (c is MonoBehaviour mb) StopAll(mb);
            if (c is Behaviour b && b._enabledCalled)
            {
                b._enabledCalled = false;
                if (c is MonoBehaviour) MessageTable.Call(c, "OnDisable");
            }
            if (c._awoken && c is MonoBehaviour m)
            {
                MessageTable.Call(m, "OnDestroy");
                _behaviours.Remove(m);
            }
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // A child object takes its whole root hierarchy into the DontDestroyOnLoad scene here;
            // Unity only logs a warning for an object that is not a root and leaves it where it
            // is.
            go = go.Root;
            RemoveRoot(go);
            go._scene = SceneManager.DontDestroyScene;
            AddRoot(go);
        }

        /// <summary>Forgets every object, scene, coroutine and timer (tests start from a clean engine).</summary>
        internal static void Reset()
        {
            // Objects of the old engine compare equal to null from now on, as after a scene unload.
            foreach (var behaviour in _behaviours) behaviour._destroyed = behaviour._gameObject._destroyed = true;
            _behaviours.Clear();
            _coroutines.Clear();
            _invokes.Clear();
            _destroyQueue.Clear();
            _timedDestroys.Clear();
            NextFrame.Clear();
            _suspend = 0;
        }
    }
}
