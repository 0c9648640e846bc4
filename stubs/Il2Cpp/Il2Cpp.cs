/*
 * Stand-in for the Il2Cpp interop libraries (UnhollowerBaseLib, UnhollowerRuntimeLib and the
 * unhollowed Il2CppSystem). In the game they wrap objects of the Il2Cpp runtime; here every object
 * is a plain managed one, so a cast is a managed cast and an Il2Cpp type is the managed type.
 */
namespace UnhollowerBaseLib
{
    public class Il2CppObjectBase
    {
        /// <summary>Returns this object as T, or null when it is not one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace UnhollowerRuntimeLib
{
    public static class Il2CppType
    {
        public static System.Type From(System.Type type) => type;
    }
}

namespace Il2CppSystem
{
    public class Object : UnhollowerBaseLib.Il2CppObjectBase
    {
        /// <summary>Throws when the object is not a T, as the interop's cast does.</summary>
        public T Cast<T>() where T : UnhollowerBaseLib.Il2CppObjectBase => (T)(object)this;
        public System.Type GetIl2CppType() => GetType();
    }
}
