/*
 * Links the video options controls to the renderer, camera effects and PlayerPrefs. Awake
 * registers a listener per control; most apply changes immediately, and many turn the active
 * camera off around the change. OnEnable then fills the controls, either from live engine state
 * when in game or from saved PlayerPrefs in the menu. While it does so, selfSet is true so the
 * guarded listeners skip their side effects. SaveSettings writes every control plus the resolution
 * picked in PopulateDropdownWithResolutions to PlayerPrefs and then calls
 * GameManager.ApplyVideoSettings. The static helpers push shadow and particle settings to the
 * "RuntimeBatching" object, tracked objects and weather systems.
 */
using System.Linq;

using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Rendering;
using Assets.Code.Utility;

using Smaa;

using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

using UnityStandardAssets.ImageEffects;

using Debug = UnityEngine.Debug;
using Light = UnityEngine.Light;
using Object = UnityEngine.Object;

namespace Assets.Code.UI.Options
{
    internal class VideoController : MonoBehaviour
    {
        /// <summary>
        /// Chooses where OnEnable reads from and which shadow listener Awake installs. True uses
        /// live engine state and changes every light; false uses PlayerPrefs and looks up only the
        /// sun light.
        /// </summary>
        [SerializeField]
        private bool inGame = true;
        [Header("UI Controls")]
        [SerializeField]
        private PopulateDropdownWithResolutions populateDropdownWithResolutions;
        [SerializeField]
        private Dropdown resolution;
        [SerializeField]
        private Toggle fullscreen;
        [SerializeField]
        private Toggle vsync;
        [SerializeField]
        private Dropdown shadows;
        [SerializeField]
        private Dropdown antiAliasing;
        [SerializeField]
        private Dropdown ssao;
        [SerializeField]
        private Toggle vignette;
        [SerializeField]
        private Toggle chromaticAberration;
        [SerializeField]
        private Dropdown quality;
        [SerializeField]
        private Slider drawDistance;
        [SerializeField]
        private Slider objectDistance;
        [SerializeField]
        private Dropdown particles;

        [Header("Camera Effects")]
        [SerializeField]
        private Light sunLight;
        [SerializeField]
        private Antialiasing fxaa;
        [SerializeField]
        private SMAA smaa;
        [SerializeField]
        private SSAOPro ssaoPro;
        [SerializeField]
        private VignetteAndChromaticAberration vignetteAndChromaticAberration;

        /// <summary>
        /// True only inside OnEnable. Setting a Dropdown value or Toggle isOn from code fires
        /// onValueChanged when the value changes, and this flag lets guarded listeners ignore those
        /// calls.
        /// </summary>
        private bool selfSet;

