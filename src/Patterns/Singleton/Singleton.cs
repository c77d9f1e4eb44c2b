/*
 * Offers several ways to keep one shared instance per type. LazyInitializer runs a delegate on the
 * first read of Instance, guarded by double-checked locking. Singleton builds its instance in a
 * static constructor, so the factory runs once when the closed generic type is first touched,
 * while LazySingleton waits for the first read of Instance through a static LazyInitializer. The
 * factory type chooses how the instance is made: by a public parameterless constructor or by
 * Activator with nonpublic constructors allowed. The shorter generic forms only choose that
 * factory.
 */
using System;

namespace Common.Patterns.Singleton
{
    /// <summary>
    /// A thread safe implemenation of the postponed singleton pattern recommended by Jon Skeet
    /// http://csharpindepth.com/Articles/General/Singleton.aspx
    /// Use this class when:
    /// 1) you want to access your singleton during static initialization of a subclass of this class
    /// 2) you are not too worried about the object being created when you first use its value 
    /// 
    /// </summary>
    public class LazyInitializer<T> where T : class
    {
        /// <summary>
        /// Stays null until the initializer first returns a non-null value.
        /// </summary>
        private T mInstance = default(T);
        private Initializer mInitializer;

        public delegate T Initializer();

        public LazyInitializer(Initializer pInitializer)
        {
            mInitializer = pInitializer;
        }

        public T Instance
        {
            get
            {
                // The outer check skips the lock once the value is set; the inner check makes sure
                // only the first of several racing threads calls the initializer.
                if (mInstance == null)
                {
                    lock (this)
                    {
                        if (mInstance == null)
                        {
                            // Interlocked.Exchange stores with a full memory fence, so a thread
                            // that sees the value through the unlocked outer check also sees the
                            // object's construction. If the initializer returns null, the next
                            // read runs it again.
                            System.Threading.Interlocked.Exchange(ref mInstance, mInitializer());
                        }
                    }
                }

                return mInstance;
            }
        }
    }

    //
    // NOTE: The CreateInstance method below is basically a ValueFactory method which dramtically simplifiers bootstrapping
    //
    // For more verbose singleton bootstrapping (e.g. a chain of singleton dependencies mutually depending upon each other)
    // please subclass your singleton from LazySingleton<YourSingletonClassName, YourCustomFactoryClassName> 
    // 
    // e.g.
    // public class MySingleton : LazySingleton<MySingeton, MyLongbootStrapSequenceFactory> 
    // {
    //   .... your singleton class implementation
    // }
    //
    // internal class MyLongBootStrapSequenceFactory : SingletonFactory<MySingleton> 
    // {
    //    public override MySingleton CreateInstance()
    //    {
    //        .... your verbose singleton construction here
    //    }
    // }
    //
    // however, 99.99999999999999999999999999999999% of the time your service/presentation whatever
    // singleton implementation should fit into the following annotation based paradigm
    //
    // This is known as the Java Annotation idiom
    // This implementation is basically the Java Annotation idiom applied to the C# Language
    // In this annotation:
    // <INSTANCE_TYPE> 
    //   is the object that can only be created in its default private constructor
    // <FACTORY_TYPE> 
    //   is the default construction factory that should be used to build your instance IFF it
    //   needs to perform additional construction tasks not possible in the default construct (e.g. heavy static initialization)
    //
    // this pattern works well for reference counted service finders
    // it also works well for allocation of per resource SoftMutexes
    public abstract class SingletonFactory<INSTANCE_TYPE>
    {
        /// <summary>
        /// Builds the instance; each singleton type calls it once, from its static constructor or
        /// its lazy initializer.
        /// </summary>
        public abstract INSTANCE_TYPE CreateInstance();
    }

    // DO NOT NEST DEFAULT SINGLETON FACTORY CLASSES!
    public class DefaultSingletonFactory<INSTANCE_TYPE> : SingletonFactory<INSTANCE_TYPE> where INSTANCE_TYPE : new()
    {
        public override INSTANCE_TYPE CreateInstance()
        {
            // For a value type the default is never null, so its default is returned, such as 0
            // for int; reference types always go on to the parameterless constructor.
            if (default(INSTANCE_TYPE) != null)
            {
                return default(INSTANCE_TYPE);
            }

            return new INSTANCE_TYPE();
        }
    }

