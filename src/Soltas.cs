/*
 * Loose tops, bottoms and shoes from wardrobe/pieces/. Each <x>.fmcloth there whose info.txt names
 * its kind (solta=, or else peca=: top, calca or sapato) becomes a chance-0 entry at the end of that
 * kind's table in the manager's outfit registry (the tops right after the suite's torso entry), and
 * a row at the same index in that kind's grids, with the image "FMManagerSuite_Solta_<x>". The folder
 * is read when a new registry is extended; a package with no info.txt or another kind is left out
 * with its reason. The first added index of each kind (its base) maps an avatar's index back to the
 * worn file, and thumbnails are read from each package, like the hair styles of Fios.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using BepInEx.Logging;
using FM.Graphics.CharacterBuilder.AppearanceController;
using FM.Graphics.CharacterBuilder.AssetRegistry;
using FM.Graphics.CharacterBuilder.AssetRegistry.Data;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Core;
using UnityEngine;

namespace ManagerSuite;

/// <summary>
/// Pecas soltas do EA FC (top, calca, sapato): itens de chance 0 no fim das tabelas do
/// ManagerMale_OutfitsRegistry, linhas nas grades de Tops, Bottoms e Shoes. A peca do jogo que o
/// item carrega fica escondida (Catalogo.SetPartPostfix -> Vigia.EsconderNaTroca).
/// </summary>
internal static class Soltas
{
    /// <summary>
    /// Marks added rows in the Images columns and names the thumbnails; Miniatura reads the key
    /// after it, and Categorias.SemPacote finds the package by it.
    /// </summary>
    internal const string PrefixoImagem = "FMManagerSuite_Solta_";

    /// <summary>
    /// One kind of piece: the registry table it goes into, the grids that show that table, and the
    /// avatar's index in it. Chaves are the package file names without extension, in name order;
    /// Base is the index of the first added entry, -1 until the table has been extended.
    /// </summary>
    private class Tipo
    {
        public string Nome;
        public Func<OutfitsRegistry, ChanceTable<OutfitItem>> Tabela;
        public string[] Grades;
        public Func<AppearanceData, int> Indice;
        public List<string> Chaves = new();
        public int Base = -1;
    }
    private static readonly Tipo Top = new() { Nome = "top", Tabela = r => r.OutfitsTorso,
        Grades = new[] { "TopsStyleDataCollection", "TopsRemapDataCollectionMale" }, Indice = d => d.OutfitTorsoIndex };
    private static readonly Tipo Calca = new() { Nome = "calca", Tabela = r => r.OutfitsLegs,
        Grades = new[] { "BottomsStyleDataCollection" }, Indice = d => d.OutfitLegsIndex };
    private static readonly Tipo Sapato = new() { Nome = "sapato", Tabela = r => r.OutfitsFeet,
        Grades = new[] { "ShoesStyleDataCollection" }, Indice = d => d.OutfitFeetIndex };
    private static readonly Tipo[] Tipos = { Top, Calca, Sapato };

    /// <summary>Keyed by native pointer: a registry or grid is extended once.</summary>
    private static readonly HashSet<IntPtr> registrosFeitos = new();
    private static readonly HashSet<IntPtr> colecoesFeitas = new();

    private static string Pasta => Caminhos.C(Plugin.Pasta, "roupas", "soltas");

    private static string NomeItem(string chave) => "FMManagerSuite Solta " + chave;

    // Le a pasta de novo: cada pacote na lista do seu tipo, em ordem de nome.
    private static void LerPasta()
    {
        foreach (var t in Tipos) { t.Chaves.Clear(); t.Base = -1; }
        if (!Directory.Exists(Pasta)) return;
        var arquivos = Directory.GetFiles(Pasta, "*.fmcloth");
        Array.Sort(arquivos, StringComparer.Ordinal);
        foreach (string arq in arquivos)
        {
            string chave = Path.GetFileNameWithoutExtension(arq), tipo;
            try { tipo = LerTipo(arq); }
            catch (Exception ex) { Plugin.Registro.LogWarning($"soltas: {chave} fica de fora ({ex.Message})"); continue; }
            var t = Array.Find(Tipos, x => x.Nome == tipo);
            if (t == null) { Plugin.Registro.LogWarning($"soltas: {chave} fica de fora (tipo '{tipo}': nem top, nem calca, nem sapato)"); continue; }
            t.Chaves.Add(chave);
        }
        Plugin.Registro.LogInfo($"soltas: {Top.Chaves.Count} top(s), {Calca.Chaves.Count} calca(s) e {Sapato.Chaves.Count} sapato(s) em {Pasta}");
    }

    // O tipo no info.txt do pacote, como Pacote.Ler o le: solta=, ou peca= sem ele.
    private static string LerTipo(string arq)
    {
        using var zip = ZipFile.OpenRead(arq);
        var info = zip.GetEntry("info.txt") ?? throw new FileNotFoundException("sem info.txt");
        string solta = null, peca = null;
        using var r = new StreamReader(info.Open());
        for (string ln; (ln = r.ReadLine()) != null;)
        {
            int i = ln.IndexOf('=');
            if (i <= 0) continue;
            string k = ln.Substring(0, i).Trim(), v = ln.Substring(i + 1).Trim();
            if (k == "solta") solta = v;
            else if (k == "peca") peca = v;
        }
        return solta ?? peca;
    }

    /// <summary>
    /// Catalogo calls this once the torso entry is in the registry, so the tops land right after
    /// it. A registry already handled returns at once; a table that already holds the first piece
    /// of its kind only gives back its base.
    /// </summary>
    internal static void PrepararRegistro(OutfitsRegistry reg)
    {
        try
        {
            if (reg == null || registrosFeitos.Contains(reg.Pointer)) return;
            LerPasta();
            foreach (var t in Tipos)
                if (t.Chaves.Count > 0) Estender(t, t.Tabela(reg), reg.name);
            registrosFeitos.Add(reg.Pointer);
        }
        catch (Exception ex) { Plugin.Registro.LogWarning($"soltas: registro {reg?.name}: {ex.Message}"); }
    }

    private static void Estender(Tipo t, ChanceTable<OutfitItem> tabela, string nomeReg)
    {
        var orig = tabela.m_assets;
        int n = orig.Length;
        for (int i = 0; i < n; i++)
            if (orig[i] != null && orig[i].m_name == NomeItem(t.Chaves[0])) { t.Base = i; return; }
        // Anfitriao: a ultima entrada com prefab (nos tops, a camiseta do Catalogo). O jogo monta a
        // peca dele, que fica escondida sob a nossa.
        OutfitItem anf = null;
        for (int i = n - 1; i >= 0 && anf == null; i--)
            if (orig[i]?.m_assetReference != null) anf = orig[i];
        if (anf == null || n + t.Chaves.Count > 127)
        {
            Plugin.Registro.LogWarning($"soltas: {t.Nome} nao entrou em {nomeReg} (anfitriao {anf != null}, {n}+{t.Chaves.Count})");
            return;
        }
        var maior = new Il2CppReferenceArray<OutfitItem>(n + t.Chaves.Count);
        for (int i = 0; i < n; i++) maior[i] = orig[i];
        for (int i = 0; i < t.Chaves.Count; i++)
            maior[n + i] = new OutfitItem
            {
                m_name = NomeItem(t.Chaves[i]), m_assetReference = anf.m_assetReference,
                // Chance 0: fica fora dos sorteios.
                m_overrideChanceWeight = true, m_chanceWeight = 0f,
            };
        tabela.m_assets = maior;
        t.Base = n;
        Plugin.Registro.LogInfo($"soltas: {t.Chaves.Count} {t.Nome}(s) em {nomeReg} a partir do indice {n} (carrega '{anf.m_name}')");
    }

    /// <summary>
    /// Catalogo calls this after its own rows, so each grid of a kind already has one row per
    /// registry entry before ours; the added rows go at the same indices.
    /// </summary>
    internal static void PrepararColecoes()
    {
        foreach (var dc in Catalogo.Colecoes())
        {
            if (dc == null || colecoesFeitas.Contains(dc.Pointer)) continue;
            var t = Array.Find(Tipos, x => x.Base >= 0 && Array.IndexOf(x.Grades, dc.name) >= 0);
            // Inserir returns false only when it throws, and that grid is tried again next time.
            if (t != null && Inserir(dc, t)) colecoesFeitas.Add(dc.Pointer);
        }
    }

    // Uma linha por peca no fim de cada coluna, copiando a ultima linha: Key e o indice do
    // registro, PhoneButtonText o numero do botao, Images a imagem da peca.
    private static bool Inserir(DataCollection dc, Tipo t)
    {
        try
        {
            var ints = new List<IntDataSet>(); var strs = new List<StringDataSet>(); var bools = new List<BoolDataSet>();
            int n = Fios.Colunas(dc, "soltas", ints, strs, bools);
            if (n < 0 || n == t.Base + t.Chaves.Count) return true; // ja tem as linhas
            if (n != t.Base)
            { Plugin.Registro.LogWarning($"soltas: {dc.name}: {n} linhas e o registro {t.Base}; grade nao alterada"); return true; }
            int ult = t.Base - 1;
            for (int i = 0; i < t.Chaves.Count; i++)
            {
                int linha = t.Base + i;
                foreach (var col in ints) col.m_rows.Add(col.Name == "Key" ? linha : col.m_rows[ult]);
                foreach (var col in strs)
                    col.m_rows.Add(col.Name.StartsWith("Images") ? PrefixoImagem + t.Chaves[i]
                        : col.Name == "PhoneButtonText" ? (linha + 1).ToString() : col.m_rows[ult]);
                foreach (var col in bools) col.m_rows.Add(col.m_rows[ult]);
            }
            Plugin.Registro.LogInfo($"soltas: {dc.name}: {t.Chaves.Count} linha(s) a partir da {t.Base}; Rows={dc.Rows}");
            return true;
        }
        catch (Exception ex) { Plugin.Registro.LogWarning($"soltas: {dc.name}: {ex.Message}"); return false; }
    }

    // Arquivo .fmcloth da peca vestida nesse lugar (relativo a roupas/), ou null se e do jogo.
    internal static string ArquivoTop(AppearanceController ac) => Arquivo(Top, ac);
    internal static string ArquivoCalca(AppearanceController ac) => Arquivo(Calca, ac);
    internal static string ArquivoSapato(AppearanceController ac) => Arquivo(Sapato, ac);

    /// <summary>
    /// With base 41 and a torso index of 42, k is 1 and the second top is returned; indices below
    /// the base or past the list are the game's.
    /// </summary>
    private static string Arquivo(Tipo t, AppearanceController ac)
    {
        if (t.Base < 0) return null;
        int k = t.Indice(ac.m_currentAppearanceData) - t.Base;
        return k < 0 || k >= t.Chaves.Count ? null : Path.Combine("soltas", t.Chaves[k] + ".fmcloth");
    }

    /// <summary>
    /// Both keyed by package key; a key that failed is not tried again this session.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> miniaturas = new();
    private static readonly HashSet<string> miniaturasFalhas = new();

    /// <summary>miniatura.png do pacote, com o selo, guardada entre cenas.</summary>
    internal static Texture2D Miniatura(string addressableID) => Fios.MiniaturaDe(PrefixoImagem, Pasta, addressableID, miniaturas, miniaturasFalhas, "soltas");

}
