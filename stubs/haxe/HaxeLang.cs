// Stand-in for the haxe C# runtime (haxe.lang): the attribute, marker interfaces and generic array that
// src/HxArray.cs names, with no behaviour.
using System;

namespace haxe.lang
{
    /// <summary>Ties a non-generic interface to its generic type.</summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public class GenericInterfaceAttribute : Attribute
    {
        public GenericInterfaceAttribute(Type generic)
        {
        }
    }

    public interface IHxObject
    {
    }

    public interface IGenericObject
    {
    }
}

/// <summary>
/// The haxe runtime's generic array that src/HxArray.cs names in its attribute; nothing calls it.
/// </summary>
public class HxArray<T>
{
}
