/*
 * Adds category buttons to the manager-appearance menus and narrows the game's item grids to the
 * rows of the chosen button. The menu builders (AjustarMenu, Acrescentar, VirarPai, MenuLogos)
 * give each new button a label id counted from IdBase and a copy of an open-tab event context, and
 * they record each copied context in `eventos` with its grid paths and category key. Harmony
 * prefixes then form a chain. TraducaoPrefix turns those ids into titles. FillEventPrefix stores
 * the key per grid path in `ativo` and has Reaplicar resend the grid's full list. SetListPrefix
 * filters that list and keeps a map from filtered positions to game rows. SelecaoPrefix and
 * VinculoPrefix then translate clicks and bound indices through that map. A save change refilters
 * the logo grids and marks the new save's choice (AtualizarLogos).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using FM.Graphics;
using FM.UI.ManagerAppearance;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SI.Bindable;
using SI.Bindable.Events;
using static SI.Bindable.MenuTemplate;
using SI.Core;
using SI.Translation;
using UnityEngine;
using UnityEngine.UIElements;

namespace ManagerSuite;

internal static class Categorias
{
    // a pagina Cosmetics do menu da cabeca, guardada por Secoes ao montar o menu
    internal static UnityEngine.AddressableAssets.AssetReferenceT<VisualTreeAsset>? PaginaCosmeticos { get; set; }
    /// <summary>
    /// One button: the category key plus its English and Portuguese titles; Portugues() decides
    /// which title is shown.
    /// </summary>
    private class Botao { public string Chave, En, Pt; }
    /// <summary>
    /// Order matters: a button's index is its label id minus IdBase, so "fm" is 990001 and
    /// "full_outfits" is 990002. Inserting or moving an entry shifts every id used by ChaveDe,
    /// Nosso, JaFeito, IdDe and TraducaoPrefix.
    /// </summary>
    private static readonly Botao[] botoes =
    {
        // chave = categoria gravada em categorias.txt.
        new Botao { Chave = "fm", En = "FM", Pt = "FM" },
        new Botao { Chave = "full_outfits", En = "Full Outfits (FC)", Pt = "Visual completo (FC)" },
        new Botao { Chave = "inner_tops", En = "Inner Tops", Pt = "Parte de cima interna" },
        new Botao { Chave = "outer_tops", En = "Outer Tops", Pt = "Parte de cima externa" },
        new Botao { Chave = "layered_tops", En = "Layered Tops", Pt = "Partes de cima (conjunto)" },
        new Botao { Chave = "manager_tops", En = "Manager (FC)", Pt = "Técnico (FC)" },
        new Botao { Chave = "inner_bottoms", En = "Inner Bottoms", Pt = "Parte de baixo interna" },
        new Botao { Chave = "outer_bottoms", En = "Outer Bottoms", Pt = "Parte de baixo externa" },
        new Botao { Chave = "layered_bottoms", En = "Layered Bottoms", Pt = "Partes de baixo (conjunto)" },
        new Botao { Chave = "manager_bottoms", En = "Manager (FC)", Pt = "Técnico (FC)" },
        new Botao { Chave = "boots", En = "Boots", Pt = "Chuteiras" },
        new Botao { Chave = "sports_shoes", En = "Sports Shoes", Pt = "Tênis" },
        new Botao { Chave = "fashion_shoes", En = "Fashion Shoes", Pt = "Calçados estilosos" },
        new Botao { Chave = "hair_fc", En = "Hair (FC)", Pt = "Cabelo (FC)" },
        new Botao { Chave = "headwear", En = "Accessorised Hair (FC)", Pt = "Cabelo com acessórios (FC)" },
        new Botao { Chave = "facial_hair_fc", En = "Facial Hair (FC)", Pt = "Barba e bigode (FC)" },
        new Botao { Chave = "glasses", En = "Glasses (FC)", Pt = "Óculos (FC)" },
        new Botao { Chave = "masks", En = "Masks (FC)", Pt = "Máscaras (FC)" },
        new Botao { Chave = "earpiece", En = "Earpiece (FC)", Pt = "Ponto eletrônico (FC)" },
        new Botao { Chave = "scarves_fc", En = "Scarves & Ties (FC)", Pt = "Cachecóis e gravatas (FC)" },
        new Botao { Chave = "gloves_fc", En = "Gloves (FC)", Pt = "Luvas (FC)" },
        new Botao { Chave = "wrist", En = "Wrist (FC)", Pt = "Pulso (FC)" },
        new Botao { Chave = "arm_sleeves", En = "Arm Sleeves (FC)", Pt = "Manguitos (FC)" },
        new Botao { Chave = "tattoos", En = "Tattoos (FC)", Pt = "Tatuagens (FC)" },
        new Botao { Chave = "logos", En = "Logos", Pt = "Logos" },
        new Botao { Chave = "logo_crest", En = "Club Crest", Pt = "Escudo do clube" },
        new Botao { Chave = "logo_supplier", En = "Kit Supplier", Pt = "Fornecedor" },
        new Botao { Chave = "logo_sponsor", En = "Sponsor", Pt = "Patrocinador" },
        new Botao { Chave = "fc_regions", En = "Face Regions (FC)", Pt = "Regiões do rosto (FC)" },
        new Botao { Chave = "fc_face", En = "Face Shape (FC)", Pt = "Formato do rosto (FC)" },
        new Botao { Chave = "fc_forehead", En = "Forehead (FC)", Pt = "Testa (FC)" },
        new Botao { Chave = "fc_brows", En = "Brow Ridge (FC)", Pt = "Arco das sobrancelhas (FC)" },
        new Botao { Chave = "fc_ears", En = "Ears Shape (FC)", Pt = "Formato das orelhas (FC)" },
        new Botao { Chave = "fc_cheeks", En = "Cheeks (FC)", Pt = "Bochechas (FC)" },
        new Botao { Chave = "fc_jaw", En = "Jaw (FC)", Pt = "Mandíbula (FC)" },
        new Botao { Chave = "fc_chin", En = "Chin (FC)", Pt = "Queixo (FC)" },
        new Botao { Chave = "fc_neck", En = "Neck (FC)", Pt = "Pescoço (FC)" },
        new Botao { Chave = "fc_teeth", En = "Teeth (FC)", Pt = "Dentes (FC)" },
        new Botao { Chave = "myhead", En = "MyHead", Pt = "MyHead" },
    };
    /// <summary>
    /// First translation id reserved for the buttons. Ids from IdBase to IdBase + botoes.Length - 1
    /// mark a menu item as one of ours.
    /// </summary>
    private const int IdBase = 990001;
    /// <summary>
    /// Nose grid path. Its rows also serve the face-region buttons whose keys start with
    /// PrefixoRegiao.
    /// </summary>
    internal const string GradeNariz = "manager.headnosestyle";
    internal const string PrefixoRegiao = "fc_";
    /// <summary>
    /// Face-paint grid path. Its uncategorised rows count as "tattoos", and SetListPrefix also
    /// hands it to MyHeadAba.
    /// </summary>
    internal const string GradePintura = "manager.headfacepaintstyle";
    /// <summary>
    /// Estado de cada grade de categoria: o mapa vigente (indice da grade -> linha do jogo) e a lista
    /// completa do jogo.
    /// </summary>
    private class Estado
    {
        /// <summary>
        /// The selector this state belongs to; Reaplicar calls SetList on it again.
        /// </summary>
        public GridSelector Grade;
        /// <summary>
        /// Lowercased binding path, as returned by Caminho(); it is a key of colecoes and ativo.
        /// </summary>
        public string Caminho;
        /// <summary>
        /// Filtered position to game row, e.g. [2, 4] means grid cell 1 is game row 4. Null while
        /// the grid shows the game's own list, so the selection prefixes then let the game act
        /// alone.
        /// </summary>
        public List<int> Mapa;
        /// <summary>
        /// Unfiltered list as last given by the game, kept so that a new button can refilter
        /// without the game resending it.
        /// </summary>
        public List<Il2CppSystem.Object> Completa = new();
    }

    /// <summary>
    /// Contexto de abrir aba -> grades que ele filtra e a chave do botao (nula: todas).
    /// </summary>
    private static readonly Dictionary<IntPtr, (string[] grades, string chave)> eventos = new();
    /// <summary>
    /// Grid path to active button key. A missing entry means no button is chosen, and all visible
    /// rows are shown.
    /// </summary>
    private static readonly Dictionary<string, string> ativo = new();
    /// <summary>
    /// Per-selector state, keyed by the selector's native pointer.
    /// </summary>
    private static readonly Dictionary<IntPtr, Estado> grades = new();
    /// <summary>
    /// Holds a selector's pointer while SetListPrefix calls the original SetList, so that nested
    /// call passes straight through.
    /// </summary>
    private static readonly HashSet<IntPtr> naLista = new();
    /// <summary>
    /// Same guard for the nested OnSelectionChanged calls made by SelecaoPrefix.
    /// </summary>
    private static readonly HashSet<IntPtr> naSelecao = new();
    /// <summary>
    /// Same guard for OnBoundSelectionIndexChanged calls made by VinculoPrefix and Marcar.
    /// </summary>
    private static readonly HashSet<IntPtr> noVinculo = new();
    /// <summary>
    /// Categorias sem equivalente no FM: no botao FM as pecas delas nao aparecem na grade.
    /// </summary>
    private static readonly HashSet<string> semEquivalente = new()
    {
        "masks", "arm_sleeves", "tattoos",
        "logo_crest", "logo_supplier", "logo_sponsor",
        "fc_regions", "fc_face", "fc_forehead", "fc_brows", "fc_ears",
        "fc_cheeks", "fc_jaw", "fc_chin", "fc_neck", "fc_teeth",
    };
    /// <summary>
    /// Parsed categorias.txt, image name to key; null until the first read.
    /// </summary>
    private static Dictionary<string, string> categoriaDaImagem;
    /// <summary>
    /// File write time at the last read; Mapa() reparses only when this differs.
    /// </summary>
    private static DateTime lidoEm;
    /// <summary>
    /// Null until a non-empty game language is seen, so an empty language is asked again on the
    /// next call.
    /// </summary>
    private static bool? portugues;
    /// <summary>
    /// Lapel badge icon; Icone swaps only this icon for the new buttons.
    /// </summary>
    private const string IconeLapela = "manager-creation-lapel-badges-icon";
    /// <summary>
    /// DataCollection de onde saem as imagens de cada grade, pelo caminho do vinculo.
    /// </summary>
    private static readonly Dictionary<string, string[]> colecoes = new()
    {
        ["manager.attiretop"]        = new[] { "TopsStyleDataCollection" },
        ["manager.attirebottom"]     = new[] { "BottomsStyleDataCollection" },
        ["manager.attireshoes"]      = new[] { "ShoesStyleDataCollection" },
        ["hairselection"]            = new[] { "HairStyleMaleDataCollection" },
        ["manager.headfacialhairstyle"] = new[] { "FacialHairStyleMaleDataCollection" },
        ["manager.headeyeglassesstyle"] = new[] { "GlassesDataCollection" },
        ["selectedeyepatchindex"]    = new[] { "EyePatchesLeftStyleDataCollection", "EyePatchesRightStyleDataCollection" },
        ["manager.attirelapelbadge"] = new[] { "LapelBadgesStyleDataCollection" },
        ["selecteddevice"]           = new[] { "HearingDevicesLeftStyleDataCollection", "HearingDevicesRightStyleDataCollection" },
        ["manager.attirescarf"]      = new[] { "ScarvesStyleDataCollection" },
        ["manager.attiregloves"]     = new[] { "GlovesStyleDataCollection" },
        ["manager.attireleftwristwear"] = new[] { "LeftWristwearStyleMaleDataCollection" },
        ["manager.attirerightwristwear"] = new[] { "RightWristwearStyleMaleDataCollection" },
        ["manager.headfacepaintstyle"] = new[] { "FacePaintDataCollection" },
        ["manager.headnosestyle"] = new[] { "NoseStylesDataCollection" },
    };
    /// <summary>
    /// Index of the key in botoes added to IdBase, e.g. "boots" is at index 10, giving 990011. An
    /// unknown key gives IndexOf -1 and thus IdBase - 1, which lies outside the range Nosso and
    /// TraducaoPrefix accept.
    /// </summary>
    internal static int IdDe(string chave) => IdBase + botoes.Select(b => b.Chave).ToList().IndexOf(chave);

    /// <summary>
    /// Null when no button is active for that path.
    /// </summary>
    internal static string Ativo(string caminho) => ativo.TryGetValue(caminho, out var a) ? a : null;

    /// <summary>
    /// Installs the five prefixes. Each goes through Patch, so a missing game method only logs and
    /// leaves the others in place.
    /// </summary>
    internal static void Aplicar(HarmonyLib.Harmony h)
    {
        Patch(h, AccessTools.Method(typeof(TranslationManager), nameof(TranslationManager.GetTranslationFromID)), nameof(TraducaoPrefix), null);
        Patch(h, AccessTools.Method(typeof(OpenTabEventContext), nameof(OpenTabEventContext.FillEvent)), nameof(FillEventPrefix), null);
        Patch(h, AccessTools.Method(typeof(GridSelector), nameof(GridSelector.SetList)), nameof(SetListPrefix), null);
        // OnSelectionChanged is picked by its (int, VisualElement, bool, bool) signature, the one
        // SelecaoPrefix's parameters match.
        Patch(h, AccessTools.Method(typeof(GridSelector), nameof(GridSelector.OnSelectionChanged),
            new[] { typeof(int), typeof(VisualElement), typeof(bool), typeof(bool) }), nameof(SelecaoPrefix), null);
        Patch(h, AccessTools.Method(typeof(GridSelector), nameof(GridSelector.OnBoundSelectionIndexChanged)), nameof(VinculoPrefix), null);
        // Each save has its own logo choices: a logo grid on screen is marked again on a save change.
        Saves.AoTrocar(AtualizarLogos);
    }

    /// <summary>
    /// Attaches a prefix and/or postfix, by method name in this class, to a game method. Any
    /// exception is logged, not thrown.
    /// </summary>
    private static void Patch(HarmonyLib.Harmony h, MethodInfo alvo, string pre, string pos)
    {
        try
        {
            // A null target is only warned about, naming the intended prefix or postfix.
            if (alvo == null) { Plugin.Registro.LogWarning($"categorias: metodo do jogo nao encontrado ({pre ?? pos})"); return; }
            h.Patch(alvo,
                prefix: pre == null ? null : new HarmonyMethod(typeof(Categorias), pre),
                postfix: pos == null ? null : new HarmonyMethod(typeof(Categorias), pos));
            Plugin.Registro.LogInfo($"categorias: patch em {alvo.DeclaringType?.Name}.{alvo.Name}");
        }
        catch (Exception e) { Plugin.Registro.LogError($"categorias: patch {alvo?.Name}: {e}"); }
    }

    /// <summary>
    /// Drops all per-grid state, so grids are rediscovered on their next SetList. Button
    /// registrations in eventos survive so menus built earlier keep working; they are dropped only
    /// once more than 400 have built up.
    /// </summary>
    internal static void Reiniciar()
    {
        ativo.Clear(); grades.Clear(); naLista.Clear(); naSelecao.Clear(); noVinculo.Clear();
        if (eventos.Count > 400) eventos.Clear();
    }

    /// <summary>Titulos em portugues se o idioma do jogo for portugues; decidido uma vez.</summary>
    internal static bool Portugues()
    {
        // Once decided, the answer is never recomputed.
        if (portugues.HasValue) return portugues.Value;
        string idioma = "";
        try { idioma = TranslationManager.CurrentLanguage ?? ""; } catch { }
        // An empty or unreadable language returns English without caching it.
        if (idioma.Length == 0) return false;
        // "Portuguese", "Português" or "pt-BR" give true; "English" gives false.
        portugues = idioma.IndexOf("portug", StringComparison.OrdinalIgnoreCase) >= 0
            || idioma.StartsWith("pt", StringComparison.OrdinalIgnoreCase);
        Plugin.Registro.LogInfo($"categorias: idioma do jogo '{idioma}' -> titulos em {(portugues.Value ? "portugues" : "ingles")}");
        return portugues.Value;
    }

    /// <summary>
    /// Harmony prefix: returning false skips the game's translation and uses __result, and
    /// returning true lets the game translate.
    /// </summary>
    private static bool TraducaoPrefix(TranslationID __0, ref Translation __result)
    {
        try
        {
            // GameID 990003 gives i = 2, the "inner_tops" entry. Any id outside our range falls
            // back to the game.
            int i = __0.GameID - IdBase;
            if (i < 0 || i >= botoes.Length) return true;
            __result = TranslationManager.Format(Portugues() ? botoes[i].Pt : botoes[i].En);
            return false;
        }
        catch (Exception e) { Aviso("titulo: " + e.Message); return true; }
    }

    /// <summary>
    /// Adds buttons to the top-level menu items. The first loop stops at the first top-level item
    /// other than the Logos button that already carries one of our ids; the menu is then left as it
    /// is.
    /// </summary>
    internal static void AjustarMenu(Il2CppReferenceArray<MenuData> data)
    {
        if (data == null) return;
        bool feito = false;
        for (int i = 0; i < data.Length && !feito; i++)
            feito = data[i] != null && Nosso(data[i]) && ChaveDe(data[i].m_label.GameID) != "logos";
        if (feito) return;
        // Only the Accessories item is changed. Its wristwear button is joined by an "arm_sleeves"
        // button that filters both wrist grids, and the wristwear button itself becomes the "fm"
        // view of those grids.
        for (int i = 0; i < data.Length; i++)
        {
            var d = data[i];
            if (d == null || Nosso(d)) continue;
            try
            {
                if (d.m_style == "manager-creation-accessories")
                    Acrescentar(d, ("manager-creation-wristwear",
                        new[] { "manager.attireleftwristwear", "manager.attirerightwristwear" },
                        new[] { "arm_sleeves" }));
            }
            catch (Exception e) { Aviso($"menu {d.m_style}: {e}"); }
        }
    }

    /// <summary>
    /// True when the label id lies in the range of button ids.
    /// </summary>
    private static bool Nosso(MenuData d)
    {
        int id = d.m_label.GameID;
        return id >= IdBase && id < IdBase + botoes.Length;
    }

    /// <summary>
    /// True when any child already has one of our ids, meaning this parent was handled before.
    /// Callers then only re-register events instead of adding buttons twice.
    /// </summary>
    private static bool JaFeito(MenuData pai)
    {
        var filhos = pai.m_children;
        for (int i = 0; filhos != null && i < filhos.Length; i++)
            if (filhos[i] != null && filhos[i].m_label.GameID >= IdBase && filhos[i].m_label.GameID < IdBase + botoes.Length)
                return true;
        return false;
    }

    /// <summary>
    /// Replaces the parent's children with an FM button plus one button per key, all opening the
    /// parent's tab on one grid. The parent's own context is registered with a null key, so opening
    /// the parent shows all rows.
    /// </summary>
    private static void VirarPai(MenuData pai, string grade, bool comIcone, params string[] chaves)
    {
        var abre = AbreTab(pai);
        if (abre == null) { Aviso(pai.m_style + ": sem evento de abrir pagina"); return; }
        // On a repeat pass, only the parent and each existing child are registered again.
        if (JaFeito(pai))
        {
            Registrar(abre, new[] { grade }, null);
            for (int i = 0; i < pai.m_children.Length; i++) RegistrarFilho(pai.m_children[i], grade);
            return;
        }
        Registrar(abre, new[] { grade }, null);
        var novos = new List<MenuData> { Novo(pai, abre, "fm", new[] { grade }, comIcone) };
        foreach (var chave in chaves) novos.Add(Novo(pai, abre, chave, new[] { grade }, comIcone));
        var filhos = new Il2CppReferenceArray<MenuData>(novos.Count);
        for (int i = 0; i < novos.Count; i++) filhos[i] = novos[i];
        pai.m_children = filhos;
        Plugin.Registro.LogInfo($"categorias: {pai.m_style}: {novos.Count} botoes (FM + {string.Join(", ", chaves)})");
    }

    /// <summary>
    /// Registers a child under its own key, read back from its label id; children outside the id
    /// range or without an open-tab event are skipped.
    /// </summary>
    private static void RegistrarFilho(MenuData f, string grade)
    {
        if (f == null) return;
        int i = f.m_label.GameID - IdBase;
        var abre = AbreTab(f);
        if (abre != null && i >= 0 && i < botoes.Length) Registrar(abre, new[] { grade }, botoes[i].Chave);
    }

    /// <summary>
    /// Appends new buttons after the existing children instead of replacing them. Each item names
    /// an existing button, by style or by label id as text, plus the grids it opens and the keys to
    /// add next to it.
    /// </summary>
    private static void Acrescentar(MenuData pai, params (string Botao, string[] Grades, string[] Chaves)[] itens)
    {
        var filhos = pai.m_children;
        if (filhos == null) return;
        bool feito = JaFeito(pai);
        var lista = new List<MenuData>();
        for (int i = 0; i < filhos.Length; i++) lista.Add(filhos[i]);
        MenuData vinculo = null;
        // Logs each child's style, id and binding only on the first pass.
        if (!feito)
            for (int i = 0; i < filhos.Length; i++)
                if (filhos[i] != null)
                    Plugin.Registro.LogInfo($"categorias: {pai.m_style} filho '{filhos[i].m_style}' id {filhos[i].m_label.GameID} vinculo '{filhos[i].m_dataBinding}' rotulo '{filhos[i].m_labelProperty}'");
        foreach (var item in itens)
        {
            MenuData botao = null;
            for (int i = 0; i < filhos.Length; i++)
            {
                if (filhos[i] == null) continue;
                // An item matches either the child's style or its label id written as text.
                if (filhos[i].m_style == item.Botao || filhos[i].m_label.GameID.ToString() == item.Botao) { botao = filhos[i]; break; }
            }
            var abre = botao == null ? null : AbreTab(botao);
            if (abre == null) { Aviso(pai.m_style + ": botao '" + item.Botao + "' nao achado"); continue; }
            // The existing button is registered as "fm", so it now shows the game's rows plus ours
            // that have an FM equivalent.
            Registrar(abre, item.Grades, "fm");
            if (feito) continue;
            // The first button found lends its style, binding and label property to every new
            // button of every item.
            if (vinculo == null) vinculo = botao;
            foreach (var chave in item.Chaves)
                lista.Add(Novo(botao, abre, chave, item.Grades, !string.IsNullOrEmpty(botao.m_icon), vinculo));
        }
        // Repeat pass: each of our children found is registered again under the grids of the item
        // whose key list holds its key.
        if (feito)
        {
            foreach (var f in lista)
            {
                int k = f == null ? -1 : f.m_label.GameID - IdBase;
                if (k < 0 || k >= botoes.Length) continue;
                var ctx = AbreTab(f);
                // When no item lists the key, Array.Find gives a default tuple with null Grades,
                // and the child is skipped.
                var doItem = Array.Find(itens, x => Array.IndexOf(x.Chaves, botoes[k].Chave) >= 0).Grades;
                if (ctx != null && doItem != null) Registrar(ctx, doItem, botoes[k].Chave);
            }
            return;
        }
        // New children are the original ones followed by the added buttons, in item order.
        var novos = new Il2CppReferenceArray<MenuData>(lista.Count);
        for (int i = 0; i < lista.Count; i++) novos[i] = lista[i];
        pai.m_children = novos;
        Plugin.Registro.LogInfo($"categorias: {pai.m_style}: {lista.Count - filhos.Length} botoes novos");
    }

    /// <summary>
    /// Builds one button. It copies the open-tab context so the button gets its own native pointer,
    /// and thus its own entry in eventos; registering the shared original would overwrite the
    /// button it was taken from.
    /// </summary>
    internal static MenuData Novo(MenuData modelo, OpenTabEventContext abre, string chave, string[] grades, bool comIcone, MenuData vinculo = null)
    {
        if (vinculo == null) vinculo = modelo;
        var copia = abre.Copy()?.TryCast<OpenTabEventContext>();
        // The exception reaches the caller; AjustarMenu catches it per menu item.
        if (copia == null) throw new Exception("copia do evento falhou");
        // Keys starting with "logo", "logos" included, also get a close-up camera event on the
        // accessories tab, after the tab event.
        bool logo = chave != null && chave.StartsWith("logo");
        var lista = new Il2CppReferenceArray<EventContextBase>(logo ? 2 : 1);
        lista[0] = copia;
        if (logo)
            lista[1] = new ManagerCloseUpCameraEventContext
            {
                m_tabType = ManagerCloseUpCamera.TabType.Accessories,
                m_isTab = false,
                m_isCloseUp = false,
            };
        Registrar(copia, grades, chave);
        // Style and icon come from vinculo and the model only when comIcone is true. The binding
        // and label property always come from vinculo, and the label id from IdDe.
        return new MenuData
        {
            m_type = default,
            m_style = comIcone ? vinculo.m_style : "",
            m_icon = comIcone ? Icone(chave, modelo.m_icon) : "",
            m_label = new TranslationID(IdDe(chave), ""),
            m_children = new Il2CppReferenceArray<MenuData>(0),
            m_dataBinding = vinculo.m_dataBinding,
            m_labelProperty = vinculo.m_labelProperty,
            m_events = new EventList(lista),
            m_eventsData = "",
        };
    }

    /// <summary>
    /// Botao "Logos" logo depois de Accessories, com um filho por logo; se ja existe, so registra os eventos.
    /// </summary>
    internal static Il2CppReferenceArray<MenuData> MenuLogos(Il2CppReferenceArray<MenuData> menu)
    {
        // Returns null when the menu needs no replacing: the menu, the Accessories item or its
        // lapel event is missing, or a Logos button already exists.
        if (menu == null) return null;
        MenuData acessorios = null, logos = null;
        int pos = -1;
        for (int i = 0; i < menu.Length; i++)
        {
            var m = menu[i];
            if (m == null) continue;
            if (ChaveDe(m.m_label.GameID) == "logos") logos = m;
            else if (m.m_style == "manager-creation-accessories" && acessorios == null) { acessorios = m; pos = i; }
        }
        // LerFilhos gives an empty array when Accessories is missing, so both finds yield null.
        var lapela = Array.Find(LerFilhos(acessorios), f => f != null && f.m_style == "manager-creation-lapel-badges");
        var pulso = Array.Find(LerFilhos(acessorios), f => f != null && f.m_style == "manager-creation-wristwear");
        var abre = lapela == null ? null : AbreTab(lapela);
        if (abre == null)
        {
            if (acessorios != null) Aviso("logos: botao da lapela (ou o evento dele) nao achado em Accessories");
            return null;
        }
        var grade = new[] { "manager.attirelapelbadge" };
        // The lapel button itself is the "fm" view of the grid, as the wristwear one: otherwise it
        // would keep the rows of the last logo button opened.
        Registrar(abre, grade, "fm");
        // With an existing Logos button, only its own event (shown as "logo_crest") and each
        // child's event are registered again.
        if (logos != null)
        {
            var doBotao = AbreTab(logos);
            if (doBotao != null) Registrar(doBotao, grade, "logo_crest");
            foreach (var f in LerFilhos(logos))
            {
                string chave = f == null ? null : ChaveDe(f.m_label.GameID);
                var ctx = f == null ? null : AbreTab(f);
                if (chave != null && ctx != null) Registrar(ctx, grade, chave);
            }
            return null;
        }
        // The binding comes from the wristwear button when present, otherwise from the lapel
        // button. The style is then set to that of Accessories, so it sits among the top-level
        // items.
        logos = Novo(lapela, abre, "logos", grade, true, pulso ?? lapela);
        logos.m_style = acessorios.m_style;
        logos.m_icon = "manager-creation-tops-icon";
        var doNovo = AbreTab(logos);
        // Opening the Logos button itself shows the "logo_crest" rows.
        if (doNovo != null) Registrar(doNovo, grade, "logo_crest");
        // One child per entry of LogosGrade.Botoes, all on the lapel badge grid and without icons.
        var filhos = new Il2CppReferenceArray<MenuData>(LogosGrade.Botoes.Length);
        for (int i = 0; i < LogosGrade.Botoes.Length; i++)
            filhos[i] = Novo(lapela, abre, LogosGrade.Botoes[i], grade, false, pulso ?? lapela);
        logos.m_children = filhos;
        // The array is one longer. pos is always set here, because the lapel button was found
        // among Accessories' children, so the new button is written exactly once, right after
        // Accessories.
        var novo = new Il2CppReferenceArray<MenuData>(menu.Length + 1);
        int w = 0;
        for (int i = 0; i < menu.Length; i++)
        {
            novo[w++] = menu[i];
            if (i == pos) novo[w++] = logos;
        }
        Plugin.Registro.LogInfo($"categorias: botao 'Logos' com {filhos.Length} filhos depois de Accessories (item {pos})");
        return novo;
    }

    /// <summary>
    /// Copies the native children array into a managed one so Array.Find works; a null item or null
    /// children give an empty array.
    /// </summary>
    private static MenuData[] LerFilhos(MenuData m)
    {
        var filhos = m?.m_children;
        var l = new MenuData[filhos?.Length ?? 0];
        for (int i = 0; i < l.Length; i++) l[i] = filhos[i];
        return l;
    }

    /// <summary>
    /// Re-marks the logo row LogosGrade reports as chosen, only on a filtered grid whose active key
    /// is a logo.
    /// </summary>
    internal static void RemarcarLogo(GridSelector g)
    {
        if (g == null || !grades.TryGetValue(g.Pointer, out var st) || st.Mapa == null) return;
        if (ativo.TryGetValue(st.Caminho, out var chave) && LogosGrade.Logo(chave) >= 0)
            Marcar(g, st, LogosGrade.LinhaEscolhida(chave));
    }

    /// <summary>
    /// Keyed by native pointer, so registering the same context again replaces its grids and key.
    /// </summary>
    private static void Registrar(OpenTabEventContext ctx, string[] grades, string chave) => eventos[ctx.Pointer] = (grades, chave);

    /// <summary>
    /// Only the lapel icon is replaced: "logo_" keys get the tops icon and every other key, "logos"
    /// included, gets the accessories icon. MenuLogos sets the Logos button's icon itself
    /// afterwards.
    /// </summary>
    private static string Icone(string chave, string doModelo)
    {
        if (doModelo != IconeLapela) return doModelo;
        if (chave == null || !chave.StartsWith("logo_")) return "manager-creation-accessories-icon";
        return "manager-creation-tops-icon";
    }

    /// <summary>
    /// Lets other code route an open-tab context to the nose grid under a given key; a null context
    /// is ignored.
    /// </summary>
    internal static void RegistrarNariz(OpenTabEventContext ctx, string chave)
    {
        if (ctx != null) Registrar(ctx, new[] { GradeNariz }, chave);
    }

    /// <summary>
    /// 990001 gives "fm"; ids outside the range give null.
    /// </summary>
    internal static string ChaveDe(int gameId)
    {
        int i = gameId - IdBase;
        return i < 0 || i >= botoes.Length ? null : botoes[i].Chave;
    }

    /// <summary>
    /// Same as RegistrarNariz, for the face-paint grid.
    /// </summary>
    internal static void RegistrarPintura(OpenTabEventContext ctx, string chave)
    {
        if (ctx != null) Registrar(ctx, new[] { GradePintura }, chave);
    }

    /// <summary>
    /// First event that casts to OpenTabEventContext; null when the item, its events or such an
    /// event is missing.
    /// </summary>
    private static OpenTabEventContext AbreTab(MenuData f)
    {
        var lista = f?.m_events?.Events;
        for (int i = 0; lista != null && i < lista.Length; i++)
        {
            var c = lista[i]?.TryCast<OpenTabEventContext>();
            if (c != null) return c;
        }
        return null;
    }

    /// <summary>
    /// Runs before the game fills an open-tab event. It returns nothing, so the game's method
    /// always runs afterwards. Contexts not in eventos are ignored.
    /// </summary>
    private static void FillEventPrefix(OpenTabEventContext __instance)
    {
        try
        {
            if (__instance == null || !eventos.TryGetValue(__instance.Pointer, out var ev)) return;
            foreach (var caminho in ev.grades)
            {
                // A chave do botao, ou nulo para mostrar tudo de novo.
                ativo.TryGetValue(caminho, out var antes);
                if (ev.chave == null) ativo.Remove(caminho); else ativo[caminho] = ev.chave;
                // Refilters only when the key changed: reopening the same button leaves the list
                // alone, while going from all rows (null) to "fm" refilters.
                if (antes != ev.chave) Reaplicar(caminho);
            }
            Plugin.Registro.LogInfo($"categorias: botao '{ev.chave ?? "(todas)"}' -> {string.Join(", ", ev.grades)}");
        }
        catch (Exception e) { Aviso("evento: " + e.Message); }
    }

    /// <summary>Manda o jogo refiltrar a grade: o SetList do patch roda de novo com o caminho atual.</summary>
    private static void Reaplicar(string caminho)
    {
        // Iterates a copy because a failing grid is removed from grades inside the loop.
        foreach (var par in new List<KeyValuePair<IntPtr, Estado>>(grades))
        {
            var st = par.Value;
            // Grids on another path, or never given a list, are skipped.
            if (st.Caminho != caminho || st.Completa.Count == 0) continue;
            try
            {
                // Resends the stored full list. naLista is not set here, so SetListPrefix
                // intercepts it and filters with the new key from ativo. A grid that throws is
                // forgotten until its next SetList.
                var lista = new Il2CppSystem.Collections.Generic.List<TypedValue>();
                foreach (var o in st.Completa) lista.Add(o.Cast<TypedValue>());
                st.Grade.SetList(lista.Cast<Il2CppSystem.Collections.IList>());
            }
            catch (Exception e) { grades.Remove(par.Key); Aviso($"reaplicar {caminho}: {e.Message}"); }
        }
    }

    /// <summary>
    /// Empty on failure. The empty string is not a key of colecoes, so such a grid is never
    /// filtered.
    /// </summary>
    private static string Caminho(GridSelector g)
    {
        try { return (g.SelectionIndexBinding.m_path ?? "").ToLowerInvariant(); } catch { return ""; }
    }

    /// <summary>
    /// Entry point for filtering. Every list the game gives a category grid is stored whole in
    /// Estado.Completa. A filtered copy is then set through a nested SetList call, and the original
    /// is skipped. Returning true leaves the grid unfiltered.
    /// </summary>
    private static bool SetListPrefix(GridSelector __instance, Il2CppSystem.Collections.IList __0)
    {
        if (__instance == null || __0 == null || naLista.Contains(__instance.Pointer)) return true;
        bool aplicado = false;
        try
        {
            var caminho = Caminho(__instance);
            // So as grades de categoria.
            if (!colecoes.ContainsKey(caminho)) return true;
            // The first list seen for a selector creates its state.
            if (!grades.TryGetValue(__instance.Pointer, out var st)) grades[__instance.Pointer] = st = new Estado { Grade = __instance, Caminho = caminho };
            int total = __0.Cast<Il2CppSystem.Collections.ICollection>().Count;
            st.Completa.Clear();
            for (int i = 0; i < total; i++) st.Completa.Add(__0[i]);
            // Cleared before any early return, so a grid left unfiltered has no stale map.
            st.Mapa = null;
            ativo.TryGetValue(caminho, out var chave);
            var imagens = Imagens(caminho, total);
            // Without an image column of matching length the rows cannot be classified, and the
            // list passes through whole.
            if (imagens == null) return true;
            // Sem botao ativo so filtra se houver imagem oculta.
            if (chave == null && !imagens.Any(Oculta)) return true;
            var mantidas = new List<int>();
            var mapa = Mapa();
            // For keys in semEquivalente, game row 0 is kept first when its image neither belongs
            // to the key nor is ours. With "masks", the list starts with game row 0, followed by
            // the mask rows. A row 0 that does belong is added by the loop below instead, so it
            // never appears twice.
            if (chave != null && semEquivalente.Contains(chave) && imagens.Count > 0
                && !Pertence(imagens[0], chave, mapa, caminho) && !(imagens[0] ?? "").StartsWith("FMManagerSuite_", StringComparison.Ordinal))
            {
                mantidas.Add(0);
            }
            // Example: images [g0, g1, bootsA, g3, bootsB] with "boots" active, where the last two
            // are ours in categorias.txt, give mantidas [2, 4]. Grid cell 1 then stands for game
            // row 4.
            for (int i = 0; i < imagens.Count; i++)
                if (Pertence(imagens[i], chave, mapa, caminho)) mantidas.Add(i);
            var filtrada = new Il2CppSystem.Collections.Generic.List<TypedValue>();
            foreach (int i in mantidas) filtrada.Add(st.Completa[i].Cast<TypedValue>());
            st.Mapa = mantidas;   // a partir daqui Selecao* e VinculoPrefix traduzem pelo mapa
            // Guards the nested SetList so it reaches the game unchanged; finally clears the guard
            // even if it throws.
            naLista.Add(__instance.Pointer);
            aplicado = true;
            try { __instance.SetList(filtrada.Cast<Il2CppSystem.Collections.IList>()); }
            finally { naLista.Remove(__instance.Pointer); }
            Plugin.Registro.LogInfo($"categorias: grade {caminho} '{chave ?? "todas"}': {mantidas.Count} de {imagens.Count} linhas");
            // The filtered grid and key are also handed to LogosPainel, and on the face-paint grid
            // to MyHeadAba.
            LogosPainel.Mostrar(__instance, chave);
            if (caminho == GradePintura) MyHeadAba.Mostrar(__instance, chave);
        }
        catch (Exception e) { Aviso($"lista: {e}"); return !aplicado; }
        return false;
    }

    /// <summary>
    /// Only calls whose third argument is true are taken over. The nested calls made here pass
    /// false and run under naSelecao, so they reach the game unchanged. Unfiltered grids pass
    /// through.
    /// </summary>
    private static bool SelecaoPrefix(GridSelector __instance, int __0, VisualElement __1, bool __2, bool __3)
    {
        if (__instance == null || !__2 || naSelecao.Contains(__instance.Pointer)) return true;
        if (!grades.TryGetValue(__instance.Pointer, out var st) || st.Mapa == null) return true;
        // A position outside the filtered list is dropped, not saved.
        if (__0 < 0 || __0 >= st.Mapa.Count) { Aviso($"{st.Caminho}: posicao {__0} fora da lista filtrada ({st.Mapa.Count}); nao gravada"); return false; }
        int real = st.Mapa[__0];
        ativo.TryGetValue(st.Caminho, out var chave);
        // Logo grids never write the binding. LogosPainel may refuse the row; in either case the
        // grid is re-marked on the row LogosGrade holds as chosen.
        if (chave != null && LogosGrade.Logo(chave) >= 0)
        {
            if (!LogosPainel.AceitaClique(real, out var motivo)) {
                Plugin.Registro.LogInfo($"categorias: {st.Caminho} '{chave}': clique na posicao {__0} ignorado ({motivo})");
                Marcar(__instance, st, LogosGrade.LinhaEscolhida(chave));
                return false;
            }
            Plugin.Registro.LogInfo($"categorias: {st.Caminho} '{chave}': clique na posicao {__0} -> linha {real} (logo, fora do save)");
            LogosGrade.Clique(chave, real);
            Marcar(__instance, st, LogosGrade.LinhaEscolhida(chave));
            return false;
        }
        // Na grade das regioes do rosto (FC) o clique so marca a grade e nao grava nada.
        if (st.Caminho == GradeNariz && chave != null && chave.StartsWith(PrefixoRegiao))
        {
            naSelecao.Add(__instance.Pointer);
            try { __instance.OnSelectionChanged(__0, __1, false, __3); }
            catch (Exception e) { Aviso($"selecao (marcar): {e.Message}"); }
            finally { naSelecao.Remove(__instance.Pointer); }
            Plugin.Registro.LogInfo($"categorias: {st.Caminho} '{chave}': clique na posicao {__0} -> linha {real} (regiao do FC, fora do save)");
            Rostos.CliqueRegiaoFc(chave.Substring(PrefixoRegiao.Length), real);
            return false;
        }
        naSelecao.Add(__instance.Pointer);
        try
        {
            // Marks the clicked cell through the game; a failure there is only warned about, and
            // the row is still written.
            try { __instance.OnSelectionChanged(__0, __1, false, __3); }
            catch (Exception e) { Aviso($"selecao (marcar): {e.Message}"); }  // se engasgar, grava assim mesmo
            var key = __instance.m_selectionIndexKey;
            // Writes the game row, not the grid position, into the binding with a change event.
            // Cell 1 in the [2, 4] example stores 4.
            __instance.m_bindings.Set(ref key, TypedValue.Create(real), Bindings.SetFlags.ChangeEvent);
            Plugin.Registro.LogInfo($"categorias: {st.Caminho}: clique na posicao {__0} -> linha {real}");
        }
        catch (Exception e) { Aviso($"selecao (gravar linha {real}): {e}"); }
        finally { naSelecao.Remove(__instance.Pointer); }
        return false;
    }

    /// <summary>
    /// The bound value is a game row; the grid must be given its filtered position. With map [2,
    /// 4], a bound 4 becomes 1, and a row absent from the filtered list becomes -1.
    /// </summary>
    private static bool VinculoPrefix(GridSelector __instance, Bindings.Key __0, TypedValue __1)
    {
        if (__instance == null || __1 == null || noVinculo.Contains(__instance.Pointer)) return true;
        if (!grades.TryGetValue(__instance.Pointer, out var st) || st.Mapa == null) return true;
        int v = -1;
        ativo.TryGetValue(st.Caminho, out var chave);
        // Face-region grids always get -1, and logo grids use LogosGrade's chosen row instead of
        // the bound value.
        bool regiaoDoFc = st.Caminho == GradeNariz && chave != null && chave.StartsWith(PrefixoRegiao);
        bool logo = chave != null && LogosGrade.Logo(chave) >= 0;
        try
        {
            if (logo) v = st.Mapa.IndexOf(LogosGrade.LinhaEscolhida(chave));
            else if (!regiaoDoFc && int.TryParse(__1.AsString(), out int real)) v = st.Mapa.IndexOf(real);
        }
        catch (Exception e) { Aviso("vinculo (ler): " + e.Message); }
        // Calls the original under noVinculo so this prefix passes the call through instead of
        // translating it twice.
        noVinculo.Add(__instance.Pointer);
        try { __instance.OnBoundSelectionIndexChanged(__0, TypedValue.Create(v)); }
        catch (Exception e) { Aviso("vinculo: " + e.Message); }
        finally { noVinculo.Remove(__instance.Pointer); }
        return false;
    }

    /// <summary>
    /// Marks a game row by giving the grid its filtered position, or -1 when the row was filtered
    /// out. noVinculo keeps VinculoPrefix from translating that position again.
    /// </summary>
    private static void Marcar(GridSelector g, Estado st, int real)
    {
        noVinculo.Add(g.Pointer);
        try { var key = g.m_selectionIndexKey; g.OnBoundSelectionIndexChanged(key, TypedValue.Create(st.Mapa.IndexOf(real))); }
        catch (Exception e) { Aviso("logos (marcar): " + e.Message); }
        finally { noVinculo.Remove(g.Pointer); }
    }

    /// <summary>
    /// Hidden from every button: the torso image FMManagerSuite_Peca1 while roupas/tronco.fmcloth is
    /// missing, pack images whose .fmcloth is missing, and images LogosGrade.Vazia reports.
    /// </summary>
    private static bool Oculta(string imagem)
        => imagem == "FMManagerSuite_Peca1" && !File.Exists(Caminhos.C(Plugin.Pasta, "roupas", "tronco.fmcloth"))
           || SemPacote(imagem) || LogosGrade.Vazia(imagem);

    /// <summary>
    /// Refilters every lapel badge grid, then puts each one's selection back on the chosen logo
    /// row.
    /// </summary>
    internal static void AtualizarLogos()
    {
        Reaplicar("manager.attirelapelbadge");
        foreach (var st in new List<Estado>(grades.Values))
            if (st.Caminho == "manager.attirelapelbadge") RemarcarLogo(st.Grade);
    }

    /// <summary>
    /// Imagem de pacote ("soltas", "acessorios" ou "fios") cujo .fmcloth nao esta na pasta: fica fora
    /// da grade. Resultado guardado por imagem.
    /// </summary>
    private static bool SemPacote(string imagem)
    {
        // Game images are never hidden here.
        if (imagem == null || !imagem.StartsWith("FMManagerSuite_", StringComparison.Ordinal)) return false;
        // Each image is checked once; later calls return the cached answer.
        if (semPacote.TryGetValue(imagem, out bool cache)) return cache;
        string pasta = null, rotulo = null;
        // The prefix picks the folder and the rest of the name is the file, e.g.
        // "FMManagerSuite_Solta_x" looks for roupas/soltas/x.fmcloth. Other prefixes or an empty
        // rest give false.
        if (imagem.StartsWith("FMManagerSuite_Solta_", StringComparison.Ordinal))
        { pasta = "soltas"; rotulo = imagem.Substring("FMManagerSuite_Solta_".Length); }
        else if (imagem.StartsWith("FMManagerSuite_Acess_", StringComparison.Ordinal))
        { pasta = "acessorios"; rotulo = imagem.Substring("FMManagerSuite_Acess_".Length); }
        else if (imagem.StartsWith("FMManagerSuite_Fio_", StringComparison.Ordinal))
        { pasta = "fios"; rotulo = imagem.Substring("FMManagerSuite_Fio_".Length); }
        try
        {
            cache = pasta != null && rotulo.Length > 0
                && !File.Exists(Caminhos.C(Plugin.Pasta, "roupas", pasta, rotulo + ".fmcloth"));
        }
        catch { cache = false; }
        semPacote[imagem] = cache;
        if (cache) Plugin.Registro.LogInfo($"categorias: '{imagem}' sem pacote: fora da grade (a linha fica para o save)");
        return cache;
    }

    /// <summary>
    /// Se a imagem entra na grade do botao: sem botao, toda imagem visivel; no FM, as do jogo e as
    /// nossas sem categoria fora do FM; nos outros, as nossas dessa categoria.
    /// </summary>
    private static bool Pertence(string imagem, string chave, Dictionary<string, string> mapa, string caminho)
    {
        // Hidden images stay out whatever the key.
        if (Oculta(imagem)) return false;
        if (chave == null) return true;
        bool nosso = imagem != null && imagem.StartsWith("FMManagerSuite_", StringComparison.Ordinal);
        string cat = null;
        // The category is looked up in order: categorias.txt, then LogosGrade, then "tattoos" on
        // the face-paint grid, then the face region on the nose grid.
        if (nosso) mapa.TryGetValue(imagem, out cat);
        if (nosso && cat == null) cat = LogosGrade.BotaoDaImagem(imagem);
        if (nosso && cat == null && caminho == GradePintura) cat = "tattoos";
        if (nosso && cat == null && caminho == GradeNariz)
        {
            string r = Cranium.RegiaoDe(imagem.Substring("FMManagerSuite_Rosto_".Length));
            // Teeth images never appear on the nose grid.
            if (r == "teeth") return false;
            // A region such as "jaw" gets "fc_jaw", or "fc_regions" while that button is active.
            // Nose images stay uncategorised and so show under FM.
            if (r != null && r != "nose") cat = chave == "fc_regions" ? "fc_regions" : PrefixoRegiao + r;
        }
        // FM shows game rows, plus ours that are uncategorised or whose category has an FM
        // equivalent.
        if (chave == "fm") return !nosso || cat == null || !semEquivalente.Contains(cat);
        // Every other button shows only our images carrying exactly its key.
        return nosso && cat == chave;
    }

    /// <summary>
    /// Categoria de cada imagem (categorias.txt, linhas imagem=chave; # comenta). So e relido quando a
    /// data do arquivo muda.
    /// </summary>
    private static Dictionary<string, string> Mapa()
    {
        var arq = Caminhos.C(Plugin.Pasta, "roupas", "categorias.txt");
        // A missing file gives DateTime.MinValue, so the empty map built for it is reused until
        // the file appears.
        var quando = File.Exists(arq) ? File.GetLastWriteTimeUtc(arq) : DateTime.MinValue;
        if (categoriaDaImagem != null && quando == lidoEm) return categoriaDaImagem;
        var mapa = new Dictionary<string, string>();
        try
        {
            if (File.Exists(arq))
                foreach (var linha in File.ReadAllLines(arq))
                {
                    // Lines starting with # are skipped; lines with no "=" or starting with "="
                    // are skipped too.
                    if (linha.StartsWith("#")) continue;
                    int i = linha.IndexOf('=');
                    // Both sides are trimmed, so "A = boots" maps "A" to "boots". A repeated image
                    // keeps its last category.
                    if (i > 0) mapa[linha.Substring(0, i).Trim()] = linha.Substring(i + 1).Trim();
                }
        }
        catch (Exception e) { Aviso("categorias.txt: " + e.Message); }
        categoriaDaImagem = mapa; lidoEm = quando;
        Plugin.Registro.LogInfo($"categorias: {mapa.Count} pecas em {arq}");
        return mapa;
    }

    /// <summary>
    /// Imagens na ordem das linhas do jogo: da primeira colecao da grade cuja coluna de imagens
    /// (ImagesMale* antes de qualquer Images*) tem exatamente o numero de linhas da lista.
    /// </summary>
    private static List<string> Imagens(string caminho, int linhas)
    {
        // Only collections named for this path are tried, in catalog order; for two-collection
        // paths the first with a matching row count wins.
        foreach (var colecao in Catalogo.Colecoes())
        {
            if (colecao == null) continue;
            if (Array.IndexOf(colecoes[caminho], colecao.name) < 0) continue;
            var conjuntos = colecao.ColumnData;
            StringDataSet imagens = null;
            for (int i = 0; i < conjuntos.Count && imagens == null; i++)
            {
                // The first pass looks only for an "ImagesMale" column; the second accepts any
                // name containing "Images".
                var conj = conjuntos[i]?.TryCast<StringDataSet>();
                if (conj?.Name != null && conj.Name.StartsWith("ImagesMale")) imagens = conj;
            }
            for (int i = 0; i < conjuntos.Count && imagens == null; i++)
            {
                var conj = conjuntos[i]?.TryCast<StringDataSet>();
                if (conj?.Name != null && conj.Name.Contains("Images")) imagens = conj;
            }
            // The row count must equal the list size, or the image column cannot be paired row for
            // row with the list.
            if (imagens != null && imagens.m_rows.Count == linhas)
            {
                var l = new List<string>(linhas);
                for (int i = 0; i < linhas; i++) l.Add(imagens.m_rows[i]);
                return l;
            }
        }
        // Null makes SetListPrefix leave the grid unfiltered.
        Aviso($"grade {caminho}: nenhuma DataCollection com {linhas} linhas; sem filtro");
        return null;
    }

    /// <summary>
    /// Each distinct warning is logged once, and no new ones are logged after 200 distinct
    /// messages.
    /// </summary>
    private static readonly HashSet<string> avisos = new();
    private static void Aviso(string s) { if (avisos.Count < 200 && avisos.Add(s)) Plugin.Registro.LogWarning("categorias: " + s); }

    /// <summary>
    /// Image name to SemPacote's answer, filled on first check.
    /// </summary>
    private static readonly Dictionary<string, bool> semPacote = new();
}
