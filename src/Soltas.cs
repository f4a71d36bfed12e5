// placeholder until the issue "Soltas: loose tops, bottoms and shoes" replaces it
using System;
using FM.Graphics.CharacterBuilder.AppearanceController;
using FM.Graphics.CharacterBuilder.AssetRegistry;
using UnityEngine;

namespace ManagerSuite;

internal static class Soltas
{
    internal static void PrepararRegistro(OutfitsRegistry registro) => throw new NotImplementedException();
    internal static void PrepararColecoes() => throw new NotImplementedException();
    internal static Texture2D Miniatura(string id) => throw new NotImplementedException();
    internal static string ArquivoTop(AppearanceController ac) => throw new NotImplementedException();
    internal static string ArquivoCalca(AppearanceController ac) => throw new NotImplementedException();
    internal static string ArquivoSapato(AppearanceController ac) => throw new NotImplementedException();
}