        private void OnEnable()
        {
            selfSet = true;
            if (this.inGame)
            {
                this.fullscreen.isOn = Screen.fullScreen;
                // Any nonzero vSyncCount counts as on.
                this.vsync.isOn = QualitySettings.vSyncCount != 0;
                this.shadows.value = this.GetShadows();
                this.antiAliasing.value = this.GetAA();
                this.ssao.value = this.GetSSAO();
                // Each effect toggle is on when its strength is nonzero. The listeners below set
                // these strengths to fixed values.
                this.vignette.isOn = vignetteAndChromaticAberration.intensity != 0;
                this.chromaticAberration.isOn = vignetteAndChromaticAberration.chromaticAberration != 0;
                this.drawDistance.value = this.GetDrawDistance();
                this.objectDistance.value = this.GetObjectDistance();
                this.particles.value = this.GetParticles();
            }
            else
            {
                this.fullscreen.isOn = Screen.fullScreen;
                if (PlayerPrefs.HasKey("vsync"))
                {
                    this.vsync.isOn = PlayerPrefs.GetInt("vsync") != 0;
                }
                if (PlayerPrefs.HasKey("shadows"))
                {
                    int s = PlayerPrefs.GetInt("shadows");
                    this.shadows.value = s;
                }
                if (PlayerPrefs.HasKey("AA"))
                {
                    string s = PlayerPrefs.GetString("AA");
                    // The stored text is mapped to an index: "FXAA" gives 1, "SMAA" gives 2, and
                    // any other text gives 0. This relies on the dropdown listing the options in
                    // that order.
                    this.antiAliasing.value = s == "FXAA" ? 1 : (s == "SMAA" ? 2 : 0);
                }
                if (PlayerPrefs.HasKey("SSAO"))
                {
                    string s = PlayerPrefs.GetString("SSAO");
                    // The saved text is matched against the option labels. FindIndex returns -1
                    // when no label matches.
                    this.ssao.value = this.ssao.options.FindIndex(ss => ss.text == s);
                }
                if (PlayerPrefs.HasKey("vignette"))
                {
                    int s = PlayerPrefs.GetInt("vignette");
                    this.vignette.isOn = s != 0;
                }
                if (PlayerPrefs.HasKey("chromatic"))
                {
                    int s = PlayerPrefs.GetInt("chromatic");
                    this.chromaticAberration.isOn = s != 0;
                }
                if (PlayerPrefs.HasKey("drawdistance"))
                {
                    float s = PlayerPrefs.GetFloat("drawdistance");
                    this.drawDistance.value = s;
                }
                if (PlayerPrefs.HasKey("objectdistance"))
                {
                    int s = PlayerPrefs.GetInt("objectdistance");
                    // The saved value is in world units and the slider holds a fraction of the far
                    // clip plane. For example, 512 with a far plane of 1024 gives 0.5.
                    this.objectDistance.value = s/Engine.MainCamera.farClipPlane;
                }
                if (PlayerPrefs.HasKey("particles"))
                {
                    int s = PlayerPrefs.GetInt("particles");
                    this.particles.value = s;
                }
            }
            // Quality comes from QualitySettings in both modes, not from PlayerPrefs.
            this.quality.value = this.GetQuality();
            selfSet = false;
        }

        private int GetParticles()
        {
            // Falls back to option 2 when nothing has been saved.
            return PlayerPrefs.HasKey("particles") ? PlayerPrefs.GetInt("particles") : 2;
        }

        private int GetShadows()
        {
            // Falls back to option 3 when nothing has been saved.
            return PlayerPrefs.HasKey("shadows") ? PlayerPrefs.GetInt("shadows") : 3;
        }

        private int GetQuality()
        {
            return QualitySettings.GetQualityLevel();
        }

        private int GetSSAO()
        {
            // Disabled SSAO maps to option 0. Otherwise the SampleCount name with spaces removed
            // is matched against the option labels, and no match also gives 0. This pairs with
            // SetSSAO, which treats option n as enum value n-1.
            if (!ssaoPro.enabled)
            {
                return 0;
            }
            Dropdown.OptionData optionData =
                this.ssao.options.FirstOrDefault(o => o.text == ssaoPro.Samples.ToString().Replace(" ", string.Empty));
            if (optionData == null)
            {
                return 0;
            }
            return this.ssao.options.IndexOf(optionData);
        }

        private int GetAA()
        {
            // Returns the first option whose label names an enabled effect. If both effects are
            // enabled, the one listed first wins.
            for (int i = 0; i < this.antiAliasing.options.Count; i++)
            {
                if ((fxaa.enabled && this.antiAliasing.options[i].text == "FXAA") ||
                    (smaa.enabled && this.antiAliasing.options[i].text == "SMAA"))
                {
                    return i;
                }
            }
            return 0;
        }

        private float GetDrawDistance()
        {
            // The inverse of the draw distance listener, where far = 144 + 880 * value. A far
            // plane of 584 gives (584 - 144) / 880 = 0.5.
            float f = Engine.MainCamera.farClipPlane - 144;
            return f/880f;
        }

        private float GetObjectDistance()
        {
            int f = GameManager.Instance.ObjectDistance;
            return f/Engine.MainCamera.farClipPlane;
        }

