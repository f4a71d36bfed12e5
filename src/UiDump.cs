/*
 * Walks the visual tree of every active UIDocument depth-first and writes one indented line per
 * element to a UTF-8 text file. It then logs a summary, or logs any exception it catches. Despejar
 * shares a running line count with the recursive Percorrer by reference, so both stop once the
 * count passes 12000. Descrever builds the type, name, classes and text for each line.
 */
using System.Text;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.UIElements;

namespace ManagerSuite;

// Diagnostico: despeja a arvore da interface em txt para descobrir os nomes (classes/nomes de
// elementos) da interface do jogo, inclusive os submenus ocultos. Cada arquivo vai em
// <pasta do plugin>/dump/ui_HHmmss.txt
internal static class UiDump
{
    internal static void Despejar()
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine($"FM Manager Suite {Plugin.Versao}: arvore visivel do UI Toolkit em {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            int docs = 0, linhas = 0;
            var alvo = Object.FindObjectsOfType<UIDocument>();
            for (int i = 0; i < alvo.Length; i++)
            {
                var ui = alvo[i];
                // Inactive documents and documents with no root are skipped and not counted in
                // docs.
                if (ui == null || !ui.gameObject.activeInHierarchy) continue;
                var root = ui.rootVisualElement;
                if (root == null) continue;
                docs++;
                sb.AppendLine($"=== UIDocument '{ui.gameObject.name}' (painel {(root.panel != null ? "ok" : "-")}) {root.worldBound}");
                Percorrer(root, sb, 0, ref linhas);
                // The check runs after each whole document, while Percorrer also stops mid-tree at
                // the same limit.
                if (linhas > 12000) { sb.AppendLine("... (cortado em 12000 linhas)"); break; }
            }
            string arq = Caminhos.C(Plugin.Pasta, "dump", $"ui_{System.DateTime.Now:HHmmss}.txt");
            // UTF8Encoding(false) writes the file without a byte-order mark.
            System.IO.File.WriteAllText(arq, sb.ToString(), new UTF8Encoding(false));
            Plugin.Registro.LogInfo($"interface despejada: {docs} documento(s), {linhas} linha(s) -> {arq}");
        }
        catch (System.Exception ex) { Plugin.Registro.LogError($"despejo da interface: {ex}"); }
    }

    private static void Percorrer(VisualElement el, StringBuilder sb, int nivel, ref int linhas)
    {
        // The depth cap of 60 limits recursion, and an element cut here loses its whole branch.
        if (el == null || nivel > 60 || linhas > 12000) return;
        var rs = el.resolvedStyle;
        bool escondido = rs.display == DisplayStyle.None || rs.visibility == Visibility.Hidden || rs.opacity <= 0.01f;
        // Dentro de um submenu ("SubList")? Despeja MESMO oculto ([OCULTO]), com o ramo
        // inteiro abaixo.
        if (escondido && !DentroDeSubmenu(el)) return;
        // Indentation is two spaces per level, so an element at level 3 gets 6 spaces.
        sb.Append(new string(' ', nivel * 2)).Append(Descrever(el)).Append("  ").Append(el.worldBound.ToString());
        if (escondido) sb.Append($"  [OCULTO display={rs.display} visibility={rs.visibility} opacity={rs.opacity:0.##}]");
        sb.AppendLine();
        linhas++;
        var filhos = el.hierarchy;
        // Walking hierarchy rather than the logical children also reaches internal child elements.
        for (int i = 0; i < filhos.childCount; i++) Percorrer(filhos[i], sb, nivel + 1, ref linhas);
    }

    private static bool DentroDeSubmenu(VisualElement el)
    {
        // The element itself and every ancestor up to the root are checked, not only the direct
        // parent.
        for (var p = el; p != null; p = p.hierarchy.parent)
            if (p.name == "SubList") return true;
        return false;
    }

    private static string Descrever(VisualElement el)
    {
        var classes = new System.Collections.Generic.List<string>();
        // If reading the classes fails, the list stays empty and the line is still written.
        try { var lista = new Il2CppSystem.Collections.Generic.List<string>(el.GetClasses()); for (int i = 0; i < lista.Count; i++) classes.Add("." + lista[i]); } catch { }
        string tipo;
        try { tipo = el.GetIl2CppType().Name; } catch { tipo = el.GetType().Name; }
        string s = $"{tipo} #{el.name} {string.Join(" ", classes)}";
        var te = el.TryCast<TextElement>();
        if (te != null && !string.IsNullOrEmpty(te.text)) s += " \"" + te.text + "\"";
        // Trim drops the trailing space left when there are no classes.
        return s.Trim();
    }
}
