// Stand-in for the game's content and screens around the user's manager: the avatars (the editor's,
// the match one, the portrait and close-up rigs) with their Character_* skeleton and FmFaceGrp head;
// the outfit, hair and beard prefabs behind their asset keys and the registries that name them; the
// editor's data tables, pages, grids, menu tree and Confirm button; the game's text table; the
// bindings subsystem, portrait manager, close-up generator and the slider template. Mundo.Construir
// builds it once; the other methods are what the game does when the user acts (open the editor,
// click a menu button or a grid cell, pick a colour, confirm, load a save, play a match, ask a
// portrait or a close-up, press a key). Each runs the frames it needs and returns what it shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using FM.Graphics;
using FM.Graphics.CharacterBuilder.AppearanceController;
using FM.Graphics.CharacterBuilder.AssetRegistry;
using FM.Graphics.Portraits;
using FM.UI;
using FM.UI.ManagerAppearance;
using FM.UI.Match;
using MagicaCloth2;
using SI.Bindable;
using SI.Bindable.Events;
using SI.Bindable.Mutable;
using SI.Core;
using SI.Translation;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using MenuData = SI.Bindable.MenuTemplate.MenuData;
using Menus = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<SI.Bindable.MenuTemplate.MenuData>;

namespace GameStubs
{
    /// <summary>
    /// Construir must run once before any other method. It builds the materials, registries, pages,
    /// editor, menu tree and portrait and close-up rigs into the static fields that the action
    /// methods then read and change. Each action method drives the editor or a screen, runs a few
    /// frames through Quadros.Rodar, and returns a text report of the result. Menu, Abrir and
    /// Confirmar report that the editor is closed until AbrirEditor has opened it, and Escolher
    /// picks from the grids that the last Abrir stored. Idioma rewrites the text table and rebuilds
    /// the menus only while the panel is open, and Partida creates the match avatar only on its
    /// first call.
    /// </summary>
    public static class Mundo
    {
        public const string GuidEyeliner = "a42b5249ac658ef469ffad287c6f9d79", GuidFacePaint = "0d7a7a511260ae448b923301f90b5816";
        public static AppearanceController Avatar, AvatarPartida;
        public static EditManagerAppearanceModule Editor;
        public static BindingSubsystem Vinculos;
        /// <summary>The user's manager unique id (portrait resource id and close-up id); a save sets it.</summary>
        public static string Treinador = "1";

        private static Shader uber, fios;
        private static Texture2D lut;
        private static Material pele, sobrancelha;
        private static OutfitsRegistry roupas;
        private static HairRegistry cabelos, cabelosPartida;
        private static UIDocument docEditor;
        private static SIMenu menuTopo;
        private static NewGenPortraitManager retratos;
        private static ManagerCloseupShotGenerator closeups;
        private static ManagerCloseUpCamera camera;
        private static SIImage imagemPerfil;
        private static Menus topo;
        private static readonly Dictionary<string, DataCollection> colecoes = new();
        // The left and right grids of a page bind one path, each in its own context (by data table).
        private static readonly Dictionary<string, Bindings> lados = new();
        private static readonly Dictionary<string, (string aba, string guid)> paginas = new();
        private static readonly Dictionary<string, VisualElement> abas = new();
        private static readonly Dictionary<MenuData, SIMenu> submenus = new();
        private static readonly HashSet<string> imagensDoJogo = new();
        private static readonly Dictionary<string, Texture2D> miniaturas = new();
        private static List<GridSelector> grades = new();
        private static string paginaAberta;
        private static VisualElement abaAberta;

        // Skeleton: bone, parent, rest position (metres, avatar space; the Left side is mirrored to Right).
        private static readonly (string n, string p, float x, float y)[] Ossos =
        {
            ("Hips", null, 0, 1.0f), ("Spine", "Hips", 0, 1.1f), ("Spine1", "Spine", 0, 1.25f), ("Spine2", "Spine1", 0, 1.4f),
            ("Neck", "Spine2", 0, 1.55f), ("Head", "Neck", 0, 1.65f), ("LeftShoulder", "Spine2", -0.06f, 1.5f),
            ("LeftArm", "LeftShoulder", -0.18f, 1.5f), ("LeftForeArm", "LeftArm", -0.44f, 1.5f), ("LeftHand", "LeftForeArm", -0.68f, 1.5f),
            ("LeftUpLeg", "Hips", -0.1f, 0.95f), ("LeftLeg", "LeftUpLeg", -0.1f, 0.52f), ("LeftFoot", "LeftLeg", -0.1f, 0.08f),
        };
        // Boxes of each piece: bone, centre (x mirrored for Left/Right pairs), size.
        private static readonly (string o, float x, float y, float z, float w, float h, float d)[]
            Camisa = { ("Spine", 0, 1.12f, 0, .34f, .16f, .2f), ("Spine1", 0, 1.27f, 0, .36f, .16f, .22f), ("Spine2", 0, 1.42f, 0, .4f, .16f, .22f), ("LeftArm", -.3f, 1.5f, 0, .22f, .1f, .1f) },
            Pescoco = { ("Neck", 0, 1.57f, 0, .1f, .1f, .1f) },
            Bracos = { ("LeftForeArm", -.56f, 1.5f, 0, .24f, .07f, .07f), ("LeftHand", -.74f, 1.5f, 0, .1f, .03f, .08f) },
            Calca = { ("Hips", 0, 1.0f, 0, .34f, .12f, .2f), ("LeftUpLeg", -.1f, .73f, 0, .14f, .44f, .14f), ("LeftLeg", -.1f, .3f, 0, .12f, .42f, .12f) },
            Sapato = { ("LeftFoot", -.1f, .04f, .05f, .1f, .08f, .26f) },
            Rosto = { ("Head", 0, 1.73f, .01f, .18f, .24f, .2f) },
            Sobrancelha = { ("Head", 0, 1.78f, .11f, .12f, .02f, .01f) },
            Curto = { ("Head", 0, 1.86f, 0, .2f, .05f, .22f) },
            Longo = { ("Head", 0, 1.84f, 0, .21f, .08f, .23f), ("Neck", 0, 1.6f, -.1f, .2f, .3f, .05f) },
            Touca = { ("Head", 0, 1.83f, 0, .19f, .04f, .21f) },
            Barba = { ("Head", 0, 1.63f, .08f, .16f, .08f, .06f) };
        private static readonly int[] Faces = { 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6 };

