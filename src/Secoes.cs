/*
 * Rewrites the head menu's item array in a Harmony prefix that runs before SIMenu.BuildChoices.
 * The prefix runs three steps, each in its own try/catch: Categorias.AjustarMenu, an optional full
 * swap for the array from Categorias.MenuLogos, and Acrescentar for the first item styled as
 * cosmetics. Acrescentar either only registers paint events that already exist, or clones the
 * Eyeliner open-tab event into new Face Paint, Tattoos and optional MyHead buttons. It then passes
 * the menu or the grown array to RegioesRosto, which may insert a Face Regions button with one
 * child per region that Cranium lists. Warnings and diagnostics are deduplicated through two
 * static sets.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using SI.Bindable;
using SI.Bindable.Events;
using SI.Translation;
using UnityEngine.AddressableAssets;
using FM.UI.ManagerAppearance;

namespace ManagerSuite
{
    /// <summary>
    /// All state is static. The constants identify menu items by style string or by page asset
    /// GUID, and the two sets at the end only limit logging.
    /// </summary>
    internal static class Secoes
    {
        /// <summary>
        /// Style of the Cosmetics item. BuildChoicesPrefix treats the first top-level item with
        /// this style as the trigger for Acrescentar.
        /// </summary>
        private const string EstiloCosmeticos = "manager-creation-cosmetics";
        /// <summary>
        /// Page template of the Eyeliner sub-tab. Its open-tab event is the one copied to build
        /// every new paint button.
        /// </summary>
        private const string GuidEyeliner = "a42b5249ac658ef469ffad287c6f9d79";
        /// <summary>
        /// Page template every new event points at. Any item already opening it counts as paint
        /// already present.
        /// </summary>
        private const string GuidFacePaint = "0d7a7a511260ae448b923301f90b5816";
        /// <summary>
        /// The three style strings let RegioesRosto find the Nose, Mouth and face-shape items
        /// without relying on their position.
        /// </summary>
        private const string EstiloNariz = "manager-creation-nose";
        private const string EstiloBoca = "manager-creation-mouth";
        private const string EstiloFormaRosto = "manager-creation-faceshape";
        // Id de traducao do titulo do menu da Cabeca: "Face Paint"
        private const int GameIdFacePaint = 6222;

        /// <summary>
        /// Finds BuildChoices by name. If it is absent, this only logs a warning and leaves the
        /// method unpatched instead of throwing.
        /// </summary>
        internal static void Aplicar(Harmony harmony)
        {
            var metodo = AccessTools.Method(typeof(SIMenu), nameof(SIMenu.BuildChoices), null, null);
            if (metodo == null)
            {
                Plugin.Registro.LogWarning("secoes: SIMenu.BuildChoices nao encontrado");
                return;
            }

            harmony.Patch(metodo,
                prefix: new HarmonyMethod(typeof(Secoes), nameof(BuildChoicesPrefix)));

            Plugin.Registro.LogInfo("patch em SIMenu.BuildChoices (secoes novas no menu)");
        }

        /// <summary>
        /// Each step is wrapped separately, so a failure in one still lets the later steps run. The
        /// local menu is kept in step with __0, so later steps see any replaced array.
        /// </summary>
        private static void BuildChoicesPrefix(ref Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MenuTemplate.MenuData> __0)
        {
            // __0 = o array de avos ja montado; as mudancas feitas aqui
            // (antes do original) valem, inclusive trocar o array inteiro.
            var menu = __0;

            try { Categorias.AjustarMenu(menu); }
            catch (Exception e) { Aviso("categorias: " + e); }

            // Logos: se a camiseta do menu for do pacote, troca o array inteiro
            // por um montado do zero (sem categorias nem close-up).
            try
            {
                var logos = Categorias.MenuLogos(menu);
                // Both the local and __0 are updated, so the cosmetics scan below runs on the logo
                // array when one was built.
                if (logos != null) __0 = menu = logos;
            }
            catch (Exception e) { Aviso("logos: " + e); }

            try
            {
                // Only the first cosmetics-styled item is handled. The method returns after it
                // whether or not Acrescentar built a new array, so the buttons are added at most
                // once per call.
                for (int i = 0; menu != null && i < menu.Length; i++)
                {
                    if (menu[i] == null || menu[i].m_style != EstiloCosmeticos) continue;
                    var melhorado = Acrescentar(menu[i], menu);
                    // Null means nothing was inserted (paint and Face Regions were already
                    // present, or a check failed), so the original array stays in place.
                    if (melhorado != null) __0 = melhorado;
                    return;
                }
            }
            catch (Exception e) { Aviso("BuildChoices: " + e); }
        }

        // Retorna o array de avos acrescido (ou null se nao achou a sub-aba).
        private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MenuTemplate.MenuData>
            Acrescentar(MenuTemplate.MenuData cos, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MenuTemplate.MenuData> menu)
        {
            // Nos customizados do FC (camiseta: Tattoo/Subculture/Era) o item
            // da camiseta leva o evento da aba Tatuagens -> a pintura
            // apareceria duas vezes. So registra os destinos (para o modelo
            // corrigir a pagina certa) e nao mexe no Cosmetics.
            bool temPintura = false;
            // Scans top-level items for ones that already open the paint page. The label's GameID
            // picks the registration key: an item titled with IdDe("tattoos") registers as
            // "tattoos", and anything unmatched registers as "fm".
            for (int p = 0; p < menu.Length; p++)
            {
                if (menu[p] == null) continue;
                var t = AbreTab(menu[p]);
                if (t?.m_template?.AssetGUID == GuidFacePaint)
                {
                    temPintura = true;
                    int gidP = menu[p].m_label.GameID;
                    Categorias.RegistrarPintura(AbreTab(menu[p]),
                        gidP == Categorias.IdDe("tattoos") ? "tattoos" :
                        gidP == Categorias.IdDe("myhead") ? "myhead" : "fm");
                }
            }
            if (temPintura)
            {
                // RegioesRosto still runs on this menu, so the Nose and region events get
                // registered with Categorias, and its array with the Face Regions button is
                // returned (null when it added none).
                return RegioesRosto(menu);   // avos originais, mais as regioes do rosto
            }

            // os rotulos dos grupos da camiseta vem do chunk "cosmetics"
            // (carga da tela solta os grupos do AVO numa engrenagem a parte)
            Categorias.PaginaCosmeticos = cos.m_template;
            // sub-aba Eyeliner do Cosmetics (sai do caminho dos visuais)
            MenuTemplate.MenuData eyeliner = null;
            OpenTabEventContext eventoEyeliner = null;
            var filhos = cos.m_children;
            // Walks the Cosmetics children, logs each one through Diagnostico, and remembers the
            // last child whose page is the Eyeliner template.
            for (int i = 0; filhos != null && i < filhos.Length; i++)
            {
                var filho = filhos[i];
                if (filho == null) continue;
                var at = AbreTab(filho);
                if (at?.m_template?.AssetGUID == GuidFacePaint) continue;   // pintura ja presente: ignora
                Diagnostico($"Cosmetics: Cosmetics[{i}] GameID={filho.m_label.GameID} eventos={filho.m_events?.Count.ToString() ?? "null"} " +
                    $"bytes={filho.m_events?.m_bytes?.Length.ToString() ?? "null"} alvo={at?.m_target} " +
                    $"pagina={at?.m_template?.AssetGUID}");
                if (at?.m_template?.AssetGUID == GuidEyeliner)
                {
                    eyeliner = filho;
                    eventoEyeliner = at;
                }
            }
            // Without Eyeliner there is no event to copy, so the menu is left untouched.
            if (eyeliner == null)
            {
                Aviso("Cosmetics: sub-aba Eyeliner nao achada em Cosmetics");
                return null;
            }

            // evento "abre a pintura" = copia do do Eyeliner (mesmo alvo
            // HeadTabView) com o template trocado (conferido e desfeito se
            // o jogo trocar a referencia da copia)
            var eventoVisual = eventoEyeliner.Copy()?.TryCast<OpenTabEventContext>();
            if (eventoVisual == null)
            {
                Aviso("Cosmetics: copia do evento do Eyeliner falhou");
                return null;
            }
            eventoVisual.m_template = new AssetReferenceT<UnityEngine.UIElements.VisualTreeAsset>(GuidFacePaint);
            // If the original Eyeliner event no longer points at its own page after the copy was
            // edited, its reference is restored and the insertion is abandoned. Otherwise Eyeliner
            // would open the paint page too.
            if (eventoEyeliner.m_template?.AssetGUID != GuidEyeliner)
            {
                eventoEyeliner.m_template = new AssetReferenceT<UnityEngine.UIElements.VisualTreeAsset>(GuidEyeliner);
                Aviso("Cosmetics: a copia mexeu no Eyeliner (desfeito)");
                return null;
            }
            // The new event must target HeadTabView with the paint page. Otherwise the button
            // would open the wrong tab, so nothing is inserted.
            if (eventoVisual.m_template?.AssetGUID != GuidFacePaint || eventoVisual.m_target != "HeadTabView")
            {
                Aviso($"Cosmetics: evento novo aponta para '{eventoVisual.m_target}' " +
                    $"'{eventoVisual.m_template?.AssetGUID}', nao para a pagina Face paint");
                return null;
            }

            // tatuagens do corpo = a mesma pagina com as categorias de tatuagem
            var eventoTattoos = eventoVisual.Copy()?.TryCast<OpenTabEventContext>();
            if (eventoTattoos == null)
            {
                Aviso("Cosmetics: copia do evento (tatuagens) falhou");
                return null;
            }
            eventoTattoos.m_template = new AssetReferenceT<UnityEngine.UIElements.VisualTreeAsset>(GuidFacePaint);
            // Each event is registered under its own key, so Categorias can tell which button
            // opened the shared page: "fm" for Face Paint and "tattoos" for Tattoos.
            Categorias.RegistrarPintura(eventoVisual, "fm");
            Categorias.RegistrarPintura(eventoTattoos, "tattoos");

            // a mesma pintura na aba MyHead do FC
            OpenTabEventContext eventoMyHead = null;
            // The MyHead button is built only when Vigia.CabecaExterna is set. A failed copy drops
            // just that button, with a warning.
            if (Vigia.CabecaExterna)
            {
                eventoMyHead = eventoVisual.Copy()?.TryCast<OpenTabEventContext>();
                if (eventoMyHead != null)
                {
                    eventoMyHead.m_template = new AssetReferenceT<UnityEngine.UIElements.VisualTreeAsset>(GuidFacePaint);
                    Categorias.RegistrarPintura(eventoMyHead, "myhead");
                }
                else Aviso("Cosmetics: copia do evento (MyHead) falhou");
            }

            // menu da aba Cabeca: o ultimo item sem filhos que abre aba
            // serve de modelo e recebe os botoes novos logo depois dele
            MenuTemplate.MenuData padrao = null;
            int posPadrao = -1;
            // The loop keeps overwriting its pick, so it ends on the last match. For items [A with
            // children, B tab, C tab, D without events], the template is C and posPadrao is 2.
            for (int i = 0; i < menu.Length; i++)
                if (menu[i] != null && (menu[i].m_children == null || menu[i].m_children.Length == 0) &&
                    AbreTab(menu[i]) != null) { padrao = menu[i]; posPadrao = i; }
            if (padrao == null)
            {
                Aviso("Cosmetics: nenhum item sem filhos no menu da Cabeca");
                return null;
            }
            // A closeUp value gives these buttons a camera event after the open-tab event. Face
            // Paint and MyHead get the head close-up.
            var botaoVisual = Botao(padrao, eventoVisual, new TranslationID(GameIdFacePaint, ""), closeUp: true);
            // close-up da cabeca; Tattoos fica de corpo inteiro
            var botaoTattoos = Botao(padrao, eventoTattoos, new TranslationID(Categorias.IdDe("tattoos"), ""), closeUp: false);
            var botaoMyHead = eventoMyHead == null ? null
                : Botao(padrao, eventoMyHead, new TranslationID(Categorias.IdDe("myhead"), ""), closeUp: true);

            // ...e acrescenta a mesma camera nos itens que ja abrem o mesmo
            // menu da Cabeca (eyebrows, eyes, head, ...) para que ele volte
            // pro close-up da cabeca ao trocar pra aba Head, nao so ao trocar
            // pros demais visuais
            int comCamera = 0;
            // ComCloseUp recurses into children and skips items that already have a camera event,
            // so the count covers only items changed now, nested ones included.
            for (int i = 0; i < menu.Length; i++) comCamera += ComCloseUp(menu[i]);
            Plugin.Registro.LogInfo($"secoes: camera: Tattoos no corpo inteiro; close-up acrescentado em {comCamera} item(ns) nativo(s) da Cabeca");

            // tira do Cosmetics os itens que ja abrem a pagina da pintura
            int emCosmetics = 0;
            // Counts the Cosmetics children that open the paint page, so the replacement array is
            // sized exactly. The same test filters them out in the copy loop.
            for (int i = 0; i < filhos.Length; i++)
                if (filhos[i] != null && AbreTab(filhos[i])?.m_template?.AssetGUID == GuidFacePaint) emCosmetics++;
            if (emCosmetics > 0)
            {
                var novos = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MenuTemplate.MenuData>(filhos.Length - emCosmetics);
                int k = 0;
                for (int i = 0; i < filhos.Length; i++)
                {
                    if (filhos[i] != null && AbreTab(filhos[i])?.m_template?.AssetGUID == GuidFacePaint) continue;
                    novos[k++] = filhos[i];
                }
                // cos.m_children is replaced only when something was removed. Otherwise the
                // original child array stays.
                cos.m_children = novos;
            }

            // onde aparecem: logo depois do item modelo
            var resultado = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MenuTemplate.MenuData>(
                menu.Length + (botaoMyHead != null ? 3 : 2));
            int o = 0;
            for (int i = 0; i < menu.Length; i++)
            {
                resultado[o++] = menu[i];
                if (i == posPadrao)
                {
                    resultado[o++] = botaoVisual;
                    resultado[o++] = botaoTattoos;
                    if (botaoMyHead != null) resultado[o++] = botaoMyHead;
                }
            }
            if (botaoMyHead != null)
                Plugin.Registro.LogInfo($"secoes: botao '{Traduzido(botaoMyHead.m_label)}' " +
                    $"no menu da Cabeca, depois de Tattoos");
            Plugin.Registro.LogInfo($"secoes: botoes Face Paint e Tattoos no menu da Cabeca, depois do item {posPadrao} " +
                $"(pagina Face paint {GuidFacePaint}; " +
                $"titulos '{Traduzido(botaoVisual.m_label)}' e '{Traduzido(botaoTattoos.m_label)}')");

            // regioes do rosto do FC (depois de tudo, para que Nose/
            // FaceRegions ja existam na aba Cabeca)
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MenuTemplate.MenuData> emendado = null;
            try { emendado = RegioesRosto(resultado); }
            catch (Exception e) { Aviso("regioes do rosto do FC: " + e); }

            // If RegioesRosto returns null or throws, the array with the paint buttons is still
            // returned.
            return emendado ?? resultado;
        }

        // Regioes do rosto do pacote cranium: "Face Regions" na aba Cabeca,
        // cada regiao com a propria lista de modelos (grade_<regiao>.txt).
        // Regiao sem modelos => nao aparece.
        private static readonly string[] RegioesFc =
            { "face", "forehead", "brows", "ears", "cheeks", "jaw", "chin", "neck" };

        // Destino das regioes do FC: a pagina Nose (joystick estilo
        // manager-creation-nose) com um botao por regiao.
        private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MenuTemplate.MenuData>
            RegioesRosto(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MenuTemplate.MenuData> menu)
        {
            MenuTemplate.MenuData nariz = null, formaRosto = null, submenu = null;
            int posGrupo = -1;
            // One pass finds an existing Face Regions item by its label key, plus the first Nose
            // and face-shape items. posGrupo becomes the highest index among the first Nose and
            // every Mouth item: Nose at 3 and Mouth at 5 and 6 give 6.
            for (int i = 0; i < menu.Length; i++)
            {
                var m = menu[i];
                if (m == null) continue;
                // o botao Face Regions ja presente no menu
                if (Categorias.ChaveDe(m.m_label.GameID) == "fc_regions") { submenu = m; continue; }
                if (m.m_style == EstiloNariz && nariz == null) { nariz = m; posGrupo = Math.Max(posGrupo, i); }
                else if (m.m_style == EstiloBoca)              posGrupo = Math.Max(posGrupo, i);
                else if (m.m_style == EstiloFormaRosto && formaRosto == null) formaRosto = m;
            }
            var ev = nariz == null ? null : AbreTab(nariz);
            // Without the Nose item or its open-tab event there is nothing to clone, so the menu
            // is left as is.
            if (ev == null) { Aviso("regioes: botao Nose (ou o evento dele) nao achado no menu da Cabeca"); return null; }
            Categorias.RegistrarNariz(ev, "fm");              // o Nose dos Mods
            // When Face Regions already exists, its event and each child's event are registered
            // under their label keys and no button is added. A menu that already has it never gets
            // a second one.
            if (submenu != null)                              // "Face Regions" ja existe
            {
                Categorias.RegistrarNariz(AbreTab(submenu), "fc_regions");
                for (int i = 0; submenu.m_children != null && i < submenu.m_children.Length; i++)
                {
                    var m = submenu.m_children[i];
                    // Children that are null or whose GameID has no key are skipped.
                    var chave = m == null ? null : Categorias.ChaveDe(m.m_label.GameID);
                    if (chave != null) Categorias.RegistrarNariz(AbreTab(m), chave);
                }
                return null;
            }
            // Carregar runs first, and TemRegioesExtras is checked only when loading succeeded.
            if (!Cranium.Carregar() || !Cranium.TemRegioesExtras())
            {
                // pacote ausente OU versao antiga (grade_<regiao>.txt das
                // regioes comuns nao basta) => sem o botao das regioes
                Plugin.Registro.LogInfo("secoes: sem as regioes do rosto do FC (pacote cranium sem grade_<regiao>.txt): sem o botao Face Regions");
                return null;
            }

            var eventoRegioes = ev.Copy()?.TryCast<OpenTabEventContext>();
            // The copy must keep the Nose page. A mismatched template aborts without changing the
            // menu.
            if (eventoRegioes == null || eventoRegioes.m_template?.AssetGUID != ev.m_template?.AssetGUID)
            { Aviso("regioes: copia do evento do Nose falhou"); return null; }
            Categorias.RegistrarNariz(eventoRegioes, "fc_regions");

            // sub-menu com uma folha por regiao (mesmo estilo do Nose) + o
            // botao que o abre
            var botao = Botao(formaRosto ?? nariz, eventoRegioes, new TranslationID(Categorias.IdDe("fc_regions"), ""));
            var regioes = new List<MenuTemplate.MenuData>();
            foreach (var regiao in RegioesFc)
            {
                if (Cranium.Grade(regiao).Count == 0) continue;
                // Each region child is built from the Nose item and its event, keyed "fc_" plus
                // the region name, for example "fc_jaw".
                regioes.Add(Categorias.Novo(nariz, ev, Categorias.PrefixoRegiao + regiao, new[] { Categorias.GradeNariz }, false, null));
            }
            var arrRegioes = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MenuTemplate.MenuData>(regioes.Count);
            for (int i = 0; i < regioes.Count; i++) arrRegioes[i] = regioes[i];
            botao.m_children = arrRegioes;

            // o botao novo entra logo apos o ultimo item do grupo Nose/Mouth
            var r = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MenuTemplate.MenuData>(menu.Length + 1);
            for (int i = 0, o = 0; i < menu.Length; i++)
            {
                r[o++] = menu[i];
                if (i == posGrupo) r[o++] = botao;
            }
            Plugin.Registro.LogInfo($"secoes: botao '{Traduzido(botao.m_label)}' com " +
                $"{regioes.Count} regioes do rosto do FC, depois do item {posGrupo} " +
                $"(pagina do Nariz {ev.m_template?.AssetGUID})");
            return r;
        }

        // item novo = copia do item modelo com outro titulo e outro evento
        // de aba (+ camera, quando closeUp e informado)
        private static MenuTemplate.MenuData Botao(MenuTemplate.MenuData modelo, OpenTabEventContext abre,
            TranslationID titulo, bool? closeUp = null)
        {
            // There is one event slot when closeUp is null and two otherwise. A false value still
            // adds a camera event, just not a close-up one.
            var eventos = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<EventContextBase>(closeUp == null ? 1 : 2);
            eventos[0] = abre;
            if (closeUp != null) eventos[1] = Camera(closeUp.Value);
            // The new item takes the template's type, style, icon, binding and label property. It
            // gets a new empty child array, its own event list and empty m_eventsData.
            return new MenuTemplate.MenuData
            {
                m_type = modelo.m_type,
                m_style = modelo.m_style,
                m_icon = modelo.m_icon,
                m_label = titulo,
                m_children = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<MenuTemplate.MenuData>(0),
                m_dataBinding = modelo.m_dataBinding,
                m_labelProperty = modelo.m_labelProperty,
                m_events = new EventList(eventos),
                m_eventsData = ""
            };
        }

        // evento de camera tab-type tattoos; com close-up = cabeca em foco
        // (como nos visuais)
        private static EventContextBase Camera(bool closeUp) => new ManagerCloseUpCameraEventContext
        {
            m_tabType = ManagerCloseUpCamera.TabType.Tattoos,
            m_isTab = false, m_isCloseUp = closeUp
        };

        // acrescenta o evento de close-up na lista de eventos de cada botao
        // de aba (e dos filhos) que ainda nao tem camera; retorna quantos
        // itens mudaram.
        private static int ComCloseUp(MenuTemplate.MenuData m)
        {
            // A null item counts as zero changes, so sparse arrays are fine.
            if (m == null) return 0;
            int n = 0;
            if (m.m_children != null)
                for (int i = 0; i < m.m_children.Length; i++) n += ComCloseUp(m.m_children[i]);
            // Children are handled first, so a parent that opens no tab still has its tab-opening
            // descendants counted.
            var eventos = m.m_events?.Events;
            if (eventos == null || AbreTab(m) == null) return n;        // nao e botao de aba
            for (int i = 0; i < eventos.Length; i++)
                if (eventos[i]?.TryCast<ManagerCloseUpCameraEventContext>() != null) return n;
            var novos = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<EventContextBase>(eventos.Length + 1);
            for (int i = 0; i < eventos.Length; i++) novos[i] = eventos[i];
            novos[eventos.Length] = Camera(true);
            // The event list is rebuilt with the close-up appended last, so the open-tab events
            // keep their order.
            m.m_events = new EventList(novos);
            return n + 1;
        }

        /// <summary>
        /// Returns the first event that casts to OpenTabEventContext, or null when the item has no
        /// events or none of them opens a tab. Callers read null as not a tab button. f itself must
        /// not be null.
        /// </summary>
        private static OpenTabEventContext AbreTab(MenuTemplate.MenuData f)
        {
            var eventos = f.m_events?.Events;
            for (int i = 0; eventos != null && i < eventos.Length; i++)
            {
                var oc = eventos[i]?.TryCast<OpenTabEventContext>();
                if (oc != null) return oc;
            }
            return null;
        }

        private static void Diagnostico(string s)
        {
            // Logs at most 40 distinct diagnostic lines. Count is checked before Add, so repeats
            // and anything past the cap are dropped and the set stops growing.
            if (diagnosticos.Count < 40 && diagnosticos.Add(s)) Plugin.Registro.LogInfo("secoes: " + s);
        }

        private static string Traduzido(TranslationID t)
        {
            // A translation failure becomes a readable string, so building a log line never
            // throws.
            try { return t.GetTranslatedString(); }
            catch (Exception e) { return "erro: " + e.Message; }
        }

        private static bool Contem(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> b, string ascii)
        {
            var p = Encoding.ASCII.GetBytes(ascii);
            for (int i = 0; i + p.Length <= b.Length; i++)
            {
                int j = 0;
                while (j < p.Length && b[i + j] == p[j]) j++;
                if (j == p.Length) return true;
            }
            return false;
        }

        private static void Trocar(byte[] b, string de, string para)
        {
            var d = Encoding.ASCII.GetBytes(de);
            var p = Encoding.ASCII.GetBytes(para);
            for (int i = 0; i + d.Length <= b.Length; i++)
            {
                int j = 0;
                while (j < d.Length && b[i + j] == d[j]) j++;
                if (j == d.Length) { Array.Copy(p, 0, b, i, p.Length); return; }
            }
        }

        private static void Aviso(string s)
        {
            // Each distinct warning text is logged once, because HashSet.Add returns false for a
            // repeat.
            if (avisos.Add(s)) Plugin.Registro.LogWarning("secoes: " + s);
        }

        /// <summary>
        /// Both sets are static and nothing here clears them, so deduplication holds for every
        /// later call of the prefix.
        /// </summary>
        private static readonly HashSet<string> avisos = new HashSet<string>();
        private static readonly HashSet<string> diagnosticos = new HashSet<string>();
    }
}
