/*
 * Builds and drives a panel that sits before the game's logo grid and edits the logo currently
 * chosen there, with three tabs: the grid itself, a colour picker, and size/height/side sliders.
 * Mostrar attaches the panel the first time and binds it to a logo. Passo is polled repeatedly: it
 * watches slider and hex edits and writes them through Logos.Gravar once they have been still for
 * Espera seconds. Every write goes through Gravar or GravarCor, which flush pending edits for the
 * logo in Nesta. Atualizar then repaints the tabs, swatches and sliders from Logos.Atuais().
 * Nesta, aba and the pending flags are shared static state, so pending edits are always flushed
 * before Nesta, the tab or the garment changes.
 */
namespace ManagerSuite;

using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

// O painel de EDITAR.
internal static partial class LogosPainel
{
    /// <summary>
    /// Element name for the panel; the panel is recognised by its parent, not by this name.
    /// </summary>
    private const string Nome = "FMManagerSuite_LogosPainel";
    /// <summary>
    /// Name of the game's sculpt slider template that Modelo searches for among the loaded
    /// VisualTreeAssets.
    /// </summary>
    private const string ModeloBarra = "ManagerCreationScreenSculptSlider";
    /// <summary>
    /// Seconds a slider or the hex field must stay unchanged before the edit is written; at 0.3, a
    /// drag that stops at t=10.0 is saved on the first Passo after t=10.3.
    /// </summary>
    private const float Espera = 0.3f;

    /// <summary>
    /// Built once and reused; Mostrar only moves the panel between parents and toggles its display.
    /// </summary>
    private static VisualElement painel, cabeca, posicao, cores, seletor, previa;
    private static ScrollView rolagem;
    /// <summary>
    /// Each palette swatch with its colour string, so Atualizar can outline the one matching the
    /// stored colour.
    /// </summary>
    private static readonly List<(Button, string)> amostras = new();
    private static GridSelector grade;
    private static int aba; // 0 logos, 1 cor, 2 posicao
    private static Button[] abas, lugares;
    private static Button mais;
    private static TextField hex;
    /// <summary>
    /// Last hex text PassoCor has seen, so typing is noticed only when the text actually changes.
    /// </summary>
    private static string hexUltimo = "";
    private static Barra[] barras, hsv;
    // texturas do seletor: uma linha de cor puxada das barras da cor em uso
    private static Texture2D texMatiz, texSat, texBrilho;
    /// <summary>
    /// pendente marks unsaved position slider moves, corPendente an unsaved custom colour, and
    /// seletorAberto keeps the HSV/hex picker open.
    /// </summary>
    private static bool pendente, corPendente, seletorAberto;
    /// <summary>
    /// Timestamps in unscaled time. mostradoEm starts at -10 so the 0.6 s echo window in
    /// AceitaClique is already closed before the first Mostrar.
    /// </summary>
    private static float mudouEm, corMudouEm, mostradoEm = -10f;
    private static VisualTreeAsset modelo;
    /// <summary>
    /// avisou lets Aviso log only its first warning. conferir asks Passo to log the header's
    /// position once after the panel is moved.
    /// </summary>
    private static bool avisou, conferir;
    private static int Nesta = -1; // a logo em edicao

    // o modelo e os rotulos sao os do jogo: a barra de tamanho da logo e
    // a propria barra de "forca da escultura", com os valores mudados
    private const float Largura = 560f;
    /// <summary>
    /// Title, left label and right label for each position slider; the three rows line up with
    /// barras indices 0, 1 and 2.
    /// </summary>
    private static readonly string[][] Textos =
    {
        new[] { "Size", "Tamanho", "Smaller", "Menor", "Larger", "Maior" },
        new[] { "Height", "Altura", "Lower", "Mais baixo", "Higher", "Mais alto" },
        new[] { "Side", "Lado", "Left", "Esquerda", "Right", "Direita" },
    };
    // a cor usa o mesmo esqueleto, com rotulo e digitos proprios
    private static readonly string[][] TextosCor =
    {
        new[] { "Hue", "Matiz" },
        new[] { "Saturation", "Saturação" },
        new[] { "Brightness", "Brilho" },
    };
    // as setas das barras: do jeito do "+" das amostras, para nao brigar
    // com a barra do jogo
    private static readonly Color SetaFundo = new Color(1f, 1f, 1f, 0.08f);
    private static readonly Color SetaBorda = new Color(1f, 1f, 1f, 0.35f);
    private static readonly Color Roxo = new Color(0.48f, 0.17f, 0.94f);
    private static readonly Color Cinza = new Color(0.17f, 0.18f, 0.22f);
    private static readonly Color Borda = new Color(0.35f, 0.36f, 0.42f);
    // as cores da logo
    private static readonly string[] Paleta =
    {
        "auto", "#F2F2F2", "#141416", "#8C8C91",
        "#C9A227", "#E8C547", "#D4142A", "#7A1022",
        "#F26B1D", "#F5D90A", "#1E9E4A", "#0B5D2E",
        "#0D2A6B", "#1F4FD1", "#6CB4EE", "#5B2C8F",
        "#E25B9C", "#6B4226",
    };

