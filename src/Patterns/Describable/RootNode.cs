using System.Collections.Generic;

namespace Common.Patterns.Describable
{
	/// <summary>
	/// Node that is not a Leaf Node, e.g. something containg a list of nodes. 
	/// RootNode is intended to be used as a base class not a concrete Node.
	/// </summary>
	public class RootNode : Node, IRootNode
	{
		/// <summary>
		/// The given list is stored as is, not copied, so later changes to it show up in Branches.
		/// </summary>
		public RootNode(string pTopic, List<INode> pBranches)
			: base(pTopic)
		{
            mBranches = pBranches;
		}

		public RootNode(string pTopic) : this(pTopic, new List<INode>())
		{
		}

		public List<INode> Branches
		{
			get { return mBranches; }
            // Setting null is allowed, but writing or printing afterwards would then fail on the
            // missing list.
            set { mBranches = value;}
		}

		private List<INode> mBranches = new List<INode>();
	}
}
