// placeholder until the issue "Acessorios: hats, glasses and other accessories" replaces it
using System;
using System.Collections.Generic;
using System.Text;
using FM.Graphics.CharacterBuilder.AppearanceController;
using FM.Graphics.CharacterBuilder.AssetRegistry;
using HarmonyLib;
using UnityEngine;

namespace ManagerSuite;

internal static class Acessorios
{
    internal struct Campo { }

    internal static void Aplicar(Harmony harmony) => throw new NotImplementedException();
    internal static void PrepararRegistro(OutfitsRegistry registro) => throw new NotImplementedException();
    internal static void PrepararColecoes() => throw new NotImplementedException();
    internal static Texture2D Miniatura(string id) => throw new NotImplementedException();
    internal static string ArquivoChapeu(AppearanceController ac) => throw new NotImplementedException();
    internal static Campo? CampoChapeu(AppearanceController ac) => throw new NotImplementedException();
    internal static void AplicarCampo(Vector3[] v, Vector3[] antes, Vector3[] depois, float[] encDesl, Campo campo) => throw new NotImplementedException();
    internal static string CabeloCurtoChapeu(AppearanceController ac) => throw new NotImplementedException();
    internal static (Vector3[] verts, int[] tri, Vector3 c)? ChapeuMontado(AppearanceController ac) => throw new NotImplementedException();
    internal static string CabeloDoChapeu(AppearanceController ac) => throw new NotImplementedException();
    internal static List<Renderer> CabecaMyHead(Transform raiz) => throw new NotImplementedException();
    internal static string ForaDaRoupa(Vector3[] v, int[] tri, Transform torso, float distancia, List<Renderer> cabeca) => throw new NotImplementedException();
    internal static (Vector3[], int[]) LerMalha(Mesh m, StringBuilder log) => throw new NotImplementedException();
}
