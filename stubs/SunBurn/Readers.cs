// Stand-in for SunBurn's content readers. Payloads of the .xnb placeholders (after the reader list):
// LightingEffectReader -> LightingEffect: Vector3 diffuse colour (3 little-endian floats).
// SasEffectReader -> SasEffect: no payload.
// LightRigReader -> LightRig: int32 group count, then per group an int32 light count (lights at identity).
// SceneEnvironmentReader -> SceneEnvironment: no payload.
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SynapseGaming.LightingSystem.Core;
using SynapseGaming.LightingSystem.Effects.Forward;
using SynapseGaming.LightingSystem.Lights;

namespace SynapseGaming.LightingSystem.Effects.Forward
{
    public class LightingEffectReader : ContentTypeReader<LightingEffect>
    {
        protected override LightingEffect Read(ContentReader input, LightingEffect existingInstance)
        {
            LightingEffect effect = new LightingEffect(GraphicsDeviceOf(input));
            effect.DiffuseColor = input.ReadVector3();
            return effect;
        }

        internal static GraphicsDevice GraphicsDeviceOf(ContentReader input)
        {
            IGraphicsDeviceService service = (IGraphicsDeviceService)input.ContentManager.ServiceProvider.GetService(typeof(IGraphicsDeviceService));
            return service.GraphicsDevice;
        }
    }
}

namespace SynapseGaming.LightingSystem.Effects
{
    public class SasEffectReader : ContentTypeReader<SasEffect>
    {
        protected override SasEffect Read(ContentReader input, SasEffect existingInstance)
        {
            return new SasEffect(LightingEffectReader.GraphicsDeviceOf(input));
        }
    }
}

namespace SynapseGaming.LightingSystem.Lights
{
    public class LightRigReader : ContentTypeReader<LightRig>
    {
        protected override LightRig Read(ContentReader input, LightRig existingInstance)
        {
            LightRig rig = new LightRig();
            int groupCount = input.ReadInt32();
            for (int i = 0; i < groupCount; i++)
            {
                LightGroup group = new LightGroup();
                int lightCount = input.ReadInt32();
                for (int j = 0; j < lightCount; j++)
                {
                    group.Lights.Add(new Light());
                }
                rig.LightGroups.Add(group);
            }
            return rig;
        }
    }
}

namespace SynapseGaming.LightingSystem.Core
{
    public class SceneEnvironmentReader : ContentTypeReader<SceneEnvironment>
    {
        protected override SceneEnvironment Read(ContentReader input, SceneEnvironment existingInstance)
        {
            return new SceneEnvironment();
        }
    }
}
