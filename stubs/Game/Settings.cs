// Stand-in for the game: Zorro.Settings (settings, handler, saving), the settings menu and the game's own settings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.Settings;
using Zorro.Settings.UI;

namespace Zorro.Settings
{
    public interface ISettingsSaveLoad
    {
        bool TryLoad<T>(string key, out T value);
        void Save<T>(string key, T value);
    }

    // Keeps saved values in memory.
    public class MemorySettingsSaveLoad : ISettingsSaveLoad
    {
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public bool TryLoad<T>(string key, out T value)
        {
            if (values.TryGetValue(key, out var v) && v is T t) { value = t; return true; }
            value = default;
            return false;
        }

        public void Save<T>(string key, T value) => values[key] = value;
    }

    public interface IExposedSetting
    {
        SettingCategory GetSettingCategory();
        string GetDisplayName();
    }

    public abstract class Setting : IDisposable
    {
        protected string Key => GetType().FullName;

        public abstract void Load(ISettingsSaveLoad loader);
        public abstract void Save(ISettingsSaveLoad saver);
        public abstract void ApplyValue();
        public virtual void Dispose() { }
    }

    public abstract class BoolSetting : Setting
    {
        public bool Value { get; protected set; }

        protected abstract bool GetDefaultValue();

        public override void Load(ISettingsSaveLoad loader)
            => Value = loader.TryLoad(Key, out bool v) ? v : GetDefaultValue();

        public override void Save(ISettingsSaveLoad saver) => saver.Save(Key, Value);

        // The menu's change: set, save, apply.
        public void SetValue(bool value, ISettingHandler handler)
        {
            Value = value;
            handler?.SaveSetting(this);
            ApplyValue();
        }
    }

    public abstract class FloatSetting : Setting
    {
        public float Value { get; protected set; }
        public float MinValue { get; private set; }
        public float MaxValue { get; private set; } = 1f;

        protected abstract float GetDefaultValue();
        protected abstract float2 GetMinMaxValue();

        public override void Load(ISettingsSaveLoad loader)
        {
            float2 mm = GetMinMaxValue();
            MinValue = mm.x;
            MaxValue = mm.y;
            Value = Clamp(loader.TryLoad(Key, out float v) ? v : GetDefaultValue());
        }

        public override void Save(ISettingsSaveLoad saver) => saver.Save(Key, Value);
        public virtual float Clamp(float value) => Mathf.Clamp(value, MinValue, MaxValue);
        public virtual string Expose(float result) => result.ToString("0.00");

        public void SetValue(float value, ISettingHandler handler)
        {
            Value = Clamp(value);
            handler?.SaveSetting(this);
            ApplyValue();
        }
    }

    public abstract class IntSetting : Setting
    {
        public int Value { get; protected set; }

        public abstract int GetDefaultValue();

        public override void Load(ISettingsSaveLoad loader)
            => Value = loader.TryLoad(Key, out int v) ? v : GetDefaultValue();

        public override void Save(ISettingsSaveLoad saver) => saver.Save(Key, Value);

        public void SetValue(int value, ISettingHandler handler)
        {
            Value = value;
            handler?.SaveSetting(this);
            ApplyValue();
        }
    }

    public abstract class EnumSetting : IntSetting
    {
        public abstract List<string> GetChoices();
        public virtual bool IsValidValue(int value) => true;
    }

    public abstract class KeyCodeSetting : IntSetting
    {
        protected abstract KeyCode GetDefaultKey();
        public override int GetDefaultValue() => (int)GetDefaultKey();
        public override void ApplyValue() { }
    }

    public class SettingsHandler : ISettingHandler
    {
        private readonly List<Setting> settings = new List<Setting>();
        private readonly ISettingsSaveLoad saveLoad;

        public SettingsHandler() : this(new MemorySettingsSaveLoad()) { }

