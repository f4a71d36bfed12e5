/*
 * Keeps a separate folder of user choices for each career save and switches between them as the
 * coach and club become known. Treinador and Clube record the current pair, and Resolver looks the
 * pair up in index.txt through Achar, creating a folder and an index line when needed and moving
 * old loose files into it. When the folder changes, last.txt is updated, the registered callbacks
 * run, and Vigia.Chutar is called. Before any save is known, and again on leaving one, the no_save
 * folder is emptied and refilled with a copy of a real save, so the menu shows the previous
 * session's choices.
 */
using System.Collections.Generic;
using System.IO;
using System;

namespace ManagerSuite
{
    /// <summary>
    /// A separacao pelo save do jogo: on/off e qualquer outra escolha que mora em
    /// arquivo nao vaza entre saves.
    /// Cada save e uma PASTA sob roupas/saves/, achada pelo par treinador;clube no
    /// indice (index.txt). Trocar de treinador ou clube = trocar de pasta na hora,
    /// e os modulos registrados em AoTrocar sao avisados.
    /// </summary>
    internal static class Saves
    {
        /// <summary>
        /// Only the folder name relative to Raiz; Dir gives the full path.
        /// </summary>
        internal static string Pasta { get { return pasta; } }

        // Cada pasta guarda o que o save tem de proprio.
        internal static string Dir { get { return Path.Combine(Raiz, pasta); } }
        private static string Raiz
        {
            get { return Caminhos.C(Plugin.Pasta, "roupas", "saves"); }
        }
        // Pasta SEM SAVE (antes de logar).
        internal const string SemSave = "no_save";
        /// <summary>
        /// Starts as SemSave and only Resolver changes it.
        /// </summary>
        private static string pasta = SemSave;
        /// <summary>
        /// Callbacks added through AoTrocar, run in registration order after each folder change.
        /// </summary>
        private static readonly List<Action> avisar = new List<Action>();
        /// <summary>
        /// Both stay null until their setter runs, and Resolver only looks up the index when both
        /// are set.
        /// </summary>
        private static string id, clube;

        /// <summary>
        /// Each line is "folder;coach;club" and is rewritten in full by Achar.
        /// </summary>
        private static string Indice { get { return Path.Combine(Raiz, "index.txt"); } }
        /// <summary>
        /// Holds the folder name of the last real save entered, read by CopiarParaMenu.
        /// </summary>
        private static string Ultimo { get { return Path.Combine(Raiz, "last.txt"); } }

        // True depois que a pasta "no_save" recebeu a copia da ultima sessao.
        private static bool menuPronto;

        /// <summary>Caminho completo de um arquivo da pasta do save (cria a pasta).
        /// Antes de logar, a pasta no_save recebe primeiro uma copia do ultimo save:
        /// o menu mostra as escolhas que valiam na sessao passada.</summary>
        internal static string Arquivo(string nome)
        {
            // menuPronto is never set back to false, so this lazy copy runs at most once per
            // process, and only if no save folder was picked first.
            if (!menuPronto && pasta == SemSave)
            {
                menuPronto = true;
                CopiarParaMenu(null);
            }
            // Directory creation errors are swallowed, so callers get a path even if the folder
            // could not be made.
            string d = Path.Combine(Raiz, pasta);
            try { Directory.CreateDirectory(d); } catch { }
            return Caminhos.C(d, nome);
        }

        internal static void AoTrocar(Action a) { avisar.Add(a); }

        /// <summary>
        /// An unchanged value does nothing, so repeated calls with the same coach do not re-read
        /// the index.
        /// </summary>
        internal static void Treinador(string v) { if (id != v) { id = v; Resolver(); } }
        internal static void Clube(string v) { if (clube != v) { clube = v; Resolver(); } }

