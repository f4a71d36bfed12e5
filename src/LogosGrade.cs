// placeholder until the issue "Logos: choices, grid, edit panel and placement" replaces it
using System;
using UnityEngine;

namespace ManagerSuite;

internal static class LogosGrade
{
    internal static string[] Botoes => throw new NotImplementedException();
    internal static void PrepararColecoes() => throw new NotImplementedException();
    internal static void Enfeitar(SI.UI.Image imagem, string id) => throw new NotImplementedException();
    internal static Texture2D Miniatura(string id) => throw new NotImplementedException();
    internal static int Logo(string chave) => throw new NotImplementedException();
    internal static int LinhaEscolhida(string chave) => throw new NotImplementedException();
    internal static void Clique(string chave, int linha) => throw new NotImplementedException();
    internal static bool Vazia(string imagem) => throw new NotImplementedException();
    internal static string BotaoDaImagem(string imagem) => throw new NotImplementedException();
    internal static Logos.Escolhas Copia(Logos.Escolhas e) => throw new NotImplementedException();
}
