// Stand-in for the game's FM.UI layer around the manager's looks: the appearance editor module,
// the close-up shot generator (the faces shown on the manager screens) and its helper that reads an
// appearance out of character settings, the close-up camera menu events, and the other FM.* UI,
// cloth and database namespaces the plug-in imports. Plain behaviour: the editor edits the
// controller's data (its grids' binding paths set the avatar's indices) and saves it; the generator
// queues requests, takes one per frame with its rig avatar and a camera, caches the texture per
// manager id and hands it to the waiting callbacks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FM.Graphics;
using FM.Graphics.CharacterBuilder.AppearanceController;
using SI.Bindable;
using SI.Bindable.Events;
using SI.Match;
using UnityEngine;

namespace FM.UI
{
    /// <summary>Reads the appearance out of a person's character settings.</summary>
    public static class ManagerAppearanceModuleHelper
    {
        /// <summary>The appearance data the settings hold; throws when they hold none.</summary>
        public static AppearanceData CreateAppearanceData(DynamicReference characterSettings)
        {
            if (characterSettings == null) throw new ArgumentNullException(nameof(characterSettings));
            if (characterSettings.m_value is AppearanceData d) return d;
            throw new InvalidOperationException($"character settings {characterSettings.m_uniqueId} hold no appearance data");
        }

        /// <summary>Character settings holding an appearance.</summary>
        public static DynamicReference CreateCharacterSettings(int uniqueId, AppearanceData data) => new DynamicReference(uniqueId, data);
    }

    /// <summary>The manager appearance editor: edits the controller's appearance, saves it on Confirm.</summary>
    public class EditManagerAppearanceModule : MonoBehaviour
    {
        public AppearanceController m_appearanceController;
        /// <summary>The appearance as last saved (what Reset goes back to).</summary>
        public AppearanceData m_savedAppearanceData;
        /// <summary>The manager's character settings, rewritten on save (may be null).</summary>
        public DynamicReference m_characterSettings;
        public bool m_panelOpen;
        public bool m_profilePictureDirty;
        /// <summary>Called when the profile picture must be made again.</summary>
        public Il2CppSystem.Action m_onProfilePictureDirty;

        public EditManagerAppearanceModule() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenEditorPanel()
        {
            m_panelOpen = true;
            if (m_appearanceController != null) m_savedAppearanceData = m_appearanceController.m_currentAppearanceData;
            OnEditorPanelOpened();
        }

        /// <summary>The panel is up: the avatar is built from its current data.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEditorPanelOpened() => m_appearanceController?.ApplyUpdates(null);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHairSelectionChanged(int index)
        {
            if (m_appearanceController == null) return;
            m_appearanceController.SetHairIndex(index);
            m_appearanceController.ApplyUpdates(null);
        }

        public void OnFacialHairSelectionChanged(int index)
        {
            if (m_appearanceController == null) return;
            m_appearanceController.SetFacialHairIndex(index);
            m_appearanceController.ApplyUpdates(null);
        }

        /// <summary>A colour from the free picker.</summary>
        public void OnHairColourPicked(Color colour)
        {
            if (m_appearanceController == null) return;
            int h = ConvertRGBToLUTIndex(colour, out int s, out int b);
            m_appearanceController.SetHairColour(h, s, b);
            m_appearanceController.ApplyUpdates(null);
        }

        public void OnFacialHairColourPicked(Color colour)
        {
            if (m_appearanceController == null) return;
            int h = ConvertRGBToLUTIndex(colour, out int s, out int b);
            m_appearanceController.SetFacialHairColour(h, s, b);
            m_appearanceController.ApplyUpdates(null);
        }

        /// <summary>RGB to the LUT's hue index, saturation and brightness, each on 0..127.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ConvertRGBToLUTIndex(Color colour, out int saturation, out int brightness)
        {
            Color.RGBToHSV(colour, out float h, out float s, out float v);
            saturation = (int)Math.Round(Mathf.Clamp01(s) * 127f);
            brightness = (int)Math.Round(Mathf.Clamp01(v) * 127f);
            return (int)Math.Round(Mathf.Clamp01(h) * 127f);
        }

