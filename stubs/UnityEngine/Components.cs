// Stand-in for the Unity engine modules (physics, rendering, animation, audio, UI), which
// are not rebuilt here: each type holds its values and does the plain thing its name says.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force,
        Acceleration,
        Impulse,
        VelocityChange
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        Continuous,
        ContinuousDynamic,
        ContinuousSpeculative
    }

    public class Rigidbody : Component
    {
        private CollisionDetectionMode _collisionDetectionMode;

        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        /// <summary>How many times the mode was written (the engine re-validates the body on each write).</summary>
        public int collisionDetectionModeWrites { get; private set; }

        public CollisionDetectionMode collisionDetectionMode
        {
            get => _collisionDetectionMode;
            set
            {
                _collisionDetectionMode = value;
                collisionDetectionModeWrites++;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            // The velocity changes at once and with no time step, so Force acts like Impulse and
            // Acceleration acts like VelocityChange. Unity applies forces during the physics step
            // and scales Force and Acceleration by the fixed delta time.
            linearVelocity += mode == ForceMode.Force || mode == ForceMode.Impulse ? force / mass : force;
        }
    }

    public class Collider : Component
    {
    }

    public class CapsuleCollider : Collider
    {
    }

    public class FixedJoint : Component
    {
    }

    public struct ContactPoint
    {
        public ContactPoint(Vector3 point, Vector3 normal)
        {
            this.point = point;
            this.normal = normal;
        }

        public Vector3 point { get; }
        public Vector3 normal { get; }
    }

    /// <summary>One collision report: the other collider, its body and the contact points.</summary>
    public class Collision
    {
        private readonly ContactPoint[] _contacts;

        public Collision(Collider collider, Rigidbody rigidbody, params ContactPoint[] contacts)
        {
            this.collider = collider;
            this.rigidbody = rigidbody;
            _contacts = contacts;
        }

        public Collider collider { get; }
        public Rigidbody rigidbody { get; }
        public GameObject gameObject => collider.gameObject;
        public int contactCount => _contacts.Length;

        /// <summary>Counts reads of contacts: like the engine, each read allocates a new array.</summary>
        public int contactsReads { get; private set; }

        public ContactPoint[] contacts
        {
            get
            {
                contactsReads++;
                return (ContactPoint[])_contacts.Clone();
            }
        }

        public ContactPoint GetContact(int index) => _contacts[index];
    }

    public class Material : Object
    {
        private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();

        public Material(string name)
        {
            this.name = name;
        }

        public int GetInt(int nameID) => _ints.TryGetValue(nameID, out int value) ? value : 0;
        public void SetInt(int nameID, int value) => _ints[nameID] = value;
        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture value) ? value : null;
        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// This returns the shared material itself. Unity's material property makes and assigns a
        /// per-renderer copy the first time it is read.
        /// </summary>
        public Material material => sharedMaterial;
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
    }

    public class Texture3D : Texture
    {
        private readonly Color[] _pixels;

        public Texture3D(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            _pixels = new Color[width * height * depth];
        }

        public int width { get; }
        public int height { get; }
        public int depth { get; }

        public Color GetPixel(int x, int y, int z) => _pixels[Index(x, y, z)];
        public void SetPixel(int x, int y, int z, Color color) => _pixels[Index(x, y, z)] = color;

        private int Index(int x, int y, int z) =>
            (Mathf.Clamp(z, 0, depth - 1) * height + Mathf.Clamp(y, 0, height - 1)) * width + Mathf.Clamp(x, 0, width - 1);
    }

    public class Sprite : Object
    {
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        /// <summary>The point relative to the camera (a plain stand-in for the projection).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position) => position - transform.position;
    }

    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        public float time { get; }
        public float value { get; }
    }

    /// <summary>A curve through its keys, linear between them and flat outside.</summary>
    public class AnimationCurve
    {
        private readonly Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            _keys = keys;
        }

        /// <summary>
        /// Interpolates linearly between keys. Unity's curve uses the keys' tangents, so values
        /// between keys can differ.
        /// </summary>
        public float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Length; i++)
            {
                if (time <= _keys[i].time)
                {
                    Keyframe a = _keys[i - 1], b = _keys[i];
                    return Mathf.Lerp(a.value, b.value, (time - a.time) / (b.time - a.time));
                }
            }
            return _keys[_keys.Length - 1].value;
        }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();

        public UnityEngine.Playables.PlayableGraph playableGraph { get; set; } = new UnityEngine.Playables.PlayableGraph(true);

        /// <summary>
        /// The id depends on the order in which names are first seen in this run. Unity's
        /// StringToHash is a fixed hash of the name.
        /// </summary>
        public static int StringToHash(string name) => Shader.PropertyToID("animator:" + name);

        public void SetBool(int id, bool value) => _bools[id] = value;
        public bool GetBool(int id) => _bools.TryGetValue(id, out bool value) && value;
        public void SetFloat(int id, float value) => _floats[id] = value;
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        DSPClock,
        GameTime,
        UnscaledGameTime,
        Manual
    }

    /// <summary>An animation graph handle; it records the time it was evaluated for.</summary>
    public struct PlayableGraph
    {
        private readonly Graph _graph;

        public PlayableGraph(bool valid)
        {
            _graph = valid ? new Graph() : null;
        }

        public float evaluatedTime => _graph?.EvaluatedTime ?? 0f;

        public bool IsValid() => _graph != null;

        /// <summary>
        /// Empty: the mode is ignored, whereas Unity sets the graph's time update mode.
        /// </summary>
        public void SetTimeUpdateMode(DirectorUpdateMode value)
        {
        }

        public void Evaluate(float deltaTime)
        {
            if (_graph == null) throw new InvalidOperationException("The PlayableGraph is invalid.");
            _graph.EvaluatedTime += deltaTime;
        }

        private sealed class Graph
        {
            internal float EvaluatedTime;
        }
    }
}

namespace UnityEngine.Animations.Rigging
{
    public class RigBuilder : MonoBehaviour
    {
        public float evaluatedTime { get; private set; }

        /// <summary>
        /// Empty in this stub, where Animation Rigging syncs the rig layers.
        /// </summary>
        public void SyncLayers()
        {
        }
        public void Evaluate(float deltaTime) => evaluatedTime += deltaTime;
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    // The plug-in imports this namespace; the stand-in holds one plain type of it.
    public enum ShadowCastingMode
    {
        /// <summary>
        /// The stub holds only Off and On. Unity's enum also has TwoSided and ShadowsOnly.
        /// </summary>
        Off,
        On
    }
}
