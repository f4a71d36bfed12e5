using System.IO;
using System.Linq;
using GameStubs;
using Xunit;

namespace ManagerSuite.Tests;

public class VigiaTests
{
    // Each key logs the new state its code keeps; pressing the cyclic ones round again restores it.
    [Fact]
    public void CadaTeclaRegistraSuaTroca()
    {
        _ = Jogo.Pasta;
        // Counts the matching log lines before the presses and expects more afterwards, so a line
        // already written by an earlier press does not count.
        void Tecla(string tecla, string linha, int vezes = 1)
        {
            int antes = Jogo.Linhas(linha).Length;
            for (int i = 0; i < vezes; i++) Mundo.Tecla(tecla);
            Assert.True(Jogo.Linhas(linha).Length > antes, $"{tecla}: sem '{linha}'");
        }
        Tecla("F4", "cabelo do FC: diagnostico");
        Tecla("F5", "cabelo do FC: jeito 1 ", 4);
        Tecla("F6", "tom do shader do EA 60%");
        // Two more presses of F6 bring it round again to the same log line.
        Tecla("F6", "tom do shader do EA", 2);
        Tecla("shift+F6", "textura cozida no 2o UV");
        Tecla("shift+F6", "dois UVs");
        Tecla("F7", "materiais do FM (hospedeiro) (F7 troca)");
        Tecla("F6", "brilho dos fios");
        Tecla("F7", "jeito antigo (F7 troca)");
        Tecla("F7", "shader do EA");
        Tecla("shift+F7", "roupa e pele do FC: shader do FM");
        Tecla("shift+F7", "roupa e pele do FC: shaders do EA");
        Tecla("F8", "tabela de cores do FM (LUT)");
        Tecla("F8", "tinta antiga");
        Tecla("ctrl+F7", "fisica do cabelo do FC: desligada");
        Tecla("ctrl+F7", "fisica do cabelo do FC: LIGADA");
        Tecla("ctrl+F6", "fisica: empurrao");
        // The cyclic keys were pressed round, so the hair mode signature is at its start again;
        // the Replace lets '-' or 's' stand in that place.
        Assert.Equal("0s0d", Cabelo.AssinaturaModo().Replace("-", "s"));
    }

    [Fact]
    public void ConfirmNoEditorTiraAFoto()
    {
        _ = Jogo.Pasta;
        Mundo.AbrirEditor();
        // PainelMyHead looks for the Confirm button at most every 2 s
        UnityEngine.Quadros.Segundos(2.5f);
        var foto = Saves.Arquivo("retrato.png");
        // Deleted first, so the wait only passes on a photo written after the click; the requested
        // retrato.png must come back with the file name portrait.png.
        File.Delete(foto);
        Mundo.Clicar("Confirm");
        // the photo waits for the look to be built, and textures decode on worker threads
        VestirTests.Ate(() => File.Exists(foto));
        Assert.EndsWith("portrait.png", foto);
        Assert.NotEmpty(Jogo.Linhas("retrato: tirando a foto do perfil (Confirm no editor)"));
    }

    [Fact]
    public void DiagnosticoExportaAsMalhasEDespejaAInterface()
    {
        var marca = Path.Combine(Jogo.Pasta, "diagnostics.txt");
        File.WriteAllText(marca, "");
        try
        {
            // Three seconds of frames, with the marker in place, give time for the meshes to be
            // exported as .obj files.
            UnityEngine.Quadros.Segundos(3);
            var malhas = Path.Combine(Jogo.Pasta, "dump", "meshes");
            Assert.True(Directory.Exists(malhas) && Directory.GetFiles(malhas, "*.obj").Length > 0);
            // F9 dumps the interface to ui_*.txt files and F10 writes variants.txt, both under
            // dump.
            Mundo.Tecla("F9");
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(Jogo.Pasta, "dump"), "ui_*.txt"));
            Mundo.Tecla("F10");
            Assert.True(File.Exists(Path.Combine(Jogo.Pasta, "dump", "variants.txt")));
        }
        finally { File.Delete(marca); UnityEngine.Quadros.Segundos(3); }
    }

    // The per-frame steps run: the live skeleton stream writes while its flag file is fresh.
    [Fact]
    public void OsPassosDeCadaQuadroRodam()
    {
        var vivo = Path.Combine(Jogo.Pasta, "dump", "live");
        Directory.CreateDirectory(vivo);
        File.WriteAllText(Path.Combine(vivo, "enabled"), "");
        // Two seconds of frames with a fresh flag produce skeleton.txt and set the last user the
        // watcher saw.
        UnityEngine.Quadros.Segundos(2);
        Assert.True(File.Exists(Path.Combine(vivo, "skeleton.txt")));
        Assert.NotNull(Vigia.UltimoUsuario);
        File.Delete(Path.Combine(vivo, "enabled"));
    }
}
