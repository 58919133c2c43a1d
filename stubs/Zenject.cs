// Stand-in for the Zenject DI container: a small working container for the bindings this project makes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Zenject
{
    /// <summary>
    /// This stub takes fields only; Zenject also injects through [Inject] properties, methods and
    /// constructors.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class InjectAttribute : Attribute { }

    public interface IFactory<TParam1, TParam2, TValue>
    {
        TValue Create(TParam1 param1, TParam2 param2);
    }

    public abstract class MonoInstaller : MonoBehaviour
    {
        public DiContainer Container { get; internal set; }

        public abstract void InstallBindings();
    }

    public class Binding
    {
        public Type[] Contracts;
        public Type Concrete;
        public bool Single;
        public bool OnNewGameObject;
        public string GameObjectName;
        public string Group;
        private object instance;

        public Binding FromFactory<TFactory>()
        {
            Concrete = typeof(TFactory);
            return this;
        }

        public Binding FromNewComponentOnNewGameObject()
        {
            OnNewGameObject = true;
            return this;
        }

        public Binding WithGameObjectName(string name)
        {
            GameObjectName = name;
            return this;
        }

        public Binding UnderTransformGroup(string group)
        {
            Group = group;
            return this;
        }

        public Binding AsSingle()
        {
            Single = true;
            return this;
        }

        public object Instance(DiContainer container)
        {
            if (instance != null)
                return instance;
            var created = OnNewGameObject ? NewGameObject(container).AddComponent(Concrete) : Activator.CreateInstance(Concrete);
            container.Inject(created);
            if (Single)
                instance = created;
            return created;
        }

        private GameObject NewGameObject(DiContainer container)
        {
            var gameObject = new GameObject(GameObjectName ?? Concrete.Name);
            if (Group != null)
                gameObject.transform.parent = container.GroupTransform(Group);
            return gameObject;
        }
    }

    public class DiContainer
    {
        private readonly Dictionary<string, Transform> groups = new Dictionary<string, Transform>();
        public List<Binding> Bindings { get; } = new List<Binding>();

        public Binding BindInterfacesTo<T>() => Bind(typeof(T), typeof(T).GetInterfaces());

        public Binding BindIFactory<TParam1, TParam2, TValue>() => Bind(null, typeof(IFactory<TParam1, TParam2, TValue>));

        private Binding Bind(Type concrete, params Type[] contracts)
        {
            var binding = new Binding { Concrete = concrete, Contracts = contracts };
            Bindings.Add(binding);
            return binding;
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        /// <summary>
        /// When several bindings name the contract, this stub takes the last one added; Zenject's
        /// Resolve throws when more than one matches.
        /// </summary>
        public object Resolve(Type contract) => Bindings.Last(b => b.Contracts.Contains(contract)).Instance(this);

        /// <summary>Fills the object's [Inject] fields, its base classes' private ones included.</summary>
        public void Inject(object target)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.IsDefined(typeof(InjectAttribute)))
                        field.SetValue(target, Resolve(field.FieldType));
        }

        /// <summary>Injects the installer and runs its bindings on this container.</summary>
        public void Install(MonoInstaller installer)
        {
            Inject(installer);
            installer.Container = this;
            installer.InstallBindings();
        }

        internal Transform GroupTransform(string group)
        {
            if (!groups.ContainsKey(group))
                groups[group] = new GameObject(group).transform;
            return groups[group];
        }
    }
}
