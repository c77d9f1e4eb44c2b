
namespace Common.Patterns.Describable
{
	/// <summary>
	/// Node that is a Leaf Node, e.g. something containg a piece of data, as apposed to other
	/// collections.
	/// </summary>
	public class LeafNode : Node, ILeafNode
	{
		/// <summary>
		/// The topic and the data may both be null; null data prints as an empty element.
		/// </summary>
		public LeafNode(string pTopic, object pData):base(pTopic) 
		{
            mData = pData;
		}

		public object Data
		{
			get { return mData; }
			set { mData = value; }
		}

		private object mData;
	}
}
