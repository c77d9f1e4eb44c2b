/*
 * Builds a tree of description nodes: plain values become leaf nodes, and describable values get
 * their own nested writer. ToString renders the tree as indented XML-like text.
 */
using System.Text;

namespace Common.Patterns.Describable
{
	/// <summary>
	/// A description Writer accumulates Nodes (as Branches) that represent descriptions.
	/// </summary>
	public class DescriptionWriter : RootNode, IDescriptionWriter<IDescribable>, IDescriptionWriter<object>, IDescriptionWriter
	{
		public DescriptionWriter(string pTopic)
			: base(pTopic)
		{
		}

		/// <summary>
		/// Picks the narrowest overload. When this writer implements IDescriptionWriter&lt;T&gt;,
		/// as it does for object and IDescribable, that typed Write is used. Otherwise a value that
		/// is IDescribable at run time still gets a nested writer, and anything else becomes a
		/// leaf.
		/// </summary>
		public void Write<T>(string pTopic, T pValue)
		{
			IDescriptionWriter<T> iselfTyped = this as IDescriptionWriter<T>;
			if (iselfTyped != null)
			{
				iselfTyped.Write(pTopic, pValue);
				return;
			}
			IDescribable describable = pValue as IDescribable;
			if (describable != null)
			{
				this.Write(pTopic, describable);
				return;
			}
			this.Write(pTopic, (object)pValue);
		
		}

		public virtual void Write(string pTopic, object pValue)
		{
			Branches.Add(new LeafNode(pTopic, pValue));
		}
		protected virtual DescriptionWriter CreateSubWriter(string pTopic)
		{
			return new DescriptionWriter(pTopic);
		}
		public virtual void Write(string pTopic, IDescribable pValue)
		{
			// The sub-writer is filled by the value before it is added, so the value's whole
			// subtree hangs under pTopic.
			DescriptionWriter subWriter = CreateSubWriter(pTopic);
			pValue.Describe(subWriter);
			Branches.Add(subWriter);
		}
		/// <summary>
		/// Each level is indented two more spaces. For example, a root "Switch" holding a leaf Name
		/// with data "x" renders as "&lt;Switch&gt;", "  &lt;Name&gt;x&lt;/Name&gt;",
		/// "&lt;/Switch&gt;", and a leaf with null data prints an empty element.
		/// </summary>
		protected void ToString(int pIndent, StringBuilder pBuilder)
		{
			int INDENTSIZE = 2;
			string thisIndent = string.Empty.PadLeft(pIndent);
			pBuilder.AppendFormat("{0}<{1}>", thisIndent, Topic);
			pBuilder.AppendLine();
			int nextIndent = pIndent + INDENTSIZE;
			foreach (INode node in Branches)
			{
				if (node is DescriptionWriter)
				{
					(node as DescriptionWriter).ToString(nextIndent, pBuilder);
				}
				else
				{
					string nodeValue = string.Empty;
					ILeafNode lnode = node as ILeafNode;
					if (lnode != null)
					{
						if (lnode.Data != null)
						{
							nodeValue = lnode.Data.ToString();
						}
					}
					else
					{
						nodeValue = node.ToString();
					}
					pBuilder.AppendFormat("{0}<{1}>{2}</{1}>", string.Empty.PadLeft(nextIndent), node.Topic, nodeValue);
					pBuilder.AppendLine();
				}
			}
			pBuilder.AppendFormat("{0}</{1}>", thisIndent, Topic);
			pBuilder.AppendLine();

		}

		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			ToString(0, builder);
			return builder.ToString();
		}
	}
}