        // Pages: name, tab view, grids (binding path = data table).
        private static readonly (string nome, string aba, string grades)[] Paginas =
        {
            ("FaceShape", "HeadTabView", "manager.headfaceshapestyle=FaceShapeDataCollection"),
            ("Eyes", "HeadTabView", "manager.headeyeshapestyle=EyeShapeDataCollection"),
            ("Eyebrows", "HeadTabView", "manager.headeyebrowstyle=EyebrowsDataCollection"),
            ("Nose", "HeadTabView", "manager.headnosestyle=NoseStylesDataCollection"),
            ("Mouth", "HeadTabView", "manager.headmouthstyle=MouthDataCollection"),
            ("Eyeliner", "HeadTabView", "manager.headeyelinerstyle=EyelinerDataCollection"),
            ("Lipstick", "HeadTabView", "manager.headlipstickstyle=LipstickDataCollection"),
            ("FacePaint", "HeadTabView", "manager.headfacepaintstyle=FacePaintDataCollection"),
            ("Hair", "HairTabView", "hairselection=HairStyleMaleDataCollection"),
            ("FacialHair", "HairTabView", "manager.headfacialhairstyle=FacialHairStyleMaleDataCollection"),
            ("Tops", "AttireTabView", "manager.attiretop=TopsStyleDataCollection"),
            ("Bottoms", "AttireTabView", "manager.attirebottom=BottomsStyleDataCollection"),
            ("Shoes", "AttireTabView", "manager.attireshoes=ShoesStyleDataCollection"),
            ("Glasses", "AccessoriesTabView", "manager.headeyeglassesstyle=GlassesDataCollection"),
            ("EyePatches", "AccessoriesTabView", "selectedeyepatchindex=EyePatchesLeftStyleDataCollection;selectedeyepatchindex=EyePatchesRightStyleDataCollection"),
            ("HearingDevices", "AccessoriesTabView", "selecteddevice=HearingDevicesLeftStyleDataCollection;selecteddevice=HearingDevicesRightStyleDataCollection"),
            ("Scarves", "AccessoriesTabView", "manager.attirescarf=ScarvesStyleDataCollection"),
            ("Gloves", "AccessoriesTabView", "manager.attiregloves=GlovesStyleDataCollection"),
            ("Wristwear", "AccessoriesTabView", "manager.attireleftwristwear=LeftWristwearStyleMaleDataCollection;manager.attirerightwristwear=RightWristwearStyleMaleDataCollection"),
            ("LapelBadges", "AccessoriesTabView", "manager.attirelapelbadge=LapelBadgesStyleDataCollection"),
        };
        // The game's text table: English|Portuguese, id 5000 + position; 6222 is the game's "Face Paint".
        private static readonly string[] Rotulos =
        {
            "Head|Cabeça", "Face Shape|Formato do rosto", "Eyes|Olhos", "Eyebrows|Sobrancelhas", "Nose|Nariz", "Mouth|Boca",
            "Cosmetics|Cosméticos", "Eyeliner|Delineador", "Lipstick|Batom", "Hair|Cabelo", "Facial Hair|Barba",
            "Tops|Partes de cima", "Bottoms|Partes de baixo", "Shoes|Sapatos", "Accessories|Acessórios", "Glasses|Óculos",
            "Wristwear|Pulso", "Lapel Badges|Broches", "Eye Patches|Tapa-olhos", "Hearing Devices|Aparelhos auditivos",
            "Scarves|Cachecóis", "Gloves|Luvas",
        };

        private static bool construido;

