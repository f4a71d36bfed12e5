/*
 * The logo rows of the lapel badge grid and the choice made on them. Logo images are PNG files in
 * wardrobe/logos/<crest|supplier|sponsor>/ (the names of LogosLugar.Nomes), taken in name order.
 * PrepararColecoes appends Vagas slot rows per logo to LapelBadgesStyleDataCollection, with image
 * ids FMManagerSuite_Logo_<name>_<slot>; slot k shows the k-th file of its folder (Miniatura), and
 * a slot no file fills is hidden from every grid (Vazia). Clicks never reach the game's binding:
 * Clique stores the file of the clicked row in the edited garment's choice (Logos.Gravar), and
 * LinhaEscolhida gives that file's row back so the grid marks it; row 0, the game's "none", is no
 * logo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace ManagerSuite;

internal static class LogosGrade
{
    internal const string Prefixo = "FMManagerSuite_Logo_";
    private const string Colecao = "LapelBadgesStyleDataCollection";
    // linhas fixas por logo na grade: a colecao do jogo so cresce uma vez, os arquivos mudam a vontade
    internal const int Vagas = 40;
    /// <summary>
    /// The menu keys of the logos, in the order of LogosLugar's Escudo, Marca and Patro.
    /// </summary>
    internal static readonly string[] Botoes = { "logo_crest", "logo_supplier", "logo_sponsor" };
    /// <summary>
    /// Row of the first slot (crest 0) in the lapel collection; -1 until the rows are in.
    /// </summary>
    private static int primeira = -1;
    private static readonly HashSet<IntPtr> feitas = new();
    // os arquivos de cada pasta, lidos uma vez por quadro
    private static readonly string[][] arquivos = new string[3][];
    private static int arquivosQuadro = -1;
    // textura por caminho (com ou sem selo) e a data do arquivo de quando foi lida; null = falhou
    private static readonly Dictionary<string, (DateTime quando, Texture2D tex)> texturas = new();

    internal static int Logo(string chave) => Array.IndexOf(Botoes, chave);

    private static string Pasta(int logo) => Caminhos.C(Plugin.Pasta, "roupas", "logos", LogosLugar.Nomes[logo]);

    /// <summary>
    /// The .png names of the logo's folder, sorted; empty when the folder is missing.
    /// </summary>
    private static string[] Arquivos(int logo)
    {
        if (arquivosQuadro != Time.frameCount)
        {
            arquivosQuadro = Time.frameCount;
            for (int i = 0; i < arquivos.Length; i++)
            {
                var d = Pasta(i);
                var l = Directory.Exists(d) ? Directory.GetFiles(d, "*.png") : Array.Empty<string>();
                for (int k = 0; k < l.Length; k++) l[k] = Path.GetFileName(l[k]);
                Array.Sort(l, StringComparer.OrdinalIgnoreCase);
                arquivos[i] = l;
            }
        }
        return arquivos[logo];
    }

    /// <summary>
    /// "FMManagerSuite_Logo_supplier_3" gives slot 3 and logo 1; any other id gives -1.
    /// </summary>
    private static int Vaga(string imagem, out int logo)
    {
        logo = -1;
        int p = imagem == null ? -1 : imagem.IndexOf(Prefixo, StringComparison.Ordinal);
        if (p < 0) return -1;
        var resto = imagem.Substring(p + Prefixo.Length);
        int u = resto.LastIndexOf('_');
        if (u < 0 || !int.TryParse(resto.Substring(u + 1), out int vaga) || vaga < 0 || vaga >= Vagas) return -1;
        logo = Array.IndexOf(LogosLugar.Nomes, resto.Substring(0, u));
        return logo < 0 ? -1 : vaga;
    }

    private static string Arquivo(int logo, int vaga)
    {
        var l = Arquivos(logo);
        return vaga >= 0 && vaga < Math.Min(l.Length, Vagas) ? l[vaga] : null;
    }

    internal static bool Vazia(string imagem)
    {
        int vaga = Vaga(imagem, out int logo);
        return vaga >= 0 && Arquivo(logo, vaga) == null;
    }

    internal static string BotaoDaImagem(string imagem) => Vaga(imagem, out int logo) >= 0 ? Botoes[logo] : null;

    /// <summary>
    /// Appends the slots once to each lapel collection; a collection that already has them only
    /// gives back the first slot's row.
    /// </summary>
    internal static void PrepararColecoes()
    {
        foreach (var dc in Catalogo.Colecoes())
        {
            if (dc == null || dc.name != Colecao || feitas.Contains(dc.Pointer)) continue;
            if (Acrescentar(dc)) feitas.Add(dc.Pointer);
        }
    }

    // As vagas entram no fim de cada coluna, copiando a ultima linha do jogo: Key e PhoneButtonText
    // seguem a numeracao, as colunas Images* recebem o id da vaga. Devolve false so em erro.
    private static bool Acrescentar(DataCollection dc)
    {
        try
        {
            var ints = new List<IntDataSet>(); var strs = new List<StringDataSet>(); var bools = new List<BoolDataSet>();
            int n = Fios.Colunas(dc, "logos", ints, strs, bools);
            if (n < 0) return true;
            if (n < 1) { Plugin.Registro.LogWarning($"logos: {dc.name} vazia; grade nao alterada"); return true; }
            foreach (var col in strs)
                if (col.Name.StartsWith("Images"))
                {
                    int ja = col.m_rows.IndexOf(Prefixo + LogosLugar.Nomes[0] + "_0");
                    if (ja >= 0) { primeira = ja; return true; }
                }
            int total = Botoes.Length * Vagas;
            for (int k = 0; k < total; k++)
            {
                string id = Prefixo + LogosLugar.Nomes[k / Vagas] + "_" + (k % Vagas);
                foreach (var col in ints) col.m_rows.Add(col.Name == "Key" ? col.m_rows[n - 1] + 1 + k : col.m_rows[n - 1]);
                foreach (var col in strs)
                    col.m_rows.Add(col.Name.StartsWith("Images") ? id : col.Name == "PhoneButtonText" ? (n + k + 1).ToString() : col.m_rows[n - 1]);
                foreach (var col in bools) col.m_rows.Add(col.m_rows[n - 1]);
            }
            primeira = n;
            Plugin.Registro.LogInfo($"logos: {dc.name}: {total} linhas de logo a partir da linha {n} (imagens em {Caminhos.C(Plugin.Pasta, "roupas", "logos")})");
            return true;
        }
        catch (Exception e) { Plugin.Registro.LogWarning($"logos: {dc.name}: {e.Message}"); return false; }
    }

    /// <summary>
    /// Thumbnail of a slot: its image, stamped with the badge; null for an empty slot.
    /// </summary>
    internal static Texture2D Miniatura(string id)
    {
        int vaga = Vaga(id, out int logo);
        var arq = vaga < 0 ? null : Arquivo(logo, vaga);
        return arq == null ? null : Carregar(Caminhos.C(Pasta(logo), arq), true);
    }

    /// <summary>
    /// The image a logo wears on the garment (no badge); null when the file is missing.
    /// </summary>
    internal static Texture2D Textura(int logo, string arquivo)
        => arquivo == null ? null : Carregar(Caminhos.C(Pasta(logo), arquivo), false);

    private static Texture2D Carregar(string caminho, bool selo)
    {
        if (!File.Exists(caminho)) return null;
        var quando = File.GetLastWriteTimeUtc(caminho);
        var chave = (selo ? "selo|" : "") + caminho;
        // A failure (null) stands until the file changes; a texture destroyed since is read again.
        if (texturas.TryGetValue(chave, out var c) && c.quando == quando && (c.tex is null || c.tex != null)) return c.tex;
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = Prefixo + Path.GetFileNameWithoutExtension(caminho) };
        if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(caminho)))
        {
            UnityEngine.Object.Destroy(tex);
            Plugin.Registro.LogWarning($"logos: {caminho} nao e uma imagem");
            tex = null;
        }
        else
        {
            tex.wrapMode = TextureWrapMode.Clamp;
            if (selo) SeloEA.Aplicar(tex);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }
        texturas[chave] = (quando, tex);
        return tex;
    }

    // As celulas da grade sao recicladas: a de logo ganha um fundo cinza (logo branca em fundo
    // transparente aparece), e a que deixou de ser logo volta ao fundo do jogo.
    internal static void Enfeitar(SI.UI.Image imagem, string id)
    {
        bool logo = BotaoDaImagem(id) != null;
        if (imagem == null || logo == imagem.ClassListContains(Prefixo)) return;
        imagem.EnableInClassList(Prefixo, logo);
        imagem.style.backgroundColor = logo ? new StyleColor(new Color(0.45f, 0.46f, 0.5f)) : new StyleColor(StyleKeyword.Null);
    }

    /// <summary>
    /// The row the grid marks for the logo: the chosen file's slot, or 0 (none) when nothing is
    /// chosen or the file is gone.
    /// </summary>
    internal static int LinhaEscolhida(string chave)
    {
        int logo = Logo(chave);
        var nome = logo < 0 ? null : Logos.Atuais().Imagem[logo];
        int vaga = nome == null || primeira < 0 ? -1 : Array.IndexOf(Arquivos(logo), nome);
        return vaga < 0 || vaga >= Vagas ? 0 : primeira + logo * Vagas + vaga;
    }

    internal static void Clique(string chave, int linha)
    {
        int logo = Logo(chave);
        if (logo < 0) return;
        var e = Copia(Logos.Atuais());
        e.Imagem[logo] = linha == 0 || primeira < 0 ? null : Arquivo(logo, linha - primeira - logo * Vagas);
        Logos.Gravar(e);
        Plugin.Registro.LogInfo($"logos: {Logos.Nomes[logo]} ({(Logos.Calca ? "calca" : "camisa")}) -> {e.Imagem[logo] ?? "nenhum"}");
    }

    internal static Logos.Escolhas Copia(Logos.Escolhas e) => new()
    {
        Tamanho = (float[])e.Tamanho.Clone(),
        Altura = (float[])e.Altura.Clone(),
        Lado = (float[])e.Lado.Clone(),
        Cor = (string[])e.Cor.Clone(),
        Imagem = (string[])e.Imagem.Clone(),
    };
}
