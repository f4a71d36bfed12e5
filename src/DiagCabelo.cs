/*
 * Hooks the game's appearance controller and the manager-appearance editor through Harmony,
 * logging hair and facial-hair changes of the user's avatar along with editor calls. Aplicar
 * patches each target through P, which warns and skips any target it cannot find or patch. The
 * controller prefixes act only on the SelfPlayer role, and every line goes through Log, which
 * shares one line counter with Ver. Ver is called from outside and keeps each instance's last hair
 * and beard pair, so it can report new or changed avatars. Every hook catches its own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using FM.Graphics.CharacterBuilder.AppearanceController;
using FM.UI;
using SI.Match;
using UnityEngine;

namespace ManagerSuite;

internal static class DiagCabelo
{
    /// <summary>
    /// This is a cap on log lines shared by all hooks, and the counter is never reset.
    /// </summary>
    private const int Limite = 600;
    private static int linhas;
    /// <summary>
    /// When linhas is 599, the increment makes it 600, which equals Limite, so that line is written
    /// with the note attached. Every later call returns at the first check.
    /// </summary>
    private static void Log(string s) { if (linhas >= Limite) { return; } if (++linhas == Limite) { s += " (limite: as proximas nao entram no log)"; } Plugin.Registro.LogInfo("diag cabelo: " + s); }
    /// <summary>
    /// Each property read that may fail has its own try, so a failing read shows "?" instead of
    /// losing the whole label. A missing gameObject shows "-".
    /// </summary>
    private static string Quem(AppearanceController ac)
    {
        if (ac == null)
        {
            return "?";
        }
        string ctx = "?", nome = "?";
        try { ctx = ac.UsageContext.ToString(); } catch { }
        try { nome = ac.gameObject != null ? ac.gameObject.name : "-"; } catch { }
        return $"{ac.Role}/{ctx} '{nome}' {ac.GetInstanceID()} (agora cabelo {ac.HairIndex} barba {ac.FacialHairIndex})";
    }

    // Instancia que e do jogador
    private static bool DoUsuario(AppearanceController ac)
    {
        // An exception while reading Role counts as not the user.
        try { return ac != null && ac.Role == CharacterRole.SelfPlayer; }
        catch { return false; }
    }

    internal static void Aplicar(Harmony h)
    {
        // Targets are looked up by name, and a name that is not found gives null, which P reports
        // as a warning.
        Type ac = typeof(AppearanceController), md = typeof(EditManagerAppearanceModule);
        P(h, AccessTools.Method(ac, "SetHairIndex"), nameof(SetHairIndexPre), null);
        P(h, AccessTools.Method(ac, "SetFacialHairIndex"), nameof(SetFacialHairIndexPre), null);
        P(h, AccessTools.Method(ac, "SetHairIndexFromHairLength"), nameof(SetHairFromLengthPre), null);
        P(h, AccessTools.Method(ac, "SetAppearanceData"), nameof(SetAppearanceDataPre), null);
        // Sanitise gets both a prefix and a postfix, so the data before the call can be compared
        // with the data after it.
        P(h, AccessTools.Method(ac, "SanitiseAppearanceData"), nameof(SanitisePre), nameof(SanitisePos));
        // Every declared method matching a name is patched, so all overloads get EditorPre. A name
        // with no match patches nothing and logs nothing.
        string[] ed = { "SetPreset", "ApplyHairSelection", "OnHairSelectionChanged", "RefreshHairSelection", "SaveCharacterSettingsCallback", "ClosePanel", "ResetManagerAppearanceCallback", "ResetManagerAppearanceNewGame", "ResetManagerAppearanceActiveGame", "CreateCharacterSettingsForOldSave", "OpenEditorPanel", "OnPresetLoaded" };
        foreach (string nome in ed)
        {
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(md))
            {
                if (m.Name == nome)
                {
                    P(h, m, nameof(EditorPre), null);
                }
            }
        }
    }

    private static void P(Harmony h, MethodInfo m, string pre, string pos)
    {
        // Because m is null here, the warning shows the hook's name, not the target's.
        if (m == null) { Plugin.Registro.LogWarning($"diag cabelo: metodo nao encontrado ({pre ?? pos})"); return; }
        // Harmony finds the hook methods on DiagCabelo by name and fills __instance, __0 and __1
        // by argument position.
        try { h.Patch(m, pre != null ? new HarmonyMethod(typeof(DiagCabelo), pre) : null, pos != null ? new HarmonyMethod(typeof(DiagCabelo), pos) : null); }
        catch (Exception e) { Plugin.Registro.LogWarning($"diag cabelo: patch de {m.Name}: {e.Message}"); }
    }

    /// <summary>
    /// Only a real change is logged, so setting the same index again stays silent.
    /// </summary>
    private static void SetHairIndexPre(AppearanceController __instance, int __0) { try { if (DoUsuario(__instance) && __instance.HairIndex != __0) { Log($"SetHairIndex {__instance.HairIndex} -> {__0} em {Quem(__instance)}"); } } catch { } }
    private static void SetFacialHairIndexPre(AppearanceController __instance, int __0) { try { if (DoUsuario(__instance) && __instance.FacialHairIndex != __0) { Log($"SetFacialHairIndex {__instance.FacialHairIndex} -> {__0} em {Quem(__instance)}"); } } catch { } }
    /// <summary>
    /// Every call by the user's avatar is logged, and the enum is also shown as its number.
    /// </summary>
    private static void SetHairFromLengthPre(AppearanceController __instance, int __0, HairLength __1) { try { if (DoUsuario(__instance)) { Log($"SetHairIndexFromHairLength(seed {__0}, {__1} = {Convert.ToInt32(__1)}) em {Quem(__instance)}"); } } catch { } }
    private static string Dados(ref AppearanceData d) => $"HairLength={Convert.ToInt32(d.HairLength)} FacialHairLength={Convert.ToInt32(d.FacialHairLength)} torso={d.OutfitTorsoIndex} chapeu={d.OutfitHatIndex}";

    private static void SetAppearanceDataPre(AppearanceController __instance, ref AppearanceData __0)
    {
        // O que o jogo grava para o boneco do jogador
        try { if (DoUsuario(__instance)) { Log("SetAppearanceData(" + Dados(ref __0) + ") em " + Quem(__instance)); } }
        catch { }
    }

    /// <summary>
    /// __state carries the text from before the call to the postfix. When it is null the avatar is
    /// not the user's, and the postfix stays silent.
    /// </summary>
    private static void SanitisePre(AppearanceController __instance, ref AppearanceData __0, out string __state)
    {
        __state = null;
        try { if (DoUsuario(__instance)) { __state = Dados(ref __0); } }
        catch { }
    }

    private static void SanitisePos(AppearanceController __instance, ref AppearanceData __0, string __state)
    {
        try
        {
            if (__state == null) { return; }
            string s = Dados(ref __0);
            // The two text snapshots are compared, so HairLength=2 turning into HairLength=1
            // prints "MUDOU" with both versions.
            Log(s == __state ? "SanitiseAppearanceData sem mudanca (" + s + ") em " + Quem(__instance) : $"SanitiseAppearanceData MUDOU {__state} -> {s} em {Quem(__instance)}");
        }
        catch { }
    }

    private static void EditorPre(MethodBase __originalMethod, object[] __args)
    {
        try
        {
            // Os argumentos simples passados e o ultimo boneco do usuario
            List<string> av = new List<string>();
            // Ints, bools and enums print their value, other objects only their type name.
            if (__args != null) { foreach (object a in __args) { av.Add(a == null ? "null" : a is int || a is bool || a is Enum ? a.ToString() : a.GetType().Name); } }
            var u = Vigia.UltimoUsuario;
            Log($"editor: {__originalMethod.Name}({string.Join(", ", av)}); usuario {(u != null ? Quem(u) : "-")}");
        }
        catch { }
    }

    /// <summary>
    /// The key is the instance ID, and the value is the last (hair, beard) pair seen.
    /// </summary>
    private static readonly Dictionary<int, ValueTuple<int, int>> vistos = new Dictionary<int, ValueTuple<int, int>>();

    internal static void Ver(AppearanceController ac, string ctx)
    {
        try
        {
            int id = ac.GetInstanceID(), ch = ac.HairIndex, cb = ac.FacialHairIndex;
            // When the ID is missing, antes is (0, 0), but it is read only in the branch where the
            // key exists.
            if (vistos.TryGetValue(id, out ValueTuple<int, int> antes) && antes.Item1 == ch && antes.Item2 == cb) { return; }
            Log(vistos.ContainsKey(id) ? $"boneco mudou: cabelo {antes.Item1} -> {ch}, barba {antes.Item2} -> {cb} em {Quem(ac)}" : $"boneco novo: cabelo {ch}, barba {cb} em {Quem(ac)}");
            // The pair is stored even when the cap dropped the log line.
            vistos[id] = (ch, cb);
        }
        catch { }
    }
}
