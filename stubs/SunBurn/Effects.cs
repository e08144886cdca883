// Stand-in for SunBurn (SynapseGaming.LightingSystem): its effects (plain MonoGame BasicEffects underneath),
// the effect batch helper and the light rig.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SynapseGaming.LightingSystem.Effects.Forward
{
    /// <summary>The model material. Drawn as a BasicEffect: the maps and skinning are kept but not used.</summary>
    public class LightingEffect : BasicEffect
    {
        public LightingEffect(GraphicsDevice device)
            : base(device)
        {
        }

        protected LightingEffect(LightingEffect cloneSource)
            : base(cloneSource)
        {
            DiffuseMapTexture = cloneSource.DiffuseMapTexture;
            NormalMapTexture = cloneSource.NormalMapTexture;
            Skinned = cloneSource.Skinned;
        }

        public Texture2D DiffuseMapTexture { get; set; }
        public Texture2D NormalMapTexture { get; set; }
        public bool Skinned { get; set; }

        public override Effect Clone()
        {
            return new LightingEffect(this);
        }
    }
}

namespace SynapseGaming.LightingSystem.Effects
{
    /// <summary>
    /// The water effect. There is no shader here: it draws as a BasicEffect in a faint blue, and its
    /// texture parameters are only kept.
    /// </summary>
    public class SasEffect : BasicEffect
    {
        public class Parameter
        {
            public Texture2D Value { get; private set; }

            public void SetValue(Texture2D value)
            {
                Value = value;
            }
        }

        public class ParameterCollection
        {
            Dictionary<string, Parameter> parameters = new Dictionary<string, Parameter>();

            public ParameterCollection()
            {
                parameters["ReflectTexture"] = new Parameter();
                parameters["RefractTexture"] = new Parameter();
                parameters["BumpTexture"] = new Parameter();
            }

            public Parameter this[string name]
            {
                get { return parameters[name]; }
            }
        }

        ParameterCollection parameters = new ParameterCollection();

        public SasEffect(GraphicsDevice device)
            : base(device)
        {
            DiffuseColor = new Vector3(0.05f, 0.1f, 0.2f);
        }

        protected SasEffect(SasEffect cloneSource)
            : base(cloneSource)
        {
        }

        public new ParameterCollection Parameters
        {
            get { return parameters; }
        }

        public override Effect Clone()
        {
            return new SasEffect(this);
        }
    }

    /// <summary>Merging like effects only saves draw state changes; this renderer has none to save.</summary>
    public class EffectBatchHelper
    {
        public void CollapseEffects(Model model)
        {
        }
    }
}

namespace SynapseGaming.LightingSystem.Lights
{
    public class LightRig
    {
        public List<LightGroup> LightGroups = new List<LightGroup>();
    }

    public class LightGroup
    {
        public List<Light> Lights = new List<Light>();
    }

    /// <summary>A light of a rig. Nothing is lit, so only its placement is kept.</summary>
    public class Light
    {
        public Matrix World = Matrix.Identity;
    }
}
