// Stand-in for the Unity engine: objects, components and a transform tree, with no scene or rendering.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    /// <summary>Copies the original and places the copy last under parent.</summary>
    public static T Instantiate<T>(T original, Transform parent) where T : Component
    {
        var copy = (T)original.MemberwiseClone();
        copy._transform = null;
        parent.Attach(copy.transform);
        return copy;
    }
}

public class Component : Object
{
    internal Transform? _transform;

    public Transform transform => _transform ??= this as Transform ?? new Transform(this);

    public T? GetComponent<T>() where T : class => transform.Owner as T;

    /// <summary>Calls the named method on this object, as the engine calls Awake and OnDestroy.</summary>
    public void SendMessage(string methodName) =>
        GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!
            .Invoke(this, null);
}

public class Behaviour : Component
{
}

public class MonoBehaviour : Behaviour
{
}

public sealed class Transform : Component
{
    private readonly List<Transform> _children = new();
    private Transform? _parent;

    public Transform(Component? owner = null)
    {
        Owner = owner ?? this;
    }

    internal Component Owner { get; }
    public int childCount => _children.Count;

    public Transform GetChild(int index) => _children[index];

    public void SetSiblingIndex(int index)
    {
        _parent!._children.Remove(this);
        _parent._children.Insert(index, this);
    }

    public void DetachChildren()
    {
        foreach (var child in _children)
            child._parent = null;
        _children.Clear();
    }

    internal void Attach(Transform child)
    {
        child._parent = this;
        _children.Add(child);
    }
}