    /// <summary>
    /// One slider built from the game template, with its text elements. Ultimo is the last value
    /// the code read or set, and change detection compares against it.
    /// </summary>
    private class Barra
    {
        public Slider S;
        public TextElement Titulo;
        public TextElement Esq;
        public TextElement Dir;
        public VisualElement Trilho;
        public float Ultimo;
    }

    /// <summary>
    /// chave selects the logo through LogosGrade.Logo; a null key or a negative result means the
    /// grid is not showing a logo. That case collapses the panel and gives the grid back.
    /// </summary>
    internal static void Mostrar(GridSelector grade, string chave)
    {
        try
        {
            // Nesta and the tabs index everything by this number, and 0 is the "none" logo, which
            // has no colour.
            var logo = chave == null ? -1 : LogosGrade.Logo(chave);
            if (logo < 0)
            {
                // em outra parte a barra nem sobe; e nas roupas comuns so
                // recolhe, para nao matar a barra do jeito dela de abrir
                if (painel != null && painel.hierarchy.parent == grade.hierarchy.parent)
                {
                    // Pending edits are flushed before the panel hides, so they are saved for the
                    // logo that was being edited.
                    Gravar();
                    painel.style.display = DisplayStyle.None;
                    Nesta = -1;
                    if (cabeca != null) cabeca.style.display = DisplayStyle.None;
                }
                // The grid is shown in both cases, because Atualizar may have hidden it while the
                // colour or position tab was open.
                grade.style.display = DisplayStyle.Flex;
                return;
            }
            // Kept so Atualizar can hide or show this grid and TrocarLugar can pass it to
            // Categorias.RemarcarLogo.
            LogosPainel.grade = grade;
            mostradoEm = Time.unscaledTime;
            var onde = grade.hierarchy.parent;
            if (onde == null) return;
            // Montar is expected to fill painel and barras; if it fails, nothing else can run, so
            // Mostrar stops.
            if (painel == null || barras == null)
            {
                if (!Montar()) return;
            }
            // The grid can be rebuilt under a new parent. The panel is moved there and placed at
            // the grid's index, so it comes just before the grid.
            if (painel.hierarchy.parent != onde)
            {
                painel.RemoveFromHierarchy();
                // Math.Max guards against IndexOf returning -1 when the grid is not a direct
                // child.
                onde.Insert(Math.Max(0, onde.IndexOf(grade)), painel);
                Plugin.Registro.LogInfo($"logos: barras na grade ({onde.GetType().Name} '{onde.name}', direcao {onde.resolvedStyle.flexDirection})");
                // The layout is not ready yet, so Passo logs the header position later, once its
                // height is above zero.
                conferir = true;
            }
            Fixar(onde);
            painel.style.display = DisplayStyle.Flex;
            cabeca.style.display = DisplayStyle.Flex;
            // When the player switches to another logo, the old logo's slider moves are written
            // first. pendente is then cleared so nothing leaks into the new one.
            if (Nesta != logo)
            {
                Gravar();   // a logo anterior fica do jeito que ficou
                Nesta = logo;
                pendente = false;
            }
            // Redraws everything from the stored values of the new Nesta.
            Atualizar();
        }
        catch (Exception e) { Aviso($"mostrar: {e.Message}"); }
    }

    // os cliques passam todos por aqui. A aba de posicao e a de cor levam
    // esta decisao no pulso, para um toque perdido nunca virar "nenhum"
    internal static bool AceitaClique(int real, out string motivo)
    {
        motivo = null;
        // While the colour or position tab is open, grid clicks are refused, so a stray touch
        // cannot change the logo under the sliders.
        if (painel != null && painel.resolvedStyle.display != DisplayStyle.None && aba != 0)
        {
            motivo = "aba " + (aba == 1 ? "Cor" : "Posicao") + " aberta";
            return false;
        }
        // 'nenhum' junto com a abertura eh eco do botao que trouxe a pagina:
        // morto igual ao da aba de posicao, para o Salvar nao tirar a logo
        if (real == 0 && Time.unscaledTime - mostradoEm < 0.6f)
        {
            // A click on logo 0 within 0.6 s of Mostrar is treated as the echo of the opening
            // press and dropped.
            motivo = "'nenhum' junto com a abertura da pagina";
            return false;
        }
        return true;
    }

    internal static VisualTreeAsset Modelo()
    {
        // The search runs only until the template is found. A null result is not cached, so the
        // next call searches again.
        if (modelo == null)
        {
            foreach (var v in Resources.FindObjectsOfTypeAll<VisualTreeAsset>())
                if (v != null && v.name == ModeloBarra)
                {
                    modelo = v;
                    break;
                }
        }
        return modelo;
    }

