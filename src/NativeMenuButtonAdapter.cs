/*
 * Reads and writes private state of the game's MenuButton and its selectable element through
 * reflection. The member handles are looked up once when the type initializes. A missing member
 * leaves a null handle, so getters return the type's default and field setters do nothing.
 * SetValue by name also tries an auto-property backing field and then a property setter before it
 * logs a warning. Higher-level helpers use these to rename the button, enable or disable it, reset
 * hover and click state, replace the click handler, and make sure the selectable element has a
 * menu ID.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace REPOModSkillTree;

/// <summary>
/// Centralizes reflected access to MenuButton and MenuSelectableElement
/// internals that have no public wrapper.
/// </summary>
internal sealed class NativeMenuButtonAdapter
{
    internal MenuButton Component { get; }
    internal Button Button => GetValue<Button>(ButtonField);
    internal TextMeshProUGUI Text => GetValue<TextMeshProUGUI>(TextField);
    internal GameObject GameObject => Component.gameObject;
    internal bool Disabled
    {
        get => GetValue<bool>(DisabledField);
        set => SetValue(DisabledField, value);
    }
    /// <summary>
    /// Compared as a UnityEngine.Object, so a destroyed popup also counts as absent.
    /// </summary>
    internal bool HasPopup => GetValue<Object>(PopupField) != null;

    internal string EnsureSelectableMenuId()
    {
        // Reads the element through the property first, then through the field.
        MenuSelectableElement selectable = SelectableElementProperty?.GetValue(Component, null) as MenuSelectableElement
            ?? GetValue<MenuSelectableElement>(SelectableElementField);
        if (selectable == null)
            return null;

        string id = SelectableMenuIdProperty?.GetValue(selectable, null) as string
            ?? SelectableMenuIdField?.GetValue(selectable) as string;
        // When no ID is stored yet, one is generated from the element's GameObject and written
        // back through the setter or the field, so later calls read the same ID; null is returned
        // if it cannot be stored.
        if (string.IsNullOrEmpty(id))
        {
            id = SemiFunc.MenuGetSelectableID(selectable.gameObject);
            MethodInfo setter = SelectableMenuIdProperty?.GetSetMethod(true);
            if (setter != null)
                setter.Invoke(selectable, new object[] { id });
            else if (SelectableMenuIdField != null)
                SelectableMenuIdField.SetValue(selectable, id);
            else
            {
                Plugin.Logger.LogError("Could not set the MenuSelectableElement ID; required field/property is missing.");
                return null;
            }
        }
        return id;
    }

    internal NativeMenuButtonAdapter(MenuButton component)
    {
        Component = component;
    }

    /// <summary>Replaces the built-in UnityEvent, removing stale captured listeners.</summary>
    internal bool ReplaceClickAction(UnityAction listener)
    {
        // Writes a fresh event into Button's private m_OnClick, so every listener on the old
        // event, including inspector-assigned ones, is dropped and only the given listener
        // remains; returns false if the button or the field is missing.
        Button button = Button;
        if (button == null || ClickEventField == null)
            return false;

        var replacement = new Button.ButtonClickedEvent();
        replacement.AddListener(listener);
        ClickEventField.SetValue(button, replacement);
        return true;
    }

    internal T GetValue<T>(FieldInfo field)
    {
        // A missing field yields default(T); for example, Disabled then reads false.
        return field == null ? default : (T)field.GetValue(Component);
    }

    internal void SetValue(string fieldName, object value)
    {
        // Tries the plain field first, then the compiler-generated backing field of an
        // auto-property named fieldName.
        FieldInfo field = FindField(typeof(MenuButton), fieldName, "<" + fieldName + ">k__BackingField");
        if (field != null)
        {
            SetValue(field, value);
            return;
        }

        // Fall back to a writable property of the same name.
        MethodInfo setter = AccessTools.Property(typeof(MenuButton), fieldName)?.GetSetMethod(true);
        if (setter != null)
        {
            setter.Invoke(Component, new[] { value });
            return;
        }

        Plugin.Logger.LogWarning($"Could not set MenuButton member '{fieldName}' because no field or writable property exists.");
    }

    private static FieldInfo FindField(System.Type type, string fieldName, string backingFieldName)
    {
        // Covers instance and static members, public and non-public.
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        return type.GetField(fieldName, flags) ?? type.GetField(backingFieldName, flags);
    }

    private void SetValue(FieldInfo field, object value)
    {
        field?.SetValue(Component, value);
    }

    internal void SetTextString(string value)
    {
        SetValue(TextStringField, value);
    }

    internal void SetText(string value)
    {
        // Updates both the visible text and the stored buttonTextString.
        Text.text = value;
        SetTextString(value);
    }

    internal void SetDisabled(bool disabled)
    {
        // Keeps the game's disabled flag and Unity's Button.interactable in step.
        Disabled = disabled;
        if (Button != null)
            Button.interactable = !disabled;
    }

    internal void ResetHoverState()
    {
        // OnHoverEnd runs only if the button was hovering, so the game's own handler ends the
        // hover before the flags and timers are zeroed.
        if (GetValue<bool>(HoveringField))
            OnHoverEndMethod?.Invoke(Component, null);
        SetValue(HoveringField, false);
        SetValue(HoverTimerField, 0f);
        SetValue(ClickedField, false);
        SetValue(ClickTimerField, 0f);
    }

    /// <summary>
    /// Resolved once at type initialization; AccessTools.Field returns null for a member that does
    /// not exist, and the accessors above accept a null handle.
    /// </summary>
    private static readonly FieldInfo ButtonField = AccessTools.Field(typeof(MenuButton), "button");
    private static readonly FieldInfo TextField = AccessTools.Field(typeof(MenuButton), "buttonText");
    private static readonly FieldInfo DisabledField = AccessTools.Field(typeof(MenuButton), "disabled");
    private static readonly FieldInfo HoveringField = AccessTools.Field(typeof(MenuButton), "hovering");
    private static readonly FieldInfo HoverTimerField = AccessTools.Field(typeof(MenuButton), "hoverTimer");
    private static readonly FieldInfo ClickedField = AccessTools.Field(typeof(MenuButton), "clicked");
    private static readonly FieldInfo ClickTimerField = AccessTools.Field(typeof(MenuButton), "clickTimer");
    private static readonly MethodInfo OnHoverEndMethod = AccessTools.Method(typeof(MenuButton), "OnHoverEnd");
    private static readonly FieldInfo PopupField = AccessTools.Field(typeof(MenuButton), "menuButtonPopUp");
    private static readonly FieldInfo TextStringField = AccessTools.Field(typeof(MenuButton), "buttonTextString");
    private static readonly FieldInfo SelectableElementField = FindField(typeof(MenuButton), "menuSelectableElement", "<menuSelectableElement>k__BackingField");
    private static readonly PropertyInfo SelectableElementProperty = AccessTools.Property(typeof(MenuButton), "menuSelectableElement");
    private static readonly FieldInfo SelectableMenuIdField = FindField(typeof(MenuSelectableElement), "menuID", "<menuID>k__BackingField");
    private static readonly PropertyInfo SelectableMenuIdProperty = AccessTools.Property(typeof(MenuSelectableElement), "menuID");
    /// <summary>
    /// m_OnClick is the private field behind Button.onClick in Unity UI.
    /// </summary>
    private static readonly FieldInfo ClickEventField = typeof(Button).GetField("m_OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
}
