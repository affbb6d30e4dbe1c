// Part of the example (the start), not of the game: sets serialized fields the way Unity's
// inspector does, so that scenes can be declared and edited by name ("GameFlow.chaseTime 5").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Inspector
{
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>A game or engine component type by its class name (GameFlow, Light...).</summary>
    public static Type ComponentType(string name)
    {
        foreach (var assembly in new[] { typeof(GameFlow).Assembly, typeof(Object).Assembly })
            foreach (var type in assembly.GetTypes())
                if (type.Name == name && typeof(Component).IsAssignableFrom(type)) return type;
        throw new ArgumentException($"No component type '{name}'.");
    }

    /// <summary>"set COMPONENT.FIELD[.FIELD or INDEX...] VALUE" on the scene's first component of that type.</summary>
    public static void Set(string path, string value)
    {
        int dot = path.IndexOf('.');
        if (dot < 0) throw new ArgumentException($"'{path}' names no field: COMPONENT.FIELD.");
        var type = ComponentType(path.Substring(0, dot));
        var found = Host.Components(type);
        if (found.Count == 0) throw new ArgumentException($"The scene has no {type.Name}.");
        Set(found[0], path.Substring(dot + 1), value);
        // The editor calls OnValidate after each inspector edit, and scripts apply their settings there.
        found[0].GetType().GetMethod("OnValidate", Fields)?.Invoke(found[0], null);
    }

    /// <summary>Sets a field path on an object; a text value is parsed to the field's type.</summary>
    public static void Set(object target, string path, object value)
        => Assign(target, path.Split('.'), 0, value);

    private static object Assign(object container, string[] parts, int i, object value)
    {
        string part = parts[i];
        if (container is IList list && int.TryParse(part, out int index))
        {
            var itemType = container is Array array ? array.GetType().GetElementType() : container.GetType().GetGenericArguments()[0];
            if (index == list.Count)
            {
                // One past the end grows the list, as the inspector's "+" does.
                if (container is Array old)
                {
                    var grown = Array.CreateInstance(itemType, old.Length + 1);
                    Array.Copy(old, grown, old.Length);
                    container = list = grown;
                }
                else list.Add(NewValue(itemType));
            }
            object item = i == parts.Length - 1 ? Convert(value, itemType) : Assign(list[index] ?? NewValue(itemType), parts, i + 1, value);
            list[index] = item;
            return container;
        }
        var field = FindField(container.GetType(), part)
                    ?? throw new ArgumentException($"{container.GetType().Name} has no field '{part}'.");
        object next = i == parts.Length - 1
            ? Convert(value, field.FieldType)
            : Assign(field.GetValue(container) ?? NewValue(field.FieldType), parts, i + 1, value);
        field.SetValue(container, next);
        return container;
    }

    private static FieldInfo FindField(Type type, string name)
    {
        for (var t = type; t != null; t = t.BaseType)
        {
            var field = t.GetField(name, Fields | BindingFlags.DeclaredOnly);
            if (field != null) return field;
        }
        return null;
    }

    private static object NewValue(Type type)
        => type == typeof(string) ? "" : type.IsArray ? Array.CreateInstance(type.GetElementType(), 0) : typeof(Object).IsAssignableFrom(type) ? null : Activator.CreateInstance(type);

    private static object Convert(object value, Type type)
    {
        if (!(value is string text) || type == typeof(string)) return value;
        if (text == "none") return null;
        if (typeof(Object).IsAssignableFrom(type)) return Reference(text, type);
        var culture = CultureInfo.InvariantCulture;
        if (type == typeof(float)) return float.Parse(text, culture);
        if (type == typeof(int)) return int.Parse(text, culture);
        if (type == typeof(bool)) return bool.Parse(text);
        if (type.IsEnum) return Enum.Parse(type, text, true);
        var numbers = Array.ConvertAll(text.Split(','), s => float.Parse(s, culture));
        if (type == typeof(Vector2)) return new Vector2(numbers[0], numbers[1]);
        if (type == typeof(Vector3)) return new Vector3(numbers[0], numbers[1], numbers[2]);
        if (type == typeof(Color)) return new Color(numbers[0], numbers[1], numbers[2], numbers.Length > 3 ? numbers[3] : 1f);
        throw new ArgumentException($"Can't read '{text}' as {type.Name}.");
    }

    /// <summary>Reads a text value for a reference field: a placeholder's name or a scene object's.</summary>
    private static object Reference(string text, Type type)
    {
        if (Placeholders.Find(text) is Object asset && type.IsInstanceOfType(asset)) return asset;
        foreach (var go in Host.Find(text))
        {
            if (type == typeof(GameObject)) return go;
            var component = go.GetComponent(type);
            if (component != null) return component;
        }
        throw new ArgumentException($"No placeholder or scene object '{text}' that is a {type.Name}.");
    }
}