    // --- as partes do painel: os nomes e classes sao do proprio modelo do
    // jogo; o rotulo de cima eh um SIText ---
    private static Barra NovaBarra(VisualElement dentro)
    {
        // Wrapper holding an SIText title above an instance of the game slider template.
        var folha = new VisualElement();
        folha.AddToClassList("margin-bottom-32");
        var titulo = new SIText();
        titulo.AddToClassList("heading-xsmall-14px");
        titulo.AddToClassList("global-text-primary");
        titulo.AddToClassList("padding-horizontal-global-padding-regular");
        folha.Add(titulo);
        // Uses the static modelo directly, so Modelo() must have found the template before any
        // slider is built.
        var instancia = modelo.Instantiate();
        folha.Add(instancia);
        dentro.Add(folha);
        // If the template has no element named "slider", painel and barras are cleared. Mostrar
        // then sees the panel as unbuilt and tries Montar again on its next call.
        var slider = instancia.Q("slider")?.TryCast<Slider>();
        if (slider == null)
        {
            Aviso("barra sem Slider no modelo");
            painel = null;
            barras = null;
            return null;
        }
        var b = new Barra
        {
            S = slider,
            Titulo = titulo,
            Esq = instancia.Q("left-side-text")?.TryCast<TextElement>(),
            Dir = instancia.Q("right-side-text")?.TryCast<TextElement>(),
            Trilho = slider.Q(null, "unity-base-slider__tracker"),
        };
        // as setas ficam coladas na barra, uma de cada lado
        var caixa = instancia.Q("slider-container") ?? instancia;
        // The "<" goes first in the container and the ">" last, so they frame the track.
        caixa.Insert(0, Seta(b, -1));
        caixa.Add(Seta(b, +1));
        return b;
    }

    // -- as setas das barras: "<" e ">". Volta e avanca um degrau cheio,
    // e arredonda
    private static Button Seta(Barra b, int dir)
    {
        Button botao = new();
        botao.text = dir < 0 ? "<" : ">";
        botao.RemoveFromClassList("unity-button");
        // Example: value 47.6 rounds to 48 and ">" gives 49. Math.Round on the double rounds
        // halves to even, so 46.5 becomes 46 and then 47. Clamping keeps a press at the edge from
        // passing lowValue or highValue.
        botao.clicked += (Action)(() =>
            b.S.value = Math.Clamp((float)Math.Round(b.S.value) + dir,
                b.S.lowValue, b.S.highValue));
        botao.AddToClassList("body-md-strong");
        botao.AddToClassList("global-text-primary");
        botao.style.width = 28;
        botao.style.height = 28;
        botao.style.flexShrink = 0;
        // 12px do lado da barra
        botao.style.marginLeft = dir < 0 ? 0 : 12;
        // The gap is 12 on the track side only: right margin for "<", left margin for ">".
        botao.style.marginRight = dir < 0 ? 12 : 0;
        botao.style.marginTop = 0;
        botao.style.marginBottom = 0;
        botao.style.paddingLeft = 0;
        botao.style.paddingRight = 0;
        botao.style.paddingTop = 0;
        botao.style.paddingBottom = 0;
        botao.style.backgroundColor = SetaFundo;
        botao.style.unityTextAlign = TextAnchor.MiddleCenter;
        Contorno(botao, SetaBorda, 1);
        Cantos(botao, 4);
        return botao;
    }

    private static Texture2D Faixa(int w)
    {
        // A 1-pixel-high strip of width w, filled by MostrarCor and stretched across a slider
        // track.
        var t = new Texture2D(w, 1, TextureFormat.RGBA32, false);
        // Clamp stops the two ends from blending into each other when the strip is stretched;
        // bilinear filtering smooths the steps between pixels.
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        // Keeps Resources.UnloadUnusedAssets from unloading the strip while the panel still shows
        // it.
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return t;
    }

