/*
 * Provides three helpers: an event whose handlers are stored through WeakEventRegistry, a typed
 * wrapper over WeakReference, and an XML formatter built on XmlSerializer. WeakEvent hands each
 * add and remove to the registry as callbacks that rewrite its combined delegate.
 * XmlStreamFormatter writes with serializers cached in a static map shared by all instances, keyed
 * by the object's runtime type and the set of extra types. It reads by building, on first use, a
 * map from root-element keys to registered types, then caching one deserializer per instance for
 * each root element. XmlStreamFormatterWithContext runs the same calls inside a serialization
 * context scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Utility
{
    [Serializable]
    public class WeakEvent<E>
    {
        /// <summary>
        /// Combined multicast delegate of all attached handlers. It is null when no handler is
        /// attached, and every reader copies it into a local before testing it.
        /// </summary>
        private E mEventHandlers;
        private Func<IWeakEventRegistrySignatures, E> mWeakHandlerGetter;

        public WeakEvent(Func<IWeakEventRegistrySignatures, E> pWeakHandlerGetter)
        {
            mWeakHandlerGetter = pWeakHandlerGetter;
        }

        /// <summary>
        /// Changes this instance in place and returns it, so "evt += h" assigns the same object
        /// back to the field.
        /// </summary>
        public static WeakEvent<E> operator +(WeakEvent<E> pWeakEventHandlers, E pNewHandler)
        {
            pWeakEventHandlers.Add(pNewHandler);
            return pWeakEventHandlers;
        }

        public static WeakEvent<E> operator -(WeakEvent<E> pWeakEventHandlers, E pHandlerToRemove)
        {
            pWeakEventHandlers.Remove(pHandlerToRemove);
            return pWeakEventHandlers;
        }

        public Delegate[] GetInvocationList()
        {
            // Copying the field first means a concurrent Remove that clears it between the null
            // test and the call cannot leave a null delegate to dereference.
            E handlers = mEventHandlers;
            if (handlers == null)
            {
                return new Delegate[0];
            }

            return (handlers as Delegate).GetInvocationList();
        }

        public E Fire
        {
            get
            {
                E handlers = mEventHandlers;
                if (handlers == null)
                {
                    // When no handlers exist, Fire returns whatever mWeakHandlerGetter builds from
                    // the registry's empty handler instance, not the null field.
                    return mWeakHandlerGetter(WeakEventRegistry.EmptyWeakEventRegistryHandlers.Instance);
                }

                return handlers;
            }
        }

        public void Add(E pHandler)
        {
            // The registry receives an add callback, the handler, the getter and a remove
            // callback, and it decides when each callback runs.
            WeakEventRegistry.Register<E>(delegate (E eh)
            {
                // Delegate.Combine with a null first argument returns the handler alone, so the
                // first add needs no special case.
                mEventHandlers = (E)(object)Delegate.Combine(mEventHandlers as Delegate, eh as Delegate);
            }, pHandler, mWeakHandlerGetter, delegate (E eh)
            {
                // Delegate.Remove returns null once the last handler is gone, which sends Fire
                // back to the empty-registry fallback.
                mEventHandlers = (E)(object)Delegate.Remove(mEventHandlers as Delegate, eh as Delegate);
            });
        }

        public void Remove(E pHandler)
        {
            WeakEventRegistry.Unregister<E>(delegate (E eh)
            {
                // Removes the last matching occurrence of eh from the list, and assigns the result
                // back to the field before returning it.
                return mEventHandlers = (E)(object)Delegate.Remove(mEventHandlers as Delegate, eh as Delegate);
            }, pHandler);
        }
    }

    public sealed class WeakReference<T> where T : class
    {
        /// <summary>
        /// Untyped weak reference that does the tracking. Both constructors set it, and nothing
        /// else assigns it.
        /// </summary>
        private WeakReference mRef;

        public WeakReference(T pTarget)
        {
            mRef = new WeakReference(pTarget);
        }

        public WeakReference(T pTarget, bool pTrackResurrection)
        {
            mRef = new WeakReference(pTarget, pTrackResurrection);
        }

        public T Target
        {
            get
            {
                if (mRef == null)
                {
                    return null;
                }

                // Gives null if the target has been collected, or if the stored object is not a T.
                return mRef.Target as T;
            }
            set
            {
                mRef.Target = value;
            }
        }

        public bool TrackResurrection
        {
            get
            {
                if (mRef == null)
                {
                    return false;
                }

                return mRef.TrackResurrection;
            }
        }
    }
}

namespace Common.Serialization.Formatter
{
    public class XmlStreamFormatter : IStreamFormatter
    {
        /// <summary>
        /// Root types. EnsureConstructed turns them into the reader's type map, and GetSerializer
        /// binds them as extra types on every write. They must be non-null before the first read.
        /// </summary>
        private System.Type[] mTypes;
        /// <summary>
        /// Extra types that writers bind only when the object is non-null. When present, they also
        /// switch readers to the constructor that takes overrides.
        /// </summary>
        private System.Type[] mContainedTypes;
        /// <summary>
        /// Per-instance cache of deserializers. Each key is a root local name, followed by a space
        /// and the namespace URI when one is present.
        /// </summary>
        private System.Collections.Hashtable mDeSerializerMap;
        private System.Threading.ReaderWriterLock mDeSerializerMapLock;
        /// <summary>
        /// Stays null until EnsureConstructed builds it, so a null value means the type map has not
        /// been built yet.
        /// </summary>
        private Dictionary<string, TypeInfo> mTypeMap;
        private System.Xml.Serialization.XmlAttributeOverrides mAttributeOverrides;
        private System.Xml.Serialization.XmlSerializerNamespaces mNamespaces;
        /// <summary>
        /// Serializer cache of this formatter: the static one without attribute overrides, else
        /// the one of its overrides object, since a serializer is built with them.
        /// </summary>
        private Dictionary<System.Type, Dictionary<System.Type[], System.Xml.Serialization.XmlSerializer>> mSerializerMap;
        private class TypeInfo
        {
            public System.Type mType;
            public string mNamespace;
            public TypeInfo()
            {
                mType = null;
                mNamespace = null;
            }
            public TypeInfo(System.Type pType, string pNamespace)
            {
                mType = pType;
                mNamespace = pNamespace;
            }
        }

        public XmlStreamFormatter(System.Type[] pTypes)
        {
            CommonConstruct(pTypes, null, null, null);
        }
        public XmlStreamFormatter(System.Type[] pTypes, System.Type[] pContainedTypes)
        {
            CommonConstruct(pTypes, pContainedTypes, null, null);
        }
        public XmlStreamFormatter(System.Type[] pTypes, System.Type[] pContainedTypes, System.Xml.Serialization.XmlAttributeOverrides pAttributeOverrides)
        {
            CommonConstruct(pTypes, pContainedTypes, pAttributeOverrides, null);
        }
        public XmlStreamFormatter(System.Type[] pTypes, System.Type[] pContainedTypes, System.Xml.Serialization.XmlAttributeOverrides pAttributeOverrides, System.Xml.Serialization.XmlSerializerNamespaces pNamespaces)
        {
            CommonConstruct(pTypes, pContainedTypes, pAttributeOverrides, pNamespaces);
        }

        private void CommonConstruct(System.Type[] pTypes, System.Type[] pContainedTypes, System.Xml.Serialization.XmlAttributeOverrides pAttributeOverrides, System.Xml.Serialization.XmlSerializerNamespaces pNamespaces)
        {
            mDeSerializerMap = new System.Collections.Hashtable();
            mDeSerializerMapLock = new System.Threading.ReaderWriterLock();
            mTypes = pTypes;
            mContainedTypes = pContainedTypes;
            mAttributeOverrides = pAttributeOverrides;
            mNamespaces = pNamespaces;
            mSerializerMap = (pAttributeOverrides == null) ? sSerializerMap : sOverridesSerializerMaps.GetOrCreateValue(pAttributeOverrides);
        }

        public System.Type[] TargetTypes
        {
            get
            {
                return mTypes;
            }
        }

        public System.Type[] TargetContainedTypes
        {
            get
            {
                return mContainedTypes;
            }
        }

        /// <summary>
        /// Determines if the formatter can read a stream.
        /// </summary>
        /// <param name="pStream">Stream to read</param>
        /// <param name="pLen">Optional length</param>
        /// <returns>true if stream can be deseriealized, false if not</returns>
        public virtual bool CanRead(System.IO.Stream pStream, System.Nullable<int> pLen)
        {
            // Builds the type map before any lookup, because GetSuitableDeserializer reads
            // mTypeMap without checking it.
            EnsureConstructed();
            // A null XmlResolver means DTD or entity references are never fetched from outside.
            // Reading the root element moves pStream forward, so a caller that then calls Read
            // must reset the position itself.
            System.Xml.XmlReader reader = new System.Xml.XmlTextReader(pStream) { XmlResolver = null };
            // Gives null only when the stream has no start element. A root element that is not
            // registered throws InvalidOperationException instead of returning false.
            System.Xml.Serialization.XmlSerializer deserializer = GetSuitableDeserializer(reader);

            return (deserializer != null);
        }

        /// <summary>
        /// Reads a stream and returns an instance of its contents.
        /// </summary>
        /// <param name="pStream">Stream to read</param>
        /// <param name="pLen">Optional length</param>
        /// <returns>The deserialized instance, or null if no deserializer applies.</returns>
        public virtual object Read(System.IO.Stream pStream, System.Nullable<int> pLen)
        {
            EnsureConstructed();
            System.Xml.XmlReader reader = new System.Xml.XmlTextReader(pStream) { XmlResolver = null };
            System.Xml.Serialization.XmlSerializer deserializer = GetSuitableDeserializer(reader);

            object result = null;
            if (deserializer != null)
            {
                // The reader is left on the root element, so Deserialize starts from that element.
                result = deserializer.Deserialize(reader);
            }

            return result;
        }

        /// <summary>
        /// Reads from an XmlReader and returns an instance of its contents.
        /// </summary>
        /// <param name="pReader">Reader to read</param>
        /// <returns>The deserialized instance, or null if no deserializer applies.</returns>
        public virtual object Read(System.Xml.XmlReader pReader)
        {
            EnsureConstructed();
            System.Xml.Serialization.XmlSerializer deserializer = GetSuitableDeserializer(pReader);

            object result = null;
            if (deserializer != null)
            {
                result = deserializer.Deserialize(pReader);
            }

            return result;
        }

        /// <summary>
        /// Serializes instance into the stream.
        /// </summary>
        /// <param name="pStream">Stream to write</param>
        /// <param name="pObj">Instance to serialize.</param>
        public virtual void Write(System.IO.Stream pStream, object pObj)
        {
            // Write does not pass mNamespaces, unlike the Serialize methods below.
            System.Xml.Serialization.XmlSerializer ser = GetSerializer(pObj);
            ser.Serialize(pStream, pObj);
        }

        public virtual void Write(System.Xml.XmlWriter pWriter, object pObj)
        {
            System.Xml.Serialization.XmlSerializer ser = GetSerializer(pObj);
            ser.Serialize(pWriter, pObj);
        }

        public void WriteRaw(System.IO.Stream pStream, byte[] pByteArr)
        {
            // Serializes the byte array like any other object: its runtime type, byte[], becomes
            // the cache key.
            Write(pStream, pByteArr);
        }

        private System.Xml.Serialization.XmlSerializer GetSerializer(object pObj)
        {
            // Use an explicit serializer as the XmlSerializer constructor leaks files and causes memory pressure.
            // See: http://support.microsoft.com/default.aspx?scid=kb;en-us;886385&Product=netfx11
            System.Xml.Serialization.XmlSerializer ser = null;
            // A null object uses typeof(object) as the cache key and binds only mTypes, because
            // contained types are added only for non-null objects.
            System.Type t = typeof(object);
            List<System.Type> lTypes = new List<System.Type>();

            if (mTypes != null)
            {
                lTypes.AddRange(mTypes);
            }
            if (pObj != null)
            {
                t = pObj.GetType();
                if (mContainedTypes != null)
                {
                    lTypes.AddRange(mContainedTypes);
                }
            }

            // The map is shared by every formatter instance with the same overrides. A missing entry
            // is added under the write guard and then checked again, because another thread may
            // have added it first.
            using (new Threading.ReaderWriterLockGuard(sSerializerMapLock, Threading.ReaderWriterLockGuard.LockType.ForReading))
            {
                if (!mSerializerMap.ContainsKey(t))
                {
                    using (new Threading.ReaderWriterLockGuard(sSerializerMapLock, Threading.ReaderWriterLockGuard.LockType.ForWriting))
                    {
                        if (!mSerializerMap.ContainsKey(t))
                        {
                            mSerializerMap[t] = new Dictionary<System.Type[], System.Xml.Serialization.XmlSerializer>();
                        }
                    }
                }

                // Each inner map lists the serializers built for that runtime type, one for each
                // distinct set of extra types.
                Dictionary<System.Type[], System.Xml.Serialization.XmlSerializer> contentItemMap = mSerializerMap[t];
                System.Type[] typesToBindTo = lTypes.ToArray();
                // Matches on set contents rather than array reference. For example, mTypes {A} and
                // mContainedTypes {B} give [A,B], which reuses a serializer cached under [B,A].
                KeyValuePair<System.Type[], System.Xml.Serialization.XmlSerializer> kvp = contentItemMap.FirstOrDefault(k => IsSame(k.Key, typesToBindTo));
                if (kvp.Key == null)
                {
                    using (new Threading.ReaderWriterLockGuard(sSerializerMapLock, Threading.ReaderWriterLockGuard.LockType.ForWriting))
                    {
                        // Searched again under the write guard, so two threads that both missed
                        // build only one serializer.
                        kvp = contentItemMap.FirstOrDefault(k => IsSame(k.Key, typesToBindTo));
                        if (kvp.Key == null)
                        {
                            // The attribute overrides are used when building the serializer, and
                            // they pick the map it is cached in.
                            ser = new System.Xml.Serialization.XmlSerializer(t, mAttributeOverrides, typesToBindTo, null, null);
                            contentItemMap[typesToBindTo] = ser;
                        }
                        else
                        {
                            ser = kvp.Value;
                        }
                    }
                }
                else
                {
                    ser = kvp.Value;
                }
            }

            return ser;
        }

        private bool IsSame<T>(IEnumerable<T> pList1, IEnumerable<T> pList2) where T : class
        {
            // Checks set equality using the types' default equality, ignoring both order and
            // duplicates. For example, {A,A,B} equals {B,A}, and an empty list equals only another
            // empty list.
            return pList1.Except(pList2).Count() == 0 && pList2.Except(pList1).Count() == 0;
        }

        private System.Xml.Serialization.XmlSerializer GetSuitableDeserializer(System.Xml.XmlReader pReader)
        {
            System.Xml.Serialization.XmlSerializer deserializer = null;

            // IsStartElement skips the XML declaration, whitespace and comments, leaving the
            // reader on the root element. If no start element follows, there is nothing to match.
            if (!pReader.IsStartElement())
            {
                return null;
            }

            string elementName = pReader.LocalName;
            string elementURI = pReader.NamespaceURI;
            if ((elementURI != null) && (elementURI.Length > 0))
            {
                // Builds the same key form as EnsureConstructed. For example, <order
                // xmlns="urn:a"> gives "order urn:a", while a root with no namespace gives just
                // "order".
                elementName = elementName + " " + elementURI;
            }

            using (Threading.ReaderWriterLockGuard readLock = new Threading.ReaderWriterLockGuard(mDeSerializerMapLock, Threading.ReaderWriterLockGuard.LockType.ForReading))
            {
                object obj = mDeSerializerMap[elementName];
                if (obj == null)
                {
                    // Takes the write guard to build and store a deserializer on a cache miss. It
                    // does not check the map again, so two threads that miss at the same time may
                    // each build one, and the last one stored wins.
                    using (Threading.ReaderWriterLockGuard writeLock = new Threading.ReaderWriterLockGuard(mDeSerializerMapLock, Threading.ReaderWriterLockGuard.LockType.ForWriting))
                    {
                        System.Type elementType = null;
                        TypeInfo ti = null;

                        bool found = mTypeMap.TryGetValue(elementName, out ti);
                        if (found)
                        {
                            elementType = ti.mType;
                        }

                        if (elementType == null)
                        {
                            // A root element with no registered type is an error rather than a
                            // null result, so CanRead and Read throw in this case.
                            throw new System.InvalidOperationException("Unable to deserialize XML Stream. Type name \"" + elementName + "\" is not registered with XmlStreamFormatter for deserialization");
                        }

                        if ((mContainedTypes != null) && (mContainedTypes.Length > 0))
                        {
                            // With contained types, the deserializer uses the overrides and the
                            // extra types, and it has no default namespace.
                            obj = new System.Xml.Serialization.XmlSerializer(elementType, mAttributeOverrides, mContainedTypes, null, null);
                        }
                        else
                        {
                            // Without contained types, the document's own namespace becomes the
                            // default namespace, and the attribute overrides are not applied.
                            obj = new System.Xml.Serialization.XmlSerializer(elementType, elementURI);
                        }
                        mDeSerializerMap[elementName] = obj;
                        deserializer = obj as System.Xml.Serialization.XmlSerializer;
                    }
                }
                else
                {
                    deserializer = obj as System.Xml.Serialization.XmlSerializer;
                }
            }

            return deserializer;
        }

        private void EnsureConstructed()
        {
            if (mTypeMap != null)
            {
                return;
            }
            // Locks on the deserializer map object and tests mTypeMap again inside the lock, so
            // only one thread builds the type map.
            lock (mDeSerializerMap)
            {
                if (mTypeMap != null)
                {
                    return;
                }
                Dictionary<string, TypeInfo> typeMap = new Dictionary<string, TypeInfo>();
                foreach (System.Type t in mTypes)
                {
                    object[] elemAttrArray = t.GetCustomAttributes(typeof(System.Xml.Serialization.XmlRootAttribute), true);
                    object[] typeAttrArray = t.GetCustomAttributes(typeof(System.Xml.Serialization.XmlTypeAttribute), true);
                    // A type with neither XmlRoot nor XmlType is registered under its plain class
                    // name, which serves as both keys.
                    string key = t.Name;
                    string namespaceFromAttributes = string.Empty;
                    string alternateKey = key;

                    if ((elemAttrArray.Length > 0) || (typeAttrArray.Length > 0))
                    {
                        // get information about element (root)
                        if (elemAttrArray.Length > 0)
                        {
                            System.Xml.Serialization.XmlRootAttribute elemAttr = elemAttrArray[0] as System.Xml.Serialization.XmlRootAttribute;
                            string elementName = elemAttr.ElementName;
                            if ((elementName != null) && (elementName.Length > 0))
                            {
                                // An empty XmlRoot element name keeps the class name. For example,
                                // [XmlRoot(Namespace="urn:a")] on Order gives the key "Order
                                // urn:a".
                                key = elementName;
                            }
                            namespaceFromAttributes = elemAttr.Namespace;

                            if ((namespaceFromAttributes != null) && (namespaceFromAttributes.Length > 0))
                            {
                                // alternateKey keeps the name without its namespace, so a document
                                // whose root has no namespace still finds the type.
                                alternateKey = key;
                                // With XmlType present, the block below appends the namespace.
                                if (typeAttrArray.Length == 0)
                                {
                                    key = key + " " + namespaceFromAttributes;
                                }
                            }
                        }

                        // Overriding element name or namespace with type name and namespace
                        if (typeAttrArray.Length > 0)
                        {
                            // Only the first XmlTypeAttribute is used, because every path through
                            // the loop that reaches its end ends with a break.
                            foreach (System.Xml.Serialization.XmlTypeAttribute typeAttr in typeAttrArray)
                            {
                                if ((typeAttr.TypeName != null) && (typeAttr.TypeName.Length > 0))
                                {
                                    // A non-empty XmlType name replaces any name taken from
                                    // XmlRoot, and it also becomes the key without a namespace.
                                    key = typeAttr.TypeName;
                                    alternateKey = key;
                                }

                                if ((((namespaceFromAttributes == null) || (namespaceFromAttributes.Length <= 0)) &&
                                     ((typeAttr.Namespace == null) || (typeAttr.Namespace.Length <= 0))))
                                {
                                    // No namespace to add, just break.
                                    break;
                                }

                                if ((typeAttr.Namespace != null) && (typeAttr.Namespace.Length > 0))
                                {
                                    // A non-empty XmlType namespace wins over the XmlRoot
                                    // namespace. For example, [XmlRoot("o", Namespace="urn:a")]
                                    // with [XmlType("Ord", Namespace="urn:b")] gives the keys "Ord
                                    // urn:b" and "Ord".
                                    namespaceFromAttributes = typeAttr.Namespace;
                                }

                                // If XmlType has a name but no namespace, the XmlRoot namespace is
                                // still appended. For example, "Ord" with root namespace "urn:a"
                                // gives "Ord urn:a".
                                key = key + " " + namespaceFromAttributes;
                                break;
                            }
                        }

                    }

                    // Uses indexer assignment, so a later type with the same key silently replaces
                    // an earlier one.
                    typeMap[key] = new TypeInfo(t, namespaceFromAttributes);
                    typeMap[alternateKey] = new TypeInfo(t, namespaceFromAttributes);
                }
                // The map is filled completely in a local before it is published. Readers that
                // skip the lock therefore see either null or a finished map.
                System.Threading.Interlocked.Exchange(ref mTypeMap, typeMap);
            }
        }

        /// <summary>
        /// Static lock and caches, shared by every XmlStreamFormatter and every subclass instance;
        /// formatters with attribute overrides share the cache of their overrides object.
        /// </summary>
        private static System.Threading.ReaderWriterLock sSerializerMapLock = new System.Threading.ReaderWriterLock();
        private static Dictionary<System.Type, Dictionary<System.Type[], System.Xml.Serialization.XmlSerializer>> sSerializerMap = new Dictionary<System.Type, Dictionary<System.Type[], System.Xml.Serialization.XmlSerializer>>();
        private static System.Runtime.CompilerServices.ConditionalWeakTable<System.Xml.Serialization.XmlAttributeOverrides, Dictionary<System.Type, Dictionary<System.Type[], System.Xml.Serialization.XmlSerializer>>> sOverridesSerializerMaps = new System.Runtime.CompilerServices.ConditionalWeakTable<System.Xml.Serialization.XmlAttributeOverrides, Dictionary<System.Type, Dictionary<System.Type[], System.Xml.Serialization.XmlSerializer>>>();

        #region IStreamFormatter Members

        public string MimeType
        {
            get { return "application/xml"; }
        }

        public void Serialize(System.Xml.XmlWriter pWriter, object pObj)
        {
            System.Xml.Serialization.XmlSerializer ser = GetSerializer(pObj);
            // Unlike Write, this passes the constructor's namespace set, which is null unless the
            // four-argument constructor was used.
            ser.Serialize(pWriter, pObj, mNamespaces);
        }

        public void Serialize(System.IO.TextWriter pWriter, object pObj)
        {
            System.Xml.Serialization.XmlSerializer ser = GetSerializer(pObj);
            ser.Serialize(pWriter, pObj, mNamespaces);
        }

        public object Deserialize(System.Xml.XmlReader pReader)
        {
            EnsureConstructed();
            System.Xml.Serialization.XmlSerializer ser = GetSuitableDeserializer(pReader);
            // Like Read, gives null when the reader holds no start element.
            return (ser == null) ? null : ser.Deserialize(pReader);
        }

        public object Deserialize(System.IO.TextReader pReader)
        {
            EnsureConstructed();
            System.Xml.XmlReader reader = new System.Xml.XmlTextReader(pReader) { XmlResolver = null };
            System.Xml.Serialization.XmlSerializer ser = GetSuitableDeserializer(reader);
            return (ser == null) ? null : ser.Deserialize(reader);
        }

        #endregion
    }

    public class XmlStreamFormatterWithContext : XmlStreamFormatter
    {
        /// <summary>
        /// There is no four-argument constructor here, so mNamespaces is always null in this
        /// subclass.
        /// </summary>
        public XmlStreamFormatterWithContext(System.Type[] pTypes)
            : base(pTypes)
        {
        }
        public XmlStreamFormatterWithContext(System.Type[] pTypes, System.Type[] pContainedTypes)
            : base(pTypes, pContainedTypes)
        {
        }
        public XmlStreamFormatterWithContext(System.Type[] pTypes, System.Type[] pContainedTypes, System.Xml.Serialization.XmlAttributeOverrides pAttributeOverrides)
            : base(pTypes, pContainedTypes, pAttributeOverrides)
        {
        }

        public override bool CanRead(System.IO.Stream pStream, Nullable<int> pLen)
        {
            bool rv = false;
            // The using block ends the deserializing scope even if the base call throws. The
            // result is copied out so the value is returned only after the scope is disposed.
            using (new Common.Serialization.Context.SerializationContextScope(Common.Serialization.Context.SerializationState.eDeserializing))
            {
                rv = base.CanRead(pStream, pLen);
            }
            return rv;
        }

        public override object Read(System.IO.Stream pStream, Nullable<int> pLen)
        {
            object rv = null;
            using (new Common.Serialization.Context.SerializationContextScope(Common.Serialization.Context.SerializationState.eDeserializing))
            {
                rv = base.Read(pStream, pLen);
            }
            return rv;
        }

        public override object Read(System.Xml.XmlReader pReader)
        {
            object rv = null;
            using (new Common.Serialization.Context.SerializationContextScope(Common.Serialization.Context.SerializationState.eDeserializing))
            {
                rv = base.Read(pReader);
            }

            return rv;
        }

        public override void Write(System.IO.Stream pStream, object pObj)
        {
            // Only the virtual Write and Read methods are wrapped. Serialize and Deserialize from
            // IStreamFormatter run without a context scope.
            using (new Common.Serialization.Context.SerializationContextScope(Common.Serialization.Context.SerializationState.eSerializing))
            {
                base.Write(pStream, pObj);
            }
        }

        public override void Write(System.Xml.XmlWriter pWriter, object pObj)
        {
            using (new Common.Serialization.Context.SerializationContextScope(Common.Serialization.Context.SerializationState.eSerializing))
            {
                base.Write(pWriter, pObj);
            }
        }
    }
}
