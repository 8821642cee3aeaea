// Stand-in for the game engine's types that the plug-in and the console use; not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Object
{
    public string name = "";

    /// <summary>
    /// Only null gives false here; in Unity a destroyed object also converts to false.
    /// </summary>
    public static implicit operator bool(Object obj) => obj is not null;
}

public class Component : Object
{
    public GameObject gameObject;

    public T GetComponent<T>() where T : Component => gameObject.TryGetComponent(out T component) ? component : null;
}

public class MonoBehaviour : Component
{
}

public class GameObject : Object
{
    private readonly List<Component> m_components = new List<Component>();

    public GameObject(string name)
    {
        this.name = name;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    // As the engine does, the component's Awake runs as soon as it is added.
    public Component AddComponent(Type type)
    {
        Component component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        m_components.Add(component);
        type.GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.Invoke(component, null);
        return component;
    }

    public bool TryGetComponent<T>(out T component) where T : Component
    {
        component = (T)m_components.Find(c => c is T);
        return component is not null;
    }
}

public struct Vector3
{
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }
}

public static class Mathf
{
    public static int RoundToInt(float f) => (int)Math.Round(f);
}
