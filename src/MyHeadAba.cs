/*
 * Builds a two-tab slider panel: the first tab edits float config entries for the head overlay and
 * eyes, the second edits per-accessory offsets held by AjusteMyHead. Montar creates every control
 * once, and raiz stays null if any part fails. Mostrar shows it alone on the face-paint page for the
 * MyHead key, hiding the page's other children, and gives them back for any other key. TrocarAba
 * and TrocarPeca first flush pending edits, then switch what is shown and reload stored values. On
 * each call, Passo compares every visible slider with its last known value, sets a pending flag and
 * stamps mudouEm, and calls Gravar once Espera seconds pass with no further change. Writing head
 * config sets remontarEm, and a later Passo call fires the rebuild; all state is static, so only
 * one panel exists at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UIElements;

namespace ManagerSuite {

internal static class MyHeadAba {
    internal const string Chave = "myhead";
    private const string Nome = "FMManagerSuite_MyHeadAba";
    /// <summary>
    /// Seconds of quiet after the last slider change before Gravar runs; a change at 10.0 is
    /// written by the first Passo call after 10.3.
    /// </summary>
    private const float Espera = 0.3f;

    private static VisualElement raiz;
    private static VisualElement corpoCabeca;
    private static VisualElement corpoEa;
    private static TextElement aviso;
    private static ScrollView rolagem;
    private static Button[] abas;
    private static Button[] botoesPeca;
    private static TextElement nomePeca;
    private static Button padraoEa;
    /// <summary>
    /// 0 shows the head body and 1 the accessory body; it also picks which rows Passo watches.
    /// </summary>
    private static int aba;
    /// <summary>
    /// A pending flag is set by Passo when a slider moved and cleared by Gravar or a Default
    /// button; while it is set, LerCfg and LerEa return early so unsaved slider positions aren't
    /// overwritten by stored values. avisou lets Aviso log only its first warning.
    /// </summary>
    private static bool pendenteCfg, pendenteEa, avisou, montadoNaPagina;
    /// <summary>
    /// Unscaled time of the most recent slider change; each new change restarts the Espera wait.
    /// </summary>
    private static float mudouEm;

    private static bool Pt => Categorias.Portugues();
    /// <summary>
    /// Evaluated on every call, so labels follow the language in effect whenever they are
    /// refreshed.
    /// </summary>
    private static string T(string pt, string en) => Pt ? pt : en;

    // Controles nativos da cabeca. O slider e o mesmo do Sculpt (modelo da barra, com o
    // slider numa VisualElement "slider-container").
    private class Barra {
        public Slider S;
        public TextElement Titulo;
        public TextElement Esq, Dir;
        public VisualElement Bloco;
        /// <summary>
        /// Last value seen or set by code; Passo treats a difference above 0.001 as a user edit.
        /// </summary>
        public float Ultimo;
        /// <summary>
        /// Step for the arrow buttons and rounding; below 1 the number is shown with one decimal.
        /// </summary>
        public float Passo = 1f;
    }

    // cabeca: chave e secao/opcao do MyHead, fator de exibicao (a config guarda metros e a unidade
    // e milimetro, o olho e porcentagem) e titulo/extremos em pt e en
    private class LinhaCfg {
        public string Secao, Opcao, En, Pt, Unidade, EsqEn, EsqPt, DirEn, DirPt;
        /// <summary>
        /// Fator turns the stored value into the shown one: OffY 0.012 with Fator 1000 shows 12 mm,
        /// Scale 1.05 with Fator 100 shows 105 %; Min, Max and Passo are in shown units.
        /// </summary>
        public float Fator, Min, Max, Passo;
        /// <summary>
        /// Null when MyHeadPonte.Opcao returns no entry; the row is then disabled and skipped when
        /// reading and writing.
        /// </summary>
        public ConfigEntry<float> E;
        public Barra B;
    }
    private static readonly LinhaCfg[] cabeca = new[] {
        new LinhaCfg { Secao = "Overlay", Opcao = "Scale", En = "Head size", Pt = "Tamanho da cabeça",
            Fator = 100, Min = 80, Max = 120, Passo = 0.5f, Unidade = "%",
            EsqEn = "Smaller", EsqPt = "Menor", DirEn = "Larger", DirPt = "Maior" },
        new LinhaCfg { Secao = "Overlay", Opcao = "OffY", En = "Height", Pt = "Altura",
            Fator = 1000, Min = -30, Max = 30, Passo = 1, Unidade = "mm",
            EsqEn = "Lower", EsqPt = "Mais baixo", DirEn = "Higher", DirPt = "Mais alto" },
        new LinhaCfg { Secao = "Overlay", Opcao = "OffZ", En = "Forward / back", Pt = "Frente / trás",
            Fator = 1000, Min = -30, Max = 30, Passo = 1, Unidade = "mm",
            EsqEn = "Back", EsqPt = "Para trás", DirEn = "Forward", DirPt = "Para frente" },
        new LinhaCfg { Secao = "Overlay", Opcao = "OffX", En = "Left / right", Pt = "Esquerda / direita",
            Fator = 1000, Min = -20, Max = 20, Passo = 1, Unidade = "mm",
            EsqEn = "Left", EsqPt = "Esquerda", DirEn = "Right", DirPt = "Direita" },
        new LinhaCfg { Secao = "Overlay", Opcao = "NeckRake", En = "Neck back", Pt = "Pescoço para trás",
            Fator = 1000, Min = 0, Max = 40, Passo = 1, Unidade = "mm",
            EsqEn = "Less", EsqPt = "Menos", DirEn = "More", DirPt = "Mais" },
        new LinhaCfg { Secao = "Eyes", Opcao = "EyeSize", En = "Eye size", Pt = "Tamanho dos olhos",
            Fator = 100, Min = 80, Max = 200, Passo = 1, Unidade = "%",
            EsqEn = "Smaller", EsqPt = "Menor", DirEn = "Larger", DirPt = "Maior" },
        new LinhaCfg { Secao = "Eyes", Opcao = "EyeRecess", En = "Eye depth", Pt = "Olhos para dentro",
            Fator = 1000, Min = 0, Max = 20, Passo = 0.5f, Unidade = "mm",
            EsqEn = "Out", EsqPt = "Para fora", DirEn = "In", DirPt = "Para dentro" },
    };

    // acessorios do EA FC: cabelo, barba e oculos tem os mesmos campos; a gola tem os seus
    private class LinhaEa {
        public string Campo, En, Pt, Unidade;
        public float Min, Max, Passo;
        public Barra B;
    }
    /// <summary>
    /// Order matches the botoesPeca indexes; "gola" uses the gola rows, the others share campos.
    /// </summary>
    private static readonly string[] pecas = { "cabelo", "barba", "oculos", "gola" };
    /// <summary>
    /// Values are kept in shown units with no factor, read and written by Campo name through Valor
    /// and Escrever.
    /// </summary>
    private static readonly LinhaEa[] campos = {
        new LinhaEa { Campo = "Altura", En = "Height", Pt = "Altura", Min = -60, Max = 60, Passo = 1, Unidade = "mm" },
        new LinhaEa { Campo = "Frente", En = "Forward / back", Pt = "Frente / trás", Min = -60, Max = 60, Passo = 1, Unidade = "mm" },
        new LinhaEa { Campo = "Lado", En = "Left / right", Pt = "Esquerda / direita", Min = -40, Max = 40, Passo = 1, Unidade = "mm" },
        new LinhaEa { Campo = "Tamanho", En = "Size", Pt = "Tamanho", Min = 50, Max = 200, Passo = 0.5f, Unidade = "%" },
        new LinhaEa { Campo = "Largura", En = "Width", Pt = "Largura", Min = 50, Max = 200, Passo = 0.5f, Unidade = "%" },
        new LinhaEa { Campo = "Inclinacao", En = "Tilt (forward/back)", Pt = "Inclinar (frente/trás)", Min = -45, Max = 45, Passo = 1, Unidade = "°" },
        new LinhaEa { Campo = "Giro", En = "Tilt sideways", Pt = "Inclinar de lado", Min = -45, Max = 45, Passo = 1, Unidade = "°" },
        new LinhaEa { Campo = "Distancia", En = "Distance from skin", Pt = "Distância da pele", Min = 0, Max = 20, Passo = 0.5f, Unidade = "mm" },
    };
    /// <summary>
    /// Bound by index: [0] to AjusteMyHead.GolaForca, [1] to GolaFaixa.
    /// </summary>
    private static readonly LinhaEa[] gola = {
        new LinhaEa { Campo = "Forca", En = "Neck shaped like EA", Pt = "Pescoço na forma do EA", Min = 0, Max = 100, Passo = 10, Unidade = "%" },
        new LinhaEa { Campo = "Faixa", En = "Band above the collar", Pt = "Faixa acima da gola", Min = 4, Max = 80, Passo = 2, Unidade = "mm" },
    };
    /// <summary>
    /// Starts at hair, matching the first segment, which Montar marks selected.
    /// </summary>
    private static string peca = "cabelo";

    // Mudar a config do MyHead nao alcanca a cabeca na hora: depois de gravar, monta de novo na mao.
    private static float remontarEm = -1f;

    /// <summary>
    /// Elements paired with their earlier display style; Restaurar puts those styles back and
    /// empties the list.
    /// </summary>
    private static readonly List<(VisualElement, StyleEnum<DisplayStyle>)> escondidos = new List<(VisualElement, StyleEnum<DisplayStyle>)>();

    /// <summary>
    /// Gravar runs before hiding so edits still inside the Espera window are not lost.
    /// </summary>
    private static void Esconder() {
        if (raiz == null) return;
        Gravar();
        raiz.style.display = DisplayStyle.None;
        Restaurar();
    }

    // Volta a mostrar so o que o manager escondeu; o resto é do FM, nao pode sumir.
    private static void Restaurar() {
        foreach (var (e, d) in escondidos) {
            // A failure on one element is swallowed so the rest are still restored and the list is
            // cleared.
            try { e.style.display = d; } catch { }
        }
        escondidos.Clear();
    }

    // sobe da grade ate o filho do HeadTabView; sem ele, usa o pai do primeiro ScrollView
    private static VisualElement Pagina(SI.Bindable.GridSelector grade) {
        VisualElement rolavel = null;
        var caminho = new StringBuilder();
        // caminho records type and name of each ancestor, capped near 600 characters, only for the
        // warning. If HeadTabView is absent, the fallback is the parent of the first ScrollView
        // met, otherwise the grid's own parent.
        for (VisualElement e = grade; e != null; e = e.hierarchy.parent) {
            var pai = e.hierarchy.parent;
            if (caminho.Length < 600)
                caminho.Append(" < ").Append(e.GetType().Name).Append(" '").Append(e.name).Append('\'');
            if (pai != null && pai.name == "HeadTabView") return e;
            if (rolavel == null && e.TryCast<ScrollView>() != null) rolavel = e;
        }
        Aviso("HeadTabView nao achado acima da grade; uso o pai do ScrollView. Caminho:" + caminho.ToString());
        return rolavel?.hierarchy.parent ?? grade.hierarchy.parent;
    }

    /// <summary>
    /// The template check comes first because NovaBarra instantiates it. On any failure raiz is
    /// left null, and Atualizar, LerCfg, LerEa, Passo and Gravar then all return early.
    /// </summary>
    private static bool Montar() {
        if (LogosPainel.Modelo() == null) {
            Aviso("modelo da barra do Sculpt nao encontrado");
            return false;
        }
        raiz = new VisualElement { name = Nome };
        raiz.style.flexDirection = FlexDirection.Column;
        raiz.style.flexGrow = 1f;
        raiz.style.flexShrink = 1f;

        var linhaAbas = LogosPainel.Linha();
        linhaAbas.style.marginBottom = 16f;
        linhaAbas.style.flexShrink = 0f;
        // Button indexes equal the aba values passed to TrocarAba.
        abas = new[] {
            LogosPainel.AbaNativa(T("Cabeça", "Head"), "game-concepts-top", () => TrocarAba(0)),
            LogosPainel.AbaNativa(T("Acessórios EA FC", "EA FC Accessories"), null, () => TrocarAba(1)),
        };
        abas[0].AddToClassList("buttongroup__button--leading");
        abas[1].AddToClassList("buttongroup__button--trailing");
        foreach (var b in abas) linhaAbas.Add(b);
        raiz.Add(linhaAbas);

        rolagem = new ScrollView(ScrollViewMode.Vertical);
        rolagem.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        rolagem.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        rolagem.style.flexGrow = 1f;
        raiz.Add(rolagem);

        aviso = Texto("", 14f, 0.75f);
        aviso.style.marginBottom = 12f;
        rolagem.Add(aviso);

        corpoCabeca = Coluna();
        // A missing entry still gets a bar, only disabled, so the layout stays the same.
        foreach (var l in cabeca) {
            l.E = MyHeadPonte.Opcao<float>(l.Secao, l.Opcao);
            l.B = NovaBarra(corpoCabeca, l.Min, l.Max, l.Passo);
            if (l.B == null) return Falhou();
            if (l.E == null) l.B.Bloco.SetEnabled(false);
        }
        var botoesCabeca = LogosPainel.Linha();
        botoesCabeca.Add(LogosPainel.Pilula(T("Padrão", "Default"), PadraoCabeca));
        // Rebuilds from what is already stored; slider moves still inside the Espera window are
        // written later.
        botoesCabeca.Add(LogosPainel.Pilula(T("Aplicar agora", "Apply now"), () => {
            Plugin.Registro.LogInfo("myhead (aba): aplicar agora");
            MyHeadPonte.Remontar();
        }));
        corpoCabeca.Add(botoesCabeca);
        rolagem.Add(corpoCabeca);

        corpoEa = Coluna();
        var segmentos = LogosPainel.Linha();
        segmentos.AddToClassList("buttongroup");
        segmentos.AddToClassList("SegmentedButtonRow");
        segmentos.style.marginBottom = 12f;
        botoesPeca = new Button[pecas.Length];
        for (int i = 0; i < pecas.Length; i++) {
            // p is declared inside the loop, so each lambda captures its own piece name.
            string p = pecas[i];
            string rotulo = p == "cabelo" ? T("Cabelo", "Hair")
                : p == "barba" ? T("Barba", "Beard")
                : p == "oculos" ? T("Óculos", "Glasses")
                : T("Gola", "Collar");
            botoesPeca[i] = LogosPainel.Segmento(rotulo, i == 0, () => TrocarPeca(p));
            segmentos.Add(botoesPeca[i]);
        }
        corpoEa.Add(segmentos);

        nomePeca = Texto("", 14f, 0.75f);
        nomePeca.style.marginBottom = 16f;
        corpoEa.Add(nomePeca);
        // Both row sets live in corpoEa; Atualizar shows only one of them at a time.
        foreach (var l in campos) {
            l.B = NovaBarra(corpoEa, l.Min, l.Max, l.Passo);
            if (l.B == null) return Falhou();
        }
        foreach (var l in gola) {
            l.B = NovaBarra(corpoEa, l.Min, l.Max, l.Passo);
            if (l.B == null) return Falhou();
        }
        padraoEa = LogosPainel.Pilula(T("Padrão", "Default"), PadraoEa);
        padraoEa.style.alignSelf = Align.FlexStart;
        corpoEa.Add(padraoEa);
        rolagem.Add(corpoEa);

        Plugin.Registro.LogInfo("myhead (aba): controles montados (cabeca, acessorios EA FC)");
        return true;
    }

    private static bool Falhou() {
        raiz = null;
        return false;
    }

    /// <summary>
    /// Full width capped at 560 px and not shrinking, so the scroll view scrolls instead of
    /// squashing rows.
    /// </summary>
    private static VisualElement Coluna() {
        return new VisualElement {
            style = {
                flexDirection = FlexDirection.Column,
                flexShrink = 0f,
                width = Length.Percent(100f),
                maxWidth = 560f,
            }
        };
    }

    private static TextElement Texto(string t, float tam, float opacidade) {
        var txt = new SI.Bindable.SIText();
        txt.AddToClassList("global-text-primary");
        txt.style.fontSize = tam;
        txt.style.opacity = opacidade;
        txt.style.whiteSpace = WhiteSpace.Normal;
        txt.text = t;
        return txt;
    }

    /// <summary>
    /// The block is added to the container before the Slider lookup, and returning null makes
    /// Montar give up. Esq and Dir stay null if the template lacks those labels, and Textos checks
    /// for that. Ultimo is seeded from the initial value so the first Passo call sees no change.
    /// </summary>
    private static Barra NovaBarra(VisualElement dentro, float min, float max, float passo) {
        var bloco = new VisualElement();
        bloco.AddToClassList("margin-bottom-32");
        var titulo = new SI.Bindable.SIText();
        foreach (var cls in new[] { "heading-xsmall-14px", "global-text-primary", "padding-horizontal-global-padding-regular" })
            titulo.AddToClassList(cls);
        bloco.Add(titulo);
        var modelo = LogosPainel.Modelo().Instantiate();
        bloco.Add(modelo);
        dentro.Add(bloco);

        var s = modelo.Q("slider", className: null)?.TryCast<Slider>();
        if (s == null) {
            Aviso("barra sem Slider no modelo");
            return null;
        }
        s.lowValue = min;
        s.highValue = max;
        var b = new Barra {
            S = s,
            Titulo = titulo,
            Bloco = bloco,
            Passo = passo,
            Esq = modelo.Q("left-side-text", className: null)?.TryCast<TextElement>(),
            Dir = modelo.Q("right-side-text", className: null)?.TryCast<TextElement>(),
        };
        b.Ultimo = s.value;
        var recipiente = modelo.Q("slider-container", className: null) ?? modelo;
        // Arrows go on both ends of "slider-container", or of the template root if that element is
        // absent.
        recipiente.Insert(0, Seta(b, -1));
        recipiente.Add(Seta(b, 1));
        return b;
    }

    // A seta troca o valor por um passo da barra, dentro dos limites do slider
    private static Button Seta(Barra b, int dir) {
        var btn = new Button();
        btn.text = dir < 0 ? "<" : ">";
        btn.RemoveFromClassList("unity-button");
        btn.clicked += new Action(() => {
            // Value 12.3 with step 1 rounds to 12, then becomes 13; the clamp keeps it in range.
            // Setting value notifies, so Passo sees the change against Ultimo and saves it like a
            // drag.
            float v = Arred(b.S.value, b.Passo) + dir * b.Passo;
            b.S.value = Math.Clamp(v, b.S.lowValue, b.S.highValue);
        });
        btn.AddToClassList("body-md-strong");
        btn.AddToClassList("global-text-primary");
        btn.style.width = 28;
        btn.style.height = 28;
        btn.style.flexShrink = 0;
        btn.style.marginLeft = dir < 0 ? 0 : 12;
        btn.style.marginRight = dir < 0 ? 12 : 0;
        btn.style.marginTop = 0;
        btn.style.marginBottom = 0;
        btn.style.paddingLeft = 0;
        btn.style.paddingRight = 0;
        btn.style.paddingTop = 0;
        btn.style.paddingBottom = 0;
        btn.style.backgroundColor = new Color(1, 1, 1, 0.08f);
        btn.style.unityTextAlign = TextAnchor.MiddleCenter;
        LogosPainel.Contorno(btn, new Color(1, 1, 1, 0.35f), 1);
        LogosPainel.Cantos(btn, 4);
        return btn;
    }

    /// <summary>
    /// Rounds to the nearest multiple of passo with Math.Round's to-even midpoint: with step 1,
    /// 12.5 gives 12 and 13.5 gives 14; with step 0.5, 99.7 gives 99.5.
    /// </summary>
    private static float Arred(float v, float passo) => (float)(Math.Round(v / passo) * passo);

    // poe o valor sem avisar o slider, alargando os limites se o valor passar deles
    private static void Ajustar(Barra b, float v) {
        if (v < b.S.lowValue) b.S.lowValue = v;
        if (v > b.S.highValue) b.S.highValue = v;
        b.S.SetValueWithoutNotify(v);
        b.Ultimo = v;
    }

    /// <summary>
    /// Builds titles such as "Height  +12 mm" or "Head size  102.5 %"; '+' is added only for
    /// positive values when sinal is set. Invariant culture keeps '.' as the separator. Text is
    /// assigned only when it differs.
    /// </summary>
    private static void Textos(Barra b, string nome, string unidade, string esq, string dir, bool sinal) {
        float v = Arred(b.S.value, b.Passo);
        string num = v.ToString(b.Passo < 1f ? "0.#" : "0", CultureInfo.InvariantCulture);
        string titulo = $"{nome}  {(sinal && v > 0f ? "+" : "")}{num} {unidade}";
        if (b.Titulo.text != titulo) b.Titulo.text = titulo;
        if (b.Esq != null && b.Esq.text != esq) b.Esq.text = esq ?? "";
        if (b.Dir != null && b.Dir.text != dir) b.Dir.text = dir ?? "";
    }

    /// <summary>
    /// Gravar runs before aba changes so edits are written for the tab being left; Atualizar then
    /// also reloads the accessory values.
    /// </summary>
    private static void TrocarAba(int i) {
        Gravar();
        aba = i;
        Plugin.Registro.LogInfo($"myhead (aba): aba {i} (0 cabeca, 1 acessorios EA FC)");
        LerCfg();
        Atualizar();
    }

    /// <summary>
    /// Gravar writes to the current peca, so it has to run before the switch, or hair values would
    /// be saved into the beard.
    /// </summary>
    private static void TrocarPeca(string p) {
        Gravar();
        peca = p;
        Atualizar();
    }

    /// <summary>
    /// Any piece other than beard or glasses maps to the hair source; null means nothing of that
    /// kind is worn.
    /// </summary>
    private static string Origem(string p) {
        if (p == "barba") return AjusteMyHead.Barba;
        if (p == "oculos") return AjusteMyHead.Oculos;
        return AjusteMyHead.Cabelo;
    }

    /// <summary>
    /// Derives all visibility and enabled state from aba and peca. Accessory rows are disabled when
    /// nothing is worn, while Default stays enabled for the collar.
    /// </summary>
    private static void Atualizar() {
        if (raiz == null) return;
        for (int i = 0; i < abas.Length; i++)
            LogosPainel.MarcarAba(abas[i], i == aba);
        corpoCabeca.style.display = aba == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        corpoEa.style.display = aba == 1 ? DisplayStyle.Flex : DisplayStyle.None;

        // The warning appears only when the entry exists and is false; a missing entry shows
        // nothing.
        var ligado = MyHeadPonte.Opcao<bool>("Manager", "Enabled");
        aviso.text = ligado != null && !ligado.Value
            ? T("O MyHead está desligado no config dele.", "MyHead is turned off in its config.")
            : "";
        aviso.style.display = aviso.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;

        for (int i = 0; i < pecas.Length; i++)
            LogosPainel.MarcarSegmento(botoesPeca[i], pecas[i] == peca);

        bool ehGola = peca == "gola";
        string origem = ehGola ? null : Origem(peca);
        if (ehGola) {
            nomePeca.text = T("Pescoço na gola da parte de cima do EA FC", "Neck at the collar of the EA FC top");
        } else {
            nomePeca.text = origem ?? (peca == "barba" ? T("Nenhuma barba do EA FC vestida", "No EA FC beard worn")
                : peca == "oculos" ? T("Nenhum óculos do EA FC vestido", "No EA FC glasses worn")
                : T("Nenhum cabelo do EA FC vestido", "No EA FC hair worn"));
        }
        foreach (var l in campos) {
            l.B.Bloco.style.display = ehGola ? DisplayStyle.None : DisplayStyle.Flex;
            l.B.Bloco.SetEnabled(origem != null);
        }
        foreach (var l in gola)
            l.B.Bloco.style.display = ehGola ? DisplayStyle.Flex : DisplayStyle.None;
        padraoEa.SetEnabled(ehGola || origem != null);
        LerEa();
    }

    private static void LerCfg() {
        if (raiz == null || pendenteCfg) return;
        foreach (var l in cabeca) {
            if (l.E == null) continue;
            // Reads and rounds in shown units and calls Ajustar only on a real difference; the '+'
            // sign is used for mm rows only.
            float v = Arred(l.E.Value * l.Fator, l.Passo);
            if (Math.Abs(v - l.B.S.value) > 0.001f) Ajustar(l.B, v);
            Textos(l.B, T(l.Pt, l.En), l.Unidade, T(l.EsqPt, l.EsqEn), T(l.DirPt, l.DirEn), l.Unidade == "mm");
        }
    }

    private static void LerEa() {
        if (raiz == null || pendenteEa) return;
        if (peca == "gola") {
            Ajustar(gola[0].B, AjusteMyHead.GolaForca);
            Ajustar(gola[1].B, AjusteMyHead.GolaFaixa);
        } else {
            // A null result leaves the bars as they were; the texts are refreshed either way.
            var v = AjusteMyHead.De(Origem(peca), peca);
            if (v != null) {
                foreach (var l in campos) Ajustar(l.B, Valor(v, l.Campo));
            }
        }
        TextosEa();
    }

    private static void TextosEa() {
        foreach (var l in peca == "gola" ? gola : campos) {
            string nome = T(l.Pt, l.En);
            // Forca at 0 is shown as "off" instead of a number; other rows show a sign for mm and
            // ° units but not for %.
            if (l.Campo == "Forca" && l.B.S.value <= 0.01f) {
                nome = T(l.Pt, l.En) + "  " + T("desligado", "off");
                if (l.B.Titulo.text != nome) l.B.Titulo.text = nome;
            } else {
                Textos(l.B, nome, l.Unidade, null, null, l.Unidade != "%");
            }
        }
    }

    /// <summary>
    /// Any Campo not matched falls through to Distancia, so names in campos must match these cases
    /// exactly, here and in Escrever.
    /// </summary>
    private static float Valor(AjusteMyHead.Valores v, string campo) {
        switch (campo) {
            case "Altura": return v.Altura;
            case "Frente": return v.Frente;
            case "Lado": return v.Lado;
            case "Tamanho": return v.Tamanho;
            case "Largura": return v.Largura;
            case "Inclinacao": return v.Inclinacao;
            case "Giro": return v.Giro;
            default: return v.Distancia;
        }
    }

    private static void Escrever(AjusteMyHead.Valores v, string campo, float x) {
        switch (campo) {
            case "Altura": v.Altura = x; break;
            case "Frente": v.Frente = x; break;
            case "Lado": v.Lado = x; break;
            case "Tamanho": v.Tamanho = x; break;
            case "Largura": v.Largura = x; break;
            case "Inclinacao": v.Inclinacao = x; break;
            case "Giro": v.Giro = x; break;
            default: v.Distancia = x; break;
        }
    }

    /// <summary>
    /// Clearing pendenteCfg first keeps LerCfg from being skipped and stops a later Gravar from
    /// writing old slider values back over the defaults.
    /// </summary>
    private static void PadraoCabeca() {
        pendenteCfg = false;
        foreach (var l in cabeca) {
            if (l.E != null) l.E.Value = (float)l.E.DefaultValue;
        }
        Plugin.Registro.LogInfo("myhead (aba): cabeca de volta ao padrao do MyHead");
        LerCfg();
        remontarEm = Time.unscaledTime;
    }

    /// <summary>
    /// A worn accessory gets a new Valores with only Distancia set from DistanciaPadrao; the other
    /// fields are left as a new Valores has them.
    /// </summary>
    private static void PadraoEa() {
        pendenteEa = false;
        if (peca == "gola") {
            AjusteMyHead.GolaForca = 100f;
            AjusteMyHead.GolaFaixa = 20f;
        } else if (Origem(peca) != null) {
            AjusteMyHead.Gravar(AjusteMyHead.Chave(peca), new AjusteMyHead.Valores { Distancia = AjusteMyHead.DistanciaPadrao(peca) });
        }
        Plugin.Registro.LogInfo($"myhead (aba): {peca} do EA FC de volta ao padrao");
        LerEa();
    }

    /// <summary>
    /// Called with every list the face-paint grid gets. On Chave the panel is built once, put in
    /// the page that holds the grid and shown alone there: the page's other shown children are
    /// hidden and kept in escondidos. Any other key hides the panel and gives them back.
    /// </summary>
    internal static void Mostrar(SI.Bindable.GridSelector grade, string chave) {
        try {
            if (chave != Chave) {
                Esconder();
                return;
            }
            if (raiz == null && !Montar()) return;
            var pagina = Pagina(grade);
            if (pagina == null) return;
            if (raiz.hierarchy.parent != pagina) {
                raiz.RemoveFromHierarchy();
                pagina.hierarchy.Add(raiz);
                Plugin.Registro.LogInfo($"myhead (aba): painel {(montadoNaPagina ? "levado para" : "posto em")} {pagina.GetType().Name} '{pagina.name}'");
                montadoNaPagina = true;
            }
            // What is already hidden, by the game or by an earlier call, is left as it is.
            foreach (var e in pagina.hierarchy.Children()) {
                if (e == raiz || e.resolvedStyle.display == DisplayStyle.None) continue;
                escondidos.Add((e, e.style.display));
                e.style.display = DisplayStyle.None;
            }
            raiz.style.display = DisplayStyle.Flex;
            LerCfg();
            Atualizar();
        }
        catch (Exception e) { Aviso($"mostrar: {e.Message}"); }
    }

    /// <summary>
    /// The rebuild check runs before the raiz check, so a scheduled rebuild still fires once the
    /// panel is gone. A null panel means the panel has been detached, so pending edits are flushed;
    /// a hidden panel does nothing.
    /// </summary>
    internal static void Passo() {
        if (remontarEm > 0f && Time.unscaledTime >= remontarEm) {
            remontarEm = -1f;
            MyHeadPonte.Remontar();
        }
        if (raiz == null) return;
        if (raiz.panel == null) {
            Gravar();
            return;
        }
        if (raiz.resolvedStyle.display == DisplayStyle.None) return;

        if (aba == 0) {
            foreach (var l in cabeca) {
                if (l.E == null) continue;
                // Rows with no entry are skipped, so disabled bars never mark a change.
                if (Math.Abs(l.B.S.value - l.B.Ultimo) > 0.001f) {
                    l.B.Ultimo = l.B.S.value;
                    pendenteCfg = true;
                    mudouEm = Time.unscaledTime;
                }
                Textos(l.B, T(l.Pt, l.En), l.Unidade, T(l.EsqPt, l.EsqEn), T(l.DirPt, l.DirEn), l.Unidade == "mm");
            }
        } else if (aba == 1) {
            foreach (var l in peca == "gola" ? gola : campos) {
                if (Math.Abs(l.B.S.value - l.B.Ultimo) > 0.001f) {
                    l.B.Ultimo = l.B.S.value;
                    pendenteEa = true;
                    mudouEm = Time.unscaledTime;
                }
            }
            TextosEa();
        }
        // A change at 5.00 is written by a call at 5.31; a new change at 5.20 would move the write
        // past 5.50.
        if ((pendenteCfg || pendenteEa) && Time.unscaledTime - mudouEm > Espera) Gravar();
    }

    /// <summary>
    /// Head rows convert back by dividing: slider 12 over Fator 1000 stores 0.012. Only entries
    /// that differ by more than 1e-6 are written and logged, and a rebuild is scheduled only if at
    /// least one changed. For accessories, the current values come from De, all eight fields are
    /// overwritten and the result is saved under Chave(peca); if De returns null nothing is saved,
    /// though the flag is already cleared.
    /// </summary>
    private static void Gravar() {
        if (raiz == null) return;
        if (pendenteCfg) {
            pendenteCfg = false;
            var mudou = new StringBuilder();
            foreach (var l in cabeca) {
                if (l.E == null) continue;
                float v = Arred(l.B.S.value, l.Passo) / l.Fator;
                if (Math.Abs(v - l.E.Value) > 1e-06f) {
                    l.E.Value = v;
                    mudou.Append($" {l.Opcao}={v:0.####}");
                }
            }
            if (mudou.Length > 0) {
                Plugin.Registro.LogInfo("myhead (aba): config do MyHead:" + mudou.ToString());
                remontarEm = Time.unscaledTime;
            }
        }
        if (pendenteEa) {
            pendenteEa = false;
            if (peca == "gola") {
                AjusteMyHead.GolaForca = Arred(gola[0].B.S.value, gola[0].Passo);
                AjusteMyHead.GolaFaixa = Arred(gola[1].B.S.value, gola[1].Passo);
                Plugin.Registro.LogInfo($"myhead (aba): gola forca {AjusteMyHead.GolaForca:0}% faixa {AjusteMyHead.GolaFaixa:0} mm");
                return;
            }
            var v = AjusteMyHead.De(Origem(peca), peca);
            if (v != null) {
                foreach (var l in campos) Escrever(v, l.Campo, Arred(l.B.S.value, l.Passo));
                AjusteMyHead.Gravar(AjusteMyHead.Chave(peca), v);
                Plugin.Registro.LogInfo($"myhead (aba): {peca} do EA FC {v.Texto()}");
            }
        }
    }

    /// <summary>
    /// avisou is only ever set here, so one warning is logged per run.
    /// </summary>
    private static void Aviso(string s) {
        if (avisou) return;
        avisou = true;
        Plugin.Registro.LogWarning("myhead (aba): " + s);
    }
}
}
