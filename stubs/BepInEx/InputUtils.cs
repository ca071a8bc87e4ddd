// Stand-in for LethalCompanyInputUtils: a class deriving from LcInputActions gets an InputAction for
// each of its properties marked [InputAction], bound to the key the attribute names.
using System;
using System.Reflection;
using UnityEngine.InputSystem;

namespace LethalCompanyInputUtils.Api;

[AttributeUsage(AttributeTargets.Property)]
public sealed class InputActionAttribute : Attribute
{
    public InputActionAttribute(string kbmPath)
    {
        KbmPath = kbmPath;
    }

    public string KbmPath { get; }
    public string Name { get; set; }
}

public abstract class LcInputActions
{
    protected LcInputActions()
    {
        foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            InputActionAttribute attribute = property.GetCustomAttribute<InputActionAttribute>();
            if (attribute != null) property.SetValue(this, new InputAction(attribute.KbmPath));
        }
    }
}
