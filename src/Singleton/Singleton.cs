using System;

namespace QuikLauncher.Singleton
{
    /// <summary>
    /// The one instance of T, created on first use through T's private constructor.
    /// </summary>
    public static class Singleton<T> where T : class
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

        public static T Instance
        {
            get { return _instance.Value; }
        }
    }
}