    internal static Button AbaNativa(string texto, string icone, Action clique)
    {
        Button b = new();
        // Unity's default button classes are removed so the game's tab classes decide the look.
        b.RemoveFromClassList("unity-button");
        b.RemoveFromClassList("unity-text-element");
        foreach (var c in new[] { "sibutton", "navigatable", "buttongroup__button", "navigation-tab-default-default--active-false" })
            b.AddToClassList(c);
        b.style.flexDirection = FlexDirection.Row;
        b.style.alignItems = Align.Center;
        if (icone != null)
        {
            // The icon and label ignore picking, so a click on them lands on the button and fires
            // clique.
            VisualElement icon = new() { pickingMode = PickingMode.Ignore };
            icon.AddToClassList(icone);
            icon.AddToClassList("margin-right-global-gap-regular");
            icon.style.width = 16;
            icon.style.height = 16;
            b.Add(icon);
        }
        SIText label = new() { pickingMode = PickingMode.Ignore };
        foreach (var c in new[] { "content-no-wrap", "navigation-tab-default-default-text", "sitext-hover-cursor" })
            label.AddToClassList(c);
        label.text = texto;
        b.Add(label);
        // MarcarAba later switches the active and inactive classes on this button.
        b.clicked += clique;
        return b;
    }
    private static Button Aba(string texto, string icone, int i)
        => AbaNativa(texto, icone, () =>
        {
            // The tab index is stored before Atualizar runs, because Atualizar reads aba to decide
            // which section and whether the grid are visible.
            aba = i;
            Plugin.Registro.LogInfo($"logos: aba {i} (0 logos, 1 cor, 2 posicao)");
            Atualizar();
        });
    internal static VisualElement Linha()
        => new()
        {
            style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, flexShrink = 0 },
        };

    // o seletor de grupo de botoes do jogo, segmentado
    internal static Button Segmento(string texto, bool primeiro, Action clique)
    {
        Button b = new();
        b.RemoveFromClassList("unity-button");
        b.RemoveFromClassList("unity-text-element");
        // primeiro picks the leading or trailing placement classes, so a pair of segments draws as
        // one rounded group.
        foreach (var c in new[] { "sibutton", "navigatable", "no_margin", "row-direction-normal", "manager-creation-tab-button", "buttongroup__button",
            primeiro ? "buttons-segmented-button-row-inactive-regular-placement-leading" : "buttons-segmented-button-row-inactive-regular-placement-trailing",
            primeiro ? "buttongroup__button--leading" : "buttongroup__button--trailing" })
            b.AddToClassList(c);
        b.style.flexDirection = FlexDirection.Row;
        b.style.alignItems = Align.Center;
        b.style.justifyContent = Justify.Center;
        b.style.height = 34;
        b.style.paddingLeft = 16;
        b.style.paddingRight = 16;
        b.style.marginRight = 2;
        b.style.marginLeft = 0;
        Cantos(b, 2);
        SIText t = new() { pickingMode = PickingMode.Ignore };
        foreach (var c in new[] { "body-md-strong", "global-text-primary", "sitext-hover-cursor" })
            t.AddToClassList(c);
        t.text = texto;
        b.Add(t);
        b.clicked += clique;
        return b;
    }
    internal static Button Pilula(string texto, Action clique)
    {
        Button b = new();
        b.text = texto;
        b.clicked += clique;
        b.style.height = 32;
        b.style.paddingLeft = 14;
        b.style.paddingRight = 14;
        b.style.marginLeft = 0;
        b.style.marginRight = 6;
        b.style.fontSize = 14;
        b.style.color = Color.white;
        b.style.backgroundColor = Cinza;
        Contorno(b, Borda, 1);
        return b;
    }
    // -- aba Cor: amostras em grade; o "+" abre o seletor de matiz,
    // saturacao, brilho e hex ---
    private static Button Amostra(string cor)
    {
        // Sized 44 by 44 with a 6 px right and bottom gap, so the swatches wrap into a grid.
        Button b = new();
        b.RemoveFromClassList("unity-button");
        b.style.width = 44;
        b.style.height = 44;
        b.style.marginRight = 6;
        b.style.marginBottom = 6;
        b.style.paddingLeft = 0;
        b.style.paddingRight = 0;
        b.style.paddingTop = 0;
        b.style.paddingBottom = 0;
        b.style.marginLeft = 0;
        b.style.marginTop = 0;
        Cantos(b, 2);
        if (cor == null)
        {
            // A null colour makes the "+" button, which only toggles the custom picker and
            // redraws.
            b.clicked += (Action)(() => { seletorAberto = !seletorAberto; Atualizar(); });
            b.text = "+";
            b.style.fontSize = 24;
            b.style.color = Color.white;
            b.style.unityFontStyleAndWeight = FontStyle.Bold;
            b.style.backgroundColor = Cinza;
            b.tooltip = "Custom colour";
            return b;
        }
        b.clicked += (Action)(() => EscolherCor(cor));
        // "auto" is stored as the literal string, and its swatch shows a dark left half over a
        // light background.
        if (cor == "auto") // claro com sombra na metade
        {
            b.style.backgroundColor = new Color(0.95f, 0.95f, 0.95f);
            VisualElement meia = new() { pickingMode = PickingMode.Ignore };
            meia.style.position = Position.Absolute;
            meia.style.left = 0;
            meia.style.top = 0;
            meia.style.bottom = 0;
            meia.style.width = UnityEngine.UIElements.Length.Percent(50);
            meia.style.backgroundColor = new Color(0.08f, 0.08f, 0.09f);
            b.Add(meia);
            b.tooltip = "Auto";
        }
        else if (ColorUtility.TryParseHtmlString(cor, out var c))
            b.style.backgroundColor = c;
        // A colour string that does not parse leaves the swatch with the default button
        // background.
        return b;
    }
    internal static void Contorno(VisualElement b, Color c, float w)
    {
        // All four sides get the same width and colour; Atualizar uses width 3 with white to mark
        // the selection.
        b.style.borderTopWidth = w; b.style.borderBottomWidth = w;
        b.style.borderLeftWidth = w; b.style.borderRightWidth = w;
        b.style.borderTopColor = c; b.style.borderBottomColor = c;
        b.style.borderLeftColor = c; b.style.borderRightColor = c;
    }
    internal static void Cantos(VisualElement b, float r)
    {
        b.style.borderTopLeftRadius = r; b.style.borderTopRightRadius = r;
        b.style.borderBottomLeftRadius = r; b.style.borderBottomRightRadius = r;
    }
    /// <summary>
    /// Case-insensitive, so a stored "#f2f2f2" counts as a palette colour and does not open the
    /// picker.
    /// </summary>
    private static bool NaPaleta(string cor)
        => Array.Exists(Paleta, p => string.Equals(p, cor, StringComparison.OrdinalIgnoreCase));

    // grava o pendente e mostra o estado que esta na memoria
    private static void Atualizar()
    {
        // Does nothing until the panel exists and a logo is bound.
        if (painel == null || Nesta < 0) return;
        // Pending edits are written first, because everything below is drawn from Logos.Atuais().
        // Without this, a redraw would snap sliders back to the old values.
        Gravar();
        // Logo 0 has no colour tab, so aba falls back to the grid instead of showing an empty
        // section.
        if (Nesta == 0 && aba == 1) aba = 0; // nenhum nao tem cor
        for (int i = 0; i < abas.Length; i++)
        {
            bool ativa = i == aba;
            abas[i].EnableInClassList("navigation-tab-default-default--active-true", ativa);
            abas[i].EnableInClassList("navigation-tab-default-default--active-false", !ativa);
            abas[i].EnableInClassList("buttongroup__button--active", ativa);
            // a linhazinha, nao a bolha inteira
            abas[i].style.borderBottomWidth = ativa ? 2 : 0;
            abas[i].style.borderBottomColor = Color.white;
        }
        // Hides the colour tab button for logo 0, matching the fallback above.
        abas[1].style.display = Nesta == 0 ? DisplayStyle.None : DisplayStyle.Flex;
        for (int i = 0; i < lugares.Length; i++)
        {
            // Segment 0 is the shirt and segment 1 the shorts; the one equal to Logos.Calca is
            // filled purple.
            bool calca = i == 1 ? true : false;
            bool sel = calca == Logos.Calca;
            lugares[i].EnableInClassList("buttongroup__button--active", sel);
            lugares[i].style.backgroundColor = sel ? Roxo : Cinza;
            Contorno(lugares[i], sel ? new Color(0.62f, 0.4f, 1f) : Borda, 1);
        }
        // The game grid is visible only on tab 0, so the colour and position sections take its
        // place on the others.
        if (grade != null)
            grade.style.display = aba == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        // Example: a stored "#123456" is not in Paleta, so custom is true. The picker is forced
        // open and the "+" swatch is painted that colour, with a 3 px white outline.
        var cur = Logos.Atuais().Cor[Nesta];
        // cor que nao eh da paleta abre o seletor pintado nela
        bool custom = cur != null && cur.StartsWith("#") && !NaPaleta(cur);
        // Only opens the picker; clicking "+" again can close it, but the next Atualizar reopens
        // it while the colour is still custom.
        if (custom) seletorAberto = true;
        cores.style.display = aba == 1 ? DisplayStyle.Flex : DisplayStyle.None;
        seletor.style.display = aba == 1 && seletorAberto ? DisplayStyle.Flex : DisplayStyle.None;
        posicao.style.display = aba == 2 ? DisplayStyle.Flex : DisplayStyle.None;
        foreach (var (b, cor) in amostras)
            Contorno(b,
                string.Equals(cor, cur, StringComparison.OrdinalIgnoreCase) ? Color.white : Borda,
                string.Equals(cor, cur, StringComparison.OrdinalIgnoreCase) ? 3 : 1);
        // The "+" gets a white outline when the picker is open, and a 3 px one only when the
        // stored colour is custom.
        Contorno(mais, custom || seletorAberto ? Color.white : Borda, custom ? 3 : 1);
        // Text on a custom "+" switches to black or white by Contraste so the "+" stays readable.
        if (custom && ColorUtility.TryParseHtmlString(cur, out var c0))
        {
            mais.style.backgroundColor = c0;
            mais.style.color = Contraste(c0);
        }
        else
        {
            mais.style.backgroundColor = Cinza;
            mais.style.color = Color.white;
        }
        // Skipped while a custom colour is still waiting to be written, so a redraw never
        // overwrites an HSV or hex edit in progress.
        if (!corPendente) PorNoSeletor(cur);
        // Forced resync puts the position sliders on the stored values of the current logo and
        // garment.
        Sincronizar(sempre: true);
    }

    // 'sibutton button-md body-md-strong navigation-tab-default-default
    // --active-false buttongroup__button' eh o que a faixa de abas do jogo
    // carimba no proprio Unity
    internal static void MarcarAba(Button b, bool on)
    {
        // The same class and underline switching that Atualizar applies to its own tabs, for
        // callers outside this panel.
        b.EnableInClassList("navigation-tab-default-default--active-true", on);
        b.EnableInClassList("navigation-tab-default-default--active-false", !on);
        b.EnableInClassList("buttongroup__button--active", on);
        b.style.borderBottomWidth = on ? 2 : 0;
        b.style.borderBottomColor = Color.white;
    }
    internal static void MarcarSegmento(Button b, bool on)
    {
        b.EnableInClassList("buttongroup__button--active", on);
        b.style.backgroundColor = on ? Roxo : Cinza;
        Contorno(b, on ? new Color(0.62f, 0.4f, 1f) : Borda, 1);
    }
    /// <summary>
    /// Weighted brightness with a 0.6 cutoff. For #F5D90A: 0.96×0.299 + 0.85×0.587 + 0.04×0.114 ≈
    /// 0.79, so the text is black.
    /// </summary>
    private static Color Contraste(Color c)
        => (c.r * 0.299f + c.g * 0.587f + c.b * 0.114f) > 0.6f ? Color.black : Color.white;

    // casa as tres barras e o hex com a cor dada. O que ja bate fica quieto
    private static void PorNoSeletor(string cor)
    {
        // The picker may not be built yet, and then there is nothing to sync.
        if (hsv == null) return;
        // Null, "auto" or an unparseable string all show as white in the picker.
        var c = cor != null && cor.StartsWith("#") && ColorUtility.TryParseHtmlString(cor, out var x) ? x : Color.white;
        var d = Color.HSVToRGB(hsv[0].S.value / 360f, hsv[1].S.value / 100f, hsv[2].S.value / 100f);
        // If the sliders already make the target colour, they are left alone. Sliders at H 200, S
        // 0, V 100 give #FFFFFF, and keeping them stops a white target from resetting hue to 0.
        if (ColorUtility.ToHtmlStringRGB(d) == ColorUtility.ToHtmlStringRGB(c)) { MostrarCor(d); return; }
        // Unity gives hue, saturation and value in 0..1; they are scaled to the slider ranges of
        // 0–360 and 0–100.
        Color.RGBToHSV(c, out var h, out var s, out var v);
        float[] val = { h * 360f, s * 100f, v * 100f };
        // Ultimo is set with the value, so PassoCor does not read this programmatic move as a
        // drag.
        for (int i = 0; i < 3; i++) { hsv[i].S.SetValueWithoutNotify(val[i]); hsv[i].Ultimo = val[i]; }
        MostrarCor(c);
    }
    // a previa e o campo hex refletem a cor das barras, a da caixa ao abrir
    // e a do hex depois de digitar.
    private static void MostrarCor(Color c)
    {
        // Updates the preview, the hex field and the saturation and brightness strips from one
        // colour.
        previa.style.backgroundColor = c;
        var novo = "#" + ColorUtility.ToHtmlStringRGB(c);
        // Written without notify, and only when the text differs; a lowercase but equal hex stays
        // as typed.
        if (!string.Equals(hex.value, novo, StringComparison.OrdinalIgnoreCase)) hex.SetValueWithoutNotify(novo);
        // Recording the text here stops PassoCor from treating this write as user typing.
        hexUltimo = hex.value;
        var (h, s, v) = (hsv[0].S.value / 360f, hsv[1].S.value / 100f, hsv[2].S.value / 100f);
        // The strips must be 64 pixels wide, since SetPixels32 needs the array length to match the
        // texture.
        var sat = new Color32[64];
        var brilho = new Color32[64];
        // i/63 spans 0 to 1 inclusive, so pixel 0 has zero saturation or brightness and pixel 63
        // has full.
        for (int i = 0; i < 64; i++)
        {
            sat[i] = Color.HSVToRGB(h, i / 63f, v);
            brilho[i] = Color.HSVToRGB(h, s, i / 63f);
        }
        texSat.SetPixels32(sat); texSat.Apply(false);
        texBrilho.SetPixels32(brilho); texBrilho.Apply(false);
    }

    // --- as acoes da janela ---
    private static void TrocarLugar(bool calca)
    {
        // Choosing the garment already being edited is a no-op.
        if (Logos.Calca == calca) return;
        Gravar();            // a parte que estava guarda o que mexeu
        Logos.Calca = calca;
        Plugin.Registro.LogInfo($"logos: editando {(calca ? "a calca/bermuda" : "a camisa")}");
        Atualizar();
        // A failure here only logs a warning, because the garment switch has already been stored.
        try { Categorias.RemarcarLogo(grade); }
        catch (Exception e) { Aviso($"remarcar: {e.Message}"); }
    }

    private static void EscolherCor(string cor)
    {
        // Nesta 0 is the "none" logo and has no colour; a negative Nesta means no logo is bound.
        if (Nesta < 0 || Nesta == 0) return; // nenhum nao tem cor
        Gravar();// o que estava pendente vai antes de virar outra cor
        // The colour is set on the value returned by LogosGrade.Copia, which is then handed to
        // Logos.Gravar.
        var e = LogosGrade.Copia(Logos.Atuais());
        e.Cor[Nesta] = cor;
        Logos.Gravar(e);
        Plugin.Registro.LogInfo($"logos: {Logos.Nomes[Nesta]} ({(Logos.Calca ? "calca" : "camisa")}) cor {cor}");
        Atualizar();
    }

    private static void Padrao()
    {
        // Any pending slider moves are written first. The defaults below then replace them for
        // this logo only.
        if (Nesta < 0) return;
        Gravar();
        var e = LogosGrade.Copia(Logos.Atuais());
        // Defaults come per garment, so resetting on the shorts uses the shorts' size, height and
        // side.
        var p = Logos.Escolhas.Padrao(Logos.Calca);
        e.Tamanho[Nesta] = p.Tamanho[Nesta];
        e.Altura[Nesta] = p.Altura[Nesta];
        e.Lado[Nesta] = p.Lado[Nesta];
        // Colour goes back to "auto" except on logo 0, which has no colour.
        if (Nesta != 0) e.Cor[Nesta] = "auto";
        Logos.Gravar(e);
        Plugin.Registro.LogInfo($"logos: {Logos.Nomes[Nesta]} ({(Logos.Calca ? "calca" : "camisa")}) de volta ao padrao");
        Atualizar();
    }

    // --- as barras: o valor de cada uma ---
    private static float Valor(Logos.Escolhas e, int i)
        => i == 0 ? e.Tamanho[Nesta]
            : i == 1 ? e.Altura[Nesta]
            : e.Lado[Nesta];

    // as barras e os rotulos acompanham o que esta na memoria
    private static void Sincronizar(bool sempre)
    {
        // Without sempre, a slider is moved only when it is more than 0.05 off the stored value,
        // so the rounding in Gravar does not nudge a slider that already matches.
        if (barras == null || Nesta < 0) return;
        var e = Logos.Atuais();
        var pt = Categorias.Portugues();
        for (int i = 0; i < barras.Length; i++)
        {
            var b = barras[i];
            var v = Valor(e, i);
            // Setting Ultimo with the value stops Passo or Colher from reading the resync as a
            // player move.
            if (sempre || Math.Abs(b.S.value - v) > 0.05f)
            {
                b.S.SetValueWithoutNotify(v);
                b.Ultimo = v;
            }
            EscreverTextos(b, i, pt);
        }
    }

    // acompanha o que se arrasta e grava 0,3s depois que para
    internal static void Passo()
    {
        // Does nothing until the panel exists and a logo is bound.
        if (painel == null || barras == null || Nesta < 0) return;
        // A panel with no UI panel has been detached from the page, so pending edits are flushed
        // and the header hidden.
        if (painel.panel == null)
        {
            Gravar();
            if (cabeca != null && cabeca.panel != null) cabeca.style.display = DisplayStyle.None;
            return;
        }
        // Debounced writes are checked before the display test, so edits still get saved after the
        // panel is hidden.
        if (pendente && Time.unscaledTime - mudouEm > Espera) Gravar();
        if (corPendente && Time.unscaledTime - corMudouEm > Espera) GravarCor();
        // resolvedStyle reflects the display set in Mostrar, so the slider polling below runs only
        // while the panel is visible.
        if (painel.resolvedStyle.display == DisplayStyle.None) return;
        // uma vez so, quando a pagina se assenta: onde ficou o cabecalho
        if (conferir && cabeca.layout.height > 0)
        {
            // Cleared first so this position log appears only once after each move of the panel.
            conferir = false;
            var areaCabeca = cabeca.worldBound;
            var areaGrade = grade?.worldBound ?? default;
            Plugin.Registro.LogInfo($"logos: cabecalho em x {areaCabeca.x:0} y {areaCabeca.y:0} ({areaCabeca.width:0}x{areaCabeca.height:0}), grade em y {areaGrade.y:0}");
        }
        // The colour picker is polled only on tab 1 and the position sliders only on tab 2.
        if (aba == 1) PassoCor();
        if (aba != 2) return;
        var pt = Categorias.Portugues();
        for (int i = 0; i < barras.Length; i++)
        {
            var b = barras[i];
            var v = b.S.value;
            // Moves below 0.01 count as noise; a real move restarts the Espera timer, so a long
            // drag is saved only after it stops.
            if (Math.Abs(v - b.Ultimo) > 0.01f)
            {
                b.Ultimo = v;
                pendente = true;
                mudouEm = Time.unscaledTime;
            }
            EscreverTextos(b, i, pt);
        }
        // While nothing is pending, the sliders follow the stored values, so changes written by
        // other code show up.
        if (pendente && Time.unscaledTime - mudouEm > Espera) Gravar();
        else if (!pendente) Sincronizar(sempre: false);
    }

    // as barras mexeram? traduz pra RGB, repinta a previa e guarda um
    // rascunho novo; o hex mexeu? traduz pra HSV e empurra nas barras. Mesmo
    // laco, sentidos opostos, e o ultimo que virou nunca eh revertido
    private static void PassoCor()
    {
        // Needs the picker built and open, and a logo that has colour.
        if (hsv == null || !seletorAberto || Nesta == 0) return;
        // Slider moves win over the hex field in the same poll, so the colour that changed last is
        // the one kept.
        var barra = false;
        foreach (var b in hsv)
            if (Math.Abs(b.S.value - b.Ultimo) > 0.01f)
            {
                b.Ultimo = b.S.value;
                barra = true;
            }
        // The preview follows the sliders at once, but the colour is only written after Espera
        // seconds without change.
        if (barra)
        {
            MostrarCor(Color.HSVToRGB(
                hsv[0].S.value / 360f, hsv[1].S.value / 100f, hsv[2].S.value / 100f));
            corPendente = true;
            corMudouEm = Time.unscaledTime;
            return;
        }
        // The hex field can hold null; "" treats it as empty text.
        var txt = hex.value ?? "";
        // hexUltimo is updated even for bad text, so an incomplete entry is parsed once rather
        // than on every poll.
        if (txt == hexUltimo) return;
        hexUltimo = txt;
        // Surrounding spaces and any leading '#' are dropped. Only six hex digits are accepted, so
        // "#abc" or "1234567" leaves the picker unchanged.
        var limpo = txt.Trim().TrimStart('#');
        // The colour is converted to HSV and pushed into the sliders with Ultimo set, so the next
        // poll does not take it for a slider drag.
        if (limpo.Length == 6 && ColorUtility.TryParseHtmlString("#" + limpo, out var c))
        {
            Color.RGBToHSV(c, out var h, out var s, out var v);
            float[] val = { h * 360f, s * 100f, v * 100f };
            for (int i = 0; i < 3; i++)
            {
                hsv[i].S.SetValueWithoutNotify(val[i]);
                hsv[i].Ultimo = val[i];
            }
            previa.style.backgroundColor = c;
            MostrarCor(c);
            corPendente = true;
            corMudouEm = Time.unscaledTime;
        }
    }
    private static void GravarCor()
    {
        // corPendente is cleared before any work. Atualizar calls Gravar, which calls GravarCor
        // again, and the cleared flag ends that chain.
        if (!corPendente) return;
        corPendente = false;
        // A custom colour for logo 0 or an unbound panel is dropped, since the flag is already
        // cleared.
        if (hsv == null || Nesta < 0 || Nesta == 0) return;
        var c = Color.HSVToRGB(
            hsv[0].S.value / 360f, hsv[1].S.value / 100f, hsv[2].S.value / 100f);
        var e = LogosGrade.Copia(Logos.Atuais());
        // Stored as "#RRGGBB" from the current slider values; the hex text itself is not stored.
        e.Cor[Nesta] = "#" + ColorUtility.ToHtmlStringRGB(c);
        Logos.Gravar(e);
        Plugin.Registro.LogInfo($"logos: {Logos.Nomes[Nesta]} ({(Logos.Calca ? "calca" : "camisa")}) cor propria {e.Cor[Nesta]}");
        Atualizar();
    }

    // anota o que as barras andaram desde a ultima leitura
    private static void Colher()
    {
        // Catches slider moves that Passo has not polled yet, so Gravar does not miss them when
        // the tab or logo changes first.
        if (barras == null || Nesta < 0) return;
        foreach (var b in barras)
        {
            var v = b.S.value;
            // Uses the same 0.01 tolerance as Passo and sets the same pendente and mudouEm state.
            if (Math.Abs(v - b.Ultimo) > 0.01f)
            {
                b.Ultimo = v;
                pendente = true;
                mudouEm = Time.unscaledTime;
            }
        }
    }

    private static void Gravar()
    {
        // The colour is written first, then the sliders are read, so both edits land on the same
        // logo before Nesta changes.
        GravarCor();
        Colher();
        // pendente is cleared even when nothing is written, so a stale flag never carries over to
        // another logo.
        if (!pendente || barras == null || Nesta < 0) { pendente = false; return; }
        pendente = false;
        var e = LogosGrade.Copia(Logos.Atuais());
        // Values are rounded before storing, for example 72.4 becomes 72. This matches the whole
        // steps the arrows move by.
        e.Tamanho[Nesta] = (float)Math.Round(barras[0].S.value);
        e.Altura[Nesta] = (float)Math.Round(barras[1].S.value);
        e.Lado[Nesta] = (float)Math.Round(barras[2].S.value);
        Logos.Gravar(e);
        Plugin.Registro.LogInfo($"logos: {Logos.Nomes[Nesta]} ({(Logos.Calca ? "calca" : "camisa")}) pelas barras: " +
                                $"tamanho {e.Tamanho[Nesta]:0}% altura {e.Altura[Nesta]:0} mm lado {e.Lado[Nesta]:0} mm");
    }

    private static void Aviso(string s)
    {
        // Only the first warning of the session is logged, so a failure that repeats every frame
        // does not flood the log.
        if (avisou) return;
        avisou = true;
        Plugin.Registro.LogWarning($"logos (barras): {s}");
    }
}
