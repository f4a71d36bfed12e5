/*
 * The part of LogosPainel that builds the panel once (Montar), pins its header (Fixar) and writes
 * the position sliders' texts (EscreverTextos). The header holds the three tabs (logos, colour,
 * position) and the shirt/shorts switch, and sits above the page's scroll view so it stays while
 * the grid scrolls. The panel holds the colour section (the palette swatches, the "+" and the
 * HSV/hex picker, whose tracks show hue, saturation and brightness strips) and the position
 * section (size, height and side sliders from the game's sculpt slider template, and Default).
 * Texts follow the game's language as it was when the panel was built.
 */
using System;
using System.Globalization;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace ManagerSuite;

internal static partial class LogosPainel
{
    // os limites das barras de posicao: tamanho em %, altura e lado em mm
    private static readonly float[] Minimo = { 40f, -150f, -150f }, Maximo = { 160f, 150f, 150f };
    // e os das barras da cor: matiz em graus, saturacao e brilho em %
    private static readonly float[] MaximoCor = { 360f, 100f, 100f };

    /// <summary>
    /// Fills painel, cabeca and every control; barras is set last, so a failure leaves the panel
    /// unbuilt and the next Mostrar tries again.
    /// </summary>
    private static bool Montar()
    {
        if (Modelo() == null)
        {
            Aviso("modelo da barra do Sculpt nao encontrado");
            return false;
        }
        bool pt = Categorias.Portugues();
        string T(string en, string ptb) => pt ? ptb : en;

        cabeca = new VisualElement { name = Nome + "_Cabecalho" };
        cabeca.style.flexDirection = FlexDirection.Column;
        cabeca.style.flexShrink = 0;
        cabeca.style.maxWidth = Largura;
        cabeca.style.marginBottom = 12;
        var linhaAbas = Linha();
        abas = new[] { Aba(T("Image", "Imagem"), null, 0), Aba(T("Colour", "Cor"), null, 1), Aba(T("Position", "Posição"), null, 2) };
        abas[0].AddToClassList("buttongroup__button--leading");
        abas[2].AddToClassList("buttongroup__button--trailing");
        foreach (var b in abas) linhaAbas.Add(b);
        cabeca.Add(linhaAbas);
        var linhaLugar = Linha();
        linhaLugar.AddToClassList("buttongroup");
        linhaLugar.AddToClassList("SegmentedButtonRow");
        linhaLugar.style.marginTop = 12;
        lugares = new[]
        {
            Segmento(T("Shirt", "Camisa"), true, () => TrocarLugar(false)),
            Segmento(T("Shorts", "Calção"), false, () => TrocarLugar(true)),
        };
        foreach (var b in lugares) linhaLugar.Add(b);
        cabeca.Add(linhaLugar);

        painel = new VisualElement { name = Nome };
        painel.style.flexDirection = FlexDirection.Column;
        painel.style.flexShrink = 0;
        painel.style.maxWidth = Largura;

        // aba Cor: as amostras quebram em linhas; o "+" fecha a grade
        cores = new VisualElement();
        var paleta = Linha();
        paleta.style.flexWrap = Wrap.Wrap;
        paleta.style.alignItems = Align.FlexStart;
        amostras.Clear();
        foreach (var cor in Paleta)
        {
            var b = Amostra(cor);
            amostras.Add((b, cor));
            paleta.Add(b);
        }
        mais = Amostra(null);
        paleta.Add(mais);
        cores.Add(paleta);
        seletor = new VisualElement();
        seletor.style.marginTop = 12;
        var topo = Linha();
        topo.style.marginBottom = 16;
        previa = new VisualElement();
        previa.style.width = 44;
        previa.style.height = 44;
        previa.style.marginRight = 12;
        Cantos(previa, 2);
        Contorno(previa, Borda, 1);
        topo.Add(previa);
        hex = new TextField { maxLength = 7 };
        hex.style.width = 120;
        topo.Add(hex);
        seletor.Add(topo);
        texMatiz = Faixa(64);
        texSat = Faixa(64);
        texBrilho = Faixa(64);
        var matiz = new Color32[64];
        for (int i = 0; i < 64; i++) matiz[i] = Color.HSVToRGB(i / 63f, 1f, 1f);
        texMatiz.SetPixels32(matiz);
        texMatiz.Apply(false);
        var faixas = new[] { texMatiz, texSat, texBrilho };
        var novasHsv = new Barra[3];
        for (int i = 0; i < 3; i++)
        {
            var b = NovaBarra(seletor);
            if (b == null) return false;
            b.S.lowValue = 0;
            b.S.highValue = MaximoCor[i];
            b.Ultimo = b.S.value;
            b.Titulo.text = TextosCor[i][pt ? 1 : 0];
            if (b.Esq != null) b.Esq.text = "0";
            if (b.Dir != null) b.Dir.text = MaximoCor[i].ToString(CultureInfo.InvariantCulture);
            if (b.Trilho != null) b.Trilho.style.backgroundImage = new StyleBackground(faixas[i]);
            novasHsv[i] = b;
        }
        hsv = novasHsv;
        cores.Add(seletor);
        painel.Add(cores);

        // aba Posicao: as tres barras e o Padrao
        posicao = new VisualElement();
        var novas = new Barra[3];
        for (int i = 0; i < 3; i++)
        {
            var b = NovaBarra(posicao);
            if (b == null) return false;
            b.S.lowValue = Minimo[i];
            b.S.highValue = Maximo[i];
            b.Ultimo = b.S.value;
            EscreverTextos(b, i, pt);
            novas[i] = b;
        }
        var padrao = Pilula(T("Default", "Padrão"), Padrao);
        padrao.style.alignSelf = Align.FlexStart;
        posicao.Add(padrao);
        painel.Add(posicao);
        barras = novas;
        Plugin.Registro.LogInfo("logos: painel montado (abas logos, cor e posicao; camisa e calcao)");
        return true;
    }

    // o cabecalho fica fora da rolagem da pagina, logo acima dela, para nao sumir quando a grade
    // rola; sem rolagem acima da grade, fica logo antes do painel
    private static void Fixar(VisualElement onde)
    {
        rolagem = null;
        for (var e = onde; e != null && rolagem == null; e = e.hierarchy.parent) rolagem = e.TryCast<ScrollView>();
        var pai = rolagem?.hierarchy.parent ?? onde;
        var antes = rolagem != null ? rolagem : painel;
        if (cabeca.hierarchy.parent == pai && pai.hierarchy.IndexOf(cabeca) == pai.hierarchy.IndexOf(antes) - 1) return;
        cabeca.RemoveFromHierarchy();
        pai.hierarchy.Insert(Math.Max(0, pai.hierarchy.IndexOf(antes)), cabeca);
        conferir = true;
    }

    // titulo com o valor (tamanho em %, altura e lado em mm com sinal) e os rotulos das pontas
    private static void EscreverTextos(Barra b, int i, bool pt)
    {
        var t = Textos[i];
        float v = (float)Math.Round(b.S.value);
        string num = v.ToString("0", CultureInfo.InvariantCulture);
        string titulo = i == 0 ? $"{t[pt ? 1 : 0]}  {num}%" : $"{t[pt ? 1 : 0]}  {(v > 0 ? "+" : "")}{num} mm";
        if (b.Titulo.text != titulo) b.Titulo.text = titulo;
        if (b.Esq != null && b.Esq.text != t[pt ? 3 : 2]) b.Esq.text = t[pt ? 3 : 2];
        if (b.Dir != null && b.Dir.text != t[pt ? 5 : 4]) b.Dir.text = t[pt ? 5 : 4];
    }
}
