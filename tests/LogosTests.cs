/*
 * Drives the Logos menu of the editor through the lapel badge grid. Abrir seeds the images, resets
 * both garments and opens a page on the Image tab for the shirt. The tests then pick rows, edit
 * colour and size, and read the save's logos.txt back; each of its lines holds garment, logo,
 * image, size, two more numbers and colour. One test builds a cylinder torso and checks where
 * Logos.Aplicar puts the crest.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameStubs;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace ManagerSuite.Tests;

// The Logos menu on the lapel badge grid of the stand-in editor, the edit panel, and the logos on a
// garment mesh.
public class LogosTests
{
    /// <summary>
    /// Built on each read from Saves.Pasta, so it follows the save chosen by Saves.Treinador and
    /// Saves.Clube; Linhas rereads the file every time, so each assertion sees the latest write.
    /// </summary>
    private static string Arquivo => Path.Combine(Jogo.Pasta, "wardrobe", "saves", Saves.Pasta, "logos.txt");
    private static string[] Linhas => File.ReadAllLines(Arquivo);
    /// <summary>
    /// The first UIDocument whose root holds the element named FMManagerSuite_LogosPainel; First
    /// throws while no such panel exists.
    /// </summary>
    private static VisualElement Painel => Object.FindObjectsOfType<UIDocument>()
        .Select(d => d.rootVisualElement.Q("FMManagerSuite_LogosPainel")).First(p => p != null);

    // as imagens das logos, o editor aberto, nenhuma escolha ainda; abre o botao na aba Imagem e na camisa
    internal static string Abrir(string botao)
    {
        foreach (var (logo, nome) in new[] { ("crest", "a.png"), ("crest", "b.png"), ("supplier", "s.png"), ("sponsor", "p.png") })
        {
            var d = Directory.CreateDirectory(Path.Combine(Jogo.Pasta, "wardrobe", "logos", logo)).FullName;
            if (!File.Exists(Path.Combine(d, nome))) File.WriteAllBytes(Path.Combine(d, nome), new Texture2D(8, 8).EncodeToPNG());
        }
        if (!Mundo.Editor.m_panelOpen) Mundo.AbrirEditor();
        // i runs 1 then 0: the shorts get their defaults first and the shirt last, leaving
        // Logos.Calca false, so each test starts on the shirt with nothing chosen.
        for (int i = 1; i >= 0; i--) { Logos.Calca = i == 1; Logos.Gravar(Logos.Escolhas.Padrao(Logos.Calca)); }
        var grade = Mundo.Abrir("Logos/" + botao);
        Mundo.Clicar("Image");
        Mundo.Clicar("Shirt");
        return grade;
    }

    [Fact]
    public void UmaLogoEscolhidaVaiParaOSaveEFicaMarcada()
    {
        var grade = Abrir("Club Crest");
        // a linha 0 do jogo (nenhum) e as duas imagens do escudo; as vagas vazias ficam fora
        Assert.Contains("grid manager.attirelapelbadge: 3 rows", grade);
        Assert.Contains("3. - -> 'FMManagerSuite_Logo_b' 8x8", grade);

        // Escolher returns the grid text with a star on the marked row; picking row 3 writes b.png
        // into the shirt's crest line at size 100 and colour auto.
        Assert.Contains("*3. - -> 'FMManagerSuite_Logo_b'", Mundo.Escolher(3));
        Assert.Contains("camisa|crest|b.png|100|0|0|auto", Linhas);
        Assert.Equal("b.png", Logos.Atuais().Imagem[LogosLugar.Escudo]);
    }

    [Fact]
    public void CorEPosicaoPeloPainelVaoParaOSave()
    {
        Abrir("Kit Supplier");
        Mundo.Escolher(2);
        Mundo.Clicar("Colour");
        Mundo.Clicar("+");
        Painel.Q<TextField>().value = "#D4142A";
        Quadros.Segundos(0.5f);
        Assert.Contains("camisa|supplier|s.png|100|0|0|#D4142A", Linhas);

        Mundo.Clicar("Position");
        // The fourth slider on the Position tab is the size: 120 becomes the line's fourth field
        // and the label 'Size  120%'.
        var tamanho = Painel.Query<Slider>().ToList()[3];
        tamanho.value = 120;
        Quadros.Segundos(0.5f);
        Assert.Contains("camisa|supplier|s.png|120|0|0|#D4142A", Linhas);
        Assert.Contains(Painel.Query<TextElement>().ToList(), t => t.text == "Size  120%");
    }

    [Fact]
    public void OCalcaoTemAsLogosDele()
    {
        Abrir("Sponsor");
        Mundo.Clicar("Shorts");
        Assert.True(Logos.Calca);
        Mundo.Escolher(2);
        Assert.Contains("calca|sponsor|p.png|100|0|0|auto", Linhas);
        Assert.Contains("camisa|sponsor||100|0|0|auto", Linhas);

        Mundo.Clicar("Shirt");
        Assert.False(Logos.Calca);
        // a grade volta a marcar a escolha da camisa: nenhum
        Assert.Equal(0, Painel.parent.Q<SI.Bindable.GridSelector>().SelectedIndex);
    }

    [Fact]
    public void AsLogosCaemNoLugarDaMalha()
    {
        Abrir("Club Crest");
        var e = Logos.Escolhas.Padrao(false);
        e.Imagem[LogosLugar.Escudo] = "a.png";
        Logos.Gravar(e);
        // um tronco de cilindro (raio 0,15 m, de 0,9 a 1,6 m) e o esqueleto pelas bindposes de uma malha
        var raiz = new GameObject("Treinador");
        var nomes = new[] { "Character_LeftArm", "Character_RightArm", "Character_Neck", "Character_LeftUpLeg", "Character_RightUpLeg" };
        var pos = new[] { new Vector3(0.2f, 1.45f, 0), new Vector3(-0.2f, 1.45f, 0), new Vector3(0, 1.55f, 0), new Vector3(0.1f, 0.95f, 0), new Vector3(-0.1f, 0.95f, 0) };
        var smr = new GameObject("Camisa_LOD0").AddComponent<SkinnedMeshRenderer>();
        smr.transform.SetParent(raiz.transform, false);
        smr.bones = nomes.Select(n => new GameObject(n).transform).ToArray();
        // Translate(-p) puts each bone's bind pose at p: the arms at x ±0.2 give a 0.4 m width,
        // the legs at 0.95 and the neck at 1.55 bound the torso height.
        smr.sharedMesh = new Mesh { bindposes = pos.Select(p => Matrix4x4.Translate(-p)).ToArray() };
        var v = new List<Vector3>(); var n = new List<Vector3>(); var tri = new List<int>();
        for (float y = 0.9f; y <= 1.6f; y += 0.01f)
            for (int k = 0; k < 72; k++)
            {
                float a = k * Mathf.PI / 36f;
                n.Add(new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)));
                v.Add(new Vector3(0.15f * Mathf.Cos(a), y, 0.15f * Mathf.Sin(a)));
                // j is the next vertex around the same ring, wrapping at k = 71 back to the ring's
                // first; from the second ring on, two triangles join each step to the ring 72
                // vertices below.
                int i = v.Count - 1, j = i - k + (k + 1) % 72;
                if (y > 0.9f) tri.AddRange(new[] { i - 72, i, j - 72, j - 72, i, j });
            }
        // o meio do escudo: 0,58 da meia largura (0,4 m) para a esquerda, a 80% do quadril ao pescoco
        float x = 0.58f * 0.2f, z = Mathf.Sqrt(0.15f * 0.15f - x * x);
        v.Add(new Vector3(x, 1.43f, -z)); n.Add(new Vector3(x, 0, -z) / 0.15f);
        v.Add(new Vector3(x, 1.43f, z)); n.Add(new Vector3(x, 0, z) / 0.15f);
        // dobrado como o Tronco faz: as copias de dentro, de normais viradas, depois dos vertices do pacote
        var (vs, ns, uv, w) = (v.ToArray(), n.ToArray(), new Vector2[v.Count], new BoneWeight[v.Count]);
        // v.Count remains the count before the inner copies; it is what Aplicar and Coordenadas
        // receive, so the two marker points sit at v.Count − 2 and v.Count − 1.
        Tenis.LadoDeDentro(ref vs, ref ns, ref uv, ref w, tri.ToArray());
        var malha = new Mesh { vertices = vs };
        var mat = new Material(new Shader("Tecido"));

        Logos.Aplicar(malha, mat, vs, ns, v.Count, Logos.Ossos(smr.transform), new Pacote(), false, new System.Text.StringBuilder());

        var frente = malha.uv3[v.Count - 2];
        Assert.Equal(0.5f, frente.x, 2);
        Assert.Equal(0.5f, frente.y, 2);
        // Only the crest was chosen, so slot 0 holds its image and slot 1 stays off.
        Assert.Equal("FMManagerSuite_Logo_a", mat.GetTexture("_Logo0").name);
        Assert.Equal(1f, mat.GetFloat("_Logo0Ligada"));
        Assert.Equal(0f, mat.GetFloat("_Logo1Ligada"));
        // o verso cai no mesmo retangulo, mas fora da frente
        var c = LogosLugar.Coordenadas(vs, ns, v.Count, Logos.Ossos(smr.transform), null, false, new[] { true, false, false }, e.Tamanho, e.Altura, e.Lado, null);
        Assert.Equal(1f, c[0][v.Count - 2].z);
        Assert.Equal(0f, c[0][v.Count - 1].z);
    }

    [Fact]
    public void CadaSaveGuardaAsSuasEscolhas()
    {
        Abrir("Club Crest");
        Saves.Treinador("1001"); Saves.Clube("55");
        Mundo.Escolher(2);
        Saves.Treinador("1002");
        // The pick made under save 1001_55 is not seen under 1002, and switching back reloads it
        // from that save's own folder.
        Assert.Null(Logos.Atuais().Imagem[LogosLugar.Escudo]);
        Saves.Treinador("1001");
        Assert.Equal("a.png", Logos.Atuais().Imagem[LogosLugar.Escudo]);
        Assert.Contains("camisa|crest|a.png|100|0|0|auto", File.ReadAllLines(Path.Combine(Jogo.Pasta, "wardrobe", "saves", "1001_55", "logos.txt")));
        Saves.Treinador(null); Saves.Clube(null);
    }

    [Fact]
    public void UmaLinhaQueNaoSeLeFicaDeForaEAsOutrasFicam()
    {
        Abrir("Club Crest");
        // o logos.txt de um save ainda nao aberto, com um tamanho que nao e numero na segunda linha
        var d = Directory.CreateDirectory(Path.Combine(Jogo.Pasta, "wardrobe", "saves", "1003_56")).FullName;
        File.WriteAllLines(Path.Combine(d, "logos.txt"), new[] { "camisa|crest|b.png|100|0|0|auto", "camisa|supplier|kit_x.png|big|0|0|auto",
            "camisa|sponsor|p.png|100|0|0|auto", "calca|crest|a.png|90|5|0|auto" });
        Saves.Treinador("1003"); Saves.Clube("56");
        Assert.Null(Logos.Atuais().Imagem[LogosLugar.Marca]);
        Assert.Equal("p.png", Logos.Atuais().Imagem[LogosLugar.Patro]);
        // The supplier line with size 'big' is dropped and logged once, while the other three
        // lines still load.
        Assert.Single(Jogo.Linhas("linha ignorada 'camisa|supplier|kit_x.png|big|0|0|auto'"));
        Mundo.Escolher(2);
        // The next write replaces the file with six lines, shirt then shorts, each in crest,
        // supplier, sponsor order, keeping the shorts crest's 90|5 and filling missing entries
        // with defaults.
        Assert.Equal(new[] { "camisa|crest|a.png|100|0|0|auto", "camisa|supplier||100|0|0|auto", "camisa|sponsor|p.png|100|0|0|auto",
            "calca|crest|a.png|90|5|0|auto", "calca|supplier||100|0|0|auto", "calca|sponsor||100|0|0|auto" }, Linhas);
        Saves.Treinador(null); Saves.Clube(null);
    }

    [Fact]
    public void CliqueRecusadoComAbaAbertaOuEcoDaAbertura()
    {
        Abrir("Kit Supplier");
        // 'nenhum' junto com a abertura da pagina
        Mundo.Escolher(2);
        // Row 1 picked right after opening the page and picking row 2 is refused: row 2 stays
        // marked and the line keeps s.png.
        Assert.Contains("*2. - -> 'FMManagerSuite_Logo_s'", Mundo.Escolher(1));
        Assert.Contains("camisa|supplier|s.png|100|0|0|auto", Linhas);

        Quadros.Segundos(1f);
        Mundo.Clicar("Colour");
        Mundo.Escolher(1);
        Assert.Contains("camisa|supplier|s.png|100|0|0|auto", Linhas);
        // With the Colour tab open a grid pick is ignored and logged; only back on the Image tab
        // does row 1 clear the image.
        Assert.NotEmpty(Jogo.Linhas("ignorado (aba Cor aberta)"));
        Mundo.Clicar("Image");
        Mundo.Escolher(1);
        Assert.Contains("camisa|supplier||100|0|0|auto", Linhas);
    }
}
