/*
 * Collects objects into a fixed-size array and draws each one separately through the render
 * manager; callers Add objects, Draw them in insertion order, then Clear before refilling.
 */
using SynapseGaming.LightingSystem.Rendering.Forward;
using Microsoft.Xna.Framework;

namespace BlockSlider.Blocks
{
    public class NonInstancedRenderer
    {
        private GObject[] renderList;
        private int renderCount;

        public NonInstancedRenderer(int size)
        {
            renderList = new GObject[size];
            renderCount = 0;
        }

        public void Add(GObject gob)
        {
            renderList[renderCount] = gob;
            renderCount++;
        }

        public void Draw(RenderManager renderManager, GameTime gameTime)
        {
            for (int i = 0; i < renderCount; i++)
            {
                renderList[i].Draw(renderManager, gameTime);
            }
        }

        public void Clear()
        {
            // Only the count resets; stored references stay until later Add calls overwrite them.
            renderCount = 0;
        }
    }
}
