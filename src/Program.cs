/*
 * Command-line tool that sets the visibility of sprite layers whose names match regex patterns,
 * then redraws the sprites it changed. Main parses arguments into a project path, a file extension
 * and an ordered list of pattern/visibility pairs held in a static field. ToggleSprites then
 * rewrites every sprite file under the project's sprites folder and records which files actually
 * changed in a second static list. Main reads that list to pick which sprites to redraw, so
 * ToggleSprites must run before the redraw loop.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GM.SpriteLayerDrawer;

namespace GM.Sprite
{
    class Program
    {
        /// <summary>
        /// Ordered pairs of regex pattern and wanted visibility. When several patterns match one
        /// layer, they are applied in list order, so the last matching pair decides the final
        /// visibility.
        /// </summary>
        private static List<KeyValuePair<string, bool>> m_nameSettingPairings = new List<KeyValuePair<string, bool>>();
        /// <summary>
        /// Full paths of sprite files in which at least one top-level layer or folder child changed visibility.
        /// </summary>
        private static List<string> m_toggledSprites = new List<string>();

        static void Main(string[] args)
        {
            ProcessArguments(args, out string project, out bool recursive, out string spriteExt);

            ToggleSprites(project, recursive, spriteExt);

            // Only sprites with a real visibility change are redrawn, although ToggleSprites
            // rewrites every sprite file it reads.
            foreach (string spritePath in m_toggledSprites)
            {
                Console.WriteLine(string.Format("Redrawing: {0}", Path.GetFileName(spritePath)));
                SpriteLayerDrawer.SpriteLayerDrawer.DrawSprite(spritePath, "");
            }

            // Keeps the console open until a key is pressed.
            Console.ReadKey();
        }
        /// <summary>
        /// Recognised switches are matched without regard to case, but their values are cut from
        /// the original argument, so their case is kept. Everything not recognised is parsed
        /// afterwards as layer settings.
        /// </summary>
        static void ProcessArguments(string[] args, out string project, out bool recursive, out string ext)
        {
            project = string.Empty;
            recursive = false;
            ext = "yy"; // sprite file extension

            List<string> unprocessedArguments = new List<string>(args);

            foreach (string arg in args)
            {
                string lowerArg = arg.ToLower();

                bool bProcessed = true;

                // If we don't have a project yet, check if this is a project
                if (project == string.Empty)
                {
                    // Only the first project switch is used; later ones fail this check and fall
                    // through to the settings list.
                    if (lowerArg.IndexOf("/p=") == 0 || lowerArg.IndexOf("/project=") == 0)
                    {
                        // Only the text between the first and second '=' is kept, so "/p=a=b"
                        // gives "a".
                        string[] split = arg.Split('=');
                        project = split[1];
                        unprocessedArguments.Remove(arg);
                        // The argument was already removed above, so this skips the bProcessed
                        // removal below.
                        continue;
                    }
                }

                // Check if this is an extension
                if (ext == "yy")
                {
                    // Once the extension differs from "yy", later /ext= switches are not taken as
                    // switches.
                    if (lowerArg.IndexOf("/ext=") == 0)
                    {
                        string[] split = arg.Split('=');
                        ext = split[1];
                        unprocessedArguments.Remove(arg);
                        continue;
                    }
                }

                // Check if this is a recurse parameter
                if (lowerArg == "/r" || lowerArg == "/recursive")
                {
                    recursive = true;
                }
                else
                {
                    bProcessed = false;
                }
                
                if (bProcessed)
                {
                    unprocessedArguments.Remove(arg);
                }
            }

            if (project == string.Empty)
            {
                // With no project switch, the current directory is used as the project path.
                project = Environment.CurrentDirectory;
            }

            foreach (string layerNameSettingPair in unprocessedArguments)
            {
                // Arguments without '=' are skipped without ending the loop, for example
                // "layer=on" gives the pattern "layer" set to visible.
                string[] split = layerNameSettingPair.Split('=');
                
                if (split.Length > 1)
                {
                    string value = split[1].ToLower();
                    bool enabled = false;
                    // "on" and "true" mean visible and "off" and "false" mean hidden. The values
                    // are lower-cased first, so "ON" also works.
                    if (value == "on" || value == "true")
                    {
                        enabled = true;
                    }
                    else if (value == "off" || value == "false")
                    {
                        enabled = false;
                    }
                    else
                    {
                        // We've hit layer names without a 
                        // settings pairing, so we're done here.
                        break;
                    }

                    // The key is a regex pattern rather than a literal name.
                    KeyValuePair<string, bool> nameSettingPair = new KeyValuePair<string, bool>(split[0], enabled);
                    m_nameSettingPairings.Add(nameSettingPair);
                }
            }
        }

        static void ToggleSprites(string project, bool recursive, string spriteExt)
        {
            // The sprites folder is looked up next to the last path segment. For example,
            // "C:\game\game.yyp" gives "C:\game\sprites".
            FileInfo projectFileInfo = new FileInfo(project);
            string spritesFolderPath = Path.Combine(projectFileInfo.DirectoryName, "sprites");

            Console.WriteLine(String.Format("Toggling sprite layers in: {0}", spritesFolderPath));

            // Enumerate all sprite directories
            string[] directories = Directory.GetDirectories(spritesFolderPath);
            foreach (string dir in directories)
            {
                // Enumerate all sprite definition files in this directory
                string[] spriteFiles = Directory.GetFiles(dir, String.Format("*.{0}", spriteExt));
                foreach (string file in spriteFiles)
                {
                    // Open and de-serialize the sprite
                    string json = File.ReadAllText(file);
                    Sprite sprite = Sprite.FromJson(json);

                    foreach (Layer layer in sprite.LayersOrdered)
                    {
                        foreach(var nameSettingPair in m_nameSettingPairings)
                        {
                            // The pattern is not anchored, so "bg" also matches "bg_far".
                            Regex regex = new Regex(nameSettingPair.Key);
                            if (regex.IsMatch(layer.Name))
                            {
                                // This layer is a match, toggle its settings
                                if (layer.Visible != nameSettingPair.Value)
                                {
                                    layer.Visible = nameSettingPair.Value;
                                    // A file is listed once, even when several of its layers
                                    // change.
                                    if (!m_toggledSprites.Contains(file))
                                    {
                                        m_toggledSprites.Add(file);
                                    }
                                }
                            }
                        }

                        // Folders can have sub-layers
                        if (layer.Layers != null)
                        {
                            // Only direct children of a folder are checked; deeper nesting is not
                            // visited.
                            foreach (Layer subLayer in layer.Layers)
                            {
                                foreach (var nameSettingPair in m_nameSettingPairings)
                                {
                                    Regex regex = new Regex(nameSettingPair.Key);
                                    if (regex.IsMatch(subLayer.Name))
                                    {
                                        // This layer is a match, toggle its settings
                                        if (subLayer.Visible != nameSettingPair.Value)
                                        {
                                            subLayer.Visible = nameSettingPair.Value;
                                            if (!m_toggledSprites.Contains(file))
                                            {
                                                m_toggledSprites.Add(file);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The sprite is written back whether or not any layer changed.
                    json = Serialize.ToJson(sprite);
                    File.WriteAllText(file, json);

                    Console.WriteLine(String.Format("Toggled layer for sprite: {0}", file));
                }
            }
        }
    }
}
