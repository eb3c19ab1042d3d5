/*
 * Generic lazy singleton base. Reading Instance creates one T on first use through Activator,
 * which can call a non-public parameterless constructor. Double-checked locking makes sure
 * concurrent first reads produce a single object.
 */
using System;

namespace albeBex
{
    /// <summary>
    /// 单例基类
    /// !!重要: 不能在子类声明一个同名静态字段,会覆盖当前静态字段,同时无法调用当前构造函数
    /// </summary>
    [Preserve]
    public abstract class SingletonObject<T> where T : class
    {
        /// <summary>
        /// Static fields are separate for each closed generic type, so every T has its own instance
        /// and its own lock.
        /// </summary>
        protected static T _instance = null;

        public static T Instance
        {
            get
            {
                return _instance ?? CreateSingleInstance();
            }
        }

        /// <summary>
        /// 创建单例
        /// </summary>
        protected static T CreateSingleInstance()
        {
            if (_instance == null)
            {
                lock (_syncobj)
                {
                    if (_instance == null)
                    {
                        // If T has no parameterless constructor, Activator throws, and _instance
                        // stays null to be retried on the next read.
                        _instance = System.Activator.CreateInstance(typeof(T), true) as T;
                    }
                }
            }

            return _instance;
        }

        private static object _syncobj = new object();
    }
}
