/*
 * xUnit tests for an XML formatter that writes objects and reads them back. It picks the
 * registered type whose root element name and namespace match the stream. The tests also cover its
 * variant that opens a serialization context scope, nested scopes on their own, and a CDATA
 * wrapper. The three Id types give three root styles: an explicit name and namespace, the class
 * name in a namespace, and no attributes at all.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Common.Serialization.Context;
using Common.Serialization.Formatter;
using Xunit;

namespace Common.Tests
{
    [XmlRoot("order", Namespace = "urn:orders")]
    public class XmlOrder
    {
        public int Id;
    }

    // The shape xsd.exe generates.
    [XmlType(AnonymousType = true, Namespace = "urn:invoices")]
    [XmlRoot(Namespace = "urn:invoices", IsNullable = false)]
    public class XmlInvoice
    {
        public int Id;
    }

    public class XmlPlain
    {
        public int Id;
    }

    [XmlRoot("probe")]
    public class XmlContextProbe
    {
        /// <summary>
        /// These fields are static so the state seen during Write and Read can be checked
        /// afterwards. They stay null if no scope was active.
        /// </summary>
        public static SerializationState? sWriteState;
        public static SerializationState? sReadState;

        public string State
        {
            // The getter runs while serializing and the setter while deserializing, each recording
            // the current scope's state.
            get { sWriteState = SerializationContextScope.Current?.State; return "x"; }
            set { sReadState = SerializationContextScope.Current?.State; }
        }
    }

    public class XmlOrderCData : CDATA<XmlOrder>
    {
        public XmlOrderCData() { }
        public XmlOrderCData(XmlOrder pOrder) : base(pOrder) { }
        /// <summary>
        /// The CDATA subclass supplies the formatter used for the wrapped object, and that
        /// formatter registers only XmlOrder.
        /// </summary>
        public override IStreamFormatter Formatter { get { return new XmlStreamFormatter(new[] { typeof(XmlOrder) }); } }
    }

    public class XmlOrderHolder
    {
        public XmlOrderCData Order;
    }

    public class XmlStreamFormatterTests
    {
        [Theory]
        [InlineData(typeof(XmlOrder))]
        [InlineData(typeof(XmlInvoice))]
        [InlineData(typeof(XmlPlain))]
        public void WritesAndReadsBackByRootElement(Type pType)
        {
            // One formatter registers all three types, so Read must pick the right type by the
            // root element alone.
            XmlStreamFormatter formatter = new XmlStreamFormatter(new[] { typeof(XmlOrder), typeof(XmlInvoice), typeof(XmlPlain) });
            object obj = Activator.CreateInstance(pType);
            pType.GetField("Id").SetValue(obj, 7);
            MemoryStream stream = new MemoryStream();
            formatter.Write(stream, obj);

            // The position is reset before CanRead and before Read, so each call starts at the
            // root element.
            stream.Position = 0;
            Assert.True(formatter.CanRead(stream, null));
            stream.Position = 0;
            object read = formatter.Read(stream, null);
            Assert.IsType(pType, read);
            Assert.Equal(7, pType.GetField("Id").GetValue(read));

            // The text-writer and text-reader pair must round-trip the same way as the stream
            // pair.
            StringWriter writer = new StringWriter();
            formatter.Serialize(writer, obj);
            read = formatter.Deserialize(new StringReader(writer.ToString()));
            Assert.Equal(7, pType.GetField("Id").GetValue(read));
        }

        [Fact]
        public void FormattersWithOtherOverridesWriteTheirOwnRoot()
        {
            // Two formatters with different root overrides for the same type must each write their
            // own root name.
            foreach (string root in new[] { "first", "second" })
            {
                XmlAttributeOverrides overrides = new XmlAttributeOverrides();
                overrides.Add(typeof(XmlPlain), new XmlAttributes { XmlRoot = new XmlRootAttribute(root) });
                StringWriter writer = new StringWriter();
                new XmlStreamFormatter(new Type[0], null, overrides).Serialize(writer, new XmlPlain());
                Assert.Contains("<" + root, writer.ToString());
            }
        }

        [Fact]
        public void RefusesUnregisteredRootElement()
        {
            XmlStreamFormatter formatter = new XmlStreamFormatter(new[] { typeof(XmlOrder) });
            // The root name matches XmlOrder but the namespace does not. CanRead throws
            // InvalidOperationException here rather than returning false.
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes("<order xmlns=\"urn:other\"><Id>1</Id></order>"));
            Assert.Throws<InvalidOperationException>(() => formatter.CanRead(stream, null));
        }

        [Fact]
        public void WithContextShowsStateToSerializedType()
        {
            // The context variant must show eSerializing during Write and eDeserializing during
            // Read, and leave no current scope afterwards.
            XmlStreamFormatter formatter = new XmlStreamFormatterWithContext(new[] { typeof(XmlContextProbe) });
            MemoryStream stream = new MemoryStream();
            formatter.Write(stream, new XmlContextProbe());
            stream.Position = 0;
            formatter.Read(stream, null);

            Assert.Equal(SerializationState.eSerializing, XmlContextProbe.sWriteState);
            Assert.Equal(SerializationState.eDeserializing, XmlContextProbe.sReadState);
            Assert.Null(SerializationContextScope.Current);
        }

        [Fact]
        public void NestedScopeRestoresOuterAndRunsKeptFinalizers()
        {
            // The inner scope replaces Current. When it is disposed it runs only the exit
            // finalizers still registered ("a", since "b" was removed; removing the unknown "c"
            // returns false). Current then returns to the outer scope, whose data is still
            // readable.
            string ran = "";
            using (SerializationContextScope outer = new SerializationContextScope(SerializationState.eSerializing))
            {
                outer.SetData("k", 5);
                using (SerializationContextScope inner = new SerializationContextScope(SerializationState.eDeserializing))
                {
                    Assert.Same(inner, SerializationContextScope.Current);
                    inner.AddExitFinalizer("a", () => ran += "a");
                    inner.AddExitFinalizer("b", () => ran += "b");
                    Assert.True(inner.RemoveExitFinalizer("b"));
                    Assert.False(inner.RemoveExitFinalizer("c"));
                }
                Assert.Equal("a", ran);
                Assert.Same(outer, SerializationContextScope.Current);
                Assert.Equal(5, SerializationContextScope.Current.GetData<int>("k"));
            }
            Assert.Null(SerializationContextScope.Current);
        }

        [Fact]
        public void CDataRoundTripsThroughXmlSerializer()
        {
            // A plain XmlSerializer handles the holder. The wrapper writes the order as a CDATA
            // section and reads it back into Object.
            XmlSerializer serializer = new XmlSerializer(typeof(XmlOrderHolder));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, new XmlOrderHolder { Order = new XmlOrderCData(new XmlOrder { Id = 9 }) });
            Assert.Contains("<![CDATA[", writer.ToString());

            XmlOrderHolder read = (XmlOrderHolder)serializer.Deserialize(new StringReader(writer.ToString()));
            Assert.Equal(9, read.Order.Object.Id);
        }
    }
}