    public class ActivatorSingletonFactory<INSTANCE_TYPE> : SingletonFactory<INSTANCE_TYPE> where INSTANCE_TYPE : class
    {
        /// <summary>
        /// default bootstrap factory reflects via nonPublicConstructor (faster than normal dynamic activation)
        /// </summary>
        /// <returns></returns>
        public override INSTANCE_TYPE CreateInstance()
        {
            // true allows a nonpublic parameterless constructor, so a singleton can keep its
            // constructor private; without any parameterless constructor Activator throws
            // MissingMethodException.
            return Activator.CreateInstance(typeof(INSTANCE_TYPE), true) as INSTANCE_TYPE;
        }
    }

    public abstract class Singleton<INSTANCE_TYPE, FACTORY_TYPE>  
        where FACTORY_TYPE : SingletonFactory<INSTANCE_TYPE>, new()
    {
        // Explicit static constructor to tell C# compiler
        // not to mark type as beforefieldinit
        static Singleton()
        {
            // The runtime runs the static constructor once per closed generic type; an exception
            // from the factory here becomes a TypeInitializationException on every later use of
            // the type.
            FACTORY_TYPE lFactory = new FACTORY_TYPE();

            sInstance = lFactory.CreateInstance();
        }

        /// <summary>
        /// Set only by the static constructor and never changed afterwards.
        /// </summary>
        private static INSTANCE_TYPE sInstance;

        public static INSTANCE_TYPE Instance
        {
            get
            {
                return sInstance;
            }
        }
    }

    
    // if you want a singleton then you can choose which template you want to use
    public abstract class Singleton<INSTANCE_TYPE> : Singleton<INSTANCE_TYPE, DefaultSingletonFactory<INSTANCE_TYPE>>
        where INSTANCE_TYPE : new()
    {
    }

    /// <summary>
    /// Use this when the instance type hides its parameterless constructor; creation goes through
    /// ActivatorSingletonFactory.
    /// </summary>
    public abstract class SingletonNonPublicCtor<INSTANCE_TYPE> : Singleton<INSTANCE_TYPE, ActivatorSingletonFactory<INSTANCE_TYPE>>
        where INSTANCE_TYPE : class
    {
    }

    /// <summary>
    /// In contrast to the annotation idiom using Singleton<YourSingletonClass>, and instead of using LazySingleton<YourSingleton, YourCustomFactroy>
    /// the LazySingleton ensures that the instance is only constructed when the Instance property is called
    /// </summary>
    public abstract class LazySingleton<INSTANCE_TYPE, FACTORY_TYPE> 
        where INSTANCE_TYPE : class
        where FACTORY_TYPE : SingletonFactory<INSTANCE_TYPE>, new()
    {
        /// <summary>
        /// One initializer per closed generic type; the factory is created and called only on the
        /// first read of Instance.
        /// </summary>
        private static LazyInitializer<INSTANCE_TYPE> sInitializer = new LazyInitializer<INSTANCE_TYPE>( () =>
            {
                FACTORY_TYPE lFactory = new FACTORY_TYPE();
                return lFactory.CreateInstance();
            } );

        public static INSTANCE_TYPE Instance
        {
            get 
            {
                return sInitializer.Instance;
            }
        }

    }

    /// <summary>
    /// Short form that builds the instance through its public parameterless constructor on first
    /// read of Instance.
    /// </summary>
    public abstract class LazySingleton<INSTANCE_TYPE> : LazySingleton<INSTANCE_TYPE, DefaultSingletonFactory<INSTANCE_TYPE>>
        where INSTANCE_TYPE : class, new()
    {
    }


    // NOTE: All static methods on a singleton hierarchicy must be kept out of the base class otherwise we cannot overload static methods
}
