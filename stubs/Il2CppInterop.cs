// Stand-in for Il2CppInterop, which binds managed types to the IL2CPP runtime.
namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        // Outside IL2CPP the stand-in scene makes managed components directly: there is nothing to register.
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}
