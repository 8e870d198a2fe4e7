// Stand-in for Reflex (Reflex.Enums): lifetimes and resolution times of bindings.
namespace Reflex.Enums
{
    public enum Lifetime
    {
        Singleton
    }

    /// <summary>Eager singletons are built with the container; lazy ones on first resolve.</summary>
    public enum Resolution
    {
        Lazy,
        Eager
    }
}

namespace Reflex.Attributes
{
    /// <summary>Marks a field that the container fills (scene objects before Awake, GameObjectInjector).</summary>
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public sealed class InjectAttribute : System.Attribute { }
}