        /// <summary>Builds the whole world once (later calls do nothing).</summary>
        public static void Construir()
        {
            if (construido) return;
            construido = true;
            GameSubsystems.Register(Vinculos = new BindingSubsystem());
            SI.UI.Image.Fonte = id => imagensDoJogo.Contains(id) ? Miniatura(id) : null;
            Idioma(false);
            uber = Sombreador("FM/Character/FMUber", 2f, "_BaseMap", "_BumpMap", "_MOS", "_LUT");
            fios = Sombreador("FM/Character/Hair/HairLit", 0f, "_BaseMap", "_BumpMap", "_LUT");
            lut = Textura("HairColourLUT", new Color(.35f, .25f, .15f), 16);
            pele = Mat("Skin_Body", uber, new Color(.85f, .65f, .5f), false);
            sobrancelha = Mat("HairEyebrow_Mat", uber, new Color(.2f, .15f, .1f), false);

            roupas = new OutfitsRegistry { name = "ManagerMale_OutfitsRegistry" };
            roupas.OutfitsTorso.m_assets = new[] { Roupa("T-Shirt 01", Top("Top_TShirt_01", Color.white)), Roupa("Polo 01", Top("Top_Polo_01", new Color(.1f, .2f, .6f))), Roupa("Jacket 01", Top("Top_Jacket_01", new Color(.15f, .15f, .15f))) };
            roupas.OutfitsLegs.m_assets = new[] { Roupa("Trousers 01", Parte("Trousers_01_Legs", PartID.OutfitBottom, Calca, new Color(.2f, .2f, .25f), out _)), Roupa("Shorts 01", Parte("Shorts_01_Legs", PartID.OutfitBottom, Calca.Take(2).ToArray(), Color.white, out _)) };
            roupas.OutfitsFeet.m_assets = new[] { Roupa("Shoes 01", Parte("Shoes_01_Feet", PartID.OutfitShoes, Sapato, Color.black, out _)), Roupa("Boots 01", Parte("Boots_01_Feet", PartID.OutfitShoes, Sapato, new Color(.4f, .25f, .1f), out _)) };
            var prefabs = new[] { Cabelo("Bald", null, false), Cabelo("Short_01", Curto, false), Cabelo("Short_02", Curto, false), Cabelo("Long_03", Longo, true), Cabelo("Stubble_01", Barba, false, true), Cabelo("Beard_01", Barba, false, true) };
            cabelos = Registro("ManagerMale_HairRegistry", prefabs);
            cabelosPartida = Registro("ManagerMale_MatchHairRegistry", prefabs);

            foreach (var (nome, aba, gs) in Paginas)
            {
                var guid = nome == "Eyeliner" ? GuidEyeliner : nome == "FacePaint" ? GuidFacePaint : Id("page " + nome);
                paginas[nome] = (aba, guid);
                var modelo = new VisualElement();
                var rolagem = new ScrollView { name = nome + "-scroll" };
                modelo.Add(rolagem);
                foreach (var g in gs.Split(';'))
                {
                    var (caminho, colecao) = (g.Split('=')[0], g.Split('=')[1]);
                    colecoes[colecao] = Colecao(colecao, colecao.StartsWith("Tops") ? roupas.OutfitsTorso.Count : colecao.StartsWith("Bottoms") ? roupas.OutfitsLegs.Count
                        : colecao.StartsWith("Shoes") ? roupas.OutfitsFeet.Count : colecao.StartsWith("Hair") ? cabelos.m_headHairs.Count
                        : colecao.StartsWith("FacialHair") ? cabelos.m_facialHairs.Count : 4);
                    rolagem.Add(new GridSelector { name = caminho, SelectionIndexBinding = new BindingPath(caminho), m_dataCollection = colecoes[colecao] });
                }
                Addressables.Registrar(guid, VisualTreeAsset.Registrar("ManagerCreation" + nome + "Page", modelo));
            }
            colecoes["TopsRemapDataCollectionMale"] = Colecao("TopsRemapDataCollectionMale", roupas.OutfitsTorso.Count);

            var barra = new VisualElement();
            var caixa = new VisualElement { name = "slider-container" };
            caixa.Add(new Label { name = "left-side-text" });
            caixa.Add(new Slider(0, 100) { name = "slider" });
            caixa.Add(new Label { name = "right-side-text" });
            barra.Add(caixa);
            VisualTreeAsset.Registrar("ManagerCreationScreenSculptSlider", barra);

            var dados = new AppearanceData { SkinToneIndex = 2, HairIndex = 1, HairColourH = 2, HairColourS = 64, HairColourB = 64, FacialHairColourH = 2, FacialHairColourS = 64, FacialHairColourB = 64, Height = 1.8f, Weight = .5f };
            Avatar = Boneco("ManagerAvatar", CharacterRole.Default, CharacterUsageContext.Editor, cabelos, Vector3.zero, dados);
            var go = new GameObject("ManagerAppearanceEditor");
            Editor = go.AddComponent<EditManagerAppearanceModule>();
            Editor.m_appearanceController = Avatar;
            Editor.m_savedAppearanceData = dados;
            Editor.m_characterSettings = ManagerAppearanceModuleHelper.CreateCharacterSettings(1, dados);
            Editor.m_onProfilePictureDirty = (System.Action)(() => PedirRetrato(null));
            camera = go.AddComponent<ManagerCloseUpCamera>();
            docEditor = go.AddComponent<UIDocument>();
            var raiz = docEditor.rootVisualElement;
            raiz.Add(menuTopo = new SIMenu { name = "ManagerCreationMenu" });
            var confirmar = new Button { name = "ConfirmButton", text = "Confirm" };
            confirmar.clicked = (System.Action)(() => Editor.SaveCharacterSettingsCallback());
            raiz.Add(confirmar);
            topo = ArvoreMenu();
            Quadros.AntesDoQuadro += () => { if (docEditor.gameObject.activeSelf != Editor.m_panelOpen) docEditor.gameObject.SetActive(Editor.m_panelOpen); };
            go.SetActive(false);

            var rig = Boneco("PortraitRig", CharacterRole.Default, CharacterUsageContext.Portrait, cabelos, new Vector3(20, 0, 0), dados);
            var rgo = new GameObject("NewGenPortraits");
            retratos = rgo.AddComponent<NewGenPortraitManager>();
            retratos.m_renderer = rgo.AddComponent<NewgenPortraitRenderer>();
            retratos.m_renderer.AddRig(rig);
            var cgo = new GameObject("ManagerCloseups");
            closeups = cgo.AddComponent<ManagerCloseupShotGenerator>();
            closeups.m_rig = Boneco("CloseupRig", CharacterRole.Default, CharacterUsageContext.Closeup, cabelos, new Vector3(40, 0, 0), dados);
            var perfil = new GameObject("ManagerProfileScreen").AddComponent<UIDocument>();
            perfil.rootVisualElement.Add(imagemPerfil = new SIImage { name = "manager-closeup" });
            _ = Keyboard.current; _ = Mouse.current;
        }

        // ---------------- the user's actions ----------------

        /// <summary>Opens the appearance editor: panel opened, data tables loaded, avatar sanitised, menus built.</summary>
        public static string AbrirEditor()
        {
            Editor.OpenEditorPanel();
            docEditor.gameObject.SetActive(true);
            foreach (var dc in colecoes.Values) dc.OnEnable();
            Avatar.ApplyUpdates(null);
            Editor.BindSelections(Vinculos);
            foreach (var (colecao, selecoes) in EditManagerAppearanceModule.Sides) Editor.BindSelections(Contexto(colecao), selecoes);
            ConstruirMenus();
            Quadros.Rodar(2);
            return "editor open; menu: " + string.Join(" | ", menuTopo.m_choices.Select(c => c.choice.text));
        }

