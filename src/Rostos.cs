// placeholder until the issue "Rostos: FC faces, face regions and tattoos" replaces it
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ManagerSuite;

internal static class Rostos
{
    internal static void Aplicar(Harmony harmony) => throw new NotImplementedException();
    internal static void PrepararColecoes() => throw new NotImplementedException();
    internal static Texture2D Miniatura(string id) => throw new NotImplementedException();
    internal static void CliqueRegiaoFc(string regiao, int linhaReal) => throw new NotImplementedException();
    internal static Vector3[] CabecaBase() => throw new NotImplementedException();
    internal static int TrocarPorSombras(Transform raiz, string[] nomes, Il2CppReferenceArray<Transform> ossos,
        Il2CppStructArray<Matrix4x4> bind, Dictionary<string, Matrix4x4> binds) => throw new NotImplementedException();
    internal static string EscolhaTat() => throw new NotImplementedException();
}