        private void Awake()
        {
            // The camera is cycled off and on even while selfSet is true; only the vSyncCount
            // change is skipped.
            this.vsync.onValueChanged.AddListener(value =>
                {
                    this.ToggleCamera(false);
                    if (!selfSet)
                    {
                        QualitySettings.vSyncCount = value ? 1 : 0;
                    }
                    this.ToggleCamera(true);
                });
            if (this.inGame)
            {
                // In game, every Light in the scene is adjusted, the sun gets soft shadows or
                // none, and the mode is stored in GameManager and PlayerPrefs. Mesh casting is
                // reconfigured only for values above 0.
                this.shadows.onValueChanged.AddListener(value =>
                    {
                        if (!selfSet)
                        {
                            this.ToggleCamera(false);
                            FindObjectsOfType<Light>().ForEach(l => SetShadowCasting(value, l));
                            sunLight.shadows = value > 0 ? LightShadows.Soft : LightShadows.None;
                            GameManager.shadowMode = value;
                            if (value > 0)
                            {
                                ConfigureShadows(value);
                            }
                            PlayerPrefs.SetInt("shadows", value);
                            this.ToggleCamera(true);
                        }
                    });
            }
            else
            {
                this.shadows.onValueChanged.AddListener(value =>
                    {
                        if (!selfSet)
                        {
                            this.ToggleCamera(false);
                            GameManager.shadowMode = value;
                            // The sun is resolved lazily: first the "Light" child under "Sky
                            // Dome", otherwise the first directional light. First throws if the
                            // scene has no directional light.
                            if (sunLight == null)
                            {
                                GameObject go = GameObject.Find("Sky Dome");
                                if (go)
                                {
                                    this.sunLight = go.transform.FindChildRecursive("Light", true).GetComponent<Light>();
                                }
                                else
                                {
                                    Light[] lights = FindObjectsOfType<Light>();
                                    this.sunLight = lights.First(l => l.type == LightType.Directional);
                                }
                            }
                            sunLight.shadows = value > 0 ? LightShadows.Soft : LightShadows.None;
                            if (value > 0)
                            {
                                ConfigureShadows(value);
                            }
                            PlayerPrefs.SetInt("shadows", value);
                            this.ToggleCamera(true);
                        }
                    });
            }
            // SetAA and SetSSAO have no selfSet check, so loading values in OnEnable also applies
            // them to the effects.
            this.antiAliasing.onValueChanged.AddListener(this.SetAA);
            this.ssao.onValueChanged.AddListener(this.SetSSAO);
            if (this.vignetteAndChromaticAberration != null && !selfSet)
            {
                this.vignette.onValueChanged.AddListener(
                    value =>
                    {
                        // The effect component stays enabled only while vignette or chromatic
                        // aberration is nonzero, so turning both toggles off disables it.
                        vignetteAndChromaticAberration.intensity = value ? 0.117f : 0.0f;
                        vignetteAndChromaticAberration.enabled = this.vignetteAndChromaticAberration.chromaticAberration > 0 ||
                                          this.vignetteAndChromaticAberration.intensity > 0;
                    });
                this.chromaticAberration.onValueChanged.AddListener(
                    value =>
                    {
                        vignetteAndChromaticAberration.chromaticAberration = value ? 1.94f : 0.0f;
                        vignetteAndChromaticAberration.enabled = this.vignetteAndChromaticAberration.chromaticAberration > 0 ||
                                          this.vignetteAndChromaticAberration.intensity > 0;
                    });
            }
            this.quality.onValueChanged.AddListener(
                value =>
                {
                    if (!selfSet)
                    {
                        // SetQualityLevel applies the whole preset, including its own vSyncCount.
                        // The next line reapplies the toggle so the user's vsync choice survives a
                        // quality change.
                        if (value != QualitySettings.GetQualityLevel())
                        {
                            this.ToggleCamera(false);
                            QualitySettings.SetQualityLevel(value);
                            QualitySettings.vSyncCount = this.vsync.isOn ? 1 : 0;
                            string name = QualitySettings.names[value];
                            this.ToggleCamera(true);
                        }
                    }
                });
            this.drawDistance.onValueChanged.AddListener(value =>
                {
                    if (!selfSet && Engine.Valid)
                    {
                        // A slider range of 0 to 1 spans a far plane of 144 to 1024. Object
                        // distance is then recomputed so it keeps the same fraction of the new far
                        // plane; for example, 0.5 of 1024 gives 512.
                        Engine.MainCamera.farClipPlane = 144 + (880*value);
                        GameManager.Instance.ObjectDistance = (int)(objectDistance.value*Engine.MainCamera.farClipPlane);
                    }
                });
            this.objectDistance.onValueChanged.AddListener(value =>
                {
                    if (!selfSet && Engine.Valid)
                    {
                        // The fraction is converted to whole world units: 0.5 with a far plane of
                        // 1024 gives 512.
                        GameManager.Instance.ObjectDistance = (int)(value*Engine.MainCamera.farClipPlane);
                    }
                });
            this.particles.onValueChanged.AddListener(value =>
                {
                    if (!selfSet)
                    {
                        // Indices 0 and 1 pass through and any higher index becomes 2.
                        // ConfigureParticles, however, receives the raw index.
                        GameManager.ParticleQuality = (ParticleQuality) (value == 0 ? 0 : value == 1 ? 1 : 2);
                        ConfigureParticles(value);
                    }
                });
        }

