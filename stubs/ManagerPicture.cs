// Stand-in for FM Manager Photo, another plug-in that serves its own picture for a manager. The
// suite finds its type ManagerPicture.Fotos by reflection and reads the static Configuracoes: the
// appearance configuration of each manager id it was asked a picture for. Plain behaviour: its
// pictures are png files <plug-ins folder>/FMManagerPhoto/managers/<id>.png; Pedir records the
// request and returns that picture, or null when it has none for the id (the game then makes its own).
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using FM.Graphics.CharacterBuilder.AppearanceController;
using FM.UI;
using SI.Bindable;
using SI.Match;
using UnityEngine;

namespace ManagerPicture
{
    public static class Fotos
    {
        /// <summary>Per manager id, the appearance configuration it was asked a picture for.</summary>
        public static Dictionary<int, DynamicReference> Configuracoes = new();
        private static readonly Dictionary<int, Texture2D> carregadas = new();

        /// <summary>The folder of its pictures; the host may point it elsewhere.</summary>
        public static string Pasta { get; set; } = Path.Combine(Paths.PluginPath, "FMManagerPhoto", "managers");

        public static string Arquivo(int id) => Path.Combine(Pasta, id + ".png");
        public static bool Tem(int id) => File.Exists(Arquivo(id));

        /// <summary>A picture is asked for manager id with its appearance configuration: the request is
        /// remembered, and its own picture comes back when it has one.</summary>
        public static Texture2D Pedir(int id, DynamicReference configuracao)
        {
            if (configuracao != null) Configuracoes[id] = configuracao;
            return Foto(id);
        }

        /// <summary>Its picture for the id (decoded from the png once), or null.</summary>
        public static Texture2D Foto(int id)
        {
            if (!Tem(id)) return null;
            if (carregadas.TryGetValue(id, out var t) && t != null) return t;
            t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "ManagerPicture_" + id };
            if (!ImageConversion.LoadImage(t, File.ReadAllBytes(Arquivo(id)))) { UnityEngine.Object.Destroy(t); return null; }
            carregadas[id] = t;
            return t;
        }

        public static void Esquecer() { Configuracoes.Clear(); carregadas.Clear(); }
    }
}
