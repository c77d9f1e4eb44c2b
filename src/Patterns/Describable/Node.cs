
namespace Common.Patterns.Describable
{
	/// <summary>
	/// Very simple Node class, just a witness to the thin interface of INode.
	/// If the interface of INode ever thickens this wittness will need to thickden too.
	/// </summary>
	public abstract class Node : INode
	{
		/// <summary>
		/// Constructs a Node with the topic specified.
		/// </summary>
		/// <param name="pTopic"></param>
		protected Node(string pTopic)
		{
			// The topic may be null and is fixed once the node is constructed.
			mTopic = pTopic;
		}

		public string Topic
		{
			get { return mTopic; }
		}

		private string mTopic;
	}}
