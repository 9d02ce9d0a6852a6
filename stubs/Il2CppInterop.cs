// Stand-in for Il2CppInterop and the Il2CppSystem types it wraps: managed objects stand for the
// game's IL2CPP objects, so casts are plain casts and a converted delegate keeps the managed one.
using System;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes {
    public class Il2CppObjectBase {
        public T Cast<T>() where T : Il2CppObjectBase => TryCast<T>() ?? throw new InvalidCastException($"{GetType()} is not {typeof(T)}.");
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}
namespace Il2CppInterop.Runtime {
    public static class DelegateSupport {
        public static T ConvertDelegate<T>(Delegate target) where T : Il2CppSystem.Delegate, new() => new T { Target = target };
    }
}
namespace Il2CppSystem {
    public class Delegate : Il2CppObjectBase { internal System.Delegate Target; }
    public sealed class Action<T> : Delegate { public void Invoke(T value) => ((System.Action<T>)Target)(value); }
}
