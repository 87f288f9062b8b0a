/*
 * Gives a derived type one shared instance of T, created when it is first needed.
 */
namespace Telnefen.Package.Tool
{
    public abstract class SingleTon<T> where T : new()
    {
        static T _instance;
        /// <summary>
        /// 单例获取
        /// </summary>
        public static T Instance
        {
            get
            {
                // The instance is created on the first read with T's parameterless constructor and
                // then reused.
                if (_instance == null)
                    _instance = new T();
                return _instance;
            }
        }
    }
}
