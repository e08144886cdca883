// Stand-in for SunBurn (SynapseGaming.LightingSystem): scene state, preferences, lifespans, the lighting system
// manager and the splash screen. Only what the game calls.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SynapseGaming.LightingSystem.Core
{
    public enum ObjectLifeSpan
    {
        Frame,
        Scene,
        OneCall
    }

    public enum DetailPreference
    {
        High,
        Medium,
        Low,
        Off
    }

    public enum SamplingPreference
    {
        Anisotropic,
        Bilinear
    }

    public class LightingSystemPreferences
    {
        public DetailPreference EffectDetail { get; set; }
        public int MaxAnisotropy { get; set; }
        public DetailPreference PostProcessingDetail { get; set; }
        public DetailPreference ShadowDetail { get; set; }
        public float ShadowQuality { get; set; }
        public DetailPreference TextureQuality { get; set; }
        public SamplingPreference TextureSampling { get; set; }
    }

    public interface ISceneState
    {
        Matrix View { get; }
        Matrix Projection { get; }
    }

    public class SceneState : ISceneState
    {
        public Matrix View { get; private set; }
        public Matrix Projection { get; private set; }
        public Matrix ViewProjection { get; private set; }
        public Matrix ViewToWorld { get; private set; }

        public void BeginFrameRendering(Matrix view, Matrix projection, GameTime gameTime, SceneEnvironment environment)
        {
            View = view;
            Projection = projection;
            ViewProjection = view * projection;
            ViewToWorld = Matrix.Invert(view);
        }

        public void EndFrameRendering()
        {
        }
    }

    public class SceneEnvironment : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class LightingSystemManager
    {
        public LightingSystemManager(IServiceProvider services)
        {
        }

        public void Unload()
        {
        }
    }

    /// <summary>Shows no splash: DisplayComplete turns true when the game draws its first frame.</summary>
    public class SplashScreenGameComponent : DrawableGameComponent
    {
        public SplashScreenGameComponent(Game game, GraphicsDeviceManager graphics)
            : base(game)
        {
        }

        public static bool DisplayComplete { get; private set; }

        public override void Draw(GameTime gameTime)
        {
            DisplayComplete = true;
        }
    }

    public static class LightingSystemStatistics
    {
        public static LightingSystemStatisticsInfo GetStatisticsInfo()
        {
            return new LightingSystemStatisticsInfo();
        }
    }

    /// <summary>The renderer keeps no statistics, so there is nothing to show.</summary>
    public class LightingSystemStatisticsInfo
    {
        public enum RenderCategories
        {
            Memory
        }

        public void Render(GraphicsDevice device, RenderCategories categories, Vector2 position, Vector2 scale, Color color, GameTime gameTime)
        {
        }
    }
}

// Namespaces the game imports but takes nothing from: a type in each makes them exist.
namespace SynapseGaming.LightingSystem.Models { internal class NamespaceMarker { } }
namespace SynapseGaming.LightingSystem.Editor { internal class NamespaceMarker { } }
namespace SynapseGaming.LightingSystem.Interfaces { internal class NamespaceMarker { } }
