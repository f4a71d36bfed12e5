/*
 * Replaces the closeup portrait of the user's own manager with the texture from Retrato.FotoAtual
 * in three places: the texture request, the generator's m_closeupCache, and portrait Image
 * elements already on screen. The user's manager id is learned by comparing the appearance of each
 * id seen in requests, screen images or the other photo mod's stored configurations against
 * Vigia.UltimoUsuario's current appearance. The match is written to a per-save file and held in
 * idAprendido until Saves.AoTrocar resets it. Aplicar must run once to install the hooks; Passo
 * then keeps polling the generator. Whenever a png for that id exists in the other photo mod's
 * managers folder, every replacement step returns early and the game's picture stays.
 */
using BepInEx.Core.Logging.Interpolation;
using FM.Graphics.CharacterBuilder.AppearanceController;
using FM.UI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using SI.Match;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

namespace ManagerSuite;

/// <summary>
/// O retrato da tela de cada Manager (o "closeup") e feito pelo proprio jogo. Aqui a foto do
/// treinador do usuario passa a ser a do Manager Suite: no pedido de textura, no cache do gerador
/// e nas imagens de retrato ja montadas na tela. Quando o FM Manager Photo tem a foto desse
/// treinador, o jogo segue com a dele.
/// </summary>
internal static class Closeup
{
    /// <summary>
    /// Generator last seen through a hook or ManagerCloseupShotGenerator.Instance, shared by the
    /// hooks and Passo so the singleton is only looked up while this is null.
    /// </summary>
    private static ManagerCloseupShotGenerator? gerador;
    /// <summary>
    /// Log counters that cap their messages: 30 request lines, 30 screen-image lines and 5 photo
    /// placements.
    /// </summary>
    private static int registros, vistosSet, vezesPosta;
    /// <summary>
    /// Set once the reset callback is registered with Saves.AoTrocar, so IdUsuario subscribes only
    /// once.
    /// </summary>
    private static bool ligadoSaves;
    /// <summary>
    /// Earliest realtimeSinceStartup at which Passo runs again when agora is false.
    /// </summary>
    private static float proximo;
    /// <summary>
    /// Counts exceptions in Passo; only the first five are logged.
    /// </summary>
    private static int falhas;

    /// <summary>
    /// Installs low-priority prefixes on GetCloseupTexture and OnCloseupReady and a postfix on
    /// SetManagerCloseupImage; each install is guarded on its own, so one missing or failing method
    /// only logs and the others still go in.
    /// </summary>
    internal static void Aplicar(Harmony h)
    {
        Type t = typeof(ManagerCloseupShotGenerator);
        Patch(h, AccessTools.Method(t, "GetCloseupTexture"), nameof(GetCloseupTexturePrefix));
        Patch(h, AccessTools.Method(t, "OnCloseupReady"), nameof(OnCloseupReadyPrefix));

        // a imagem que vai para a tela e montada no SetManagerCloseupImage; guardamos cada uma com
        // o id do treinador para por a nossa foto nela.
        try {
            System.Reflection.MethodInfo? ssi = AccessTools.Method(t, "SetManagerCloseupImage");
            if (ssi != null) {
                h.Patch(ssi, null, new HarmonyMethod(typeof(Closeup), nameof(SetImagePostfix)) {
                    priority = Priority.Low,
                }, null, null);
                Plugin.Registro.LogInfo("closeup: patch em ManagerCloseupShotGenerator.SetManagerCloseupImage");
            }
        } catch (Exception ex) {
            Plugin.Registro.LogError($"closeup: patch SetManagerCloseupImage: {ex}");
        }
    }

    /// <summary>
    /// A null alvo, when AccessTools found no such method, is logged as a warning instead of
    /// throwing.
    /// </summary>
    private static void Patch(Harmony h, System.Reflection.MethodInfo? alvo, string pre)
    {
        try {
            if (alvo == null) {
                Plugin.Registro.LogWarning($"closeup: metodo do jogo nao encontrado ({pre})");
                return;
            }
            h.Patch(alvo, new HarmonyMethod(typeof(Closeup), pre) {
                priority = Priority.Low,
            }, null, null, null);
            Plugin.Registro.LogInfo($"closeup: patch em {alvo.DeclaringType?.Name}.{alvo.Name}");
        } catch (Exception ex) {
            Plugin.Registro.LogError($"closeup: patch {alvo?.Name}: {ex}");
        }
    }

