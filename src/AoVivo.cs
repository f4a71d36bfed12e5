/*
 * Streams the live skeleton of the character under an appearance controller to files while an
 * outside flag file stays fresh. Passo polls the flag once a second, then at most ten times a
 * second writes the pose. Every two seconds, or when the reference renderer is lost, Esqueleto
 * picks the renderer with the most bones and rewrites the scene and skeleton files. Esqueleto
 * stores that renderer and its bone array in refer and ossos, and Pose reads them. Every write
 * goes through a temporary file and a move.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Logging;
using FM.Graphics.CharacterBuilder.AppearanceController;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

// Os ossos do personagem em movimento, gravados para um programa de fora conferir a pose.
// Só grava enquanto existir em dump/live o arquivo enabled, escrito há menos de dez segundos
// (conferido uma vez por segundo); aí grava a 10 Hz.
//
// Escreve em dump/live/:
// • scene.txt — um SkinnedMeshRenderer por linha: nome do arquivo|1 se o jogo o desenha
//     (não forçado para fora, habilitado e ativo na hierarquia), senão 0; reescrito só quando muda.
// • skeleton.txt — "renderer=" e o nome do renderer com mais ossos (fora as malhas FMManagerSuite);
//     depois por osso: nome|1 se a bindpose completada é válida|as 16 posições da matriz.
// • pose.bin (little-endian): "FMPV"(4), quadro int32, tempo float32 (Time.unscaledTime),
//     contaOssos int32, localToWorldMatrix do renderer (16 float32); depois por osso na ordem de bones:
//     localToWorldMatrix ou identidade se o osso for nulo.
namespace ManagerSuite;

internal static class AoVivo
{
    private static string Pasta => Path.Combine(Plugin.Pasta, "dump", "live");

    /// <summary>
    /// Deadlines measured in Time.unscaledTime seconds.
    /// </summary>
    private static float proximaChecagem, proximoQuadro, proximoEsqueleto;
    private static bool ligado;
    /// <summary>
    /// Last text written whole, so unchanged files are not rewritten.
    /// </summary>
    private static string ultimoEsqueleto = "", ultimaCena = "";
    private static int quadro;
    private static SkinnedMeshRenderer refer;
    private static Transform[] ossos;
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    internal static void Passo(AppearanceController ac)
    {
        var agora = Time.unscaledTime;
        if (agora >= proximaChecagem)
        {
            proximaChecagem = agora + 1f;
            var aviso = Path.Combine(Pasta, "enabled");
            // A flag file last written 12 seconds ago turns output off until it is rewritten;
            // changes are noticed up to one second late.
            ligado = File.Exists(aviso) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(aviso)).TotalSeconds < 10;
        }

        if (!ligado || ac == null || agora < proximoQuadro) return;
        proximoQuadro = agora + 0.1f; // 10 Hz
        try
        {
            // Refreshes the skeleton every two seconds, or sooner when refer was reset or
            // destroyed.
            if (agora >= proximoEsqueleto || refer == null)
            {
                proximoEsqueleto = agora + 2f;
                Esqueleto(ac);
            }

            if (refer != null) Pose();
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning($"ao vivo: {e.Message}");
            refer = null; // tentativa na próxima vez (objetos recriados na troca de cena)
            // Waits two seconds before retrying after a failure.
            proximoQuadro = agora + 2f;
        }
    }

    private static void Esqueleto(AppearanceController ac)
    {
        // Includes inactive renderers, whose scene flag then reads 0.
        var renderers = ac.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        SkinnedMeshRenderer melhor = null;
        var cena = new StringBuilder();
        foreach (var r in renderers)
        {
            if (r == null || r.sharedMesh == null) continue;
            var arq = Exportar.NomeArquivo(r, r.sharedMesh);
            // Scene lines also cover the suite's own meshes, which are skipped only as skeleton
            // candidates.
            if (arq != null) cena.Append(arq).Append('|').Append(r.forceRenderingOff || !r.enabled || !r.gameObject.activeInHierarchy ? 0 : 1).Append('\n');
            if (r.sharedMesh.name.StartsWith("FMManagerSuite")) continue;
            var ossosR = r.bones;
            if (ossosR == null) continue;
            // On a tie the first renderer found is kept.
            if (melhor == null || ossosR.Length > melhor.bones.Length) melhor = r;
        }

        // With no candidate nothing is written and refer keeps its previous value.
        if (melhor == null) return;
        var textoCena = cena.ToString();
        if (textoCena != ultimaCena)
        {
            if (Escrever("scene.txt", Encoding.UTF8.GetBytes(textoCena)))
                ultimaCena = textoCena;
        }

        refer = melhor;
        ossos = melhor.bones;
        var raiz = melhor.transform;
        // The completion log is discarded.
        var bindCompleto = Tronco.Completar(raiz, ossos, melhor.sharedMesh.bindposes, new StringBuilder());

        var txt = new StringBuilder();
        txt.Append("renderer=").Append(melhor.gameObject.name).Append('\n');
        for (var i = 0; i < ossos.Length; i++)
        {
            txt.Append(ossos[i] == null ? "-" : ossos[i].name).Append('|')
               .Append(Tronco.Valida(bindCompleto[i]) ? 1 : 0).Append('|');
            var m = bindCompleto[i];
            for (var linha = 0; linha < 4; linha++)
                for (int col = 0; col < 4; col++)
                    txt.Append(m[linha, col].ToString("R", C)).Append(linha == 3 && col == 3 ? "" : " ");
            txt.Append('\n');
        }

        var esqueleto = txt.ToString();
        if (esqueleto != ultimoEsqueleto)
        {
            if (Escrever("skeleton.txt", Encoding.UTF8.GetBytes(esqueleto)))
                ultimoEsqueleto = esqueleto;
        }
    }

    private static void Pose()
    {
        // A pose file is 16 header bytes plus 64 per matrix, e.g. 50 bones give 16 + 64 × 51 =
        // 3280 bytes.
        using var mem = new MemoryStream(20 + 64 * (ossos.Length + 1));
        using var bw = new BinaryWriter(mem);
        bw.Write(Encoding.ASCII.GetBytes("FMPV"));
        // Pre-increment, so the first frame written is 1.
        bw.Write(++quadro);
        bw.Write(Time.unscaledTime);
        bw.Write(ossos.Length);
        Matriz(bw, refer.transform.localToWorldMatrix);
        foreach (var o in ossos) Matriz(bw, o == null ? Matrix4x4.identity : o.localToWorldMatrix);
        bw.Flush();
        Escrever("pose.bin", mem.ToArray());
    }

    private static void Matriz(BinaryWriter bw, Matrix4x4 m)
    {
        // Row-major: all of row 0, then row 1, and so on.
        for (var linha = 0; linha < 4; linha++)
            for (var col = 0; col < 4; col++)
                bw.Write(m[linha, col]);
    }

    private static bool Escrever(string nome, byte[] dados)
    {
        Directory.CreateDirectory(Pasta);
        var caminho = Path.Combine(Pasta, nome);
        var tmp = caminho + ".tmp";
        File.WriteAllBytes(tmp, dados);
        try
        {
            // Overwrites the target; if the move fails the temporary file stays and is replaced on
            // the next write, and false tells the caller the text was not written.
            File.Move(tmp, caminho, true); // o leitor vê sempre o arquivo íntegro
            return true;
        }
        catch (IOException)
        {
            // arquivo ocupado pelo leitor: o próximo quadro resolve
            return false;
        }
    }
}
