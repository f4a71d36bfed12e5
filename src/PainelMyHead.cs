/*
 * Watches for a left click that lands on a confirm button in the UI Toolkit panels and then calls
 * Vigia.Instancia.FotoNoConfirm. PassoConfirm reads wasPressedThisFrame, so it depends on being
 * called every frame. It drops the cached button whenever Vigia.UltimoUsuario is gone or inactive.
 * While no button with a live panel is cached, it searches all active UIDocuments at most once
 * every two seconds. AcharConfirmar walks the visual tree depth-first and matches a clickable
 * element by the first text found inside it.
 */
#nullable disable
using FM.UI.CentralizedInstantiation;
using FM.UI.CharacterClothingCustomization;
using FM.UI.Match;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace ManagerSuite
{
    internal static class PainelMyHead
    {
        private static VisualElement confirmarFoto;
        /// <summary>
        /// Unscaled time keeps the throttle advancing even when timeScale is 0.
        /// </summary>
        private static float procurarConfirmEm;

        // confirmar da tela nova (barra escura, X, "Do you want to keep the changes you made to this skin?" e Confirm): o clique no Confirm tira a foto
        internal static void PassoConfirm()
        {
            var mouse = Mouse.current;
            if (mouse == null) return;
            var ap = Vigia.UltimoUsuario;
            bool vivo = ap != null && ap.gameObject != null && ap.gameObject.activeInHierarchy;
            if (!vivo) { confirmarFoto = null; return; }
            if (confirmarFoto == null || confirmarFoto.panel == null)
            {
                // achar quando a tela abre; no estado parado o botao nunca muda, nao precisa reprocurar
                if (Time.unscaledTime >= procurarConfirmEm)
                {
                    procurarConfirmEm = Time.unscaledTime + 2f;
                    // Clearing first means a stale element whose panel was detached is never kept.
                    confirmarFoto = null;
                    foreach (var o in Object.FindObjectsByType(
                                 Il2CppInterop.Runtime.Il2CppType.Of<UIDocument>(), FindObjectsSortMode.None))
                    {
                        var doc = o.TryCast<UIDocument>();
                        var raiz = doc != null && doc.isActiveAndEnabled ? doc.rootVisualElement?.panel?.visualTree : null;
                        if (raiz == null) continue;
                        // The counter is shared across the recursion and reset for each document,
                        // capping one search at 30000 visited elements.
                        int cont = 0;
                        confirmarFoto = AcharConfirmar(raiz, 0, ref cont);
                        if (confirmarFoto != null) break;
                    }
                }
            }
            if (confirmarFoto?.panel == null || !mouse.leftButton.wasPressedThisFrame) return;
            var posicao = mouse.position.ReadValue();
            var ponto = RuntimePanelUtils.ScreenToPanel(
                confirmarFoto.panel, new Vector2(posicao.x, Screen.height - posicao.y));
            if (!confirmarFoto.worldBound.Contains(ponto)) return;
            Vigia.Instancia?.FotoNoConfirm();
        }

        static readonly string[] textosConfirmar = { "Confirm", "Confirmar", "Onayla", "Bestätigen", "Confirmer", "Conferma", "Zatwierdź", "Potwierdź" };

        static VisualElement AcharConfirmar(VisualElement e, int nivel, ref int vistos)
        {
            // The depth and visit limits bound the cost of one search.
            if (e == null || nivel > 60 || ++vistos > 30000) return null;
            // A hidden element ends the walk for its whole subtree.
            if (e.resolvedStyle.display == DisplayStyle.None) return null;
            if (e.TryCast<Button>() != null || e.ClassListContains("sibutton") || e.ClassListContains("HasSIClickable"))
            {
                // Elements with no width are not matched, though their children are still
                // searched.
                if (e.worldBound.width > 1f)
                {
                    var t = PrimeiroTexto(e, 0);
                    // The match is exact and case-sensitive after trimming, compared against the
                    // first non-blank text found within 8 levels.
                    if (t != null && System.Array.IndexOf(textosConfirmar, t.text.Trim()) >= 0) return e;
                }
            }
            int n = e.hierarchy.childCount;
            for (int i = 0; i < n; i++)
            {
                var r = AcharConfirmar(e.hierarchy[i], nivel + 1, ref vistos);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// Depth-first search that returns the first TextElement with non-blank text, looking at
        /// most 8 levels down.
        /// </summary>
        static TextElement PrimeiroTexto(VisualElement e, int nivel)
        {
            if (e == null || nivel > 8) return null;
            var t = e.TryCast<TextElement>();
            if (t != null && !string.IsNullOrWhiteSpace(t.text)) return t;
            int n = e.hierarchy.childCount;
            for (int i = 0; i < n; i++)
            {
                var r = PrimeiroTexto(e.hierarchy[i], nivel + 1);
                if (r != null) return r;
            }
            return null;
        }
    }
}
