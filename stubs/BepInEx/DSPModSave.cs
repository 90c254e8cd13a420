// Small working replacement for DSPModSave (crecheng.DSPModSave): keeps each loaded plug-in's data in a
// file beside the game's save.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;

namespace crecheng.DSPModSave
{
    public interface IModCanSave
    {
        void Export(BinaryWriter w);
        void Import(BinaryReader r);
        void IntoOtherSave();
    }

    public static class ModSave
    {
        static string FileOf(string savePath, BaseUnityPlugin plugin) => savePath + "." + plugin.Info.GUID + ".moddsv";

        /// <summary>After the game saved to savePath: each plug-in that can save writes its file.</summary>
        public static void Save(string savePath)
        {
            foreach (BaseUnityPlugin p in Chainloader.Plugins)
                if (p is IModCanSave m)
                    using (var w = new BinaryWriter(File.Create(FileOf(savePath, p))))
                        m.Export(w);
        }

        /// <summary>After the game loaded savePath: Import with the plug-in's file, or IntoOtherSave without one.</summary>
        public static void Load(string savePath)
        {
            foreach (BaseUnityPlugin p in Chainloader.Plugins)
            {
                if (!(p is IModCanSave m)) continue;
                string file = FileOf(savePath, p);
                if (!File.Exists(file)) { m.IntoOtherSave(); continue; }
                using (var r = new BinaryReader(File.OpenRead(file)))
                    m.Import(r);
            }
        }
    }
}
