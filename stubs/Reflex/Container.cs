// Stand-in for Reflex (Reflex.Core): IInstaller, ContainerBuilder and Container with parent containers,
// singleton bindings (eager or lazy), constructor injection for RegisterType and factories for RegisterFactory.
using System;
using System.Collections.Generic;
using System.Linq;
using Reflex.Enums;

namespace Reflex.Core
{
    public interface IInstaller
    {
        void InstallBindings(ContainerBuilder builder);
    }

    public sealed class ContainerBuilder
    {
        private readonly List<(Type[] contracts, Binding binding)> _bindings = new List<(Type[], Binding)>();

        /// <summary>Builds the concrete type through its public constructor with the most parameters.</summary>
        public ContainerBuilder RegisterType(Type concrete, Type[] contracts, Lifetime lifetime, Resolution resolution)
        {
            _bindings.Add((contracts, new Binding(c => Construct(concrete, c), resolution)));
            return this;
        }

        public ContainerBuilder RegisterFactory<T>(Func<Container, T> factory, Lifetime lifetime, Resolution resolution)
        {
            _bindings.Add((new[] { typeof(T) }, new Binding(c => factory(c), resolution)));
            return this;
        }

        /// <summary>Later bindings of a contract replace earlier ones; eager singletons are built here, in order.</summary>
        internal Container Build(Container parent)
        {
            var container = new Container(parent);
            foreach (var (contracts, binding) in _bindings)
                foreach (var contract in contracts)
                    container._bindings[contract] = binding;
            foreach (var (_, binding) in _bindings)
                if (binding.Resolution == Resolution.Eager)
                    binding.Get(container);
            return container;
        }

        private static object Construct(Type concrete, Container container)
        {
            var ctor = concrete.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return ctor.Invoke(ctor.GetParameters().Select(p => container.Resolve(p.ParameterType)).ToArray());
        }
    }

    internal sealed class Binding
    {
        private readonly Func<Container, object> _create;
        private object _instance;
        private bool _built;

        public Binding(Func<Container, object> create, Resolution resolution)
        {
            _create = create;
            Resolution = resolution;
        }

        public Resolution Resolution { get; }

        public object Get(Container owner)
        {
            if (!_built)
            {
                _instance = _create(owner);
                _built = true;
            }
            return _instance;
        }
    }

    public sealed class Container
    {
        internal readonly Dictionary<Type, Binding> _bindings = new Dictionary<Type, Binding>();
        private readonly Container _parent;

        internal Container(Container parent)
        {
            _parent = parent;
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        /// <summary>The container resolves itself; other contracts are looked up here, then in the parents.
        /// A singleton is built by the container that holds its binding.</summary>
        public object Resolve(Type contract)
        {
            if (contract == typeof(Container)) return this;
            for (var c = this; c != null; c = c._parent)
                if (c._bindings.TryGetValue(contract, out var binding))
                    return binding.Get(c);
            throw new InvalidOperationException($"Reflex: no binding for {contract.FullName}");
        }
    }
}
