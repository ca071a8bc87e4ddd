using System;
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace SelfSortingStoragePLUS.StandIns;

/// <summary>
/// Two extra slots in Lethal Company's Change keybinds menu, for swapping an
/// item to the left or to the right.
/// </summary>
internal sealed class SwapKeybinds : LcInputActions
{
    [InputAction("<Keyboard>/leftBracket", Name = "Swap item left")]
    public InputAction SwapLeft { get; set; }

    [InputAction("<Keyboard>/rightBracket", Name = "Swap item right")]
    public InputAction SwapRight { get; set; }
}

/// <summary>
/// Registration and polling for the swap keys. Lethal Company's input system
/// shows every action decorated with [InputAction] on the rebinds screen, and
/// lets the player remap it there, so the key is stored in LC's own keybinds
/// file and needs nothing from BepInEx's configuration.
/// </summary>
internal static class StandInKeybinds
{
    private static SwapKeybinds actions;

    /// <summary>
    /// Safe to skip: with no registration the keys just do nothing, and the
    /// rest of the mod is unaffected.
    /// </summary>
    internal static void Initialize()
    {
        // Registration can fail when the input library is absent or incompatible; actions then
        // stays null and both lookups below treat that as unbound.
        try
        {
            actions = new SwapKeybinds();
        }
        catch (Exception e)
        {
            SelfSortingStoragePLUS.Logger.LogWarning("[StandIns] Could not add the swap keys to Change keybinds: " + e.Message);
        }
    }

    internal static bool WasPressed(bool right)
    {
        // Null when registration failed, which reads as not pressed.
        InputAction action = right ? actions?.SwapRight : actions?.SwapLeft;
        return action != null && action.triggered;
    }

    /// <summary>
    /// The key's name, as the rebinds screen shows it.
    /// </summary>
    internal static string KeyName(bool right)
    {
        InputAction action = right ? actions?.SwapRight : actions?.SwapLeft;
        string label = action?.GetBindingDisplayString();
        if (string.IsNullOrEmpty(label)) return "-";

        // The display string may list several bindings separated by '|'; only the first non-empty
        // one is shown, and "-" stands for no binding.
        foreach (string alternative in label.Split('|'))
        {
            string trimmed = alternative.Trim();
            if (trimmed.Length > 0) return trimmed;
        }
        return "-";
    }
}
