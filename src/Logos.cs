// placeholder until the issue "Logos: choices, grid, edit panel and placement" replaces it
using System;
using System.Text;
using UnityEngine;

namespace ManagerSuite;

internal static class Logos
{
    internal class Escolhas
    {
        public float[] Tamanho, Altura, Lado;
        public string[] Cor;
        internal static Escolhas Padrao(bool calca) => throw new NotImplementedException();
    }

    internal static bool Calca { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    internal static string[] Nomes => throw new NotImplementedException();
    internal static Escolhas Atuais() => throw new NotImplementedException();
    internal static void Gravar(Escolhas e) => throw new NotImplementedException();
    internal static Func<string, Vector3?> Ossos(Transform raiz) => throw new NotImplementedException();
    internal static void Aplicar(Mesh malha, Material mat, Vector3[] v, Vector3[] n, Func<string, Vector3?> ossos, Pacote pac, bool calca, StringBuilder log) => throw new NotImplementedException();
}