        /// <summary>Confirm: the current appearance becomes the saved one, the picture is made again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveCharacterSettingsCallback()
        {
            if (m_appearanceController == null) return;
            m_savedAppearanceData = m_appearanceController.m_currentAppearanceData;
            if (m_characterSettings != null) m_characterSettings.m_value = m_savedAppearanceData;
            MarkProfilePictureDirty();
            ClosePanel();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkProfilePictureDirty()
        {
            m_profilePictureDirty = true;
            m_onProfilePictureDirty?.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetManagerAppearanceCallback()
        {
            if (m_appearanceController == null) return;
            m_appearanceController.SetAppearanceData(m_savedAppearanceData);
            m_appearanceController.ApplyUpdates(null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClosePanel() => m_panelOpen = false;

        /// <summary>The editor's grids: binding path -> the appearance field its selected row sets.</summary>
        public static readonly Dictionary<string, string> Selections = new()
        {
            ["manager.attiretop"] = "OutfitTorsoIndex", ["manager.attirebottom"] = "OutfitLegsIndex",
            ["manager.attireshoes"] = "OutfitFeetIndex", ["hairselection"] = "HairIndex",
            ["manager.headfacialhairstyle"] = "FacialHairIndex", ["manager.headnosestyle"] = "NoseIndex",
            ["manager.headmouthstyle"] = "MouthIndex", ["manager.headfaceshapestyle"] = "FaceShapeIndex",
            ["manager.headeyeshapestyle"] = "EyeShapeIndex", ["manager.headeyebrowstyle"] = "EyebrowIndex",
            ["manager.headeyeglassesstyle"] = "GlassesIndex", ["manager.headlipstickstyle"] = "MakeupIndex",
            ["manager.headfacepaintstyle"] = "FacePaintIndex",
            ["manager.attirescarf"] = "ScarfIndex", ["manager.attiregloves"] = "GlovesIndex",
            ["manager.attireleftwristwear"] = "LeftWristwearIndex", ["manager.attirerightwristwear"] = "RightWristwearIndex",
        };
        /// <summary>The grids of a page with a left and a right grid bind one path, each in a context of its
        /// own: data table -> its binding path -> the appearance field.</summary>
        public static readonly Dictionary<string, Dictionary<string, string>> Sides = new()
        {
            ["EyePatchesLeftStyleDataCollection"] = new() { ["selectedeyepatchindex"] = "EyePatchIndex" },
            ["EyePatchesRightStyleDataCollection"] = new() { ["selectedeyepatchindex"] = "EyePatchIndex" },
            ["HearingDevicesLeftStyleDataCollection"] = new() { ["selecteddevice"] = "LeftHearingDeviceIndex" },
            ["HearingDevicesRightStyleDataCollection"] = new() { ["selecteddevice"] = "RightHearingDeviceIndex" },
        };
        private readonly HashSet<Bindings> vinculadas = new();

        /// <summary>Publishes the avatar's indices on the editor's binding paths (no change event) and,
        /// the first time, listens to them: a new row goes into the avatar's data and is applied.</summary>
        public void BindSelections(Bindings bindings, Dictionary<string, string> selections = null)
        {
            foreach (var (caminho, campo) in selections ?? Selections)
            {
                if (!vinculadas.Contains(bindings))
                    bindings.Bind(caminho, this, new Bindings.ValueChangedCallback((_, v) => OnSelection(campo, v.AsInt())));
                var k = Bindings.GetKey(caminho);
                if (m_appearanceController != null)
                    bindings.Set(ref k, TypedValue.Create((int)typeof(AppearanceData).GetField(campo).GetValue(m_appearanceController.m_currentAppearanceData)), Bindings.SetFlags.None);
            }
            vinculadas.Add(bindings);
        }

        private void OnSelection(string campo, int indice)
        {
            if (campo == "HairIndex") { OnHairSelectionChanged(indice); return; }
            if (campo == "FacialHairIndex") { OnFacialHairSelectionChanged(indice); return; }
            if (m_appearanceController == null) return;
            object d = m_appearanceController.m_currentAppearanceData;
            typeof(AppearanceData).GetField(campo).SetValue(d, indice);
            m_appearanceController.SetAppearanceData((AppearanceData)d);
            m_appearanceController.ApplyUpdates(null);
        }
    }

    /// <summary>Makes the close-up face pictures of managers, one request per frame, cached per id.</summary>
    public class ManagerCloseupShotGenerator : MonoBehaviour
    {
        public class GenerateManagerCloseupRequest : Il2CppSystem.Object
        {
            public int ManagerUniqueId;
            public AppearanceData AppearanceData;
            public DynamicReference CharacterSettings;
            public Il2CppSystem.Action<Texture2D> OnTextureAvailable;
            public GenerateManagerCloseupRequest() { }
        }

        public static ManagerCloseupShotGenerator Instance { get; private set; }

        /// <summary>The avatar the close-ups are taken with.</summary>
        public AppearanceController m_rig;
        public int m_size = 256;
        public GenerateManagerCloseupRequest m_currentRequest;
        public Il2CppSystem.Collections.Generic.Queue<GenerateManagerCloseupRequest> m_closeupRequests = new();
        public Il2CppSystem.Collections.Generic.Dictionary<int, Texture2D> m_closeupCache = new();

        public ManagerCloseupShotGenerator() { }

        private void Awake() => Instance = this;
        protected override void AoDestruir() { if (ReferenceEquals(Instance, this)) Instance = null; }

        /// <summary>The cached picture at once, else a request joined or queued; settings without an
        /// appearance get null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetCloseupTexture(DynamicReference characterSettings, int uniqueId, Il2CppSystem.Action<Texture2D> onTextureAvailable)
        {
            if (m_closeupCache.TryGetValue(uniqueId, out var pronta) && pronta != null) { onTextureAvailable?.Invoke(pronta); return; }
            if (m_currentRequest != null && m_currentRequest.ManagerUniqueId == uniqueId)
            { m_currentRequest.OnTextureAvailable += onTextureAvailable; return; }
            foreach (var r in m_closeupRequests)
                if (r.ManagerUniqueId == uniqueId) { r.OnTextureAvailable += onTextureAvailable; return; }
            if (!(characterSettings?.m_value is AppearanceData)) { onTextureAvailable?.Invoke(null); return; }
            m_closeupRequests.Enqueue(new GenerateManagerCloseupRequest
            {
                ManagerUniqueId = uniqueId,
                AppearanceData = ManagerAppearanceModuleHelper.CreateAppearanceData(characterSettings),
                CharacterSettings = characterSettings,
                OnTextureAvailable = onTextureAvailable,
            });
        }

        /// <summary>Shows the manager's close-up in a screen image.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetManagerCloseupImage(SIImage image, DynamicReference characterSettings, int uniqueId)
        {
            if (image == null) return;
            GetCloseupTexture(characterSettings, uniqueId, new Il2CppSystem.Action<Texture2D>(t => { if (t != null) image.image = t; }));
        }

        private void Update()
        {
            if (m_currentRequest != null || m_closeupRequests.Count == 0) return;
            m_currentRequest = m_closeupRequests.Dequeue();
            Texture2D foto = null;
            if (m_rig != null)
            {
                m_rig.SetAppearanceData(m_currentRequest.AppearanceData);
                m_rig.ApplyUpdates(null);
                foto = CharacterPhotographer.Photograph(m_rig, m_size, "ManagerCloseup_" + m_currentRequest.ManagerUniqueId);
            }
            OnCloseupReady(foto);
        }

        /// <summary>The current request's picture is done (null: failed): cached and handed over.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCloseupReady(Texture2D closeupTexture)
        {
            var r = m_currentRequest;
            m_currentRequest = null;
            if (r == null) return;
            if (closeupTexture != null) m_closeupCache[r.ManagerUniqueId] = closeupTexture;
            r.OnTextureAvailable?.Invoke(closeupTexture);
        }
    }
}

namespace FM.UI.ManagerAppearance
{
    /// <summary>The editor's camera: which tab it frames, close or not.</summary>
    public class ManagerCloseUpCamera : MonoBehaviour
    {
        public enum TabType { Face, Hair, Body, Outfit, Accessories, Tattoos, Cosmetics }
        public TabType m_currentTab;
        public bool m_isCloseUp;
        public ManagerCloseUpCamera() { }

        public void OnCameraEvent(ManagerCloseUpCameraEvent e)
        {
            if (e == null) return;
            if (e.m_isTab || e.m_tabType != m_currentTab) m_currentTab = e.m_tabType;
            m_isCloseUp = e.m_isCloseUp;
        }
    }

    /// <summary>The event a camera menu item sends.</summary>
    public class ManagerCloseUpCameraEvent : Il2CppSystem.Object
    {
        public ManagerCloseUpCamera.TabType m_tabType;
        public bool m_isTab;
        public bool m_isCloseUp;
    }

    /// <summary>Menu event that moves the editor's camera to a tab, close or not.</summary>
    public class ManagerCloseUpCameraEventContext : EventContextBase
    {
        public ManagerCloseUpCamera.TabType m_tabType;
        public bool m_isTab;
        public bool m_isCloseUp;
        public ManagerCloseUpCameraEventContext() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FillEvent(Il2CppSystem.Object evt)
        {
            if (!(evt is ManagerCloseUpCameraEvent e)) return;
            e.m_tabType = m_tabType;
            e.m_isTab = m_isTab;
            e.m_isCloseUp = m_isCloseUp;
        }
    }
}

// Namespaces the plug-in imports without naming a type from them.
namespace FM.UI.Match
{
    /// <summary>The manager's avatar shown on the touchline during a match.</summary>
    public class MatchManagerAvatar : MonoBehaviour
    {
        public AppearanceController m_appearanceController;
        public MatchManagerAvatar() { }
    }
}

namespace FM.UI.CentralizedInstantiation
{
    /// <summary>Instantiates UI prefabs under a shared root (kept for its namespace, which a using of the plug-in names).</summary>
    public class CentralizedInstantiator : MonoBehaviour { }
}

namespace FM.UI.CharacterClothingCustomization
{
    /// <summary>The clothing customisation screen of a character (kept for its namespace, which a using of the plug-in names).</summary>
    public class CharacterClothingCustomizationPanel : MonoBehaviour { }
}

namespace FM.ClothManager
{
    /// <summary>Keeps the cloth-simulated parts of the avatars (kept for its namespace, which a using of the plug-in names).</summary>
    public class ClothSimulationRegistry : MonoBehaviour { }
}

namespace FM.Database
{
    /// <summary>A person record of the game's database (kept for its namespace, which a using of the plug-in names).</summary>
    public class DatabasePerson : Il2CppSystem.Object { }
}