    // as imagens de retrato (UIElements.Image) ja montadas pela tela, com o id do treinador de cada uma.
    private static readonly List<(UnityEngine.UIElements.Image img, int id)> imagens = [];

    /// <summary>
    /// Only Comparar stores a learned id; IdUsuario reports every negative value to callers as -1.
    /// </summary>
    private static int idAprendido = -2;                  // -2: ainda nao aprendi; -1: nao sei quem e o treinador
    /// <summary>
    /// Ids already compared from generator requests in Conferir, so each is compared once per save;
    /// emptied on a save change.
    /// </summary>
    private static readonly HashSet<int> vistos = [];
    /// <summary>
    /// Per id, the time of the last ConferirConfig attempt; attempts under 5 seconds apart are
    /// skipped.
    /// </summary>
    private static readonly Dictionary<int, float> tentadoEm = [];
    /// <summary>
    /// Per id, the number of ConferirConfig attempts, capped at 20; unlike vistos, neither
    /// dictionary is cleared on a save change.
    /// </summary>
    private static readonly Dictionary<int, int> tentativas = [];

    /// <summary>
    /// Runs after the game builds an on-screen portrait: tries to learn the user's id from this
    /// id's configuration, checks the generator's current and queued requests, then records the
    /// image with its owner id and applies our photo at once.
    /// </summary>
    private static void SetImagePostfix(SIImage image, DynamicReference characterSettings, int uniqueId)
    {
        try {
            ConferirConfig(uniqueId, characterSettings, "imagem da tela");
            ManagerCloseupShotGenerator? g = gerador ?? ManagerCloseupShotGenerator.Instance;
            if (g != null) {
                gerador = g;
                Conferir(g.m_currentRequest);
                Il2CppSystem.Collections.Generic.Queue<ManagerCloseupShotGenerator.GenerateManagerCloseupRequest>? fila = g.m_closeupRequests;
                // ToArray copies the queue, so it is walked without dequeuing anything.
                if (fila != null && fila.Count > 0) foreach (ManagerCloseupShotGenerator.GenerateManagerCloseupRequest r in fila.ToArray()) Conferir(r);
            }
            if (vistosSet++ < 30)
                Plugin.Registro.LogInfo($"closeup: imagem da tela para {uniqueId}{(uniqueId == IdUsuario() ? " (TREINADOR DO USUARIO)" : "")}");

            // Only an SIImage that casts to a UIElements Image can be recorded; anything else ends
            // here.
            UnityEngine.UIElements.Image? img = image?.TryCast<UnityEngine.UIElements.Image>();
            if (img == null) return;
            // Drops destroyed entries and any earlier record of the same native element, so each
            // element keeps only its latest owner id.
            imagens.RemoveAll(x => x.img == null || x.img.Pointer == img.Pointer);
            imagens.Add((img, uniqueId));
            // The list keeps at most 40 entries, evicting the oldest: adding a 41st removes index
            // 0.
            if (imagens.Count > 40) imagens.RemoveAt(0);
            PorNasImagens();
        } catch (Exception ex) {
            Plugin.Registro.LogWarning($"closeup (imagem): {ex.Message}");
        }
    }

