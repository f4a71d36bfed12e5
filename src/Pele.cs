// placeholder until the issue "Pele: skin tones, tattoo painting and mip chains" replaces it
using System;
using System.Text;
using UnityEngine;

namespace ManagerSuite;

internal static class Pele
{
    internal static bool Guardada(Texture2D t) => throw new NotImplementedException();
    internal static Texture2D PintarAtlas(Texture2D atlas, string tatuagem, bool cabecaFc, StringBuilder log) => throw new NotImplementedException();
    internal static float[] AlvoTom(int tom) => throw new NotImplementedException();
    internal static Texture2D PintarSolta(Texture2D atlas, string tatuagem, int col, int lin, Vector3? ganho, StringBuilder log, Vector2Int? pele2, int corReducao) => throw new NotImplementedException();
    internal static byte[] ComMipmaps(byte[] rgba, int w, int h) => throw new NotImplementedException();
    internal static int Niveis(int w, int h) => throw new NotImplementedException();
    internal static int TamanhoComMipmaps(int w, int h) => throw new NotImplementedException();
    internal static IntPtr Inicio(IntPtr array) => throw new NotImplementedException();
}
