// Stand-in for the engine's built-in components (UnityEngine: Camera, AudioSource, AudioClip,
// AudioListener, renderers, Material, Sprite, Animator, ParticleSystem). Art and sound are blank
// placeholders: they keep their values and do nothing else; clip lengths are 0.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float orthographicSize = 5;
        public Color backgroundColor = Color.black;
        /// <summary>
        /// This is always the screen's width over its height here, while Unity's Camera.aspect can
        /// also be set.
        /// </summary>
        public float aspect { get { return (float) Screen.width / Screen.height; } }

        public static Camera[] allCameras
        {
            get
            {
                List<Camera> cameras = new List<Camera>();
                foreach (GameObject root in Scene.roots.ToArray()) { cameras.AddRange(root.GetComponentsInChildren<Camera>()); }
                return cameras.FindAll(c => c.enabled).ToArray();
            }
        }

        /// <summary>A plain orthographic projection from the camera's transform.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float rotationX = transform.eulerAngles.x * Mathf.Deg2Rad;
            // Looking down at the board: the local z axis leans by the camera's pitch.
            float up = local.y * Mathf.Cos(rotationX) + local.z * Mathf.Sin(rotationX);
            float depth = local.z * Mathf.Cos(rotationX) - local.y * Mathf.Sin(rotationX);
            return new Vector3(0.5f + local.x / (2 * orthographicSize * aspect), 0.5f + up / (2 * orthographicSize), depth);
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume = 1;
    }

    public class AudioClip : Object
    {
        public float length { get { return 0; } }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1;
        public bool loop;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Play only sets isPlaying, which stays true until Stop; in Unity, a source that doesn't
        /// loop stops playing by itself when its clip ends.
        /// </summary>
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }

    public class Material : Object
    {
        public Color color = Color.white;
        public int renderQueue = 2000;
        public Vector2 mainTextureOffset;

        public Material() { }
        public Material(Material source) { color = source.color; renderQueue = source.renderQueue; mainTextureOffset = source.mainTextureOffset; name = source.name; }
    }

    public class Sprite : Object { }

    public class Renderer : Component
    {
        [System.NonSerialized] private Material ownMaterial;
        public Material sharedMaterial = new Material();
        public bool enabled = true;

        /// <summary>Like the engine, the first read makes this renderer's own copy.</summary>
        public Material material
        {
            get
            {
                if (ownMaterial == null) { ownMaterial = new Material(sharedMaterial); }
                return ownMaterial;
            }
            set { ownMaterial = value; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        /// <summary>
        /// Does nothing here, while Unity writes the renderer's current skinned shape into the
        /// given mesh.
        /// </summary>
        public void BakeMesh(Mesh mesh) { }
    }

    public class Mesh : Object { }

    public class AnimationClip : Object
    {
        public float length { get { return 0; } }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public class LineRenderer : Renderer
    {
        public int positionCount;
        public bool loop;
        public Vector3[] positions = new Vector3[0];
        public float startWidth;
        public float endWidth;

        public void SetPositions(Vector3[] newPositions) { positions = (Vector3[]) newPositions.Clone(); positionCount = positions.Length; }
    }

    public class Animator : Behaviour
    {
        public Dictionary<string, object> parameters = new Dictionary<string, object>();
        public RuntimeAnimatorController runtimeAnimatorController = new RuntimeAnimatorController();

        public void SetTrigger(string name) { parameters[name] = true; }
        public void SetBool(string name, bool value) { parameters[name] = value; }
        public void SetInteger(string name, int value) { parameters[name] = value; }
        public void SetFloat(string name, float value) { parameters[name] = value; }
    }

    public class ParticleSystem : Component
    {
        public MainModule main = new MainModule();
        public ShapeModule shape = new ShapeModule();
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }

        public class MainModule
        {
            public float duration;
            public MinMaxCurve startLifetime;
        }

        public struct ShapeModule
        {
            public Mesh mesh;
        }

        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

    }
}