        /// <summary>The menu tree as shown (titles through the translation manager).</summary>
        public static string Menu()
        {
            if (!Editor.m_panelOpen) return "menu: the editor is closed";
            var sb = new StringBuilder();
            void Nivel(SIMenu m, string recuo)
            {
                foreach (var (item, el) in m.m_choices)
                {
                    sb.Append(recuo).AppendLine(el.text);
                    if (submenus.TryGetValue(item, out var sub)) Nivel(sub, recuo + "  ");
                }
            }
            Nivel(menuTopo, "");
            return sb.ToString().TrimEnd();
        }

        /// <summary>Clicks a menu button by its path of titles ("Head/Tattoos (FC)"); returns the page's grids.</summary>
        public static string Abrir(string caminho)
        {
            if (!Editor.m_panelOpen) return "open: the editor is closed";
            var m = menuTopo;
            SIText el = null;
            foreach (var parte in caminho.Split('/'))
            {
                if (m == null) return $"open: '{parte}' has no menu above it";
                var c = m.m_choices.FirstOrDefault(x => string.Equals(x.choice.text, parte.Trim(), StringComparison.OrdinalIgnoreCase));
                if (c.choice == null) return $"open: no button '{parte}' (there: {string.Join(", ", m.m_choices.Select(x => x.choice.text))})";
                el = c.choice;
                m = submenus.TryGetValue(c.item, out var s) ? s : null;
            }
            paginaAberta = null;
            el.Clicar();
            Quadros.Rodar(2);
            return $"open '{caminho}': " + (paginaAberta ?? "no page") + "\n" + Grades();
        }

        /// <summary>Clicks cell n (from 1) of the open page's grid (grid from 1 too).</summary>
        public static string Escolher(int n, int grade = 1)
        {
            var g = grade >= 1 && grade <= grades.Count ? grades[grade - 1] : null;
            if (g == null || g.panel == null) return "pick: no grid open";
            if (n < 1 || n > g.childCount) return $"pick: {g.name} has {g.childCount} rows";
            g[n - 1].Clicar();
            Quadros.Rodar(2);
            return $"pick {n} on {g.name}: binding = {g.m_bindings.Get(g.name)}; {Dados(Avatar)}\n" + Grades();
        }

        /// <summary>A colour from the editor's free picker: hue 0..360, saturation and brightness 0..100.</summary>
        public static string Cor(bool barba, float h, float s, float b)
        {
            var cor = Color.HSVToRGB(Mathf.Repeat(h / 360f, 1f), Mathf.Clamp01(s / 100f), Mathf.Clamp01(b / 100f));
            if (barba) Editor.OnFacialHairColourPicked(cor); else Editor.OnHairColourPicked(cor);
            Quadros.Rodar(2);
            return $"colour {(barba ? "beard" : "hair")} #{ColorUtility.ToHtmlStringRGB(cor)}: {Dados(Avatar)}";
        }

