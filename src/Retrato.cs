/*
 * Answers the game's portrait requests for the user's own manager with a photo read from disk, and
 * dresses the game's portrait rig in the outfit pieces while that rig is being photographed.
 * PedidoPrefix learns the manager's id and an appearance key from the request that follows an
 * editor "dirty" mark, then queues the cached photo for delivery and skips the game's own
 * generation. OnDressedPrefix compares each dressed rig with that key, or asks Vigia, and dresses
 * the matches; CompletePostfix and FailHeadPostfix undress them. Aplicar installs the hooks, and
 * Passo must run every frame to drain pending captures and queued deliveries.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using FM.Graphics;
using FM.Graphics.CharacterBuilder.AppearanceController;
using FM.Graphics.Portraits;
using FM.UI;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ManagerSuite;

/// <summary>
/// A foto do <i>seu</i> boneco pra ser o seu retrato.
///
/// <para>O retrato e a imagem quadrada (<see cref="FM.UI.NewGenPortraitManager"/>) que o FM pede por id de personagem.
/// Quando o pedido e o do treinador do usuario, essa classe devolve a foto do Provador (gravada no disco pela
/// Captura) em vez da do FM.</para>
///
/// <para>Quando o FM monta o boneco de retrato do treinador do usuario, o Vigia veste nele as pecas do Provador, e
/// elas saem de novo quando o FM termina ou desiste da foto.</para>
/// </summary>
internal static class Retrato
{
    // pedido do FM (pedido da foto -> boneco dela), boneco -> pedido dono dele.
    private static readonly Dictionary<int, AppearanceController> porPedido = [];
    /// <summary>
    /// Keyed by the controller's instance id; the value is the latest request that dressed or
    /// inspected that rig, so a stale request can tell the rig has moved on.
    /// </summary>
    private static readonly Dictionary<int, int> donoDoBoneco = [];

    // hora em que o editor marcou a foto do perfil para refazer (SujaPrefix): o pedido logo depois e o do treinador
    // do usuario.
    private static float sujaEm = -999f;
    /// <summary>
    /// registros and pedidosVistos cap the log lines: 40 dressing decisions and 60 requests, though
    /// the user's own requests are always logged.
    /// </summary>
    private static int registros;
    private static string idUsuario;      // o id do treinador, a chave que o FM usa p pedir a foto dele
    private static string chaveUsuario;   // aparencia (NewgenAppearance) do pedido do treinador: o rosto dele
    private static int pedidosVistos;
    /// <summary>
    /// Guards LigarSaves so the save-switch callback is registered only once.
    /// </summary>
    private static bool ligadoSaves;

    /// <summary>Liga os patches no jogo.</summary>
    internal static void Aplicar(Harmony h)
    {
        Patch(h, AccessTools.Method(typeof(NewgenPortraitRenderer), "OnDressed"), nameof(OnDressedPrefix), null);
        Patch(h, AccessTools.Method(typeof(NewgenPortraitRenderer), "Complete"), null, nameof(CompletePostfix));
        Patch(h, AccessTools.Method(typeof(NewGenPortraitManager), "GetNewgenFromResourceIDAsync"), nameof(PedidoPrefix), null);
        // Every non-generic overload whose name starts with MarkProfilePictureDirty gets the same
        // prefix, which works because SujaPrefix takes no parameters and so fits any signature.
        foreach (var metodo in AccessTools.GetDeclaredMethods(typeof(EditManagerAppearanceModule)))
        {
            if (metodo.Name.StartsWith("MarkProfilePictureDirty", System.StringComparison.Ordinal) && !metodo.IsGenericMethod)
                Patch(h, metodo, nameof(SujaPrefix), null);
        }
        Patch(h, AccessTools.Method(typeof(NewgenPortraitRenderer), "FailHead"), null, nameof(FailHeadPostfix));
    }

    /// <summary>
    /// A missing method or a failing patch is only logged, so Aplicar goes on and installs the
    /// other hooks.
    /// </summary>
    private static void Patch(Harmony h, MethodInfo alvo, string pre, string pos)
    {
        try
        {
            if (alvo == null)
            {
                Plugin.Registro.LogWarning($"retrato: metodo do jogo nao encontrado ({pre ?? pos})");
                return;
            }
            h.Patch(alvo,
                pre == null ? null : new HarmonyMethod(typeof(Retrato), pre),
                pos == null ? null : new HarmonyMethod(typeof(Retrato), pos));
            Plugin.Registro.LogInfo($"retrato: patch em {alvo.DeclaringType?.Name}.{alvo.Name}");
        }
        catch (System.Exception e) { Plugin.Registro.LogError($"retrato: patch {alvo?.Name}: {e}"); }
    }

    /// <summary>Do jeito da NewgenAppearance: todos os campos, numero com tres casas.</summary>
    private static string Chave(NewgenAppearance a)
    {
        // Builds "name=value;" for each public field, with floats written to three decimals
        // (0.12345 becomes "0.123"); a field that throws when read becomes "?". OnDressedPrefix
        // compares these strings for exact equality.
        var s = new System.Text.StringBuilder();
        foreach (var campo in typeof(NewgenAppearance).GetFields())
        {
            object v;
            try { v = campo.GetValue(a); }
            catch { v = "?"; }
            s.Append(campo.Name).Append('=').Append(v is float f ? f.ToString("0.000") : v).Append(';');
        }
        return s.ToString();
    }

    /// <summary>A foto do Provador, lida do disco e guardada enquanto o arquivo nao muda.</summary>
    private static Texture2D foto;
    /// <summary>
    /// Write time of the file behind foto: MaxValue marks a texture just captured in memory, and
    /// MinValue (after a save switch) forces a reload.
    /// </summary>
    private static System.DateTime fotoLida;

    /// <summary>
    /// Both files sit in the current save's folder, so each save keeps its own id and photo.
    /// </summary>
    private static string ArqId => Saves.Arquivo("retrato_id.txt");
    private static string ArqFoto => Saves.Arquivo("retrato.png");

    /// <summary>Zera quando troca de save. O id do treinador e a foto sao de um save, nao valem pra outro.</summary>
    private static void LigarSaves()
    {
        // On a save switch the id and key are forgotten, the next Foto call reloads, and
        // Trocar(null) queues the current texture for disposal.
        if (ligadoSaves) return;
        ligadoSaves = true;
        Saves.AoTrocar(() =>
        {
            idUsuario = null;
            chaveUsuario = null;
            fotoLida = System.DateTime.MinValue;
            Trocar(null);
        });
    }

    /// <summary>A foto do Provador (para o livro e o perfil, que mostram o personagem dele pelo Fantasma).</summary>
    internal static Texture2D FotoAtual() => Foto();

    /// <summary>Enderecos das texturas ja entregues ao FM: essas ficam em uso por ele e nao podem ser apagadas.</summary>
    private static readonly HashSet<nint> entreguesPtr = [];

    /// <summary>
    /// Compared by native pointer because textures handed to the game stay in its use even after
    /// being replaced here.
    /// </summary>
    private static bool Entregue(Texture2D t) =>
        t != null && entreguesPtr.Contains(t.Pointer);

    private static readonly Queue<Texture2D> antigas = new();

    /// <summary>Troca a foto atual. As antigas vao sendo apagadas, guardando as 6 ultimas, menos as que ja foram
    /// entregues ao FM.</summary>
    private static void Trocar(Texture2D nova)
    {
        // Replaced textures wait in a queue; once it holds more than six, the oldest are removed,
        // and each is destroyed only if it is not the new one and was never delivered. A delivered
        // texture is dropped from the queue but left alive.
        if (foto != null && foto != nova) antigas.Enqueue(foto);
        while (antigas.Count > 6)
        {
            var t = antigas.Dequeue();
            if (t != null && t != nova && !Entregue(t)) Object.Destroy(t);
        }
        foto = nova;
    }

    private static Texture2D Foto()
    {
        LigarSaves();
        // With no file there is no photo, even if a texture is still cached.
        if (!File.Exists(ArqFoto)) return null;
        var escrita = File.GetLastWriteTimeUtc(ArqFoto);
        // recem-capturada (Capturar): a foto em memoria ja e a do arquivo, so guarda a data dele.
        if (foto != null && fotoLida == System.DateTime.MaxValue) { fotoLida = escrita; return foto; }
        // An unchanged write time reuses the cached texture, so the file is read again only after
        // it changes on disk.
        if (foto != null && escrita == fotoLida) return foto;
        try
        {
            // The file is read before the texture is made, so a failed read leaves no texture
            // behind. The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
            // image.
            var bytes = File.ReadAllBytes(ArqFoto);
            var nova = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "FMManagerSuite_Retrato" };
            if (!ImageConversion.LoadImage(nova, bytes))
            {
                // arquivo que nao decodifica: apaga a textura criada e fica com a foto anterior.
                Object.Destroy(nova);
                return foto;
            }
            // Keeps Unity from unloading the texture while only this cache refers to it.
            nova.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Trocar(nova);
            // The write time is recorded only after a successful decode, so a bad file is tried
            // again on the next call.
            fotoLida = escrita;
            Plugin.Registro.LogInfo($"retrato: foto do Provador lida ({nova.width}x{nova.height})");
        }
        catch (System.Exception e) { Plugin.Registro.LogWarning($"retrato: foto do Provador: {e.Message}"); }
        return foto;
    }

    /// <summary>
    /// O Plugin chama todo frame: tira a foto pendente e entrega as fotos pedidas fora do patch do FM.
    /// </summary>
    internal static void Passo()
    {
        // Captures and deliveries run here, outside the game's call, so each callback fires after
        // the game's request method has returned; one failed delivery does not stop the rest.
        if (capturaPendente) Capturar();
        while (entregas.Count > 0)
        {
            var (acao, textura, de) = entregas.Dequeue();
            try { acao?.Invoke(textura); Plugin.Registro.LogInfo($"retrato: foto do Provador entregue para '{de}'"); }
            catch (System.Exception e) { Plugin.Registro.LogWarning($"retrato: entrega para '{de}': {e.Message}"); }
        }
    }

    /// <summary>O FM montou um boneco de retrato: se ele e o do treinador do usuario, veste as pecas do Provador.</summary>
    static void OnDressedPrefix(int __0, FM.Graphics.Portraits.NewgenPortraitRenderer.Rig __1,
                                FM.Graphics.Portraits.NewgenPortraitRenderer.PortraitRequest __2)
    {
        // __1 carries the rig's controller and __2 the request; __0 is not used.
        AppearanceController controller = null;
        var vig = Vigia.Instancia;
        try
        {
            controller = __1?.Controller;
            if (controller == null || vig == null || __2 == null) return;
            var pedido = __2.Id;
            int bid = controller.GetInstanceID();
            // um boneco desmontado pelo jogo mantem as pecas dele: antes de vestir a forma de novo, as nossas tem que
            // sair, todas, senao a de baixo (cabeca, ossos e as inclusas) fica metida dentro das novas.
            if (vig.RetratoVestido(controller)) vig.LimparRetrato(controller);
            // The owner is recorded before deciding, so even a rig left undressed now stops an
            // older request's Terminar from undressing it.
            donoDoBoneco[bid] = pedido;

            // compara com a aparencia do pedido do treinador, que aprendi no PedidoPrefix: a vestida de agora com
            // essa mesma aparencia e a dele.
            bool vestir = false;
            string motivo;
            if (chaveUsuario != null)
            {
                // The key comes from the manager's last request, so only a rig built from exactly
                // that appearance matches.
                vestir = Chave(__2.Appearance) == chaveUsuario;
                motivo = vestir ? "mesma aparencia do pedido do treinador" : "outra aparencia";
            }
            else motivo = "pedido do treinador ainda nao visto (edite a aparencia no editor uma vez)";
            // senao, o Vigia reconhece o boneco do usuario por conta propria
            if (!vestir && Vigia.EhDoUsuario(controller, out var mais))
            {
                // Fallback when no key is known yet or the key differs: Vigia's own check decides,
                // and its reason is logged.
                vestir = true;
                motivo = mais;
            }

            if (registros < 40)
            {
                registros++;
                Plugin.Registro.LogInfo($"retrato: pedido {pedido} papel={controller.Role} -> {(vestir ? "TREINADOR DO USUARIO, vestindo" : "outro (" + motivo + ")")}");
            }
            if (!vestir) return;

            // Only dressed requests are stored, so Terminar ignores every other request.
            porPedido[pedido] = controller;
            float t0 = Time.realtimeSinceStartup;
            vig.VestirRetrato(controller);
            Plugin.Registro.LogInfo($"retrato: pedido {pedido} vestido em {(Time.realtimeSinceStartup - t0) * 1000f:0} ms");
        }
        catch (System.Exception e)
        {
            // A failure midway removes whatever pieces were already put on.
            Plugin.Registro.LogWarning("retrato (vestir): " + e);
            // tira o que deu pra por antes do erro
            try { vig?.LimparRetrato(controller); } catch { }
        }
    }

    /// <summary>O FM fotografou ou desistiu: tira as nossas pecas do boneco de retrato desse pedido.</summary>
    private static void Terminar(int pedido, string como)
    {
        try
        {
            // The entry is removed first, so a later Complete or FailHead for the same request
            // does nothing. Example: request 5 dresses rig A, then request 9 reuses A;
            // donoDoBoneco[A] is 9, so Terminar(5) leaves A alone.
            if (!porPedido.TryGetValue(pedido, out var c)) return;
            porPedido.Remove(pedido);
            // o jogo ja pode ter montado esse rig de novo pra outro retrato: se ele montar o seu antes e terminar,
            // o passo antigo nao pode desmontar a forma nova
            if (c != null && donoDoBoneco.TryGetValue(c.GetInstanceID(), out var dono) && dono != pedido) return;
            Vigia.Instancia?.LimparRetrato(c);
            Plugin.Registro.LogInfo($"retrato: pedido {pedido} {como}; pecas tiradas do boneco de retrato");
        }
        catch (System.Exception e) { Plugin.Registro.LogWarning("retrato (limpar): " + e.Message); }
    }

    /// <summary>
    /// The request id is Complete's first argument but FailHead's second.
    /// </summary>
    static void CompletePostfix(int __0) => Terminar(__0, "fotografado");

    static void FailHeadPostfix(int __1) => Terminar(__1, "falhou no FM");

    /// <summary>
    /// Each entry holds the game's callback, the photo and the requesting id, kept for the log.
    /// </summary>
    private static readonly Queue<(Il2CppSystem.Action<Texture> Acao, Texture2D Textura, string De)> entregas = new();

    /// <summary>Foto do perfil a tirar no proximo Passo ou pedido.</summary>
    private static bool capturaPendente;

    static void SujaPrefix()
    {
        // Opens a 20-second window in which the next request with an id is taken as the user's
        // manager's.
        sujaEm = Time.realtimeSinceStartup;
        Plugin.Registro.LogInfo("retrato: foto do perfil marcada para refazer (editor)");
        capturaPendente = true;
    }

    /// <summary>Alguem mudou a aparencia do treinador de verdade (provador ou editor): nada pra marcar, tira a foto na hora.</summary>
    internal static void CapturarAgora(string motivo)
    {
        // Captures at once instead of waiting for Passo.
        Plugin.Registro.LogInfo($"retrato: tirando a foto do perfil ({motivo})");
        Capturar();
    }

    /// <summary>Tira a foto do treinador do usuario, grava no disco e passa a usar ela.</summary>
    private static void Capturar()
    {
        // Cleared before trying, so a failing capture is not retried every frame.
        capturaPendente = false;
        try
        {
            var t = Captura.Tirar(Vigia.UltimoUsuario, ArqFoto);
            // MaxValue tells Foto that the texture in memory already matches the file, so it takes
            // the file's write time without reading it again; Closeup also gets the new texture.
            if (t != null) { Trocar(t); fotoLida = System.DateTime.MaxValue; Closeup.Atualizar(t); }
        }
        catch (System.Exception e) { Plugin.Registro.LogWarning($"retrato (captura): {e.Message}"); }
    }

    /// <summary>
    /// Returning false skips the game's own generation; true lets it run.
    /// </summary>
    private static bool PedidoPrefix(string __0, NewgenResourceGenerationData __1, Il2CppSystem.Action<Texture> __2)
    {
        try
        {
            LigarSaves();
            // o id do proprio treinador, lido do disco
            if (idUsuario == null)
                try { if (File.Exists(ArqId)) idUsuario = File.ReadAllText(ArqId).Trim(); } catch { }
            // a aparencia que o jogo pediu, na forma descrita em texto
            var descricao = __1?.m_newgenAppearanceDescription;
            // a cara do treinador SO e tirada quando o editor a altera de verdade (o jogo pede na hora e recebe a
            // foto que la ja estava): o id dele chega aqui pelo primeiro pedido depois disso. Tirar sem esperar o
            // editor punha o boneco de qualquer um na frente da camera.
            if (Time.realtimeSinceStartup - sujaEm < 20f && !string.IsNullOrEmpty(__0))
            {
                // Resetting to -999 closes the window, so only the first request after a mark is
                // taken; at startup the difference is already far above 20.
                sujaEm = -999f;
                if (idUsuario != __0)
                {
                    idUsuario = __0;
                    // Written to disk so the id is known on later runs without another editor
                    // mark.
                    try { File.WriteAllText(ArqId, __0); } catch { }
                }
                Plugin.Registro.LogInfo($"retrato: id do treinador do usuario = '{__0}' (pedido logo depois de o editor marcar a foto)");
                // Handled below on this same request, so the delivered photo is the new one.
                capturaPendente = true;
            }
            bool doUsuario = __0 == idUsuario;
            // aparencia do pedido do treinador: a chave dela reconhece o boneco dele no OnDressedPrefix
            NewgenAppearance ap = default;
            // The key is refreshed on each of the manager's requests, following any change to the
            // face.
            if (doUsuario && descricao != null && NewGenPortraitManager.TryDecodeAppearance(descricao, ref ap))
                chaveUsuario = Chave(ap);
            if (pedidosVistos < 60 || doUsuario)
            {
                pedidosVistos++;
                Plugin.Registro.LogInfo($"retrato: foto pedida id='{__0}'{(doUsuario ? " (TREINADOR DO USUARIO)" : "")} descricao='{descricao}'");
            }
            // pedido do treinador: entrega a foto do Provador no proximo Passo e o FM nao faz a dele
            if (doUsuario && __2 != null)
            {
                // Captured before reading, so a pending change is included in this delivery.
                if (capturaPendente) Capturar();
                var treinador = Foto();
                if (treinador != null)
                {
                    entregas.Enqueue((__2, treinador, __0));
                    // Recording the pointer keeps Trocar from ever destroying a texture the game
                    // holds.
                    entreguesPtr.Add(treinador.Pointer);
                    return false;
                }
            }
        }
        catch (System.Exception e) { Plugin.Registro.LogWarning("retrato (pedido): " + e.Message); }
        // Other managers, a missing photo or an error all fall back to the game's own portrait.
        return true;
    }
}
