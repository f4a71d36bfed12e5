/*
 * Adds one extra torso shirt to the manager's outfit registry and extends the editor grids so the
 * game can select, display and keep it. Harmony patches installed by Aplicar drive this. A prefix
 * on SanitiseAppearanceData and hooks on editor-panel open and DataCollection.OnEnable run
 * Preparar, which appends the item to the torso ChanceTable, and PrepararColecoes, which adds a
 * matching row to each relevant grid. A prefix on SI.UI.Image.SetImage swaps in the mod's
 * thumbnails by id. A postfix on AppearanceObject.SetPart hides the game's own part when a custom
 * one replaces it. The static fields IndiceTorso and indiceBase link these steps, and grids are
 * only extended once both are known.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using BepInEx.Logging;
using FM.Graphics.CharacterBuilder.AppearanceController;
using FM.Graphics.CharacterBuilder.AssetRegistry;
using FM.Graphics.CharacterBuilder.AssetRegistry.Data;
using FM.UI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Core;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UIElements;

namespace ManagerSuite;

/// <summary>
/// Ensina ao jogo o item de acrescentar: um registro onde a roupa nunca sai, uma imagem que a lista mostra, e
/// aparencias do personagem que apontam para a peca do anfitriao (escondida por Vigia).
/// </summary>
internal static class Catalogo
{
    /// <summary>
    /// The m_name given to the added torso entry; Estender searches for it first, so repeated calls
    /// find the existing entry instead of appending a second one.
    /// </summary>
    internal const string NomeItem = "FMManagerSuite Peca 1";
    /// <summary>
    /// Used both as the texture name and as the value written into the grid's Images columns;
    /// SetImagePrefix treats any id containing it as the shirt cell.
    /// </summary>
    internal const string NomeImagem = "FMManagerSuite_Peca1";

    /// <summary>
    /// Only the registry with exactly this name is extended; every other OutfitsRegistry is
    /// skipped.
    /// </summary>
    private const string NomeRegistro = "ManagerMale_OutfitsRegistry";
    /// <summary>
    /// The existing torso item whose asset reference is reused and whose grid row values are copied
    /// for the new entry.
    /// </summary>
    private const string NomeBase = "T-Shirt 01"; // registrado no jogo

    // A miniatura de tronco.fmcloth, para a celula virtual da lista de torsos mostrar a camiseta e nao uma brancura.
    private static Texture2D? miniatura;
    /// <summary>
    /// Last-write time of the file the cached thumbnail came from; if it matches the file's current
    /// time, the cached texture is returned without reading the file again.
    /// </summary>
    private static DateTime miniaturaLida;
    /// <summary>
    /// Last-write time of a file that failed to load; the same file is not retried until its
    /// timestamp changes.
    /// </summary>
    private static DateTime miniaturaFalhou;
    /// <summary>
    /// Counts SanitisePrefix calls so only the first five are logged.
    /// </summary>
    private static int chamadasSanitise;
    /// <summary>
    /// Re-entry guard for DataCollectionOnEnablePostfix while it is running Preparar and
    /// PrepararColecoes.
    /// </summary>
    private static bool naColecao;
    /// <summary>
    /// Per-frame cache filled by Colecoes(); setting it to null forces a fresh scan.
    /// </summary>
    private static DataCollection[]? colecoes;
    internal static int IndiceTorso = -1; // indice de tronco da camiseta nova, no registro do manager; -1 = ainda nao viabilizada
    private static int indiceBase = -1;   // indice de tronco da camiseta do jogo, usada como modelo
    /// <summary>
    /// Pointer of the registry where the item was last found or added; a different registry
    /// instance makes Preparar run Estender again.
    /// </summary>
    private static IntPtr registroFeito = IntPtr.Zero;

    // As colecoes (grades de acessorio) que tem uma coluna para o tronco, para nelas acrescentarmos a entrada do torso.
    private static readonly HashSet<IntPtr> colecoesFeitas = new();

    // Trechos de nome das colecoes que nos interessam quando ficam disponiveis.
    private static readonly string[] colecoesNossas = new string[]
    {
        "Hair", "Tops", "Bottoms", "Shoes", "Glasses", "EyePatches", "Scarves", "Gloves", "Wristwear", "HearingDevices",
        "FaceShape", "Eyebrows", "EyeShape", "Mouth", "Nose", "Makeup", "BeautyMark", "SkinDetails", "FacePaint",
        "Lipstick", "Eyeliner", "Eyeshadow", "Blush", "LapelBadges"
    };

    /// <summary>
    /// Every patch goes through Patch, so a game method that is missing or cannot be patched is
    /// logged and skipped without stopping the remaining patches.
    /// </summary>
    internal static void Aplicar(Harmony harmony)
    {
        // Mostra a miniatura do tronco na celula virtual da lista de pecas de torso (qualquer item com o nome registrado).
        Patch(harmony, () => AccessTools.Method(typeof(SI.UI.Image), nameof(SI.UI.Image.SetImage), new[] { typeof(string), typeof(Il2CppSystem.Object) }),
                       nameof(SetImagePrefix), null);

        // Tira do personagem o GameObject da instancia do jogo, para nao aparecerem dois tronco.fmcloth.
        Patch(harmony, () => AccessTools.Method(typeof(AppearanceObject), nameof(AppearanceObject.SetPart),
                                                new[] { typeof(PartID), typeof(UnityEngine.GameObject) }),
                       null, nameof(SetPartPostfix));

        Patch(harmony, () => AccessTools.Method(typeof(EditManagerAppearanceModule), nameof(EditManagerAppearanceModule.OnEditorPanelOpened)),
                       nameof(OnEditorPanelOpenedPrefix), null);

        // Prefix, nao Postfix: SanitiseAppearanceData zera o indice de torso se ele nao esta num conjunto, entao a
        // nossa peca (cujos assets nao estao em conjunto nenhum) seria apagada antes de chegar aqui.

        // Toda aparencia passa por aqui antes de usar as pecas: e onde a camiseta nova entra no registro do manager
        // (a lista que diz quais pecas existem) e numa das colecoes. Prefix: a entrada tem que estar la antes do
        // jogo aplicar a aparencia (ResetAppearance e SetPartsFromAppearanceData sanitizam na mesma hora).
        Patch(harmony, () => AccessTools.Method(typeof(AppearanceController), nameof(AppearanceController.SanitiseAppearanceData)),
                       nameof(SanitisePrefix), null);

        // As colecoes (grades de tipo de roupa, marca, cor...) carregam de forma assincrona: o jogo termina de
        // carregar este objeto em async void, sem aguardar, entao o mesmo evento que pode carregar Categorias
        // pode ser processado antes de as colecoes terminarem de chegar aos arrays - e o PrepararColecoes() em
        // OnEditorPanelOpened acha um array vazio e nunca tenta de novo (a flag "feito" ja foi setada).
        // Interceptar OnEnable de cada colecao captura o momento em que ela fica disponivel, sempre depois do
        // carregamento terminar, independentemente de qual evento inicie primeiro.
        Patch(harmony, () => AccessTools.Method(typeof(DataCollection), "OnEnable"),
                       null, nameof(DataCollectionOnEnablePostfix));


        //
        // Patch para coisas relacionadas ao Rosto
        //
        Rostos.Aplicar(harmony);

        //
        // Patch para coisas relacionadas aos Acessorios diversos
        //
        Acessorios.Aplicar(harmony);
    }

    /// <summary>
    /// The lookup is passed as a delegate so that exceptions thrown while resolving the method are
    /// caught by the same try as the patch itself.
    /// </summary>
    private static void Patch(Harmony harmony, Func<System.Reflection.MethodInfo?> achar, string? prefixo, string? sufixo)
    {
        System.Reflection.MethodInfo? alvo = null;
        try
        {
            alvo = achar();
            // Logs whichever handler name is non-null, so a missing target is identified by its
            // prefix or postfix name.
            if (alvo == null) { Plugin.Registro.LogWarning($"catalogo: metodo do jogo nao encontrado para {prefixo ?? sufixo}"); return; }
            harmony.Patch(alvo,
                prefixo == null ? null : new HarmonyMethod(typeof(Catalogo), prefixo),
                sufixo == null ? null : new HarmonyMethod(typeof(Catalogo), sufixo));
            Plugin.Registro.LogInfo($"patch em {alvo.DeclaringType?.Name}.{alvo.Name}");
        }
        catch (Exception ex) { Plugin.Registro.LogError($"falha no patch de {alvo?.Name ?? prefixo ?? sufixo}: {ex}"); }
    }

    // Prefix de SanitiseAppearanceData: viabiliza a peca no registro e em cada colecao antes de o jogo aplicar.
    // SanitiseAppearanceData zera o indice de torso (e o da calca) se ele nao esta em nenhum conjunto.
    // So chamada a partir da thread principal da Unity (Prepare usa API da Unity que nao e thread-safe).
    private static void SanitisePrefix(AppearanceController __instance)
    {
        // Any exception is caught and logged, so the game's sanitise always runs afterwards.
        try
        {
            Preparar();
            // Each registry step has its own empty catch, so a hair failure does not skip the
            // accessory step.
            if (__instance != null) try { Fios.PrepararRegistro(__instance.ManagerHairRegistry); } catch { }
            if (__instance != null) try { Acessorios.PrepararRegistro(__instance.OutfitsRegistry); } catch { }
            // Post-increment: calls 0 to 4 are logged, and later calls only increase the counter.
            if (chamadasSanitise++ < 5 && __instance != null)
                Plugin.Registro.LogInfo($"catalogo: SanitiseAppearanceData ({__instance.Role}); peca no indice {IndiceTorso}");
        }
        catch (Exception ex) { Plugin.Registro.LogWarning($"catalogo (sanitise): {ex.Message}"); }
    }

    /// <summary>
    /// Runs on every sanitise, editor open and matching collection enable, so it must be cheap to
    /// repeat; Estender only appends when the item is not already present.
    /// </summary>
    internal static void Preparar()
    {
        // Os fios antes da camiseta: o manager sanitiza com a lista deles.
        Fios.Preparar();

        try
        {
            // Takes the first registry named NomeRegistro, then stops.
            foreach (OutfitsRegistry r in Resources.FindObjectsOfTypeAll<OutfitsRegistry>())
            {
                if (r == null || r.name != NomeRegistro) continue;
                Acessorios.PrepararRegistro(r);
                // Runs Estender again when the registry object changed or the item is not yet in
                // place; otherwise the existing IndiceTorso is kept.
                if (r.Pointer != registroFeito || IndiceTorso < 0) Estender(r);
                if (IndiceTorso >= 0) Soltas.PrepararRegistro(r); // so depois de existir o torso: Colocado colado nele
                break; // o primeiro registro com este nome da sessao e o do manager no jogo principal
            }
        }
        catch (Exception ex) { Plugin.Registro.LogWarning($"catalogo: {ex.Message}"); }
    }

    /// <summary>
    /// True once IndiceTorso points at the added entry; other code checks this before comparing a
    /// character's torso index.
    /// </summary>
    internal static bool Pronto => IndiceTorso >= 0;

    // Acrescenta a entrada do item no registro, com o asset reference da camiseta base.

    private static void Estender(OutfitsRegistry reg)
    {
        // Reads the torso table straight from m_assets, so the index of each entry matches its
        // position in that array.
        ChanceTable<OutfitItem> tabela = reg.OutfitsTorso;
        Il2CppArrayBase<OutfitItem> itens = tabela.m_assets;
        int n = itens.Length;

        // Ja esta no registro desta sessao?
        for (int i = 0; i < n; i++)
            if (itens[i] != null && itens[i].m_name == NomeItem)
            { IndiceTorso = i; registroFeito = reg.Pointer; AcharBase(itens); return; }

        // At 127 entries or more, logs and returns with IndiceTorso unchanged, so Pronto stays
        // false and no grid is extended.
        if (n >= 127) { Plugin.Registro.LogWarning($"catalogo: tabela de torso cheia ({n})"); return; }

        // indiceBase must be valid both here and in EstenderColecao, which copies row values from
        // that index.
        AcharBase(itens);
        if (indiceBase < 0)
        {
            Plugin.Registro.LogWarning($"catalogo: '{NomeBase}' nao encontrado no torso de {reg.name}");
            return;
        }

        OutfitItem item = itens[indiceBase];
        OutfitItem novo = new OutfitItem();
        novo.m_name = NomeItem; 
        // Sharing the base item's asset reference means the game loads the base shirt's asset for
        // this entry.
        novo.m_assetReference = item.m_assetReference;

        novo.m_overrideChanceWeight = true;
        // An overridden weight of 0 keeps the entry out of random outfit selection while it
        // remains selectable by index.
        novo.m_chanceWeight = 0f; // SelecionarTorso: soma 0.0, nunca compete no random

        // The IL2CPP array has a fixed size, so a new array of n+1 is filled and assigned back;
        // the old entries keep their indices.
        var lista = new Il2CppReferenceArray<OutfitItem>(n + 1);
        for (int i = 0; i < n; i++) lista[i] = itens[i];
        lista[n] = novo;
        tabela.m_assets = lista;

        // With 40 existing entries the new item lands at index 40, which every grid column must
        // then match.
        IndiceTorso = n;
        registroFeito = reg.Pointer;
        Plugin.Registro.LogInfo(
            $"catalogo: '{NomeItem}' no torso de {reg.name}, indice {n} (base '{NomeBase}' = {indiceBase}); Count={tabela.Count}");
    }

    private static void AcharBase(Il2CppArrayBase<OutfitItem> itens)
    {
        // Reset first, so a missing base shows as -1 instead of an index left over from an earlier
        // registry.
        indiceBase = -1;
        for (int i = 0; i < itens.Length; i++)
            if (itens[i] != null && itens[i].m_name == NomeBase) { indiceBase = i; return; }
    }

    static void DataCollectionOnEnablePostfix(DataCollection __instance)
    {
        // Returns at once while an earlier call is still inside Preparar or PrepararColecoes, so
        // an enable reached during that work does not start it again.
        if (naColecao || __instance == null) return;

        string nome;
        // If reading the name throws, the collection is ignored.
        try { nome = __instance.name ?? ""; } catch { return; }
        bool ehDeNoso = false;
        // Ordinal substring match: for example "TopsStyleDataCollection" contains "Tops", so it
        // qualifies.
        foreach (var refe in colecoesNossas)
            if (nome.IndexOf(refe, StringComparison.Ordinal) >= 0) { ehDeNoso = true; break; }
        if (!ehDeNoso) return;

        naColecao = true;
        // Clears the cache so Colecoes() rescans within this frame and includes the collection
        // that was just enabled.
        colecoes = null;

        try
        {
            Preparar();
            PrepararColecoes();
        }
        catch (Exception ex)
        {
            Plugin.Registro.LogWarning($"catalogo (colecao {nome} carregada): {ex.Message}");
        }
        finally
        {
            // Runs in finally so the guard is released even when preparation throws.
            naColecao = false;
        }
    }

    static void OnEditorPanelOpenedPrefix()
    {
        // Resets Categorias before the scan; any failure there is ignored so preparation still
        // runs.
        try { Categorias.Reiniciar(); } catch { }
        // The panel may open in the same frame as an earlier scan, so the cache is cleared to
        // force a full search.
        colecoes = null;
        try { Preparar(); PrepararColecoes(); } catch (Exception ex) { Plugin.Registro.LogWarning($"catalogo (painel): {ex.Message}"); }
    }

    // As colecoes, uma so vez por quadro, porque cada FindObjectsOfTypeAll custa ao jogo.
    private static int colecoesQuadro = -1; // quadro do cache de colecoes (Time.frameCount)
    /// <summary>
    /// Copies the found objects into a managed array; callers in the same frame share it until the
    /// frame count changes or colecoes is set to null.
    /// </summary>
    internal static DataCollection[] Colecoes()
    {
        if (colecoes == null || colecoesQuadro != Time.frameCount)
        {
            var achadas = Resources.FindObjectsOfTypeAll<DataCollection>();
            colecoes = new DataCollection[achadas.Length];
            for (int i = 0; i < achadas.Length; i++) colecoes[i] = achadas[i];
            colecoesQuadro = Time.frameCount;
        }
        return colecoes;
    }

    /// <summary>
    /// As grades de tops (DataCollection), cada uma acrescentada com a linha para o torso.
    /// </summary>
    internal static void PrepararColecoes()
    {
        // As deles antes da camiseta: Soltas.PrepararColecoes so acrescenta linhas por cima das existentes.
        Fios.PrepararColecoes();
        try { Acessorios.PrepararColecoes(); } catch (Exception ex) { Plugin.Registro.LogWarning($"acessorios: {ex.Message}"); }
        try { Rostos.PrepararColecoes(); } catch (Exception ex) { Plugin.Registro.LogWarning($"rostos: {ex.Message}"); }
        try { LogosGrade.PrepararColecoes(); } catch (Exception ex) { Plugin.Registro.LogWarning($"logos: {ex.Message}"); }
        // Until the torso index and the base index are both known, only the other modules' grids
        // are prepared, and Soltas waits for a later call.
        if (!Pronto || indiceBase < 0) return;

        foreach (DataCollection dc in Colecoes())
        {
            if (dc == null) continue;
            var nome = dc.name;

            // Only these two grids receive the torso row; other collections are left to the other
            // modules.
            if (nome != "TopsStyleDataCollection" && nome != "TopsRemapDataCollectionMale") continue;

            // Keyed by native pointer, so a collection that has been reloaded gets a new pointer
            // and is extended again.
            if (colecoesFeitas.Contains(dc.Pointer)) continue;

            bool feito;

            try
            {
                feito = EstenderColecao(dc);
            }
            catch (Exception ex)
            {
                feito = false;
                Plugin.Registro.LogWarning($"catalogo: {nome}: {ex.Message}");
            }

            // Only a true result records the collection; false means the rows were rolled back, so
            // the next call tries again.
            if (feito) colecoesFeitas.Add(dc.Pointer);
        }

        // Os acessorios depois do torso: agora sim tem entrada o bastante.
        try { Soltas.PrepararColecoes(); } catch (Exception ex) { Plugin.Registro.LogWarning($"soltas: {ex.Message}"); }
    }

    // Acrescenta uma linha em cada coluna da colecao, copiando a da camiseta base; deixa a grade intacta
    // se a colecao se mostrar diferente do que esperamos (tipos desconhecidos ou colunas sem o tamanho).
    private static bool EstenderColecao(DataCollection dc)
    {
        // Works in two passes: first every column is checked and its new value computed, and rows
        // are added only if all columns pass.
        var colunas = dc.ColumnData;
        var ints = new List<(IntDataSet set, int valor)>();
        var strings = new List<(StringDataSet set, string valor)>();
        var bools = new List<(BoolDataSet set, bool valor)>();
        int comTorso = 0;

        for (int i = 0; i < colunas.Count; i++)
        {
            var col = colunas[i];
            if (col is null) continue;

            var nome = col.Name;
            var asInt = col.TryCast<IntDataSet>();
            // Each column is tried as IntDataSet, then StringDataSet, then BoolDataSet; the first
            // successful cast decides its kind.
            var asStr = asInt == null ? col.TryCast<StringDataSet>() : null;
            var asBool = asInt == null && asStr == null ? col.TryCast<BoolDataSet>() : null;

            int linhas = asInt != null ? asInt.m_rows.Count
                       : asStr != null ? asStr.m_rows.Count
                       : asBool != null ? asBool.m_rows.Count
                       : -1;

            // Returns true, so the collection is recorded as done and is not touched again.
            if (linhas < 0)
            { Plugin.Registro.LogWarning($"catalogo: {dc.name}: coluna '{nome}' de tipo desconhecido; grade nao alterada"); return true; }

            // A column with IndiceTorso+1 rows already has the shirt's row; for example, with
            // IndiceTorso 40, a column with 41 rows is counted and skipped.
            if (linhas == IndiceTorso + 1) { comTorso++; continue; } // ja tem a linha do torso
            // Every other column must have exactly IndiceTorso rows, and the base row must lie
            // inside it; otherwise nothing is changed.
            if (linhas != IndiceTorso || indiceBase >= linhas)
            { Plugin.Registro.LogWarning($"catalogo: {dc.name}: coluna '{nome}' tem {linhas} linhas e o torso tem {IndiceTorso}; grade nao alterada"); return true; }

            // With IndiceTorso 40: Key gets 40, PhoneButtonText gets "41", Images columns get
            // NomeImagem, and every other column copies the base item's row.
            if (asInt != null)    ints.Add((asInt, nome == "Key" ? IndiceTorso : asInt.m_rows[indiceBase]));
            else if (asStr != null) strings.Add((asStr, nome.StartsWith("Images") ? NomeImagem : nome == "PhoneButtonText" ? (IndiceTorso + 1).ToString() : asStr.m_rows[indiceBase]));
            else                     bools.Add((asBool!, asBool!.m_rows[indiceBase]));
        }

        // Every column already had the row, so there is nothing to add.
        if (comTorso > 0 && ints.Count + strings.Count + bools.Count == 0) return true;
        // Some columns are extended and some are not, so the grid is left as it is.
        if (comTorso > 0)
        { Plugin.Registro.LogWarning($"catalogo: {dc.name}: colunas com tamanhos diferentes; grade nao alterada"); return true; }

        // Records each set that received a row, so the rollback removes only the rows that were
        // actually added.
        var criadosInt = new List<IntDataSet>();
        var criadosStr = new List<StringDataSet>();
        var criadosBool = new List<BoolDataSet>();
        try
        {
            foreach (var (set, valor) in ints)    { set.m_rows.Add(valor); criadosInt.Add(set); }
            foreach (var (set, valor) in strings) { set.m_rows.Add(valor); criadosStr.Add(set); }
            foreach (var (set, valor) in bools)   { set.m_rows.Add(valor); criadosBool.Add(set); }
        }
        catch (Exception ex)
        {
            // Algum Add falhou no meio: desfaz tudo, para as colunas nunca ficarem com tamanhos diferentes.
            foreach (var set in criadosInt) set.m_rows.RemoveAt(set.m_rows.Count - 1);
            foreach (var set in criadosStr) set.m_rows.RemoveAt(set.m_rows.Count - 1);
            foreach (var set in criadosBool) set.m_rows.RemoveAt(set.m_rows.Count - 1);

            Plugin.Registro.LogWarning($"catalogo: {dc.name}: falhou ao acrescentar ({ex.Message}); desfeito");
            return false; // pode tentar de novo na proxima chamada
        }

        Plugin.Registro.LogInfo($"catalogo: {dc.name}: linha {IndiceTorso} acrescentada em {ints.Count + strings.Count + bools.Count} colunas; Rows={dc.Rows}");
        return true;
    }

    // Imagem das celulas da lista: os ids das nossas pecas ganham a miniatura de cada uma.
    private static bool SetImagePrefix(SI.UI.Image __instance, string addressableID)
    {
        // Returning false skips the game's SetImage because the texture was set here; returning
        // true lets the game load the id itself.
        try
        {
            if (addressableID == null) return true;
            // Runs for every id before any prefix is matched.
            LogosGrade.Enfeitar(__instance, addressableID);

            // Each id family is matched by substring, and the first match decides; a null
            // thumbnail falls back to the game's own loading.
            if (addressableID.IndexOf("FMManagerSuite_Fio_", StringComparison.Ordinal) >= 0)
            {
                var t = Fios.Miniatura(addressableID);
                if (t == null) return true;
                __instance.image = t;
                return false;
            }

            if (addressableID.IndexOf("FMManagerSuite_Acess_", StringComparison.Ordinal) >= 0)
            {
                var t = Acessorios.Miniatura(addressableID);

                if (t == null) return true;

                __instance.image = t;
                return false;
            }

            if (addressableID.IndexOf("FMManagerSuite_Solta_", StringComparison.Ordinal) >= 0)
            {
                var t = Soltas.Miniatura(addressableID);
                if (t == null) return true;
                __instance.image = t;
                return false;
            }

            if (addressableID.IndexOf("FMManagerSuite_Logo_", StringComparison.Ordinal) >= 0)
            {
                var t = LogosGrade.Miniatura(addressableID);
                if (t == null) return true;

                __instance.image = t;
                return false;
            }
            if(addressableID.IndexOf("FMManagerSuite_Rosto_", StringComparison.Ordinal) >= 0)
            {
                 var t = Rostos.Miniatura(addressableID);
                if (t == null) return true;

                __instance.image = t;
                return false;
            }

            // The shirt is checked last, so ids from the other families never reach this test.
            if (addressableID.IndexOf(NomeImagem, StringComparison.Ordinal) < 0) return true;
            var m = Miniatura();
            if (m == null) return true;

            __instance.image = m;
            return false;
        }
        catch (Exception ex) { Plugin.Registro.LogWarning($"catalogo (imagem): {ex.Message}"); return true; }
    }

    // Le miniatura.png de dentro de tronco.fmcloth; so rele quando o arquivo muda.
    private static Texture2D? Miniatura()
    {
        // The thumbnail is read from the zip entry miniatura.png.
        string caminho = Caminhos.C(new[] { Plugin.Pasta, "roupas", "tronco.fmcloth" });
        if (!File.Exists(caminho)) return null;

        DateTime quando = File.GetLastWriteTimeUtc(caminho);
        // Example: if the file still has the timestamp stored in miniaturaLida, the cached texture
        // is returned without opening the zip.
        if (miniatura != null && quando == miniaturaLida) return miniatura;
        // A file that already failed with this timestamp returns the previous texture, which may
        // be null, without trying again.
        if (quando == miniaturaFalhou) return miniatura;

        try
        {
            using ZipArchive zip = ZipFile.OpenRead(caminho);
            ZipArchiveEntry? entrada = zip.GetEntry("miniatura.png");
            // An archive without the entry returns the previous texture and does not record a
            // failure, so it is tried again on the next call.
            if (entrada == null) return miniatura;

            using var dados = new MemoryStream();
            using (Stream s = entrada.Open()) s.CopyTo(dados);

            // The 2x2 size is only a starting size; LoadImage resizes the texture to the PNG's
            // dimensions.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = NomeImagem };
            if (!ImageConversion.LoadImage(tex, dados.ToArray()))
            {
                // A texture that fails to decode is destroyed so it does not linger, and the
                // failure is recorded by timestamp.
                UnityEngine.Object.Destroy(tex);
                miniaturaFalhou = quando;
                return miniatura;
            }

            SeloEA.Aplicar(tex);
            // DontUnloadUnusedAsset keeps the cached texture from being freed by Unity's
            // unused-asset cleanup.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            miniatura = tex;
            miniaturaLida = quando;
        }
        catch (Exception ex)
        {
            miniaturaFalhou = quando;
            Plugin.Registro.LogWarning($"catalogo: miniatura: {ex.Message}");
        }
        return miniatura;
    }

    /// <summary>
    /// Esconde no personagem a peca da instancia do jogo quando uma peca nossa ocupa o lugar (cabelo, barba,
    /// top, calca, sapato), e chama o Vigia nas trocas de pecas.
    /// </summary>
    private static void SetPartPostfix(AppearanceObject __instance, PartID partID, UnityEngine.GameObject __1)
    {
        // Cabelo e barba do jogo: escondidos quando o personagem usa um dos nossos.
        if (partID == PartID.Hair || partID == PartID.FaceHair)
        {
            // Only a part the game actually supplied is hidden; a null GameObject is ignored.
            if (__1 != null)
            {
                try
                {
                    // The controller comes from the parents of the AppearanceObject, and Fios uses
                    // it to decide whether a custom hair or beard is in use.
                    var appManager = __instance?.GetComponentInParent<AppearanceController>();

                    if (appManager != null
                        && (partID == PartID.Hair ? Fios.ArquivoCabelo(appManager) : Fios.ArquivoBarba(appManager)) != null)
                    {
                        // Turning rendering off on every renderer, inactive ones included, hides
                        // the game's mesh without removing it from the character.
                        foreach (Renderer r in __1.GetComponentsInChildren<Renderer>(true))
                            if (r != null) r.forceRenderingOff = true;
                    }
                }
                catch (Exception ex) { Plugin.Registro.LogWarning($"catalogo: esconder o anfitriao: {ex.Message}"); }
            }
        }

        if (partID is PartID.OutfitTop or PartID.OutfitBottom or PartID.OutfitShoes)
        {
            if (__1 != null)
            {
                try
                {
                    var appManager = __instance?.GetComponentInParent<AppearanceController>();
                    // When the character already wears the added shirt's torso index, the top is
                    // not hidden here; bottoms and shoes still are.
                    bool eNosso = partID == PartID.OutfitTop && appManager != null && Pronto && appManager.OutfitTorsoIndex == IndiceTorso;

                    // The game part is handed to Vigia only when Soltas reports a custom file for
                    // that specific slot.
                    if (appManager != null && !eNosso
                        && ((partID == PartID.OutfitTop && Soltas.ArquivoTop(appManager) != null)
                            || (partID == PartID.OutfitBottom && Soltas.ArquivoCalca(appManager) != null)
                            || (partID == PartID.OutfitShoes && Soltas.ArquivoSapato(appManager) != null)))
                        Vigia.EsconderNaTroca(__1);
                }
                catch (Exception ex) { Plugin.Registro.LogWarning($"catalogo: esconder a peca base: {ex.Message}"); }
            }
        }

        // Vigia.Chutar is called for any change to an outfit, hair or accessory slot, whether or
        // not anything was hidden above.
        if (partID == PartID.OutfitTop || partID == PartID.OutfitBottom || partID == PartID.OutfitShoes
            || partID == PartID.Hair || partID == PartID.FaceHair
            || partID == PartID.AccessoriesHead || partID == PartID.AccessoriesHeadExtra || partID == PartID.AccessoriesHeadEarpiece
            || partID == PartID.AccessoriesEyesLens || partID == PartID.AccessoriesEyesEyepatch || partID == PartID.AccessoriesNeck
            || partID == PartID.AccessoriesWrist || partID == PartID.BeautyMarkAccessory || partID == PartID.FaceShapeAccessory
            || partID == PartID.MakeupAccessory)
        {
            // So personagens de papel Default (ou sem controlador) chamam o Vigia.
            bool ehDefaultMale = true;

            // If the controller lookup throws, the default of true stands and Vigia is still
            // called.
            try
            {
                var manager = __instance?.GetComponentInParent<AppearanceController>();

                // A part with no controller above it also counts as Default.
                ehDefaultMale = manager == null || manager.Role == CharacterRole.Default;
            }
            catch { }
            if(ehDefaultMale) Vigia.Chutar();
        }
    }
}