        private static void Resolver()
        {
            string p = SemSave;
            if (id != null && clube != null)
            {
                // A failed lookup leaves p as SemSave, so the choices fall back to the menu folder
                // instead of throwing.
                try { p = Achar(); }
                catch (Exception e) { Plugin.Registro.LogWarning("saves: " + e.Message); }
            }
            // A club change that Achar maps to the same folder ends here, and no callbacks run.
            if (p == pasta) return;
            string antes = pasta;

            pasta = p;
            // A ultima sessao real (com save na pasta): e de onde o menu copia as
            // escolhas na proxima abertura.
            if (p != SemSave)
            {
                try { File.WriteAllText(Ultimo, p); } catch { }
            }
            else
            {
                // Saiu do save: no_save vira copia do save que acabou de sair.
                menuPronto = true;
                // Passes the folder just left, so the menu copies that save rather than the one in
                // last.txt.
                CopiarParaMenu(antes);
            }
            Plugin.Registro.LogInfo("saves: escolhas do save em " + Path.Combine(Raiz, pasta) + " (treinador " + (id ?? "-") + ", clube " + (clube ?? "-") + ")");
            // A callback that throws is logged and the rest still run.
            foreach (Action a in avisar)
                try { a(); } catch (Exception e) { Plugin.Registro.LogWarning("saves: " + e.Message); }
            Vigia.Chutar();
        }

        // A pasta no_save vira copia de um save. Sem origem: o ultimo save usado
        // (last.txt); se faltar, o save modificado por ultimo que nao seja o no_save.
        private static void CopiarParaMenu(string de)
        {
            try
            {
                // Copying no_save onto itself would wipe it, so SemSave is treated like no source.
                if (de == null || de == SemSave)
                {
                    de = File.Exists(Ultimo) ? File.ReadAllText(Ultimo).Trim() : null;
                    // Example: with last.txt missing and folders a (written 10:00), b (11:00) and
                    // no_save, the loop picks b.
                    if (string.IsNullOrEmpty(de) || !Directory.Exists(Path.Combine(Raiz, de)))
                    {
                        de = null;
                        var ultimo = DateTime.MinValue;
                        if (Directory.Exists(Raiz))
                            foreach (var caminho in Directory.GetDirectories(Raiz))
                            {
                                string n = Path.GetFileName(caminho);
                                if (n == SemSave) continue;
                                var data = Directory.GetLastWriteTimeUtc(caminho);
                                if (data > ultimo) { ultimo = data; de = n; }
                            }
                    }
                }
                if (de == null) return;
                string origem = Path.Combine(Raiz, de);
                string destino = Path.Combine(Raiz, SemSave);
                // A missing source returns before no_save is cleared, so the old menu copy stays.
                if (!Directory.Exists(origem)) return;
                Directory.CreateDirectory(destino);
                // Limpa tudo do no_save, depois copia o do save.
                foreach (var arq in Directory.GetFiles(destino)) File.Delete(arq);
                foreach (var sub in Directory.GetDirectories(destino)) Directory.Delete(sub, true);
                int copiados = Copiar(origem, destino);
                Plugin.Registro.LogInfo("saves: menu com as escolhas do save " + de + " (" + copiados + " arquivo(s) copiados para " + SemSave + ")");
            }
            catch (Exception e) { Plugin.Registro.LogWarning("saves: copia para o menu: " + e.Message); }
        }

        /// <summary>
        /// Copies recursively and overwrites existing files. The count covers files only, so two
        /// files plus a subfolder with one file gives 3.
        /// </summary>
        private static int Copiar(string de, string para)
        {
            Directory.CreateDirectory(para);
            int n = 0;
            foreach (var arq in Directory.GetFiles(de))
                { File.Copy(arq, Path.Combine(para, Path.GetFileName(arq)), true); n++; }
            foreach (var sub in Directory.GetDirectories(de))
                n += Copiar(sub, Path.Combine(para, Path.GetFileName(sub)));
            return n;
        }

        // Troca por '_' o que nao for letra, digito ou '-', para o nome virar pasta.
        private static string Limpo(string s)
        {
            // char.IsLetterOrDigit accepts Unicode letters, so "F.C. Porto" becomes "F_C__Porto"
            // and accented letters are kept.
            char[] a = s.ToCharArray();
            for (int i = 0; i < a.Length; i++)
                if (!(char.IsLetterOrDigit(a[i]) || a[i] == '-')) a[i] = '_';
            return new string(a);
        }

