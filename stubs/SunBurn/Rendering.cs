// Stand-in for SunBurn (SynapseGaming.LightingSystem): the forward renderer, its render-target and model-draw
// helpers. Draws what is submitted with each object's own effect, world matrix and the scene's view and
// projection: no lights, shadows or post-processing.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SynapseGaming.LightingSystem.Core;
using SynapseGaming.LightingSystem.Lights;

namespace SynapseGaming.LightingSystem.Rendering.Forward
{
    public class RenderManager
    {
        class RenderableObject
        {
            public ModelMeshPart Part;
            public Effect Effect;
            public Matrix World;
            public ObjectLifeSpan LifeSpan;
        }

        List<RenderableObject> objects = new List<RenderableObject>();
        ISceneState sceneState;

        public RenderManager(GraphicsDeviceManager graphics)
        {
            GraphicsDeviceManager = graphics;
            ShadowManager = new ShadowManager();
            LightManager = new LightManager();
        }

        public GraphicsDeviceManager GraphicsDeviceManager { get; private set; }
        public ShadowManager ShadowManager { get; private set; }
        public LightManager LightManager { get; private set; }

        /// <summary>Nothing here depends on the preferences: no shadows, no post-processing.</summary>
        public void ApplyPreferences(LightingSystemPreferences preferences)
        {
        }

        public void Clear()
        {
            objects.Clear();
        }

        public void Unload()
        {
            objects.Clear();
        }

        public void SubmitRenderableObject(Model model, Matrix world, bool castShadows, ObjectLifeSpan lifeSpan)
        {
            foreach (ModelMesh mesh in model.Meshes)
            {
                SubmitRenderableObject(model, mesh, world, castShadows, lifeSpan);
            }
        }

        public void SubmitRenderableObject(Model model, ModelMesh mesh, Matrix world, bool castShadows, ObjectLifeSpan lifeSpan)
        {
            SubmitRenderableObject(model, mesh, AbsoluteTransform(mesh), world, castShadows, lifeSpan);
        }

        public void SubmitRenderableObject(Model model, ModelMesh mesh, Matrix meshToObject, Matrix world, bool castShadows, ObjectLifeSpan lifeSpan)
        {
            foreach (ModelMeshPart part in mesh.MeshParts)
            {
                Add(part, part.Effect, meshToObject * world, lifeSpan);
            }
        }

        public void SubmitRenderableObject(Model model, ModelMesh mesh, ModelMeshPart part, Effect effect, Matrix world, bool castShadows, ObjectLifeSpan lifeSpan)
        {
            Add(part, effect, AbsoluteTransform(mesh) * world, lifeSpan);
        }

        /// <summary>Starts a frame on the bound target, cleared to a plain background (the game clears only depth).</summary>
        public void BeginFrameRendering(ISceneState sceneState)
        {
            this.sceneState = sceneState;
            GraphicsDeviceManager.GraphicsDevice.Clear(Color.CornflowerBlue);
        }

        public void Render()
        {
            GraphicsDevice device = GraphicsDeviceManager.GraphicsDevice;
            device.DepthStencilState = DepthStencilState.Default;
            device.BlendState = BlendState.Opaque;
            device.RasterizerState = RasterizerState.CullCounterClockwise;
            device.SamplerStates[0] = SamplerState.LinearWrap;

            foreach (RenderableObject o in objects)
            {
                IEffectMatrices matrices = o.Effect as IEffectMatrices;
                if (matrices != null)
                {
                    matrices.World = o.World;
                    matrices.View = sceneState.View;
                    matrices.Projection = sceneState.Projection;
                }

                foreach (EffectPass pass in o.Effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    ModelRenderHelper.Render(device, o.Part);
                }
            }

            objects.RemoveAll(o => o.LifeSpan == ObjectLifeSpan.OneCall);
        }

        public void EndFrameRendering()
        {
            objects.RemoveAll(o => o.LifeSpan == ObjectLifeSpan.Frame);
        }

        void Add(ModelMeshPart part, Effect effect, Matrix world, ObjectLifeSpan lifeSpan)
        {
            RenderableObject o = new RenderableObject();
            o.Part = part;
            o.Effect = effect;
            o.World = world;
            o.LifeSpan = lifeSpan;
            objects.Add(o);
        }

        /// <summary>The mesh's bone transform relative to the model, as Model.CopyAbsoluteBoneTransformsTo gives it.</summary>
        static Matrix AbsoluteTransform(ModelMesh mesh)
        {
            Matrix transform = Matrix.Identity;
            for (ModelBone bone = mesh.ParentBone; bone != null; bone = bone.Parent)
            {
                transform *= bone.Transform;
            }
            return transform;
        }
    }

    public class ShadowManager
    {
        public float[] ShadowLODRangeHints = new float[3];
    }

    public class LightManager
    {
        List<LightRig> rigs = new List<LightRig>();

        public void Clear()
        {
            rigs.Clear();
        }

        public void SubmitLightRig(LightRig rig, ObjectLifeSpan lifeSpan)
        {
            rigs.Add(rig);
        }
    }
}

namespace SynapseGaming.LightingSystem.Rendering
{
    /// <summary>A render target the scene is drawn into, e.g. for the water's reflection and refraction.</summary>
    public class RenderTargetHelper
    {
        public enum TargetType
        {
            Reflection,
            Refraction
        }

        GraphicsDeviceManager graphics;
        RenderTarget2D target;

        public RenderTargetHelper(GraphicsDeviceManager graphics, TargetType targetType, int width, int height, int mipLevels,
            SurfaceFormat format, int multiSampleCount, int multiSampleQuality, RenderTargetUsage usage)
        {
            this.graphics = graphics;
            target = new RenderTarget2D(graphics.GraphicsDevice, width, height, mipLevels > 1, format, DepthFormat.Depth24,
                multiSampleCount, usage);
        }

        public LightingSystemPreferences Preferences { get; private set; }
        public ISceneState SceneState { get; private set; }

        public void ApplyPreferences(LightingSystemPreferences preferences)
        {
            Preferences = preferences;
        }

        public void BeginFrameRendering(ISceneState sceneState)
        {
            SceneState = sceneState;
            graphics.GraphicsDevice.SetRenderTarget(target);
            graphics.GraphicsDevice.Clear(Color.Black);
        }

        /// <summary>The scene is drawn as seen, not mirrored in the plane.</summary>
        public void BeginFrameRendering(ISceneState sceneState, Plane plane)
        {
            BeginFrameRendering(sceneState);
        }

        public void EndFrameRendering()
        {
            graphics.GraphicsDevice.SetRenderTarget(null);
        }

        public Texture2D GetTexture()
        {
            return target;
        }
    }

    public static class ModelRenderHelper
    {
        /// <summary>Draws the mesh's parts with whatever effect pass the caller has applied.</summary>
        public static void Render(GraphicsDevice device, ModelMesh mesh)
        {
            foreach (ModelMeshPart part in mesh.MeshParts)
            {
                Render(device, part);
            }
        }

        internal static void Render(GraphicsDevice device, ModelMeshPart part)
        {
            if (part.PrimitiveCount == 0)
            {
                return;
            }
            device.SetVertexBuffer(part.VertexBuffer);
            device.Indices = part.IndexBuffer;
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, part.VertexOffset, part.StartIndex, part.PrimitiveCount);
        }
    }
}