    /// <summary>
    /// Walks backwards so RemoveAt on null or throwing entries does not shift indexes still to be
    /// visited.
    /// </summary>
    private static void PorNasImagens()
    {
        int id = IdUsuario();
        if (id < 0 || FotoDoManagerPhoto(id) || imagens.Count == 0) return;
        Texture2D? nossa = Retrato.FotoAtual();
        if (nossa == null) return;
        for (int i = imagens.Count - 1; i >= 0; i--) {
            (UnityEngine.UIElements.Image img, int dono) = imagens[i];
            try {
                if (img == null) {
                    imagens.RemoveAt(i);
                    continue;
                }
                if (dono != id) continue;
                // Compares native pointers, so an image already showing our texture is left
                // untouched.
                if (img.image != null && img.image.Pointer == nossa.Pointer) continue;
                img.image = nossa;
                if (vezesPosta++ < 5)
                    Plugin.Registro.LogInfo($"closeup: foto do Manager Suite posta na imagem da tela ({id}){(vezesPosta == 5 ? " (as proximas nao entram no log)" : "")}");
            } catch {
                // Any entry whose access throws is dropped from the list.
                imagens.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// GetCloseupTexture(DynamicReference, int, Action&lt;Texture2D&gt;): para o treinador do usuario,
    /// a foto do Manager Suite vai para o cache e para o onTextureAvailable, e o jogo nao gera a dele.
    /// </summary>
    private static bool GetCloseupTexturePrefix(ManagerCloseupShotGenerator __instance, DynamicReference characterSettings,
        int uniqueId, Il2CppSystem.Action<Texture2D> onTextureAvailable)
    {
        try {
            if (__instance != null) gerador = __instance;
            if (registros < 30) {
                registros++;
                Plugin.Registro.LogInfo($"closeup: foto do rosto pedida para {uniqueId}{(uniqueId == IdUsuario() ? " (TREINADOR DO USUARIO)" : "")}");
            }

            // NossaPara returns null for every id but the user's, and when the other mod has a
            // photo for it; returning true then lets the game's method run.
            Texture2D? nossa = NossaPara(uniqueId);
            if (nossa == null) return true;      // nao e o Manager Suite, o jogo segue o dele

            // The cache write is guarded on its own, so a failure here still delivers the texture
            // to the callback.
            try { __instance.m_closeupCache[uniqueId] = nossa; } catch (Exception ex) { Plugin.Registro.LogWarning($"closeup: cache: {ex.Message}"); }

            onTextureAvailable?.Invoke(nossa);

            Plugin.Registro.LogInfo($"closeup: foto do Manager Suite entregue para {uniqueId}");
            return false;                        // ja resolvido; nao gera outro retrato em cima
        } catch (Exception ex) {
            Plugin.Registro.LogWarning($"closeup (pedido {uniqueId}): {ex.Message}");
            // On any error the game's method runs, so a portrait is still produced.
            return true;
        }
    }

    // o retrato pronto do pedido atual: para o treinador do usuario, entra a foto do Manager Suite.
    private static void OnCloseupReadyPrefix(ManagerCloseupShotGenerator __instance, ref Texture2D closeupTexture)
    {
        // Through the ref parameter, the game's method receives our texture instead of the
        // generated one, but only when the current request belongs to the user's manager.
        try {
            if (__instance != null) gerador = __instance;
            Texture2D? nossa = NossaPara(__instance.m_currentRequest.ManagerUniqueId);
            if (nossa != null) closeupTexture = nossa;
        } catch (Exception ex) { Plugin.Registro.LogWarning($"closeup (pronto): {ex.Message}"); }
    }

    /// <summary>
    /// Per-save file holding the learned id; Saves.Arquivo resolves the path on each access.
    /// </summary>
    private static string ArqId => Saves.Arquivo("closeup_id.txt");

    /// <summary>Quem e o treinador do jogador neste save (-1 se ainda nao sei).</summary>
    internal static int IdUsuario()
    {
        // On the first call, subscribes a reset to save changes: the id returns to not-learned and
        // vistos empties, so the next call rereads the new save's file.
        if (!ligadoSaves) {
            ligadoSaves = true;
            Saves.AoTrocar(() => {
                idAprendido = -2;
                vistos.Clear();
            });
        }
        // Eu leio o arquivo UMA vez e guardo o resultado, inclusive quando nao houver nada a ler -
        // do contrario o metodo batia no disco a cada frame.
        if (idAprendido == -2) {
            idAprendido = -1;
            try {
                // Only a positive integer is accepted; a missing, unreadable or non-numeric file,
                // or a zero or negative value, leaves -1 until Comparar learns an id.
                if (File.Exists(ArqId) && int.TryParse(File.ReadAllText(ArqId).Trim(), out int salvo) && salvo > 0)
                    idAprendido = salvo;
            } catch { }
        }
        return idAprendido >= 0 ? idAprendido : -1;
    }

    /// <summary>
    /// True when a png named after the id exists under FMManagerPhoto/managers in the parent of
    /// Plugin.Pasta; any path error counts as no photo.
    /// </summary>
    private static bool FotoDoManagerPhoto(int id)
    {
        try {
            return File.Exists(Path.Combine(Path.GetDirectoryName(Plugin.Pasta) ?? "", "FMManagerPhoto", "managers", id.ToString() + ".png"));
        } catch {
            return false;
        }
    }

    private static Texture2D? NossaPara(int id)
    {
        // So "id" valido, do treinador do usuario e sem o FM Manager Photo tratando a foto dele.
        if (id < 0) return null;
        if (id != IdUsuario())
            return null;
        if (FotoDoManagerPhoto(id)) return null;
        return Retrato.FotoAtual();
    }

    // Retrato tirou uma foto nova: leva ja para as closeups, sem esperar o meio segundo do Passo.
    internal static void Atualizar(Texture2D foto)
    {
        if (foto != null) Passo(true);
    }

    /// <summary>
    /// Runs at most every half second of real time unless agora is true. Checks pending requests,
    /// reads the other mod's configurations, refreshes recorded images, then replaces the user's
    /// entry in m_closeupCache.
    /// </summary>
    internal static void Passo(bool agora = false)
    {
        if (!agora && Time.realtimeSinceStartup < proximo) return;
        // The next slot is set before the work, so even a failing run waits the full half second.
        proximo = Time.realtimeSinceStartup + 0.5f;
        try {
            ManagerCloseupShotGenerator? g = gerador ?? ManagerCloseupShotGenerator.Instance;
            if (g == null) return;   // ainda nem existe (menu do jogo, loader)
            gerador = g;

            Conferir(g.m_currentRequest);
            Il2CppSystem.Collections.Generic.Queue<ManagerCloseupShotGenerator.GenerateManagerCloseupRequest>? fila = g.m_closeupRequests;
            if (fila != null && fila.Count > 0) foreach (ManagerCloseupShotGenerator.GenerateManagerCloseupRequest r in fila.ToArray()) Conferir(r);
            ConferirManagerPhoto();
            PorNasImagens();

            int id = IdUsuario();
            if (id < 0 || FotoDoManagerPhoto(id)) return;
            Il2CppSystem.Collections.Generic.Dictionary<int, Texture2D>? cache = g.m_closeupCache;
            // Only an entry the game has already cached is replaced; no new cache entry is created
            // here.
            if (cache == null || !cache.ContainsKey(id)) return;
            Texture2D? nossa = Retrato.FotoAtual();
            if (nossa == null) return;
            Texture2D? antiga = cache[id];
            // Already ours: returning here means the log line and the screen sweep run once per
            // change, not every half second.
            if (antiga != null && antiga.Pointer == nossa.Pointer) return;
            cache[id] = nossa;
            Plugin.Registro.LogInfo($"closeup: foto do FM para {id} trocada pela do Manager Suite no cache");
            // Portraits built from the old texture before the swap are found across all open UI
            // documents and changed too.
            if (antiga != null) Trocar(antiga, nossa);
        } catch (Exception ex) {
            if (falhas++ < 5) Plugin.Registro.LogWarning($"closeup (passo): {ex.Message}");
        }
    }

    /// <summary>
    /// Ids of zero or below, the learned id and ids already seen are skipped. Without a reference
    /// controller the id is not marked as seen, so a later call retries it.
    /// </summary>
    private static void Conferir(ManagerCloseupShotGenerator.GenerateManagerCloseupRequest? r)
    {
        if (r == null) return;
        int id = r.ManagerUniqueId;
        if (id <= 0 || id == idAprendido || vistos.Contains(id)) return;
        AppearanceController? ac = Vigia.UltimoUsuario;
        if (ac == null || ac.gameObject == null) return;   // nao ha referencia ainda
        vistos.Add(id);
        Comparar(id, r.AppearanceData, ac, "pedido de foto");
    }

    // ------------------------------------------------------------------
    // aprendendo quem e o treinador do jogador

    /// <summary>true quando o id e do treinador do usuario (e fica aprendido e salvo).</summary>
    private static bool Comparar(int id, AppearanceData? dados, AppearanceController ac, string origem,
        bool salva = false)
    {
        // With salva, 40 compared fields allow Math.Max(3, 4) = 4 differences and 60 allow 6;
        // without salva, 25 fields allow 3, while 19 fields never count as a match.
        int dif = Diferencas(dados, ac.m_currentAppearanceData, out int total,
            out string? exemplo, salva);
        // a aparencia montada da configuracao vem sem floats; a tolerancia cresce com o total de campos.
        bool ehUsuario = salva ? total >= 15 && dif <= Math.Max(3, total / 10)
            : total >= 20 && dif <= 3;
        Plugin.Registro.LogInfo($"closeup: {origem} {id}: {(ehUsuario ? "TREINADOR DO USUARIO" : "outro")} " +
            $"({dif} de {total} campos{(salva ? " sem floats" : "")} diferentes{(exemplo != null ? ", ex. " + exemplo : "")})");
        if (!ehUsuario) return false;
        // A match overwrites any id learned before, in memory and in the file; if the write fails,
        // the id stays known only until the next save change.
        idAprendido = id;
        try {
            File.WriteAllText(ArqId, id.ToString());
        } catch { }
        return true;
    }

    // ------------------------------------------------------------------
    // a foto do ManagerPhoto (FM Manager Photo): as configuracoes de aparencia que ele guarda por id

    private static bool photoProcurado;
    /// <summary>
    /// Static configuration dictionary of the other photo mod, found once by reflection; stays null
    /// when that mod or the field is absent.
    /// </summary>
    private static FieldInfo? campoConfigs;

    /// <summary>
    /// The type lookup runs once per process, guarded by photoProcurado; each later call passes
    /// every id and configuration pair to ConferirConfig.
    /// </summary>
    private static void ConferirManagerPhoto()
    {
        if (!photoProcurado) {
            photoProcurado = true;
            try {
                // Stops at the first loaded assembly that defines the type.
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies()) {
                    Type? tipo = asm.GetType("ManagerPicture.Fotos", false);
                    if (tipo == null) continue;
                    campoConfigs = tipo.GetField("Configuracoes", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    Plugin.Registro.LogInfo($"closeup: FM Manager Photo {(campoConfigs != null ? "encontrado: ids das fotos lidos dele" : "sem a lista de ids (versao diferente)")}");
                    break;
                }
            } catch (Exception ex) {
                Plugin.Registro.LogWarning($"closeup: FM Manager Photo: {ex.Message}");
            }
        }
        if (campoConfigs == null) return;
        // Only a Dictionary<int, DynamicReference> with entries is read; any other value ends the
        // step.
        if (campoConfigs.GetValue(null) is not Dictionary<int, DynamicReference> configs || configs.Count == 0) return;
        // Looping over a copy means changes to the dictionary during the loop cannot break the
        // enumeration.
        foreach (KeyValuePair<int, DynamicReference> kv in new List<KeyValuePair<int, DynamicReference>>(configs))
            ConferirConfig(kv.Key, kv.Value, "foto pedida (FM Manager Photo)");
    }

    /// <summary>
    /// Compares loosely, with salva true so floats are ignored. A match calls Passo(true) to push
    /// the photo into the cache at once.
    /// </summary>
    private static void ConferirConfig(int id, DynamicReference? cfg, string origem)
    {
        if (id <= 0 || id == idAprendido || cfg == null) return;
        AppearanceController? ac = Vigia.UltimoUsuario;
        if (ac == null || ac.gameObject == null) return;
        float agora = Time.realtimeSinceStartup;
        if (tentadoEm.TryGetValue(id, out float quando) && agora - quando < 5f) return;
        // n is 0 for an id never tried, because TryGetValue leaves the default.
        tentativas.TryGetValue(id, out int n);
        if (n >= 20) return;
        tentadoEm[id] = agora;
        tentativas[id] = n + 1;
        AppearanceData dados;
        try {
            dados = ManagerAppearanceModuleHelper.CreateAppearanceData(cfg);
        } catch (Exception ex) {
            // Only the first failure per id is logged.
            if (n == 0) Plugin.Registro.LogWarning($"closeup: aparencia de {id}: {ex.Message}");
            return;
        }
        if (Comparar(id, dados, ac, origem, true)) Passo(true);
    }

    /// <summary>
    /// Counts only values of a that are int, float, bool, byte, short, uint or enum. Floats differ
    /// when more than 0.05 apart: 0.52 against 0.56 matches, 0.50 against 0.56 differs. Other
    /// values are compared by their ToString text.
    /// </summary>
    private static int Diferencas(AppearanceData? a, AppearanceData? b, out int total, out string? exemplo, bool semFloat = false)
    {
        int dif = 0;
        int tot = 0;
        string? primeiroExemplo = null;
        void Um(string nome, object? x, object? y)
        {
            // The type test looks only at x; a null y then compares as a null string and counts as
            // a difference.
            if (x is not (int or float or bool or byte or short or uint or Enum)) return;
            if (semFloat && x is float) return;
            tot++;
            string? n = x is float fx ? fx.ToString("0.000") : x.ToString();
            string? o = y is float fy ? fy.ToString("0.000") : y?.ToString();
            bool diferente = x is float xf && y is float yf ? Math.Abs(xf - yf) > 0.05f : n != o;
            if (diferente) {
                dif++;
                // Keeps only the first differing field as the log example.
                primeiroExemplo ??= $"{nome}={n} (usuario {o})";
            }
        }
        foreach (FieldInfo f in typeof(AppearanceData).GetFields(BindingFlags.Instance | BindingFlags.Public)) {
            try { Um(f.Name, f.GetValue(a), f.GetValue(b)); } catch { }
        }
        // Properties are read only when no public field gave a comparable value, as Il2CppInterop
        // wrappers expose native fields as properties.
        if (tot == 0) {
            foreach (PropertyInfo p in typeof(AppearanceData).GetProperties(BindingFlags.Instance | BindingFlags.Public)) {
                try {
                    // Indexers are skipped because they need arguments.
                    if (p.GetIndexParameters().Length == 0) Um(p.Name, p.GetValue(a), p.GetValue(b));
                } catch { }
            }
        }
        total = tot;
        exemplo = primeiroExemplo;
        return dif;
    }

    // ------------------------------------------------------------------
    // trocando a foto antiga pela nossa em todas as telas (UIDocument) abertas

    private static void Trocar(Texture antiga, Texture2D nova)
    {
        // Matches by the old texture's native pointer. An element is retargeted when its Image
        // shows the old texture, or when its SI.UI.Image retained texture is the old one.
        IntPtr alvo = antiga.Pointer;
        int n = 0;
        Action<VisualElement> visitar = el => {
            UnityEngine.UIElements.Image? img = el.TryCast<UnityEngine.UIElements.Image>();
            Texture2D? retida = el.TryCast<SI.UI.Image>()?.m_retainedTexture;
            if (img != null) {
                if ((img.image != null && img.image.Pointer == alvo) || (retida != null && retida.Pointer == alvo)) {
                    img.image = nova;
                    n++;
                }
            }
            // Background images are checked on every element, Image or not, and replaced through
            // the inline style.
            Texture2D? fundo = el.resolvedStyle.backgroundImage.texture;
            if (fundo != null && fundo.Pointer == alvo) {
                el.style.backgroundImage = new StyleBackground(nova);
                n++;
            }
        };
        // FindObjectsOfType without arguments returns only active objects, so inactive documents
        // are not swept.
        foreach (UIDocument doc in UnityEngine.Object.FindObjectsOfType<UIDocument>()) {
            if (doc != null && doc.rootVisualElement != null) Percorrer(doc.rootVisualElement, visitar);
        }
        Plugin.Registro.LogInfo($"closeup: {n} imagem(ns) da foto atualizada(s) na tela");
    }

    /// <summary>
    /// Depth-first and pre-order: calls f on el, then recurses into each child by index.
    /// </summary>
    private static void Percorrer(VisualElement? el, Action<VisualElement> f)
    {
        if (el == null) return;
        f(el);
        for (int i = 0; i < el.childCount; i++) Percorrer(el[i], f);
    }
}