        /// <summary>
        /// Does nothing when the engine is not valid, for example in the menu.
        /// </summary>
        private void ToggleCamera(bool v)
        {
            if (Engine.Valid)
            {
                Controls.Instance.CurrentCamera.enabled = v;
            }
        }

        /// <summary>
        /// Applies the mesh shadow mode to the "RuntimeBatching" object if one exists. When the
        /// engine is valid, it also applies the mode to every tracked object.
        /// </summary>
        public static void ConfigureShadows(int value)
        {
            GameObject go = GameObject.Find("RuntimeBatching");
            if (go != null)
            {
                SetShadowMode(value, go);
            }
            if (Engine.Valid)
            {
                foreach (GameObject go2 in Engine.ObjectTracker.TrackedObjects)
                {
                    SetShadowMode(value, go2);
                }
            }
        }

        /// <summary>
        /// Runs only when the engine is valid. It applies the quality to every tracked object and
        /// to the rain and snow systems when they exist.
        /// </summary>
        internal static void ConfigureParticles(int value)
        {
            if (Engine.Valid)
            {
                foreach (GameObject tracked in Engine.ObjectTracker.TrackedObjects)
                {
                    SetParticleQuality((ParticleQuality) value, tracked);
                }
                if (GameManager.Instance.RainSystem != null)
                {
                    SetParticleQuality((ParticleQuality) value, GameManager.Instance.RainSystem);
                }
                if (GameManager.Instance.SnowSystem != null)
                {
                    SetParticleQuality((ParticleQuality) value, GameManager.Instance.SnowSystem);
                }
            }
        }

        public static void SetParticleQuality(ParticleQuality pq, GameObject go)
        {
            if (go == null)
            {
                return;
            }
            // Passing true includes inactive children, so hidden effects are also updated.
            ParticleQualityManager[] pqs = go.GetComponentsInChildren<ParticleQualityManager>(true);
            foreach (ParticleQualityManager particleQualityManager in pqs)
            {
                particleQualityManager.SetQuality(pq);
            }
        }

        public static void SetShadowMode(int value, GameObject go)
        {
            if (go == null)
            {
                return;
            }
            // Objects tagged "Light" have only their child light adjusted; their renderers are
            // left unchanged.
            if (go.CompareTag("Light"))
            {
                SetShadowCasting(value, go.GetComponentInChildren<Light>(true));
                return;
            }
            MeshRenderer[] renderers = go.GetComponentsInChildren<MeshRenderer>(true);
            if (renderers.Length == 0)
            {
                return;
            }
            foreach (MeshRenderer ren in renderers)
            {
                ShadowCastingMode c;
                // Value 1 turns shadows off for renderers tagged "Flower" or "Vegetable". Value 2
                // turns them off for "Flower" only. Any other value, 3 included, turns shadows on
                // for every renderer.
                switch (value)
                {
                    case 1:
                        c = ren.gameObject.tag.In("Flower", "Vegetable")
                            ? ShadowCastingMode.Off
                            : ShadowCastingMode.On;
                        break;
                    case 2:
                        c = ren.gameObject.CompareTag("Flower")
                            ? ShadowCastingMode.Off
                            : ShadowCastingMode.On;
                        break;
                    default:
                        c = ShadowCastingMode.On;
                        break;
                }
                ren.shadowCastingMode = c;
            }
        }

