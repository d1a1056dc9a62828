namespace GM.SpriteLayerDrawer
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using GM.Sprite;
    using SixLabors.ImageSharp;
    using SixLabors.ImageSharp.PixelFormats;
    using SixLabors.ImageSharp.Processing;

    public static class SpriteLayerDrawer
    {
        /// <summary>
        /// Blend modes by a layer's "blendMode" value.
        /// </summary>
        private static readonly PixelColorBlendingMode[] m_blendModes =
        {
            PixelColorBlendingMode.Normal,
            PixelColorBlendingMode.Add,
            PixelColorBlendingMode.Subtract,
            PixelColorBlendingMode.Multiply,
        };

        /// <summary>
        /// Draws each frame of the sprite from its visible layers and saves it as "<frame id>.png"
        /// in outputFolder, or in the sprite's own folder when outputFolder is empty.
        /// </summary>
        public static void DrawSprite(string spritePath, string outputFolder)
        {
            Sprite sprite = Sprite.FromJson(File.ReadAllText(spritePath));
            string spriteFolder = Path.GetDirectoryName(spritePath);
            if (outputFolder == string.Empty)
            {
                outputFolder = spriteFolder;
            }

            foreach (Frame frame in sprite.Frames)
            {
                using (Image<Rgba32> image = new Image<Rgba32>((int)sprite.Width, (int)sprite.Height))
                {
                    DrawLayers(image, sprite.LayersOrdered, Path.Combine(spriteFolder, "layers", frame.Id), 1f);
                    image.SaveAsPng(Path.Combine(outputFolder, frame.Id + ".png"));
                }
            }
        }

        /// <summary>
        /// Draws the visible layers in the order given; a folder's children are drawn in its place,
        /// bottom first, with the folder's opacity multiplied in.
        /// </summary>
        static void DrawLayers(Image<Rgba32> image, IEnumerable<Layer> layers, string frameLayersFolder, float opacity)
        {
            foreach (Layer layer in layers.Where(l => l.Visible))
            {
                float layerOpacity = opacity * layer.Opacity / 100f;
                if (layer.Layers != null)
                {
                    DrawLayers(image, Enumerable.Reverse(layer.Layers), frameLayersFolder, layerOpacity);
                    continue;
                }

                using (Image layerImage = Image.Load(Path.Combine(frameLayersFolder, layer.Id + ".png")))
                {
                    image.Mutate(context => context.DrawImage(layerImage, m_blendModes[layer.BlendMode], layerOpacity));
                }
            }
        }
    }
}
