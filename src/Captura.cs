/*
 * Renders the avatar's head, already on screen, through a temporary camera and three directional
 * lights into an offscreen texture at twice the final size, then halves it into a 512-pixel
 * texture. The shot is rejected when too few pixels are opaque or too few are transparent.
 * Otherwise a managed copy of the pixels goes to a background task that builds the PNG bytes
 * itself (raw rows, zlib, chunks with CRC-32) and writes them through a temp file. A shared
 * generation counter and a lock let only the newest capture's worker reach the file. Tirar
 * restores every render setting it touched, on success or failure.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using FM.Graphics.CharacterBuilder.AppearanceController;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace ManagerSuite;

// Tira no jogo a foto de rosto do boneco do treinador: a cabeca de frente, com luz
// propria, fundo transparente, gravada em .png.
//
// Em vez de montar outro boneco, fotografa o que ja esta montado na tela.

internal static class Captura
{
    /// <summary>
    /// Final side in pixels; Tirar renders at twice this and Reduzir halves it.
    /// </summary>
    private const int Lado = 512;
    /// <summary>
    /// World height the vertical field of view must span at the head; together with Fov it fixes
    /// the camera distance.
    /// </summary>
    private const float Altura = 0.37f;
    private const float Fov = 22f;

    // geracao da foto: sobe a cada captura e so o worker de gravacao da captura
    // mais nova segue ate o arquivo. Assim capturas em sequencia rapida nao deixam
    // threads escrevendo o mesmo .tmp, e cada foto atrasada se joga fora em vez de
    // sobrescrever a de agora.
    private static long geracao;
    /// <summary>
    /// Serializes the background writers so two workers never handle the .tmp at once.
    /// </summary>
    private static readonly object travaPng = new();
    /// <summary>
    /// Built once when the class loads; Crc reads it from any thread.
    /// </summary>
    private static readonly uint[] tabela = TabelaCrc();

    /// <summary>
    /// Returns a new texture that the caller owns, or null when the avatar is inactive, the bone is
    /// missing, the shot is rejected or anything throws. The PNG is written later, so the file may
    /// not exist yet when this returns.
    /// </summary>
    internal static Texture2D Tirar(AppearanceController ac, string arquivo)
    {
        if (ac == null || ac.gameObject == null || !ac.gameObject.activeInHierarchy)
        {
            Plugin.Registro.LogInfo("captura: boneco do treinador nao esta na tela");
            return null;
        }

        Transform cabeca = Achar(ac.transform, "Character_Head");
        if (cabeca == null)
        {
            Plugin.Registro.LogWarning("captura: osso Character_Head nao achado");
            return null;
        }

        // renderiza no dobro do lado e reduz depois, para bordas suaves
        const int grande = Lado * 2;

        GameObject cameraObj = null;
        GameObject[] luzes = null;
        bool ambienteTrocado = false;
        AmbientMode modoAnterior = default;
        Color luzAnterior = default;
        Texture2D foto = null;
        RenderTexture alvo = null;
        RenderTexture ativoAnterior = RenderTexture.active;
        try
        {
            Camera principal = Camera.main;
            // Aims slightly above the head bone.
            Vector3 centro = cabeca.position + Vector3.up * 0.06f;
            Vector3 frente = ac.transform.forward;
            frente.y = 0f;
            // Only the horizontal facing is kept. If the avatar points straight up or down that is
            // near zero, so world forward is used to keep Normalize from giving a zero vector.
            if (frente.sqrMagnitude < 1e-06f)
                frente = Vector3.forward;
            frente.Normalize();
            if (principal != null)
            {
                Vector3 paraCamera = principal.transform.position - centro;
                paraCamera.y = 0f;
                // When the main camera stands behind the avatar, the facing is flipped so the
                // portrait is taken from the side the player sees.
                if (Vector3.Dot(paraCamera, frente) < 0f)
                    frente = -frente;
            }

            // Distance at which the vertical view covers exactly Altura: 0.185 / tan(11°) ≈ 0.185
            // / 0.194 ≈ 0.95 units.
            float distancia = Altura * 0.5f / MathF.Tan(Fov * 0.5f * Mathf.Deg2Rad);
            int camada = ac.gameObject.layer;

            cameraObj = new GameObject("FMManagerSuite_CameraRetrato");
            Camera cam = cameraObj.AddComponent<Camera>();
            // Disabled, so it renders only on the explicit Render call and never on its own each
            // frame.
            cam.enabled = false;
            cam.fieldOfView = Fov;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 10f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            // Only objects on the avatar's layer are drawn; the transparent clear colour stays
            // wherever nothing is drawn.
            cam.cullingMask = 1 << camada;
            cameraObj.transform.position = centro + frente * distancia + Vector3.up * 0.03f;
            cameraObj.transform.LookAt(centro);

            // A strong warm key light from above and one side, a weaker cool fill from the other
            // side, and a light turned 170° that shines from behind the head toward the camera.
            luzes = new[]
            {
                Luz(cameraObj.transform, frente, 30f, -35f, 2f, new Color(1f, 0.97f, 0.93f), camada),
                Luz(cameraObj.transform, frente, 5f, 40f, 1f, new Color(0.94f, 0.96f, 1f), camada),
                Luz(cameraObj.transform, frente, 25f, 170f, 0.9f, Color.white, camada),
            };

            modoAnterior = RenderSettings.ambientMode;
            luzAnterior = RenderSettings.ambientLight;
            // Set only after the old values are saved, so the finally block never writes back the
            // defaults.
            ambienteTrocado = true;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.42f, 0.42f, 0.45f);

            alvo = RenderTexture.GetTemporary(new RenderTextureDescriptor(grande, grande, RenderTextureFormat.ARGB32, 24)
            {
                msaaSamples = 8,
                sRGB = true,
            });
            cam.targetTexture = alvo;
            cam.Render();
            // ReadPixels copies from the active render texture, so this must come before it.
            RenderTexture.active = alvo;

            Color32[] bruto;
            Texture2D leitura = new Texture2D(grande, grande, TextureFormat.RGBA32, false);
            try
            {
                leitura.ReadPixels(new Rect(0f, 0f, grande, grande), 0, 0);
                leitura.Apply(false);
                bruto = leitura.GetPixels32();
            }
            finally
            {
                UnityEngine.Object.Destroy(leitura);
            }

            foto = new Texture2D(Lado, Lado, TextureFormat.RGBA32, false) { name = "FMManagerSuite_RetratoJogo" };
            foto.wrapMode = TextureWrapMode.Clamp;
            foto.SetPixels32(Reduzir(bruto, grande));
            foto.Apply(false);
            foto.hideFlags = HideFlags.DontUnloadUnusedAsset;

            int boneco = 0;
            int fundo = 0;
            Il2CppStructArray<Color32> pixels = foto.GetPixels32();
            // Alpha above 8 counts as avatar, below 8 as background; the two tallies are checked
            // separately.
            foreach (Color32 px in pixels)
            {
                if (px.a > 8)
                    boneco++;
                if (px.a < 8)
                    fundo++;
            }

            // At 512×512 (262144 pixels) a shot needs at least 5242 avatar pixels and 65536
            // transparent ones, which rejects a nearly empty frame or one crowded by other
            // objects.
            if (boneco < pixels.Length / 50 || fundo < pixels.Length / 4)
            {
                Plugin.Registro.LogWarning($"captura: imagem descartada (boneco {boneco}, fundo transparente {fundo} de {pixels.Length} pixels); fica a foto anterior");
                UnityEngine.Object.Destroy(foto);
                foto = null;
                return null;
            }

            // The worker gets its own managed array, apart from foto, which the caller may destroy
            // later.
            Color32[] copia = new Color32[pixels.Length];
            for (int i = 0; i < copia.Length; i++)
                copia[i] = pixels[i];

            // Captures A then B get generations 1 and 2. A's worker then sees 2 and quits, or, if
            // it is already writing, its check fails after the .tmp and it deletes that.
            long minha = Interlocked.Increment(ref geracao);
            Task.Run(() =>
            {
                lock (travaPng)
                {
                    if (minha != Interlocked.Read(ref geracao))
                        return;
                    try
                    {
                        // The callback is checked again after the slow encoding, because a newer
                        // capture may have started meanwhile.
                        GravarPng(copia, Lado, Lado, arquivo, () => minha == Interlocked.Read(ref geracao));
                    }
                    catch (Exception ex)
                    {
                        Plugin.Registro.LogWarning($"captura: png nao gravado ({ex.Message})");
                    }
                }
            });

            Plugin.Registro.LogInfo($"captura: foto do perfil tirada no jogo ({boneco} pixels do boneco); gravando {arquivo}");
            Texture2D pronta = foto;
            // Cleared so the finally block does not destroy the texture being handed to the
            // caller.
            foto = null;
            return pronta;
        }
        catch (Exception ex)
        {
            Plugin.Registro.LogWarning($"captura: {ex}");
            return null;
        }
        finally
        {
            if (foto != null)
                UnityEngine.Object.Destroy(foto);
            // Restored before the temporary texture is released, so the active target never points
            // at a released one.
            RenderTexture.active = ativoAnterior;
            if (ambienteTrocado)
            {
                RenderSettings.ambientMode = modoAnterior;
                RenderSettings.ambientLight = luzAnterior;
            }
            if (alvo != null)
                RenderTexture.ReleaseTemporary(alvo);
            if (luzes != null)
            {
                foreach (GameObject luz in luzes)
                {
                    if (luz != null)
                    {
                        // Destroy takes effect later in the frame; deactivating first stops the
                        // lights from affecting other rendering until then.
                        luz.SetActive(false);
                        UnityEngine.Object.Destroy(luz);
                    }
                }
            }
            if (cameraObj != null)
                UnityEngine.Object.Destroy(cameraObj);
        }
    }

    // reduz pela metade, media 2x2 ponderada pelo alfa
    private static Color32[] Reduzir(Il2CppStructArray<Color32> origem, int lado)
    {
        // lado must be even. Source rows are read in the same bottom-up order that Unity textures
        // use.
        int metade = lado / 2;
        Color32[] saida = new Color32[metade * metade];
        for (int y = 0; y < metade; y++)
        {
            for (int x = 0; x < metade; x++)
            {
                int r = 0, g = 0, b = 0, a = 0;
                for (int dy = 0; dy < 2; dy++)
                {
                    for (int dx = 0; dx < 2; dx++)
                    {
                        Color32 px = origem[(y * 2 + dy) * lado + x * 2 + dx];
                        r += px.r * px.a;
                        g += px.g * px.a;
                        b += px.b * px.a;
                        a += px.a;
                    }
                }
                // Colour is weighted by alpha, so transparent black does not darken edges. One
                // opaque white pixel plus three clear ones give r = 255·255 / 255 = 255 and alpha
                // 255/4 = 63.
                saida[y * metade + x] = a == 0
                    ? new Color32(0, 0, 0, 0)
                    : new Color32((byte)(r / a), (byte)(g / a), (byte)(b / a), (byte)(a / 4));
            }
        }
        return saida;
    }

    private static GameObject Luz(Transform cam, Vector3 dir, float elev, float giro, float intensidade, Color cor, int layer)
    {
        GameObject obj = new GameObject("FMManagerSuite_LuzRetrato");
        Light luz = obj.AddComponent<Light>();
        luz.type = LightType.Directional;
        luz.intensity = intensidade;
        luz.color = cor;
        luz.shadows = LightShadows.None;
        luz.cullingMask = 1 << layer;
        // Turns the direction opposite the facing by giro around the vertical, then tilts it
        // downward by elev. With giro 0 and elev 0 the light travels from the camera toward the
        // face.
        Vector3 horizontal = Quaternion.AngleAxis(giro, Vector3.up) * -dir;
        float rad = elev * Mathf.Deg2Rad;
        Vector3 direcao = horizontal * MathF.Cos(rad) + Vector3.down * MathF.Sin(rad);
        obj.transform.rotation = Quaternion.LookRotation(direcao.normalized);
        return obj;
    }

    private static Transform Achar(Transform t, string nome)
    {
        // Depth-first pre-order search; the first node with the name wins.
        if (t.name == nome)
            return t;
        for (int i = 0; i < t.childCount; i++)
        {
            Transform achado = Achar(t.GetChild(i), nome);
            if (achado != null)
                return achado;
        }
        return null;
    }

    /// <summary>
    /// rgba holds 4 bytes per pixel in bottom-up row order, like Color32 arrays; it is always
    /// written, with no generation check.
    /// </summary>
    internal static void GravarPng(byte[] rgba, int w, int h, string arquivo)
    {
        Color32[] px = new Color32[w * h];
        for (int i = 0; i < px.Length; i++)
            px[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
        GravarPng(px, w, h, arquivo, () => true);
    }

    private static void GravarPng(Color32[] px, int w, int h, string arquivo, Func<bool> aindaVale)
    {
        // linhas de baixo para cima, cada uma com filtro 0
        byte[] cru = new byte[(w * 4 + 1) * h];
        // Each PNG row starts with its filter byte: (512·4 + 1)·512 = 1,049,088 bytes for a full
        // photo.
        int pos = 0;
        for (int y = h - 1; y >= 0; y--)
        {
            cru[pos++] = 0;
            for (int x = 0; x < w; x++)
            {
                Color32 c = px[y * w + x];
                cru[pos++] = c.r;
                cru[pos++] = c.g;
                cru[pos++] = c.b;
                cru[pos++] = c.a;
            }
        }

        byte[] comprimido;
        using (MemoryStream ms = new MemoryStream())
        {
            // leaveOpen keeps ms usable after the zlib stream is disposed, and that disposal
            // flushes the last compressed block.
            using (ZLibStream z = new ZLibStream(ms, CompressionLevel.Optimal, true))
                z.Write(cru, 0, cru.Length);
            comprimido = ms.ToArray();
        }

        using MemoryStream png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        byte[] cabecalho = new byte[13];
        Be(cabecalho, 0, w);
        Be(cabecalho, 4, h);
        // Per the PNG header layout, 8 bits per channel and colour type 6 (RGBA); the remaining
        // bytes stay 0.
        cabecalho[8] = 8;
        cabecalho[9] = 6;
        Pedaco(png, "IHDR", cabecalho);
        Pedaco(png, "IDAT", comprimido);
        Pedaco(png, "IEND", Array.Empty<byte>());

        string tmp = arquivo + ".tmp";
        File.WriteAllBytes(tmp, png.ToArray());
        // A stale capture drops its temp file and leaves the existing picture untouched.
        if (!aindaVale())
        {
            File.Delete(tmp);
            return;
        }
        // File.Move without overwrite throws when the target exists, so an existing file is
        // swapped in with Replace.
        if (File.Exists(arquivo))
        {
            File.Replace(tmp, arquivo, null);
            return;
        }
        File.Move(tmp, arquivo);
    }

    /// <summary>
    /// Big-endian write; 512 becomes 0, 0, 2, 0.
    /// </summary>
    private static void Be(byte[] b, int o, int v)
    {
        b[o] = (byte)(v >> 24);
        b[o + 1] = (byte)(v >> 16);
        b[o + 2] = (byte)(v >> 8);
        b[o + 3] = (byte)v;
    }

    private static void Pedaco(Stream s, string tipo, byte[] dados)
    {
        byte[] nome = Encoding.ASCII.GetBytes(tipo);
        byte[] tamanho = new byte[4];
        Be(tamanho, 0, dados.Length);
        s.Write(tamanho);
        s.Write(nome);
        s.Write(dados);
        // The CRC runs over the chunk type and data but not the length, starting from all ones and
        // inverted at the end.
        uint crc = Crc(Crc(uint.MaxValue, nome), dados) ^ uint.MaxValue;
        byte[] fim = new byte[4];
        Be(fim, 0, (int)crc);
        s.Write(fim);
    }

    private static uint[] TabelaCrc()
    {
        uint[] t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }

    private static uint Crc(uint crc, byte[] dados)
    {
        foreach (byte b in dados)
            crc = tabela[(crc ^ b) & 255] ^ (crc >> 8);
        return crc;
    }
}
