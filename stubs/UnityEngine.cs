/*
 * Plain stand-in for the Unity engine: vector and rotation math, transforms with a parent chain,
 * components found under a transform, axis-aligned box colliders that rays really hit, and the
 * real-time clock that the host advances.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public float sqrMagnitude => Dot(this, this);

        public void Normalize() => this = this * (1f / (float)Math.Sqrt(sqrMagnitude));

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) => vector - planeNormal * (Dot(vector, planeNormal) / planeNormal.sqrMagnitude);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        /// <summary>Rotates the vector: v + 2w(q x v) + 2 q x (q x v), with q the vector part.</summary>
        public static Vector3 operator *(Quaternion r, Vector3 v)
        {
            Vector3 q = new Vector3(r.x, r.y, r.z);
            Vector3 t = Vector3.Cross(q, v) * 2f;
            return v + t * r.w + Vector3.Cross(q, t);
        }

        /// <summary>The rotation whose forward axis is the given direction, with its up axis toward up.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward;
            f.Normalize();
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-12f) r = new Vector3(1, 0, 0);
            r.Normalize();
            Vector3 u = Vector3.Cross(f, r);

            // The axes r, u, f are the columns of the rotation matrix, turned into a quaternion.
            float trace = r.x + u.y + f.z;
            if (trace > 0)
            {
                float s = (float)Math.Sqrt(trace + 1) * 2;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = (float)Math.Sqrt(1 + r.x - u.y - f.z) * 2;
                return new Quaternion(s / 4, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = (float)Math.Sqrt(1 + u.y - r.x - f.z) * 2;
                return new Quaternion((u.x + r.y) / s, s / 4, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = (float)Math.Sqrt(1 + f.z - r.x - u.y) * 2;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, t / 4, (r.y - u.x) / t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color magenta => new Color(1, 0, 1, 1);
        public static Color green => new Color(0, 1, 0, 1);
        public static Color cyan => new Color(0, 1, 1, 1);
        public static Color red => new Color(1, 0, 0, 1);
        public static Color white => new Color(1, 1, 1, 1);
    }

    public class Transform
    {
        public readonly Transform parent;
        public readonly List<Transform> children = new List<Transform>();
        public readonly List<Component> components = new List<Component>();
        public Vector3 forward = Vector3.forward;
        private Vector3 _position;

        public Transform(Transform parent, Vector3 position)
        {
            this.parent = parent;
            parent?.children.Add(this);
            _position = position;
        }

        /// <summary>Moving a transform moves everything under it by the same offset.</summary>
        public Vector3 position
        {
            get => _position;
            set
            {
                Vector3 offset = value - _position;
                _position = value;
                foreach (Transform child in children)
                    child.position += offset;
            }
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }

        /// <summary>Attaches the component to this transform.</summary>
        public T Add<T>(T component) where T : Component
        {
            component.transform = this;
            components.Add(component);
            return component;
        }
    }

    public class Component
    {
        public Transform transform;

        /// <summary>The first T on this transform or anywhere under it.</summary>
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => Find<T>(transform);

        private static T Find<T>(Transform t) where T : class
        {
            foreach (Component c in t.components)
                if (c is T found) return found;
            foreach (Transform child in t.children)
            {
                T found = Find<T>(child);
                if (found != null) return found;
            }
            return null;
        }
    }

    /// <summary>An axis-aligned box centred on its transform's position.</summary>
    public class Collider : Component
    {
        public Vector3 size;
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            direction.Normalize();
            this.direction = direction;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public static class Physics
    {
        /// <summary>Every collider in the scene; the host adds and clears them.</summary>
        public static readonly List<Collider> colliders = new List<Collider>();

        /// <summary>
        /// Each collider the ray enters within maxDistance, in no set order; a ray that starts
        /// inside a box does not hit it. Layers and triggers play no part here.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in colliders)
            {
                Vector3 min = c.transform.position - c.size * 0.5f;
                Vector3 max = c.transform.position + c.size * 0.5f;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                bool missed = false;
                for (int axis = 0; axis < 3 && !missed; axis++)
                {
                    float o = Axis(ray.origin, axis), d = Axis(ray.direction, axis);
                    float lo = Axis(min, axis), hi = Axis(max, axis);
                    if (d == 0)
                    {
                        missed = o < lo || o > hi;
                        continue;
                    }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (missed || enter < 0 || enter > exit || enter > maxDistance) continue;
                hits.Add(new RaycastHit { point = ray.origin + ray.direction * enter, distance = enter, collider = c });
            }
            return hits.ToArray();
        }

        private static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    }

    public static class Time
    {
        /// <summary>Seconds of real time since start; the host advances it each frame.</summary>
        public static float unscaledTime { get; set; }
    }

    public class WaitForSecondsRealtime
    {
        /// <summary>The real time until which the coroutine that yields this waits.</summary>
        public readonly float End;

        public WaitForSecondsRealtime(float time)
        {
            End = Time.unscaledTime + time;
        }
    }
}