        // Devolve a pasta do par, criando se faltar. index.txt: "pasta;id;clube".
        // Casa id e clube; se o id so aparece uma vez, e esse o save. Nao achando,
        // cria.
        private static string Achar()
        {
            Directory.CreateDirectory(Raiz);
            var linhas = new List<string[]>();
            if (File.Exists(Indice))
                foreach (var l in File.ReadAllLines(Indice))
                {
                    var c = l.Split(';');
                    // Short lines and lines with an empty folder are dropped here and are
                    // therefore missing from the rewritten index.
                    if (c.Length >= 3 && c[0].Length > 0) linhas.Add(c);
                }
            var do_id = linhas.FindAll(p => p[1] == id);
            // Example: the index has "Ana_Porto;Ana;Porto" and the pair is now Ana;Benfica. No
            // exact match exists, but Ana appears once, so Ana_Porto is used. With two or more Ana
            // lines and none for Benfica, a new folder is created.
            string[] achada = do_id.Find(p => p[2] == clube)
                ?? (do_id.Count == 1 ? do_id[0] : null);
            if (achada == null)
            {
                // The index keeps the raw coach and club, and only the folder name is cleaned.
                achada = new[] { Limpo(id) + "_" + Limpo(clube), id, clube };
                linhas.Add(achada);
                Plugin.Registro.LogInfo("saves: save novo (treinador " + id + ", clube " + clube + "): comeca sem logos, rosto e ajustes do MyHead");
            }
            achada[2] = clube; // o treinador pode ter mudado de clube no mesmo save
            var texto = new List<string>();
            foreach (var c in linhas) texto.Add(string.Join(";", c));
            // The index is rewritten on every lookup, even when nothing but the club changed.
            File.WriteAllLines(Indice, texto);
            // Runs on every lookup, so loose files that appear later are still moved in.
            Migrar(achada[0]);
            return achada[0];
        }

        // O que o menu deixava solto antes de existir a separacao vai para a pasta
        // do save. Se o save ja tem o arquivo, o solto vira .old.
        private static void Migrar(string destino)
        {
            string d = Path.Combine(Raiz, destino);
            Directory.CreateDirectory(d);
            // Both cache and dump hold aparencia_usuario.txt for the same target. The first one
            // found moves in, and if the second also exists it finds the target present and
            // becomes .old.
            foreach (var f in new[] {
                new[] { Caminhos.C(Plugin.Pasta, "roupas", "logos.txt"), "logos.txt" },
                new[] { Caminhos.C(Plugin.Pasta, "roupas", "rostos", "escolha.txt"), "escolha.txt" },
                new[] { Caminhos.C(Plugin.Pasta, "roupas", "rostos", "cranium", "escolha_regioes.txt"), "escolha_regioes.txt" },
                new[] { Caminhos.C(Plugin.Pasta, "roupas", "myhead_fit.txt"), "myhead_fit.txt" },
                new[] { Caminhos.C(Plugin.Pasta, "roupas", "retrato.png"), "retrato.png" },
                new[] { Caminhos.C(Plugin.Pasta, "roupas", "retrato_id.txt"), "retrato_id.txt" },
                new[] { Caminhos.C(Plugin.Pasta, "roupas", "closeup_id.txt"), "closeup_id.txt" },
                new[] { Caminhos.C(Plugin.Pasta, "roupas", "portrait_signature.txt"), "portrait_signature.txt" },
                new[] { Caminhos.C(Plugin.Pasta, "cache", "aparencia_usuario.txt"), "aparencia_usuario.txt" },
                new[] { Caminhos.C(Plugin.Pasta, "dump", "aparencia_usuario.txt"), "aparencia_usuario.txt" } })
            {
                string fromPath = f[0], nome = f[1];
                try
                {
                    if (!File.Exists(fromPath)) continue;
                    string to = Caminhos.C(d, nome);
                    // The move with overwrite replaces any earlier .old, so only the latest
                    // leftover is kept.
                    if (File.Exists(to)) { File.Move(fromPath, fromPath + ".old", true); Plugin.Registro.LogInfo("saves: " + fromPath + " sobrando (o save " + destino + " ja tem): virou .old"); continue; }
                    File.Move(fromPath, to);
                    Plugin.Registro.LogInfo("saves: " + fromPath + " passou para o save " + destino);
                }
                catch (Exception e) { Plugin.Registro.LogWarning("saves: " + fromPath + ": " + e.Message); }
            }
        }
    }
}