        public static void SetShadowCasting(int value, Light light)
        {
            // Spot and point lights lose their shadows whatever the value. Only directional lights
            // follow it, and other light types are left untouched.
            switch (light.type)
            {
                case LightType.Spot:
                case LightType.Point:
                    light.shadows = LightShadows.None;
                    break;
                case LightType.Directional:
                    light.shadows = value > 0 ? LightShadows.Soft : LightShadows.None;
                    break;
            }
        }

        /// <summary>
        /// The two branches differ only in the vsync source: in game it comes from QualitySettings,
        /// in the menu from the toggle. Object distance is saved in world units, the slider
        /// fraction times the current far plane.
        /// </summary>
        public void SaveSettings()
        {
            if (this.inGame)
            {
                PlayerPrefs.SetInt("fullScreen", this.fullscreen.isOn ? 1 : 0);
                PlayerPrefs.SetInt("vsync", QualitySettings.vSyncCount != 0 ? 1 : 0);
                PlayerPrefs.SetInt("shadows", this.shadows.value);
                // The option label is stored rather than its index. OnEnable maps the label back
                // to an index.
                PlayerPrefs.SetString("AA", this.antiAliasing.options[this.antiAliasing.value].text);
                PlayerPrefs.SetString("SSAO", this.ssao.options[this.ssao.value].text);
                PlayerPrefs.SetInt("vignette", this.vignette.isOn ? 1 : 0);
                PlayerPrefs.SetInt("chromatic", this.chromaticAberration.isOn ? 1 : 0);
                PlayerPrefs.SetFloat("drawdistance", this.drawDistance.value);
                PlayerPrefs.SetInt("objectdistance", (int)(this.objectDistance.value*Engine.MainCamera.farClipPlane));
                PlayerPrefs.SetInt("particles", this.particles.value);
            }
            else
            {
                PlayerPrefs.SetInt("fullScreen", this.fullscreen.isOn ? 1 : 0);
                PlayerPrefs.SetInt("vsync", this.vsync.isOn ? 1 : 0);
                PlayerPrefs.SetInt("shadows", this.shadows.value);
                PlayerPrefs.SetString("AA", this.antiAliasing.options[this.antiAliasing.value].text);
                PlayerPrefs.SetString("SSAO", this.ssao.options[this.ssao.value].text);
                PlayerPrefs.SetInt("vignette", this.vignette.isOn ? 1 : 0);
                PlayerPrefs.SetInt("chromatic", this.chromaticAberration.isOn ? 1 : 0);
                PlayerPrefs.SetFloat("drawdistance", this.drawDistance.value);
                PlayerPrefs.SetInt("objectdistance", (int)(this.objectDistance.value*Engine.MainCamera.farClipPlane));
                PlayerPrefs.SetInt("particles", this.particles.value);
            }
            PlayerPrefs.SetInt("res_width", this.populateDropdownWithResolutions.SelectedWidth);
            PlayerPrefs.SetInt("res_height", this.populateDropdownWithResolutions.SelectedHeight);
            PlayerPrefs.SetInt("res_hz", this.populateDropdownWithResolutions.SelectedHz);
            GameManager.ApplyVideoSettings();
        }

        private void SetSSAO(int option)
        {
            if (option == 0)
            {
                ssaoPro.enabled = false;
            }
            else
            {
                ssaoPro.enabled = true;
                // Option 1 selects enum value 0, option 2 selects value 1, and so on.
                ssaoPro.Samples = (SSAOPro.SampleCount) (option - 1);
            }
        }

        private void SetAA(int option)
        {
            // At most one effect is enabled at a time: 0 turns both off, 1 enables FXAA, and 2 or
            // higher enables SMAA.
            switch (option)
            {
                case 0:
                    this.fxaa.enabled = this.smaa.enabled = false;
                    break;
                case 1:
                    this.fxaa.enabled = true;
                    this.smaa.enabled = false;
                    break;
                default:
                    this.fxaa.enabled = false;
                    this.smaa.enabled = true;
                    break;
            }
        }
    }
}