        /// <summary>
        /// A left click with the mouse on the element of the active screens showing that text; where
        /// several show it, the one on the page shown last.
        /// </summary>
        public static string Clicar(string texto)
        {
            var todos = Elementos().OfType<TextElement>().Where(t => string.Equals(t.text?.Trim(), texto.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            var el = todos.FirstOrDefault(t => abaAberta != null && abaAberta.Contains(t)) ?? todos.FirstOrDefault();
            if (el == null) return $"click: nothing shows '{texto}'";
            var c = el.worldBound.center;
            var tela = new Vector2(c.x, Screen.height - c.y);
            Mouse.current.Clicar(tela);
            Quadros.Rodar(3);
            return $"click '{el.text}' at ({tela.x:0}, {tela.y:0})";
        }

        /// <summary>Moves the slider titled (or named) nome on the active screens.</summary>
        public static string Barra(string nome, float valor)
        {
            Slider achado = null;
            int perto = int.MaxValue;
            foreach (var s in Elementos().OfType<Slider>())
            {
                bool casa = s.name == nome;
                // the slider nearest to a text with that title is the one it names
                int d = 0;
                for (var p = s.parent; !casa && p != null && p != s.panel?.visualTree && d < perto; p = p.parent, d++)
                    casa = p.Query<TextElement>().ToList().Any(t => !s.Contains(t) && t.text != null && t.text.IndexOf(nome, StringComparison.OrdinalIgnoreCase) >= 0);
                if (casa && d < perto) (achado, perto) = (s, d);
            }
            if (achado == null) return $"slider: none titled '{nome}'";
            achado.value = valor;
            Quadros.Rodar(2);
            return $"slider '{nome}' = {achado.value}";
        }

        /// <summary>The editor's Confirm: the appearance is saved, the profile picture marked dirty, the panel closed.</summary>
        public static string Confirmar()
        {
            if (!Editor.m_panelOpen) return "confirm: the editor is closed";
            Editor.SaveCharacterSettingsCallback();
            Quadros.Rodar(3);
            return "confirm: saved " + Dados(Avatar) + "; editor " + (Editor.m_panelOpen ? "open" : "closed");
        }

        /// <summary>A career save is loaded: the game's bindings carry the user's manager and club.</summary>
        public static string Carregar(string treinador, string clube, string nomeClube)
        {
            Treinador = treinador;
            Editor.m_characterSettings.m_uniqueId = IdTreinador;
            BindingSubsystem.Definir("Human.UniqueId", treinador);
            BindingSubsystem.Definir("Human.Team.Name", nomeClube);
            BindingSubsystem.Definir("Human.Team.UniqueId", clube);
            Quadros.Rodar(3);
            return $"save: manager {treinador}, club {clube} '{nomeClube}'";
        }

        /// <summary>The game goes back to its main menu: the save's bindings carry empty values.</summary>
        public static string Sair()
        {
            Carregar("", "", "");
            return "main menu: no save loaded";
        }

        /// <summary>The editor's body weight slider (0 thin .. 1 heavy): the avatar's Weight, applied.</summary>
        public static string Peso(float peso)
        {
            var d = Avatar.m_currentAppearanceData;
            d.Weight = Mathf.Clamp01(peso);
            Avatar.SetAppearanceData(d);
            Avatar.ApplyUpdates(null);
            Quadros.Rodar(2);
            return $"weight {d.Weight:0.00}";
        }

        /// <summary>A match: the user's manager stands on the touchline, built from the saved appearance.</summary>
        public static string Partida()
        {
            var dados = ManagerAppearanceModuleHelper.CreateAppearanceData(Editor.m_characterSettings);
            if (AvatarPartida == null)
            {
                AvatarPartida = Boneco("ManagerAvatar_Match", CharacterRole.SelfPlayer, CharacterUsageContext.Match, cabelosPartida, new Vector3(-20, 0, 0), dados);
                AvatarPartida.gameObject.AddComponent<MatchManagerAvatar>().m_appearanceController = AvatarPartida;
            }
            AvatarPartida.SetAppearanceData(dados);
            AvatarPartida.ApplyUpdates(null);
            Quadros.Rodar(3);
            return "match: " + Boneco(AvatarPartida);
        }

        /// <summary>The game asks the user's portrait (resource id = the manager's id) and waits for it.</summary>
        public static string Retrato()
        {
            Texture foto = null;
            bool veio = false;
            PedirRetrato(t => { veio = true; foto = t; });
            for (int i = 0; i < 10 && !veio; i++) Quadros.Rodar(1);
            return $"portrait '{Treinador}': " + (!veio ? "no answer after 10 frames" : Desc(foto));
        }

        /// <summary>A manager screen shows the user's close-up.</summary>
        public static string Closeup()
        {
            imagemPerfil.image = null;
            closeups.SetManagerCloseupImage(imagemPerfil, Editor.m_characterSettings, IdTreinador);
            Quadros.Rodar(3);
            return $"closeup {IdTreinador}: " + Desc(imagemPerfil.image);
        }

        /// <summary>The user's avatar on screen (the match one during a match).</summary>
        public static string Boneco() => Boneco(AvatarPartida != null ? AvatarPartida : Avatar);

        /// <summary>The game's language; open menus are built again.</summary>
        public static string Idioma(bool portugues)
        {
            TranslationManager.CurrentLanguage = portugues ? "Portuguese" : "English";
            for (int i = 0; i < Rotulos.Length; i++) TranslationManager.Definir(5000 + i, Rotulos[i].Split('|')[portugues ? 1 : 0]);
            TranslationManager.Definir(6222, portugues ? "Pintura facial" : "Face Paint");
            if (docEditor != null) docEditor.rootVisualElement.Q<Button>("ConfirmButton").text = portugues ? "Confirmar" : "Confirm";
            if (Editor != null && Editor.m_panelOpen) ConstruirMenus();
            return "language: " + TranslationManager.CurrentLanguage;
        }

        /// <summary>Taps a key for one frame, e.g. "F7" or "shift+F7".</summary>
        public static string Tecla(string tecla)
        {
            var partes = tecla.Split('+');
            if (!Enum.TryParse<Key>(partes[^1], true, out var k)) return $"key: unknown key '{partes[^1]}'";
            bool Tem(string m) => partes.Any(p => p.Equals(m, StringComparison.OrdinalIgnoreCase));
            Keyboard.current.Pressionar(k, Tem("shift"), Tem("ctrl"), Tem("alt"));
            Quadros.Rodar(3);
            return "key " + tecla;
        }

        // ---------------- the game's screens ----------------

        private static int IdTreinador => int.TryParse(Treinador, out var i) ? i : 1;

        private static void PedirRetrato(Action<Texture> fim)
        {
            var ap = ManagerAppearanceModuleHelper.CreateAppearanceData(Editor.m_characterSettings);
            var n = new NewgenAppearance
            {
                SkinTone = ap.SkinToneIndex, FaceShape = ap.FaceShapeIndex, EyeColour = ap.EyeColourIndex, HairStyle = ap.HairIndex,
                HairColourH = ap.HairColourH, HairColourS = ap.HairColourS, HairColourB = ap.HairColourB, FacialHairStyle = ap.FacialHairIndex,
                FacialHairColourH = ap.FacialHairColourH, FacialHairColourS = ap.FacialHairColourS, FacialHairColourB = ap.FacialHairColourB,
                IsFemale = ap.IsFemale, Height = ap.Height, Weight = ap.Weight,
            };
            var pedido = new NewgenResourceGenerationData { m_newgenAppearanceDescription = NewGenPortraitManager.EncodeAppearance(n) };
            retratos.GetNewgenFromResourceIDAsync(Treinador, pedido, (System.Action<Texture>)(t => fim?.Invoke(t)));
        }

        private static void ConstruirMenus()
        {
            foreach (var s in submenus.Values) s.RemoveFromHierarchy();
            submenus.Clear();
            void Nivel(SIMenu m, Menus itens)
            {
                m.m_onChoice = Clique;
                m.BuildChoices(itens);
                foreach (var (item, el) in m.m_choices)
                    if (item.m_children != null && item.m_children.Length > 0)
                    {
                        var sub = new SIMenu { name = el.text };
                        docEditor.rootVisualElement.Insert(1, sub);
                        submenus[item] = sub;
                        Nivel(sub, item.m_children);
                    }
            }
            Nivel(menuTopo, topo);
        }

        // A menu button raises its events: each context fills its event, then the event is handled.
        private static void Clique(MenuData item)
        {
            var eventos = item.m_events?.Events;
            for (int i = 0; eventos != null && i < eventos.Length; i++)
            {
                if (eventos[i] is OpenTabEventContext)
                {
                    var e = new OpenTabEvent();
                    eventos[i].FillEvent(e);
                    MostrarPagina(e.m_target, e.m_template);
                }
                else if (eventos[i] is ManagerCloseUpCameraEventContext)
                {
                    var e = new ManagerCloseUpCameraEvent();
                    eventos[i].FillEvent(e);
                    camera.OnCameraEvent(e);
                }
            }
        }

        // The tab view shows the page: its grids get their rows (row values 0..n-1), then bind their selection.
        private static void MostrarPagina(string alvo, AssetReference pagina)
        {
            if (alvo == null || pagina == null) return;
            if (!abas.TryGetValue(alvo, out var aba))
                docEditor.rootVisualElement.Add(abas[alvo] = aba = new VisualElement { name = alvo });
            aba.Clear();
            var modelo = Addressables.LoadAssetAsync<VisualTreeAsset>(pagina.RuntimeKey).WaitForCompletion();
            if (modelo == null) return;
            var arvore = modelo.Instantiate();
            aba.Add(arvore);
            paginaAberta = $"page {modelo.name} in {alvo}";
            abaAberta = aba;
            grades = arvore.Query<GridSelector>().ToList();
            foreach (var g in grades)
            {
                var dc = g.m_dataCollection;
                var linhas = new Il2CppSystem.Collections.Generic.List<TypedValue>();
                for (int i = 0; i < dc.Rows; i++) linhas.Add(TypedValue.Create(i));
                g.SetList(linhas.Cast<Il2CppSystem.Collections.IList>());
                g.BindSelectionIndex(Contexto(dc.name), g.name);
            }
        }

        private static Bindings Contexto(string colecao) => !EditManagerAppearanceModule.Sides.ContainsKey(colecao) ? Vinculos
            : lados.TryGetValue(colecao, out var b) ? b : lados[colecao] = new Bindings();

        private static string Grades()
        {
            var sb = new StringBuilder();
            foreach (var g in grades)
            {
                sb.AppendLine($"grid {g.name}: {g.childCount} rows");
                for (int i = 0; i < g.childCount; i++)
                {
                    var img = g[i].Q<SI.UI.Image>();
                    sb.AppendLine($" {(i == g.SelectedIndex ? "*" : " ")}{i + 1}. {img?.m_addressableID ?? "-"} -> {Desc(img?.image)}");
                }
            }
            return sb.ToString().TrimEnd();
        }

        private static IEnumerable<VisualElement> Elementos()
        {
            foreach (var doc in UnityEngine.Object.FindObjectsOfType<UIDocument>())
                if (doc.isActiveAndEnabled && doc.rootVisualElement.panel != null)
                    foreach (var e in doc.rootVisualElement.panel.visualTree.Query<VisualElement>().ToList())
                        if (Mostrado(e)) yield return e;
        }

        private static bool Mostrado(VisualElement e)
        {
            for (var x = e; x != null; x = x.parent) if (x.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        private static string Desc(Texture t) => t == null ? "no image" : $"'{t.name}' {t.width}x{t.height}";

        private static string Dados(AppearanceController ac)
        {
            var d = ac.m_currentAppearanceData;
            return $"hair {d.HairIndex} ({d.HairColourH},{d.HairColourS},{d.HairColourB}), beard {d.FacialHairIndex} ({d.FacialHairColourH},{d.FacialHairColourS},{d.FacialHairColourB}), " +
                   $"top {d.OutfitTorsoIndex}, bottom {d.OutfitLegsIndex}, shoes {d.OutfitFeetIndex}, nose {d.NoseIndex}";
        }

        private static string Boneco(AppearanceController ac)
        {
            var sb = new StringBuilder($"avatar '{ac.name}' {ac.Role}/{ac.UsageContext}: {Dados(ac)}");
            foreach (var r in ac.GetComponentsInChildren<Renderer>(true))
            {
                var malha = (r as SkinnedMeshRenderer)?.sharedMesh ?? r.GetComponent<MeshFilter>()?.sharedMesh;
                var caminho = r.name;
                for (var t = r.transform.parent; t != null && t != ac.transform; t = t.parent) caminho = t.name + "/" + caminho;
                sb.Append($"\n  {(r.isVisible ? "shown " : "hidden")} {caminho}: mesh '{malha?.name}' ({malha?.vertexCount ?? 0} v)");
                // the extra uv channels (2 to 7) the mesh carries, e.g. logo coordinates
                var canais = Enumerable.Range(2, 6).Where(c => malha != null && malha.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.TexCoord0 + c)).ToList();
                if (canais.Count > 0) sb.Append(" uv" + string.Join(",", canais));
                // blend shapes and their weights, e.g. the body-weight ones
                if (r is SkinnedMeshRenderer smr && malha != null && malha.blendShapeCount > 0)
                    sb.Append(" shapes " + string.Join(",", Enumerable.Range(0, malha.blendShapeCount).Select(k => $"{malha.GetBlendShapeName(k)}={smr.GetBlendShapeWeight(k):0.#}")));
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) continue;
                    sb.Append($"; material '{m.name}' ({m.shader?.name})");
                    foreach (var nome in m.GetTexturePropertyNames())
                        if (m.GetTexture(nome) is Texture t) sb.Append($" {nome}={Desc(t)}");
                }
            }
            return sb.ToString();
        }

        // ---------------- content ----------------

        private static Menus ArvoreMenu()
        {
            var cabeca = Item("Head", "head", "FaceShape", Item("Face Shape", "faceshape", "FaceShape"), Item("Eyes", "eyes", "Eyes"),
                Item("Eyebrows", "eyebrows", "Eyebrows"), Item("Nose", "nose", "Nose"), Item("Mouth", "mouth", "Mouth"),
                Item("Cosmetics", "cosmetics", "Lipstick", Item("Eyeliner", "eyeliner", "Eyeliner"), Item("Lipstick", "lipstick", "Lipstick")));
            var acessorios = Item("Accessories", "accessories", "Glasses", Item("Glasses", "glasses", "Glasses"),
                Item("Eye Patches", "eye-patches", "EyePatches"), Item("Hearing Devices", "hearing-devices", "HearingDevices"),
                Item("Scarves", "scarves", "Scarves"), Item("Gloves", "gloves", "Gloves"),
                Item("Wristwear", "wristwear", "Wristwear"), Item("Lapel Badges", "lapel-badges", "LapelBadges"));
            return new[] { cabeca, Item("Hair", "hair", "Hair"), Item("Facial Hair", "facial-hair", "FacialHair"), Item("Tops", "tops", "Tops"),
                Item("Bottoms", "bottoms", "Bottoms"), Item("Shoes", "shoes", "Shoes"), acessorios };
        }

        private static MenuData Item(string rotulo, string estilo, string pagina, params MenuData[] filhos)
        {
            var (aba, guid) = paginas[pagina];
            var abre = new OpenTabEventContext { m_target = aba, m_template = new AssetReferenceT<VisualTreeAsset>(guid) };
            return new MenuData
            {
                m_type = filhos.Length > 0 ? MenuTemplate.MenuItemType.Group : MenuTemplate.MenuItemType.Tab,
                m_style = "manager-creation-" + estilo, m_icon = "manager-creation-" + estilo + "-icon",
                m_label = new TranslationID(5000 + Array.FindIndex(Rotulos, r => r.StartsWith(rotulo + "|")), rotulo),
                m_children = filhos, m_events = new EventList(new EventContextBase[] { abre }), m_eventsData = "", m_template = abre.m_template,
            };
        }

        private static DataCollection Colecao(string nome, int linhas)
        {
            var dc = new DataCollection { name = nome };
            var chave = new IntDataSet { Name = "Key" };
            var imagens = new StringDataSet { Name = "ImagesMale" };
            var texto = new StringDataSet { Name = "PhoneButtonText" };
            var travado = new BoolDataSet { Name = "Locked" };
            string prefixo = nome.Replace("DataCollection", "").Replace("Male", "");
            for (int i = 0; i < linhas; i++)
            {
                chave.m_rows.Add(i);
                imagens.m_rows.Add($"{prefixo}_{i + 1:00}");
                imagensDoJogo.Add($"{prefixo}_{i + 1:00}");
                texto.m_rows.Add((i + 1).ToString());
                travado.m_rows.Add(false);
            }
            foreach (var c in new DataSet[] { chave, imagens, texto, travado }) dc.ColumnData.Add(c);
            return dc;
        }

        private static HairRegistry Registro(string nome, GameObject[] prefabs)
        {
            var r = new HairRegistry { name = nome };
            var comprimentos = new[] { HairLength.Bald, HairLength.Short, HairLength.Short, HairLength.Long };
            r.m_headHairs.m_assets = Enumerable.Range(0, 4).Select(i => new HeadHairItem { m_name = prefabs[i].name, m_assetReference = Ref(prefabs[i]), m_hairLength = comprimentos[i] }).ToArray();
            r.m_facialHairs.m_assets = new[]
            {
                new FacialHairItem { m_name = "None", m_length = FacialHairLength.None },
                new FacialHairItem { m_name = "Stubble_01", m_assetReference = Ref(prefabs[4]), m_length = FacialHairLength.Stubble },
                new FacialHairItem { m_name = "Beard_01", m_assetReference = Ref(prefabs[5]), m_length = FacialHairLength.Short },
            };
            return r;
        }

        private static OutfitItem Roupa(string nome, GameObject prefab) =>
            new OutfitItem { m_name = nome, m_assetReference = Ref(prefab), m_partID = prefab.GetComponent<AppearanceOutfitObject>().m_partID };

        private static AssetReference Ref(GameObject prefab)
        {
            var k = Id("prefab " + prefab.name);
            Addressables.Registrar(k, prefab);
            return new AssetReference(k);
        }

        private static string Id(string s) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToString("N");

        private static AppearanceController Boneco(string nome, CharacterRole papel, CharacterUsageContext uso, HairRegistry registro, Vector3 onde, AppearanceData dados)
        {
            var go = new GameObject(nome);
            go.transform.position = onde;
            var ossos = Esqueleto(go.transform);
            var ap = new GameObject("Appearance");
            ap.transform.SetParent(go.transform, false);
            var ao = ap.AddComponent<AppearanceObject>();
            var ac = go.AddComponent<AppearanceController>();
            ac.Role = papel; ac.UsageContext = uso; ac.ManagerHairRegistry = registro; ac.OutfitsRegistry = roupas;
            var cabeca = new GameObject("Head_Male_01");
            cabeca.transform.SetParent(ap.transform, false);
            var rosto = new GameObject("FmFaceGrp");
            rosto.transform.SetParent(cabeca.transform, false);
            Peca(rosto.transform, "Face_LOD0", ossos, pele, Rosto, "WeightMorph_02", "WeightMorph_01");
            Peca(rosto.transform, "HairEyebrow_LOD0", ossos, sobrancelha, Sobrancelha);
            ao.SetPart(PartID.Head, cabeca);
            ac.m_currentAppearanceData = ac.m_defaultAppearanceData = dados;
            ac.ApplyUpdates(null);
            return ac;
        }

        private static Dictionary<string, Transform> Esqueleto(Transform raiz)
        {
            var d = new Dictionary<string, Transform>();
            foreach (var (n, p, x, y) in Ossos.Concat(Ossos.Where(o => o.n.StartsWith("Left")).Select(o => (o.n.Replace("Left", "Right"), o.p?.Replace("Left", "Right"), -o.x, o.y))))
            {
                var t = new GameObject("Character_" + n).transform;
                t.SetParent(p == null ? raiz : d["Character_" + p], false);
                t.position = raiz.position + new Vector3(x, y, 0);
                d[t.name] = t;
            }
            return d;
        }

        private static GameObject Prefab(string nome, out Dictionary<string, Transform> ossos)
        {
            var go = new GameObject(nome);
            Quadros.MarcarPrefab(go);
            ossos = Esqueleto(go.transform);
            return go;
        }

        private static GameObject Top(string nome, Color cor)
        {
            var go = Parte(nome, PartID.OutfitTop, Camisa, cor, out var ossos, nome + "_endo", nome + "_ecto");
            Peca(go.transform, nome + "_Skin_LOD0", ossos, pele, Pescoco);
            Peca(go.transform, nome + "_SkinArms_LOD0", ossos, pele, Bracos);
            return go;
        }

        private static GameObject Parte(string nome, PartID parte, (string, float, float, float, float, float, float)[] caixas, Color cor, out Dictionary<string, Transform> ossos, params string[] formas)
        {
            var go = Prefab(nome, out ossos);
            go.AddComponent<AppearanceOutfitObject>().m_partID = parte;
            Peca(go.transform, nome + "_LOD0", ossos, Mat("Attire_" + nome, uber, cor, false), caixas, formas);
            return go;
        }

        // A hair (or beard, with barba) prefab: strands with HairLit and a cap ("CapHair...") under a
        // "Hair" / "Facial Hair" group, coloured through the LUT; Long_03 carries a MagicaCloth.
        private static GameObject Cabelo(string nome, (string, float, float, float, float, float, float)[] fio, bool pano, bool barba = false)
        {
            var go = Prefab(nome, out var ossos);
            if (barba) go.AddComponent<AppearanceFacialHairObject>().m_colourLUT = lut;
            else go.AddComponent<AppearanceHairObject>().m_colourLUT = lut;
            var grupo = new GameObject(barba ? "Facial Hair" : "Hair");
            grupo.transform.SetParent(go.transform, false);
            var cor = new Color(.3f, .2f, .1f);
            var smrFios = fio == null ? null : Peca(grupo.transform, nome + "_LOD0", ossos, Mat("Hair_" + nome, fios, cor, true), fio);
            Peca(grupo.transform, nome + "_Cap_LOD0", ossos, Mat("CapHair_" + nome, uber, cor, true), barba ? fio : Touca);
            if (pano)
            {
                var c = go.AddComponent<MagicaCloth>();
                c.SerializeData.clothType = ClothProcess.ClothType.MeshCloth;
                c.SerializeData.sourceRenderers.Add(smrFios);
            }
            return go;
        }

        private static SkinnedMeshRenderer Peca(Transform pai, string nome, Dictionary<string, Transform> ossos, Material mat,
            (string o, float x, float y, float z, float w, float h, float d)[] caixas, params string[] formas)
        {
            var go = new GameObject(nome);
            go.transform.SetParent(pai, false);
            // Left boxes get a mirrored Right twin.
            var todas = caixas.Concat(caixas.Where(c => c.o.StartsWith("Left")).Select(c => (c.o.Replace("Left", "Right"), -c.x, c.y, c.z, c.w, c.h, c.d))).ToArray();
            var nomes = todas.Select(c => c.Item1).Distinct().ToList();
            // outfit pieces and those with body shapes (face) carry the whole skeleton, as the suite's builder expects
            if (formas.Length > 0 || pai.GetComponent<AppearanceOutfitObject>() != null) nomes.AddRange(ossos.Keys.Select(k => k["Character_".Length..]).Where(k => !nomes.Contains(k)));
            var v = new List<Vector3>(); var tri = new List<int>(); var pesos = new List<BoneWeight>(); var delta = new List<Vector3>();
            foreach (var (o, x, y, z, w, h, d) in todas)
            {
                int b = v.Count;
                for (int i = 0; i < 8; i++)
                {
                    var q = new Vector3((i & 1) == 0 ? -.5f : .5f, (i & 2) == 0 ? -.5f : .5f, (i & 4) == 0 ? -.5f : .5f);
                    v.Add(new Vector3(x + q.x * w, y + q.y * h, z + q.z * d));
                    delta.Add(new Vector3(q.x * w, 0, q.z * d) * .15f);
                    pesos.Add(new BoneWeight { boneIndex0 = nomes.IndexOf(o), weight0 = 1f });
                }
                tri.AddRange(Faces.Select(f => b + f));
            }
            var ossosPeca = nomes.Select(n => ossos["Character_" + n]).ToArray();
            var m = new Mesh { name = nome };
            m.vertices = v.ToArray();
            m.triangles = tri.ToArray();
            m.boneWeights = pesos.ToArray();
            m.bindposes = ossosPeca.Select(o => o.worldToLocalMatrix * go.transform.localToWorldMatrix).ToArray();
            for (int i = 0; i < formas.Length; i++) m.AddBlendShapeFrame(formas[i], 100f, delta.Select(x => i == 0 ? x : -x).ToArray(), null, null);
            m.RecalculateNormals();
            m.RecalculateBounds();
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = m;
            smr.bones = ossosPeca;
            smr.rootBone = ossos["Character_Hips"];
            smr.sharedMaterial = mat;
            return smr;
        }

        private static Shader Sombreador(string nome, float cull, params string[] texturas)
        {
            // Unity's Shader has no public constructor and takes its properties from the shader
            // source, but this stub creates a shader by name, adds its colour, float and texture
            // properties in code, and then registers it so that materials can be made from it.
            var s = new Shader(nome).ComPropriedade("_BaseColor", Color.white).ComPropriedade("_Cull", cull);
            foreach (var t in texturas) s.ComTextura(t, t == "_BumpMap" ? "bump" : "white");
            foreach (var p in new[] { "_LUTAssetPicker", "_LUTSlicePicker", "_LUTSaturation", "_LUTBrightness" }) s.ComPropriedade(p, .5f);
            return Shader.Registrar(s);
        }

        private static Material Mat(string nome, Shader s, Color cor, bool comLut)
        {
            var m = new Material(s) { name = nome };
            m.SetColor("_BaseColor", cor);
            m.SetTexture("_BaseMap", Textura(nome + "_BaseMap", cor, 4));
            if (comLut) m.SetTexture("_LUT", lut);
            return m;
        }

        private static Texture2D Textura(string nome, Color cor, int lado)
        {
            var t = new Texture2D(lado, lado, TextureFormat.RGBA32, false) { name = nome };
            t.SetPixels(Enumerable.Repeat(cor, lado * lado).ToArray());
            t.Apply();
            return t;
        }

        private static Texture2D Miniatura(string id)
        {
            if (!miniaturas.TryGetValue(id, out var t) || t == null)
            {
                int h = id.Aggregate(17, (a, c) => a * 31 + c) & 0xffff;
                miniaturas[id] = t = Textura(id, Color.HSVToRGB(h / 65536f, .5f, .8f), 8);
            }
            return t;
        }
    }
}
