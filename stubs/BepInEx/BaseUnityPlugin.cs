// Stand-in for BepInEx (plug-in base class, plug-in attributes, PluginInfo, Paths): only the members the plug-in uses.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Folders BepInEx works in; the host sets them before it creates a plug-in.</summary>
    public static class Paths
    {
        /// <summary>
        /// These default to folders under the current directory in this stub; in BepInEx they are
        /// derived from the BepInEx root folder of the game.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

        public static string PluginPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = ParseVersion(Version);
        }

        public string GUID { get; protected set; }

        public string Name { get; protected set; }

        /// <summary>Null when the version text is not a version.</summary>
        public Version Version { get; protected set; }

        private static Version ParseVersion(string text)
        {
            return Version.TryParse(text, out Version parsed) ? parsed : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>
        /// This stub discards both arguments, unlike BepInEx, where the attribute keeps the
        /// dependency GUID and flags as properties.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    /// <summary>What BepInEx knows of a loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        public string Location { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            object[] attributes = GetType().GetCustomAttributes(typeof(BepInPlugin), true);
            if (attributes.Length == 0)
            {
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName
                    + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            }

            BepInPlugin metadata = (BepInPlugin)attributes[0];
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}
