/*
 * Gives each type T a shared static instance, created when the class is first used.
 */
namespace Network
{
    public class CoreInstance<T> where T : new()
    {
        public static readonly T Instance = new T();
    }
}