        // Creates every [ContentWarningSetting] type of the loaded assemblies.
        public SettingsHandler(ISettingsSaveLoad saveLoad)
        {
            this.saveLoad = saveLoad;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (var type in LoadableTypes(asm))
                {
                    if (type != null && !type.IsAbstract && type.IsSubclassOf(typeof(Setting))
                        && type.GetCustomAttribute<ContentWarningSettingAttribute>() != null)
                        AddSetting((Setting)Activator.CreateInstance(type));
                }
            }
        }

        private static Type[] LoadableTypes(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types; }
            catch { return Type.EmptyTypes; }
        }

        public void AddSetting(Setting setting)
        {
            settings.Add(setting);
            setting.Load(saveLoad);
            setting.ApplyValue();
        }

        public T GetSetting<T>() where T : Setting => settings.OfType<T>().FirstOrDefault();

        public List<Setting> GetSettings(SettingCategory category)
            => settings.Where(s => s is IExposedSetting e && e.GetSettingCategory() == category).ToList();

        public void SaveSetting(Setting setting) => setting.Save(saveLoad);
    }
}

namespace Zorro.Settings.UI
{
    public interface ISettingHandler
    {
        void SaveSetting(Setting setting);
    }

    // A settings row: holds its setting.
    public class SettingUI : MonoBehaviour
    {
        public Setting setting;

        public virtual void Setup(Setting setting, ISettingHandler settingHandler) => this.setting = setting;
    }

    public class BoolSettingUI : SettingUI
    {
        public Toggle toggle;

        public override void Setup(Setting setting, ISettingHandler settingHandler)
        {
            base.Setup(setting, settingHandler);
            var bs = (BoolSetting)setting;
            toggle.SetIsOnWithoutNotify(bs.Value);
            toggle.onValueChanged.AddListener(v => bs.SetValue(v, settingHandler));
        }
    }
}

public enum SettingCategory
{
    Graphics = 0,
    Audio,
    General,
    Hotkeys,
}

[AttributeUsage(AttributeTargets.Class)]
public class ContentWarningSettingAttribute : Attribute { }

// A category tab of the settings menu.
public class SettingsTab : MonoBehaviour
{
    public SettingCategory category;
    public TextMeshProUGUI label;

    private void Awake()
    {
        var button = GetComponent<Button>();
        if (button != null) button.onClick.AddListener(Select);
    }

    public void Select() => Singleton<SettingsMenu>.Instance.SelectCategory(category);
}

public class SettingsMenu : Singleton<SettingsMenu>
{
    public List<SettingsTab> tabs = new List<SettingsTab>();
    public Transform tabsRoot;
    public Transform content;
    public List<SettingUI> rows = new List<SettingUI>();
    public SettingCategory currentCategory;

    protected override void Awake()
    {
        base.Awake();
        tabsRoot = Child(transform, "Tabs").transform;
        content = Child(transform, "Content").transform;
        foreach (var (cat, text) in new[] { (SettingCategory.Graphics, "GRAPHICS"), (SettingCategory.Audio, "AUDIO"),
                     (SettingCategory.General, "GENERAL"), (SettingCategory.Hotkeys, "HOTKEYS") })
        {
            var go = Child(tabsRoot, text);
            go.AddComponent<Image>();
            go.AddComponent<Button>();
            var tab = go.AddComponent<SettingsTab>();
            tab.category = cat;
            tab.label = Child(go.transform, "Label").AddComponent<TextMeshProUGUI>();
            tab.label.text = text;
            tabs.Add(tab);
        }
    }

