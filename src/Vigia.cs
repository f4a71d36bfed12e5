/*
 * The per-frame watcher that Plugin.Load adds. Update runs every per-frame step of the suite, each
 * in its own try so one failure does not stop the others, reads the hotkeys, and now and then
 * (or at once after Chutar) looks for the user's avatar among the live appearance controllers:
 * SelfPlayer first, then the editor's Default avatar. The user's appearance is written to the
 * save's aparencia_usuario.txt, so a rig built later from the same appearance (a portrait) is
 * recognised as the user's. With diagnostics on, the avatar's meshes are exported a few per frame.
 * It also dresses the user's avatar: each piece kind in Tipos maps the avatar's pick to a package
 * under wardrobe/, read and pre-decoded when its key (file, date, colour, signatures) changes, built
 * once its textures are ready, and taken off, with the game renderers it hid shown again, when the
 * pick goes back to a game item. The portrait rig of the user gets the same pieces while it is
 * photographed. The save's portrait_signature.txt keeps the look of the last photo, so a look
 * changed since then gets a new photo at start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FM.Graphics.CharacterBuilder.AppearanceController;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ManagerSuite;

internal class Vigia : MonoBehaviour
{
    public Vigia(IntPtr ptr) : base(ptr) { }

    internal static Vigia Instancia { get; private set; }

    private static AppearanceController usuario;
    // o boneco do usuario vivo agora; null quando nao ha nenhum
    internal static AppearanceController UltimoUsuario => usuario != null && usuario.gameObject != null ? usuario : null;

    // o MyHead instalado e ligado poe a cabeca dele no boneco
    internal static bool CabecaExterna
    {
        get
        {
            if (MyHeadPonte.Config() == null) return false;
            var ligado = MyHeadPonte.Opcao<bool>("Manager", "Enabled");
            return ligado == null || ligado.Value;
        }
    }

    // um rosto do FC vestido no boneco do usuario
    internal static bool RostoAtivo { get; private set; }

    /// <summary>
    /// The check every other part uses for "is this rig the user's": the live user avatar, the
    /// SelfPlayer role, or the same appearance as the one kept in aparencia_usuario.txt.
    /// </summary>
    internal static bool EhDoUsuario(AppearanceController ac, out string motivo)
    {
        motivo = "sem controlador";
        if (ac == null) return false;
        if (ac == UltimoUsuario) { motivo = "o boneco do usuario"; return true; }
        if (ac.Role == CharacterRole.SelfPlayer) { motivo = "papel SelfPlayer"; return true; }
        var salva = AparenciaSalva();
        if (salva != null && salva == Aparencia(ac)) { motivo = "mesma aparencia do usuario (aparencia_usuario.txt)"; return true; }
        motivo = $"papel {ac.Role}, outra aparencia";
        return false;
    }

    private static float procurarEm;
    // uma troca de peca, de save ou de cabelo: procura e veste de novo ja no proximo quadro
    internal static void Chutar() { procurarEm = 0f; chutado = true; }
    private static bool chutado;

    private void Awake() => Instancia = this;

    private void Update()
    {
        if (Time.unscaledTime >= procurarEm)
        {
            procurarEm = Time.unscaledTime + 0.5f;
            Passo("procurar", Procurar);
        }
        Passo("vestir", MontarProntas);
        // as fotos saem com o visual ja montado no boneco: a do Confirm e, no inicio de cada save, a
        // de um visual que mudou desde a ultima foto
        if ((fotoPendente || usuario != null && conferidoEm != Saves.Pasta) && !chutado && !vestidas.Values.Any(v => v.Pendente))
        {
            bool confirm = fotoPendente;
            fotoPendente = false;
            conferidoEm = Saves.Pasta;
            Passo("foto", () => { if (confirm || Visual() != VisualDaFoto()) Fotografar(confirm ? "Confirm no editor" : "o visual mudou desde a ultima foto"); });
        }
        Passo("teclas", Teclas);
        Passo("anfitriao", Anfitriao.Passo);
        Passo("ao vivo", () => AoVivo.Passo(UltimoUsuario));
        Passo("closeup", () => Closeup.Passo());
        Passo("clube", Clube.Passo);
        Passo("fisica", Fisica.Passo);
        Passo("logos", LogosPainel.Passo);
        Passo("myhead", MyHeadAba.Passo);
        Passo("confirm", PainelMyHead.PassoConfirm);
        Passo("peso", Peso.Passo);
        Passo("retrato", Retrato.Passo);
        Passo("shader", ShaderEA.Passo);
        if (Time.frameCount % 60 == 0) Passo("posses", Posses.Varrer);
        if (Plugin.Diagnostico && exportar && UltimoUsuario != null)
            Passo("exportar", () => { Exportar.Treinador(UltimoUsuario.gameObject, false); exportar = Exportar.pendente; });
    }

    // os avisos de cada passo: no maximo 5 por passo, para nao encher o log a cada quadro
    private static readonly Dictionary<string, int> falhas = new();
    private static void Passo(string nome, Action passo)
    {
        try { passo(); }
        catch (Exception e)
        {
            falhas.TryGetValue(nome, out var n);
            falhas[nome] = n + 1;
            if (n < 5) Plugin.Registro.LogWarning($"vigia ({nome}): {e}");
        }
    }

    // exportar as malhas do boneco novo (diagnostico)
    private static bool exportar;

    private static void Procurar()
    {
        bool tudo = chutado;
        chutado = false;
        AppearanceController achado = null;
        foreach (var ac in FindObjectsOfType<AppearanceController>())
        {
            if (ac == null) continue;
            var ctx = ac.UsageContext.ToString();
            CabeloSave.Corrigir(ac, ctx);
            DiagCabelo.Ver(ac, ctx);
            // SelfPlayer vale mais que o Default do editor; entre iguais fica o de antes
            if (ac.Role == CharacterRole.SelfPlayer && (achado == null || achado.Role != CharacterRole.SelfPlayer || ac == usuario)) achado = ac;
            else if (ac.Role == CharacterRole.Default && (achado == null || (achado.Role == CharacterRole.Default && ac == usuario))) achado = ac;
        }
        if (achado != usuario)
        {
            // as pecas ficam no boneco novo, nao no antigo
            foreach (var v in vestidas.Values) { Tirar(v); v.Chave = null; }
            usuario = achado;
            exportar = achado != null;
            Plugin.Registro.LogInfo(achado != null
                ? $"vigia: boneco do usuario {achado.Role}/{achado.UsageContext} '{achado.gameObject.name}'"
                : "vigia: boneco do usuario saiu");
        }
        if (usuario == null) return;
        GuardarAparencia(usuario);
        Conferir(usuario, tudo);
        foreach (var v in vestidas.Values)
            if (v.Peca?.Raiz != null) Tronco.SincronizarMaos(v.Peca.Raiz, v.Peca.Raiz.transform.parent);
    }

    // A aparencia do boneco em texto: os campos simples de m_currentAppearanceData que um pedido de retrato traz.
    private static string Aparencia(AppearanceController ac)
    {
        var d = ac.m_currentAppearanceData;
        var campos = typeof(AppearanceData).GetFields(BindingFlags.Instance | BindingFlags.Public)
            .Select(f => (f.Name, Valor: f.GetValue(d))).ToList();
        if (campos.Count == 0)
            campos = typeof(AppearanceData).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.GetIndexParameters().Length == 0).Select(p => (p.Name, Valor: p.GetValue(d))).ToList();
        return string.Join("\n", campos.Where(c => DoRetrato.Contains(c.Name) && c.Valor is int or float or bool or byte or short or uint or Enum)
            .Select(c => $"{c.Name}={(c.Valor is float f ? f.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : c.Valor)}"));
    }

    // the fields a portrait request's appearance carries: a rig built from it has no outfit or accessory
    private static readonly string[] DoRetrato = { "SkinToneIndex", "FaceShapeIndex", "EyeColourIndex", "HairIndex", "HairColourH", "HairColourS",
        "HairColourB", "FacialHairIndex", "FacialHairColourH", "FacialHairColourS", "FacialHairColourB", "IsFemale", "Height", "Weight" };

    private static string aparenciaGravada;
    private static void GuardarAparencia(AppearanceController ac)
    {
        var a = Aparencia(ac);
        // por save: a pasta nova recebe a aparencia mesmo sem ela mudar
        if (Saves.Pasta + "\n" + a == aparenciaGravada) return;
        aparenciaGravada = Saves.Pasta + "\n" + a;
        File.WriteAllText(Saves.Arquivo("aparencia_usuario.txt"), a);
    }

    private static string AparenciaSalva()
    {
        var arq = Saves.Arquivo("aparencia_usuario.txt");
        return File.Exists(arq) ? File.ReadAllText(arq) : null;
    }

    private static void Teclas()
    {
        var k = Keyboard.current;
        if (k == null) return;
        bool shift = k.shiftKey.isPressed, ctrl = k.ctrlKey.isPressed;
        if (k.f4Key.wasPressedThisFrame) Anfitriao.ProximoDiagnostico();
        if (k.f5Key.wasPressedThisFrame) Cabelo.Proxima();
        if (k.f6Key.wasPressedThisFrame)
        {
            if (ctrl) Fisica.Empurrar();
            else if (shift) Cabelo.AlternarDoisUv();
            else if (Anfitriao.Ligado) Anfitriao.ProximoBrilho();
            else Cabelo.ProximoTom();
        }
        if (k.f7Key.wasPressedThisFrame)
        {
            if (ctrl) Fisica.Alternar();
            else if (shift) ShaderEA.AlternarRoupa();
            else Anfitriao.Alternar();
        }
        if (k.f8Key.wasPressedThisFrame) LutCabelo.Alternar();
        if (!Plugin.Diagnostico) return;
        if (k.f9Key.wasPressedThisFrame) UiDump.Despejar();
        if (k.f10Key.wasPressedThisFrame) Tenis.Proxima(shift ? -1 : 1);
        if (k.f11Key.wasPressedThisFrame) Tenis.TrocarGrupo();
    }

    // o Confirm do editor: a foto nova sai quando a aparencia confirmada ja esta no boneco
    internal void FotoNoConfirm()
    {
        Chutar();
        fotoPendente = true;
    }
    private static bool fotoPendente;

    // ---- vestir: as pecas do Provador no boneco do usuario e no boneco de retrato dele ----

    /// <summary>
    /// A kind of piece: the file the avatar picked (relative to wardrobe/, null for a game item), the
    /// editor's colour for Ajuste.Tinta, what else its build depends on, and the builder. Its
    /// settings are wardrobe/&lt;Nome&gt;.ini. A later kind (loose pieces, accessories, faces) is one more
    /// line in Tipos.
    /// </summary>
    private sealed record Tipo(string Nome, Func<AppearanceController, string> Arquivo, Func<AppearanceController, Color?> Tinta,
        Func<AppearanceController, Pacote, string> Assinatura, Func<AppearanceOutfitObject, Pacote, Ajuste, Tenis.Resultado> Montar);

    private static readonly Tipo[] Tipos = new Tipo[]
    {
        // a linha de tronco que o Catalogo acrescenta e o roupas/tronco.fmcloth
        new("tronco", ac => Catalogo.Pronto && ac.OutfitTorsoIndex == Catalogo.IndiceTorso ? "tronco.fmcloth" : null, null, Tatuagem, Tronco.Aplicar),
        // o rosto do FC escolhido em Face Regions (FC), antes do cabelo, que se encaixa nele
        new("rosto", Rostos.Arquivo, null, Rostos.Assinatura, Rostos.Montar),
        // o cabelo que vem com o chapeu toma o lugar do escolhido; sem ele, o cabelo e apertado sob o chapeu
        new("cabelo", ac => Acessorios.CabeloDoChapeu(ac) ?? Fios.ArquivoCabelo(ac), ac => Fios.CorCabelo(ac),
            (ac, pac) => Fio("cabelo")(ac, pac) + "|" + Acessorios.ArquivoChapeu(ac), Cabelo.Aplicar),
        new("barba", Fios.ArquivoBarba, ac => Fios.CorBarba(ac), Fio("barba"), Cabelo.Aplicar),
        // as soltas de roupas/soltas/, cada uma na roupa do jogo do seu lugar (top.ini, calca.ini, sapato.ini)
        new("top", Soltas.ArquivoTop, null, Tatuagem, Tronco.Aplicar),
        new("calca", Soltas.ArquivoCalca, null, Tatuagem, NaRoupa("_Legs")),
        new("sapato", Soltas.ArquivoSapato, null, null, NaRoupa("_Feet")),
    }.Concat(Acessorios.Pecas.Select(p => new Tipo(p, ac => Acessorios.Arquivo(ac, p), null,
        MyHead, (torso, pac, aj) => Acessorios.Montar(torso, pac, aj, p)))).ToArray();

    // calca e sapato: montados na roupa de pernas ou de pes ao lado do tronco, que e a que escondem
    private static Func<AppearanceOutfitObject, Pacote, Ajuste, Tenis.Resultado> NaRoupa(string nome) => (torso, pac, aj) =>
        Tronco.Aplicar(torso.transform.parent.GetComponentsInChildren<AppearanceOutfitObject>(true).First(o => o.gameObject.name.Contains(nome)), pac, aj);

    // o cabelo muda com o modo das teclas, com o hospedeiro do jogo, com os ajustes do MyHead e com
    // o rosto do FC montado, em que se encaixa
    private static Func<AppearanceController, Pacote, string> Fio(string qual) =>
        (ac, pac) => Cabelo.AssinaturaModo() + "|" + Anfitriao.Assinatura(ac, qual) + "|" + MyHead(ac, pac)
            + "|" + (vestidas.TryGetValue("rosto", out var r) && r.Peca?.Raiz != null ? r.Peca.Raiz.GetInstanceID() : 0);

    // a tattoo picked under Tattoos (FC) is painted into the skin of the torso pack and the loose top and bottom
    private static string Tatuagem(AppearanceController ac, Pacote pac) => Rostos.EscolhaTat();

    // hair, beard and glasses are fitted to MyHead's head: one put on the avatar after their build rebuilds them once
    private static string MyHead(AppearanceController ac, Pacote pac) => AjusteMyHead.Assinatura(pac)
        + (CabecaExterna && AjusteMyHead.Ajustavel(pac?.Peca) && Acessorios.CabecaMyHead(ac.transform).Count > 0 ? "|cabeca" : "");

    /// <summary>A built piece: its root and the game renderers it hid, shown again when it comes off.</summary>
    private sealed class Peca { public GameObject Raiz; public readonly List<Renderer> Escondidos = new(); }

    /// <summary>
    /// One kind on the user's avatar: Chave decides a rebuild, Visual is the part of it a photo shows;
    /// the package stays read while its file is unchanged, and Pendente waits for its textures.
    /// </summary>
    private sealed class Vestida
    {
        public string Chave, Visual, Arquivo;
        public DateTime Data;
        public Pacote Pac;
        public Ajuste Aj;
        public bool Pendente;
        public Peca Peca;
    }
    private static readonly Dictionary<string, Vestida> vestidas = new();

    // Le o que mudou (ou tudo, depois de Chutar) e deixa pendente; MontarProntas monta.
    private static void Conferir(AppearanceController ac, bool tudo)
    {
        foreach (var t in Tipos)
        {
            if (!vestidas.TryGetValue(t.Nome, out var v)) vestidas[t.Nome] = v = new Vestida();
            try
            {
                var arq = t.Arquivo(ac);
                if (arq == null)
                {
                    if (v.Peca != null) Plugin.Registro.LogInfo($"vigia: {t.Nome} do Provador tirado (peca do jogo de volta)");
                    Tirar(v);
                    v.Chave = v.Visual = null; v.Pac = null; v.Pendente = false;
                    continue;
                }
                var caminho = Caminhos.C(Plugin.Pasta, "roupas", arq);
                var ini = Caminhos.C(Plugin.Pasta, "roupas", t.Nome + ".ini");
                var data = File.GetLastWriteTimeUtc(caminho);
                var tinta = t.Tinta?.Invoke(ac);
                var visual = $"{t.Nome}={arq}|{data.Ticks}|{File.GetLastWriteTimeUtc(ini).Ticks}|{tinta}";
                string Chave() => visual + "|" + t.Assinatura?.Invoke(ac, v.Pac);
                // a peca montada sumiu com a peca do jogo em que estava
                bool sumiu = v.Peca != null && v.Peca.Raiz == null;
                if (!tudo && !sumiu && Chave() == v.Chave) continue;
                v.Visual = visual;
                if (v.Pac == null || v.Arquivo != caminho || v.Data != data)
                {
                    v.Pac = null; v.Arquivo = caminho; v.Data = data;
                    try { v.Pac = Pacote.Ler(caminho); }
                    catch (Exception e)
                    {
                        Tirar(v); v.Pendente = false; v.Chave = Chave();
                        Plugin.Registro.LogWarning($"vigia: {t.Nome}: pacote {caminho} recusado: {e.Message}");
                        continue;
                    }
                    Tenis.PreCarregar(v.Pac);
                }
                v.Aj = Ajuste.Ler(ini);
                v.Aj.Tinta = tinta;
                v.Chave = Chave();
                v.Pendente = true;
            }
            catch (Exception e) { Plugin.Registro.LogWarning($"vigia: {t.Nome}: {e.Message}"); }
        }
    }

    // as pecas cujas texturas ja estao decodificadas: a velha sai, a nova entra
    private static void MontarProntas()
    {
        foreach (var t in Tipos)
        {
            RostoAtivo = vestidas.TryGetValue("rosto", out var r) && r.Peca?.Raiz != null;
            if (!vestidas.TryGetValue(t.Nome, out var v) || !v.Pendente || !Tenis.Pronto(v.Pac)) continue;
            v.Pendente = false;
            Tirar(v);
            if (UltimoUsuario != null) v.Peca = Montar(UltimoUsuario, t, v.Pac, v.Aj);
        }
    }

    // o tronco do boneco: a roupa do jogo que nao e de pernas nem de pes (Tronco acha as pernas ao lado dela)
    private static AppearanceOutfitObject Torso(AppearanceController ac) =>
        ac.GetComponentsInChildren<AppearanceOutfitObject>(true)
            .FirstOrDefault(o => o != null && !o.gameObject.name.Contains("_Legs") && !o.gameObject.name.Contains("_Feet"));

    /// <summary>
    /// Builds one piece on an avatar and logs what the builder returned. The game renderers the build
    /// hides (a snapshot before and after, plus legs and feet of full-body packages and the head of
    /// FC-head ones) become the piece's own, shown again by Tirar; so do the parts EsconderNaTroca hid.
    /// </summary>
    private static Peca Montar(AppearanceController ac, Tipo t, Pacote pac, Ajuste aj)
    {
        var torso = Torso(ac);
        if (torso == null) { Plugin.Registro.LogWarning($"vigia: {t.Nome}: '{ac.gameObject.name}' sem tronco do jogo"); return null; }
        var antes = ac.GetComponentsInChildren<Renderer>(true).Where(r => r != null && (!r.forceRenderingOff || naTroca.Contains(r))).ToList();
        Tenis.Resultado res;
        try { res = t.Montar(torso, pac, aj); }
        catch (Exception e) { res = new Tenis.Resultado { Texto = e.ToString() }; }
        if (res.Raiz == null) { Plugin.Registro.LogWarning($"vigia: {t.Nome} '{pac.Origem}' nao montado em '{ac.gameObject.name}': {res.Texto}"); return null; }
        var p = new Peca { Raiz = res.Raiz };
        if (pac.CorpoInteiro) Tronco.EsconderPernasEPes(ac.transform, p.Escondidos);
        if (pac.CabecaFc) Tronco.EsconderCabeca(ac.transform, p.Escondidos);
        p.Escondidos.AddRange(antes.Where(r => r != null && r.forceRenderingOff && !p.Escondidos.Contains(r)));
        naTroca.RemoveAll(r => r == null || p.Escondidos.Contains(r));
        Plugin.Registro.LogInfo($"vigia: {t.Nome} '{pac.Origem}' montado em '{ac.gameObject.name}' ({p.Escondidos.Count} renderizador(es) do jogo escondidos)\n{res.Texto.TrimEnd()}\n{Peso.Preparar(res.Raiz.GetComponent<SkinnedMeshRenderer>(), torso.transform)}");
        return p;
    }

    // tira a peca e mostra de novo o que ela escondeu, menos o que outra peca viva ainda esconde
    private static void Tirar(Peca p, IEnumerable<Peca> outras)
    {
        if (p == null) return;
        if (p.Raiz != null) Destroy(p.Raiz);
        foreach (var r in p.Escondidos)
            if (r != null && !outras.Any(o => o != null && o.Escondidos.Contains(r))) r.forceRenderingOff = false;
    }
    private static void Tirar(Vestida v)
    {
        Tirar(v.Peca, vestidas.Values.Where(x => x != v).Select(x => x.Peca));
        v.Peca = null;
    }

    // pecas do jogo postas sob uma solta: somem ja, menos a pele (o Tronco decide dela); a solta
    // montada nelas as leva como suas
    private static readonly List<Renderer> naTroca = new();
    internal static void EsconderNaTroca(GameObject peca)
    {
        foreach (var r in peca.GetComponentsInChildren<Renderer>(true))
            if (r != null && !r.forceRenderingOff && r.name.IndexOf("Skin", StringComparison.OrdinalIgnoreCase) < 0) { r.forceRenderingOff = true; naTroca.Add(r); }
    }

    // boneco de retrato (instance id) -> as pecas vestidas nele
    private static readonly Dictionary<int, List<Peca>> retratos = new();

    internal bool RetratoVestido(AppearanceController ac) => ac != null && retratos.ContainsKey(ac.GetInstanceID());

    /// <summary>Dresses the user's portrait rig with the packages the user's avatar wears.</summary>
    internal void VestirRetrato(AppearanceController ac)
    {
        LimparRetrato(ac);
        var pecas = retratos[ac.GetInstanceID()] = new List<Peca>();
        foreach (var t in Tipos)
            if (vestidas.TryGetValue(t.Nome, out var v) && v.Pac != null && Montar(ac, t, v.Pac, v.Aj) is { } p) pecas.Add(p);
        Plugin.Registro.LogInfo($"vigia: boneco de retrato '{ac.gameObject.name}' vestido com {pecas.Count} peca(s) do Provador");
    }

    internal void LimparRetrato(AppearanceController ac)
    {
        if (ac == null || !retratos.Remove(ac.GetInstanceID(), out var pecas)) return;
        for (int i = pecas.Count - 1; i >= 0; i--) Tirar(pecas[i], pecas.Take(i));
        Plugin.Registro.LogInfo($"vigia: boneco de retrato '{ac.gameObject.name}' sem as pecas do Provador");
    }

    // o visual que uma foto mostra: o que esta montado no boneco do usuario
    private static string Visual() => string.Join("\n", vestidas.Values.Where(v => v.Peca != null).Select(v => v.Visual));
    private static string ArqAssinatura => Saves.Arquivo("portrait_signature.txt");
    private static string VisualDaFoto() => File.Exists(ArqAssinatura) ? File.ReadAllText(ArqAssinatura) : "";
    // a pasta do save em que o visual da foto ja foi conferido nesta sessao
    private static string conferidoEm;

    private static void Fotografar(string motivo)
    {
        Retrato.CapturarAgora(motivo);
        File.WriteAllText(ArqAssinatura, Visual());
    }
}
