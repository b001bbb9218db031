// Stand-in for Jotunn: the mod's id, the compatibility attribute, console commands (handed to
// the game's console) and the renderer. The renderer is a plain stand-in: it returns a sprite of
// the requested size with a figure in the model's material colour on a transparent ground.
using System;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    /// <summary>Configuration types of Jotunn; none is used here.</summary>
    public sealed class ItemConfig { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public virtual string Help => "";
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    public sealed class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        /// <summary>The game's console runs the command when its name is typed.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd) => global::Console.AddCommand(cmd.Name, cmd.Help, cmd.Run);
    }

    public sealed class RenderManager
    {
        private static readonly int SkinColor = Shader.PropertyToID("_SkinColor");
        public static RenderManager Instance { get; } = new RenderManager();

        public sealed class RenderRequest
        {
            public GameObject Target { get; }
            public Quaternion Rotation;
            public int Width = 128;
            public int Height = 128;
            public float ParticleSimulationTime;
            public RenderRequest(GameObject target) => Target = target;
        }

        public Sprite Render(RenderRequest request)
        {
            int w = request.Width, h = request.Height;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Renderer body = request.Target.GetComponentsInChildren<Renderer>(false).FirstOrDefault(r => r.enabled && r.sharedMaterials.Length > 0);
            Material m = body?.sharedMaterials[0];
            if (m == null) return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
            Color32 c = m.HasProperty(SkinColor) ? m.GetColor(SkinColor) : m.color;
            c.a = 255;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // In fractions of the image, from the bottom left: a head above a body.
                    float fx = (x + 0.5f) / w - 0.5f, fy = (y + 0.5f) / h;
                    float dy = (fy - 0.82f) * h / w;
                    bool head = fx * fx + dy * dy < 0.012f;
                    bool trunk = Math.Abs(fx) < 0.2f - Math.Abs(fy - 0.5f) * 0.1f && fy > 0.05f && fy < 0.7f;
                    if (head || trunk) pixels[y * w + x] = c;
                }
            tex.SetPixels32(pixels);
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
        }
    }
}