    // Rebuilds the rows: one per setting of the category.
    public void SelectCategory(SettingCategory category)
    {
        currentCategory = category;
        foreach (var row in rows)
            if (row != null) Destroy(row.gameObject);
        rows.Clear();
        var handler = GameHandler.Instance != null ? GameHandler.Instance.SettingsHandler : null;
        if (handler == null) return;
        foreach (var setting in handler.GetSettings(category))
        {
            var go = Child(content, setting.GetType().Name);
            var label = Child(go.transform, "Label").AddComponent<TextMeshProUGUI>();
            label.text = ((IExposedSetting)setting).GetDisplayName();
            SettingUI ui;
            if (setting is BoolSetting)
            {
                var bui = go.AddComponent<BoolSettingUI>();
                var tgo = Child(go.transform, "Toggle");
                bui.toggle = tgo.AddComponent<Toggle>();
                bui.toggle.targetGraphic = tgo.AddComponent<Image>();
                bui.toggle.graphic = Child(tgo.transform, "Checkmark").AddComponent<Image>();
                ui = bui;
            }
            else
            {
                // In this stub, float, int and enum settings get only a label and a bare SettingUI
                // row with no control to change them, where the game's settings menu gives them
                // controls of their own.
                ui = go.AddComponent<SettingUI>();
            }
            ui.Setup(setting, handler);
            rows.Add(ui);
        }
    }

    private static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }
}

// --- The game's own settings ---

public abstract class VolumeSetting : FloatSetting, IExposedSetting
{
    public AudioMixerGroup mixerGroup;

    protected VolumeSetting(string groupName) => mixerGroup = GameAudioMixer.Group(groupName);

    protected override float GetDefaultValue() => 0.5f;
    protected override float2 GetMinMaxValue() => new float2(0f, 1f);
    public SettingCategory GetSettingCategory() => SettingCategory.Audio;
    public abstract string GetDisplayName();

    // The game's linear-to-dB conversion.
    protected void SetMixer(string param)
        => mixerGroup?.audioMixer.SetFloat(param, Mathf.Log10(Mathf.Max(Value, 0.0001f)) * 20f);
}

[ContentWarningSetting]
public class MasterVolumeSetting : VolumeSetting
{
    public MasterVolumeSetting() : base("Master") { }
    public override string GetDisplayName() => "Master Volume";
    public override void ApplyValue() => SetMixer("MasterVolume");
}

[ContentWarningSetting]
public class SFXVolumeSetting : VolumeSetting
{
    public SFXVolumeSetting() : base("SFX") { }
    public override string GetDisplayName() => "SFX Volume";
    public override void ApplyValue() => SetMixer("SFXVolume");
}

[ContentWarningSetting]
public class VoiceVolumeSetting : VolumeSetting
{
    public VoiceVolumeSetting() : base("Voice") { }
    public override string GetDisplayName() => "Voice Volume";
    public override void ApplyValue() => SetMixer("VoiceVolume");
}

[ContentWarningSetting]
public class MaxFramerateSetting : IntSetting, IExposedSetting
{
    public override int GetDefaultValue() => 144;
    public override void ApplyValue() => Application.targetFrameRate = Value;
    public SettingCategory GetSettingCategory() => SettingCategory.Graphics;
    public string GetDisplayName() => "Max Framerate";
}

[ContentWarningSetting]
public class ShadowQualitySetting : EnumSetting, IExposedSetting
{
    public override List<string> GetChoices() => new List<string> { "Low", "Medium", "High" };
    public override int GetDefaultValue() => 2;
    public SettingCategory GetSettingCategory() => SettingCategory.Graphics;
    public string GetDisplayName() => "Shadow Quality";

    public override void ApplyValue()
    {
        if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
        {
            urp.shadowDistance = 25f * (1 << Value);
            urp.shadowCascadeCount = Value + 1;
        }
    }
}

[ContentWarningSetting]
public class LanguageSetting : EnumSetting, IExposedSetting
{
    public override List<string> GetChoices() => new List<string> { "English", "Español", "Русский" };
    public override int GetDefaultValue() => 0;
    public SettingCategory GetSettingCategory() => SettingCategory.General;
    public string GetDisplayName() => "Language";
    public override void ApplyValue() { }
}
