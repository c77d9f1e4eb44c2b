/*
 * Wraps an object so XmlSerializer stores it as text inside a CDATA section. The concrete subclass
 * supplies the IStreamFormatter that turns the object into stream bytes and back.
 */
namespace Common.Serialization.Formatter
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    [Serializable]
    public abstract class CDATA<T> : IXmlSerializable
        where T : class
    {
        private T mObj;

        public CDATA() { }

        public CDATA(T pObj)
        {
            mObj = pObj; 
        }

        public T Object
        {
            get
            {
                return mObj;
            }
        }

        XmlSchema IXmlSerializable.GetSchema()
        {
            return default(XmlSchema);
        }

        public virtual void ReadXml(XmlReader pReader)
        {
            string objString = pReader.ReadElementString(); 

            Stream inStream = new MemoryStream();
            using (StreamWriter writer = new StreamWriter(inStream))
            {
                writer.Write(objString);
                writer.Flush();
                // Rewinding after the flush makes the formatter read the text from its first byte.
                inStream.Seek(0, SeekOrigin.Begin);

                // The as cast leaves Object null when the formatter returns something other than
                // T.
                mObj = Formatter.Read(inStream, null) as T;
            }
        }

        public virtual void WriteXml(XmlWriter pWriter)
        {
            string objAsString;
            using (Stream outStream = new MemoryStream())
            {
                Formatter.Write(outStream, mObj);
                // The stream is rewound so the reader gets all of the formatter's output, not the
                // empty tail.
                outStream.Seek(0, SeekOrigin.Begin);
                var reader = new StreamReader(outStream);
                objAsString = reader.ReadToEnd();
            }

            pWriter.WriteCData(objAsString);
        }

        [XmlIgnore]
        public abstract IStreamFormatter Formatter { get; }
    }
}
