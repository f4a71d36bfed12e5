/*
 * Opens a native image picker off the game's main thread and hands the chosen path to a callback.
 * Escolher starts a background thread, STA on Windows, which calls either EscolherMac (an
 * osascript process whose standard output carries the path) or EscolherWindows (GetOpenFileNameW
 * over the marshalled OpenFileName struct and an unmanaged UTF-16 buffer). A successful pick is
 * remembered in ultimaPasta, where later Windows dialogs open. The callback then fires on that
 * same worker thread with the path or null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Core.Logging.Interpolation;

namespace ManagerSuite;

// Seletor de arquivos nativo pra mods de imagem. No Mac usa o seletor do sistema via
// osascript. Nos outros sistemas usa GetOpenFileNameW, o dialogo padrao do Windows.
//
// Os dialogos rodam em uma thread propria, STA no Windows. O resultado volta em
// Action<string>, e a continuacao roda na thread do dialogo: o chamador tem que despachar
// pra thread principal do jogo antes de tocar no Unity.
internal static class Seletor
{
    // Pasta da ultima escolha, em todos os mods. A proxima abre nela.
    private static string ultimaPasta;

    /// <summary>
    /// Win32 dialog flags combined into Flags: only existing files and folders are accepted, the
    /// process working directory is left unchanged, and the Explorer-style dialog is used.
    /// </summary>
    private const int OFN_FILEMUSTEXIST = 0x00001000;
    private const int OFN_PATHMUSTEXIST = 0x00000800;
    private const int OFN_NOCHANGEDIR = 0x00000008;
    private const int OFN_EXPLORER = 0x00080000;
    /// <summary>
    /// Capacity of the path buffer in UTF-16 characters; the unmanaged allocation is twice this in
    /// bytes.
    /// </summary>
    private const int TamanhoBuffer = 4096;

    // Escolha de arquivo. nomeFiltro e o rotulo do grupo, as extensoes sao fixas.
    // aoEscolher recebe o caminho, ou null se cancelou ou se abrir falhou.
    public static void Escolher(string titulo, string nomeFiltro, Action<string> aoEscolher)
    {
        // Exceptions from the dialog are caught inside the thread, so aoEscolher is still called
        // once, with null, after a failure.
        var thread = new Thread(() =>
        {
            string caminho = null;
            try
            {
                caminho = RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                    ? EscolherMac(titulo)
                    : EscolherWindows(titulo, nomeFiltro);
            }
            catch (Exception e)
            {
                Plugin.Registro.LogWarning($"janela de arquivo: {e.Message}");
            }
            // Only a successful pick updates ultimaPasta; cancelling keeps the previous folder for
            // the next dialog.
            if (caminho != null)
            {
                ultimaPasta = Path.GetDirectoryName(caminho);
            }
            aoEscolher(caminho);
        })
        { IsBackground = true, Name = "FMManagerSuite.Seletor" };
        // Apartment state must be set before Start; the Windows common dialog runs on an STA
        // thread, while the macOS branch does not need it.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            thread.SetApartmentState(ApartmentState.STA);
        }
        thread.Start();
    }

    /// <summary>
    /// Mirrors the Win32 OPENFILENAMEW layout field for field; order and types must stay as they
    /// are, because lStructSize comes from this marshalled size and strings marshal as UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileName
    {
        public int lStructSize;
        public nint hwndOwner;
        public nint hInstance;
        public string lpstrFilter;
        public string lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        /// <summary>
        /// A raw pointer rather than a string, because the dialog writes the chosen path back into
        /// this memory.
        /// </summary>
        public nint lpstrFile;
        public int nMaxFile;
        public string lpstrFileTitle;
        public int nMaxFileTitle;
        public string lpstrInitialDir;
        public string lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public string lpstrDefExt;
        public nint lCustData;
        public nint lpfnHook;
        public string lpTemplateName;
        public nint pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetOpenFileNameW(ref OpenFileName ofn);

    // Dialogo comum do Windows.
    private static string EscolherWindows(string titulo, string nomeFiltro)
    {
        // Two bytes per UTF-16 character; the finally block frees it on every path, including
        // cancel and exceptions.
        var buffer = Marshal.AllocHGlobal(TamanhoBuffer * 2);
        try
        {
            // Buffer zerado: a caixa de nome de arquivo abre vazia.
            Marshal.Copy(new byte[TamanhoBuffer * 2], 0, buffer, TamanhoBuffer * 2);

            var ofn = new OpenFileName
            {
                lStructSize = Marshal.SizeOf<OpenFileName>(),
                hwndOwner = Process.GetCurrentProcess().MainWindowHandle,
                lpstrFilter = $"{nomeFiltro} (*.png;*.jpg;*.jpeg)\0*.png;*.jpg;*.jpeg\0\0",
                nFilterIndex = 1,
                lpstrFile = buffer,
                nMaxFile = TamanhoBuffer,
                lpstrInitialDir = ultimaPasta ?? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                lpstrTitle = titulo,
                Flags = OFN_FILEMUSTEXIST | OFN_PATHMUSTEXIST | OFN_NOCHANGEDIR | OFN_EXPLORER
            };

            if (!GetOpenFileNameW(ref ofn))
            {
                return null; // cancelado
            }

            // Reads up to the first NUL, which is the single selected path because multi-select is
            // not requested.
            var caminho = Marshal.PtrToStringUni(buffer);
            return string.IsNullOrWhiteSpace(caminho) ? null : caminho;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    // osascript com aspa escapada no titulo, o caminho volta pela saida padrao.
    private static string EscolherMac(string titulo)
    {
        // Backslashes are doubled before quotes are escaped, so a title ending in a backslash
        // cannot swallow the closing quote of the AppleScript string.
        var titleSafe = titulo.Replace("\\", "\\\\").Replace("\"", "\\\"");
        // POSIX path of turns the chosen file into a slash-separated path; the type list limits
        // picks to PNG and JPEG, and a cancel makes osascript exit with a nonzero code.
        var script = $"POSIX path of (choose file of type {{\"public.png\", \"public.jpeg\"}} with prompt \"{titleSafe}\")";

        // Lista de argumentos em vez de string so: o script chega inteiro ao osascript.
        var esquemaMac = new ProcessStartInfo("/usr/bin/osascript")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        esquemaMac.ArgumentList.Add("-e");
        esquemaMac.ArgumentList.Add(script);

        using var proc = Process.Start(esquemaMac);
        // Output is read to the end before WaitForExit so the child cannot stall on a full pipe;
        // Trim drops the trailing newline.
        var caminho = proc.StandardOutput.ReadToEnd().Trim();
        proc.WaitForExit();
        // A nonzero exit, as on cancel, or empty output both become null, the same contract as the
        // Windows branch.
        return proc.ExitCode == 0 && caminho.Length > 0 ? caminho : null;
    }
}
