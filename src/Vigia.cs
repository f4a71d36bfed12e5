/*
 * The per-frame watcher that Plugin.Load adds. Update runs every per-frame step of the suite, each
 * in its own try so one failure does not stop the others, reads the hotkeys, and now and then
 * (or at once after Chutar) looks for the user's avatar among the live appearance controllers:
 * SelfPlayer first, then the editor's Default avatar. The user's appearance is written to the
 * save's aparencia_usuario.txt, so a rig built later from the same appearance (a portrait) is
 * recognised as the user's. With diagnostics on, the avatar's meshes are exported a few per frame.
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
        if (fotoPendente && !chutado)
        {
            fotoPendente = false;
            Passo("foto", () => Retrato.CapturarAgora("Confirm no editor"));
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
            usuario = achado;
            exportar = achado != null;
            Plugin.Registro.LogInfo(achado != null
                ? $"vigia: boneco do usuario {achado.Role}/{achado.UsageContext} '{achado.gameObject.name}'"
                : "vigia: boneco do usuario saiu");
        }
        if (usuario != null) GuardarAparencia(usuario);
    }

    // A aparencia do boneco em texto: os campos simples de m_currentAppearanceData, como Closeup compara.
    private static string Aparencia(AppearanceController ac)
    {
        var d = ac.m_currentAppearanceData;
        var campos = typeof(AppearanceData).GetFields(BindingFlags.Instance | BindingFlags.Public)
            .Select(f => (f.Name, Valor: f.GetValue(d))).ToList();
        if (campos.Count == 0)
            campos = typeof(AppearanceData).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.GetIndexParameters().Length == 0).Select(p => (p.Name, Valor: p.GetValue(d))).ToList();
        return string.Join("\n", campos.Where(c => c.Valor is int or float or bool or byte or short or uint or Enum)
            .Select(c => $"{c.Name}={(c.Valor is float f ? f.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : c.Valor)}"));
    }

    private static string aparenciaGravada;
    private static void GuardarAparencia(AppearanceController ac)
    {
        var a = Aparencia(ac);
        if (a == aparenciaGravada) return;
        aparenciaGravada = a;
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

    // placeholder until the issue "Dressing the avatar: torso, hair and beard, the portrait rig" replaces it
    internal static void EsconderNaTroca(GameObject peca) => throw new NotImplementedException();
    internal bool RetratoVestido(AppearanceController ac) => throw new NotImplementedException();
    internal void VestirRetrato(AppearanceController ac) => throw new NotImplementedException();
    internal void LimparRetrato(AppearanceController ac) => throw new NotImplementedException();
}
