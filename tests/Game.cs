using System;
using System.IO;
using QuariRo;
using Verse;

namespace QuariRo.Tests
{
    /// <summary>Loads the mod folder at the repo root once, as the game does at startup.</summary>
    internal static class Game
    {
        private static readonly Lazy<bool> loaded = new Lazy<bool>(() =>
        {
            string folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "QuariRo.sln"))) folder = Path.GetDirectoryName(folder);
            ModLoader.LoadMod(folder, typeof(HarmonyPatches).Assembly);
            return true;
        });

        public static void Load() => _ = loaded.Value;
    }
}
