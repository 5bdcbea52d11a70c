/*
 * Builds a dotted outline number for a mind-map node, such as "1.2.3.", from the node's own
 * PathNum plus the PathNum of each ancestor's NodePath. The walk goes up through ParentNode links
 * and stops at an ancestor of Level 1 or at one whose Parent is null.
 */
namespace WPFMindControls.Node
{
   public  class NodeLevelPath
    {
        private MindBaseNode Node;
       public NodeLevelPath(MindBaseNode node)
        {

            this.Node = node;

        }
        public int PathNum { get; set; }

        public int StrategyLevel { get; set; }

        public string LevelPath
        {
            get
            {
                // A node at Level 1 keeps only its own number, for example "3.". Example: a node
                // with PathNum 3 whose parent (Level 2) has 2 and whose grandparent (Level 1) has
                // 1 gives "1.2.3.".
                string path = this.PathNum.ToString() + ".";
                if (this.Node.Level > 1)
                {
                    path = FindParentPathStr(this.Node, path);
                }


                return path;
            }

        }

        public string FindParentPathStr(MindBaseNode node, string path)
        {

            if (node.ParentNode != null)
            {
                var parent = node.ParentNode;
                // An ancestor with no Parent stops the walk before its number is added.
                if (parent.Parent == null)
                {
                    return path;
                }
            

                    path = parent.NodePath.PathNum + "." + path;
                    if (parent.Level > 1)
                    {

                        path = FindParentPathStr(parent, path);
                    }
                

            }

            return path;
        }


    }
}
