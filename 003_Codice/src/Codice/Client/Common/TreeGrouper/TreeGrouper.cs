/*
 * Builds a tree of named nodes from change infos grouped by path. BuildTree splits each lookup key
 * into segments with PathSegments. AddNode then walks those segments from the root list, reusing a
 * child with the same name or creating one, and stores the ChangeInfo as the Tag of the node for
 * the last segment. A path that carries several infos gets one separate leaf per info instead of
 * one shared leaf.
 */
using System.Collections.Generic;
using System.Linq;
using Codice.Client.BaseCommands;

namespace Codice.Client.Common.TreeGrouper
{
    public class TreeGrouper
    {
        string mPathSeparator;

        public TreeGrouper(string pathSeparator)
        {
            mPathSeparator = pathSeparator;
        }

        public List<Node> BuildTree(ILookup<string, ChangeInfo> items)
        {
            List<Node> rootNodes = new List<Node>();

            // Each lookup key appears once, so every path is processed once, together with all of
            // its infos.
            foreach (string fullPath in items.Select(i => i.Key))
            {
                List<string> segments = PathSegments.GetPathSegments(
                    fullPath,
                    mPathSeparator);

                AddNode(rootNodes, segments, items[fullPath]);
            }

            return rootNodes;
        }

        void AddNode(
			List<Node> nodeList, 
			List<string> segments, 
			IEnumerable<ChangeInfo> infos)
        {
            // With several infos, intermediate segments are still shared and only the last segment
            // is duplicated; with one info, the leaf is found or created and its Tag is set.
            bool bMultipleMounts = infos.Count() > 1;

            foreach (ChangeInfo info in infos)
            {
                List<Node> currentList = nodeList;

                // A path with no segments, such as a bare drive, never enters this loop, so its
                // info is added nowhere.
                for (int i = 0; i < segments.Count; i++)
                {
                    string currentSegment = segments[i];

                    bool bIsLastSegment = i == segments.Count - 1;

                    if (bIsLastSegment && bMultipleMounts)
                    {
                        // If we have multiple mounts for the same node, we have to avoid
                        // merging the mounts so we forcefully create a new child where we can
                        // store the info
                        Node multipleMountChild = new Node(currentSegment)
                        {
                            Tag = info
                        };

                        currentList.Add(multipleMountChild);

                        continue;
                    }

                    // Matching is by exact name and takes the first node found, which may be one
                    // of the duplicate leaves created for a path with several infos.
                    Node existingChild = currentList.FirstOrDefault(
                        n => n.Name == currentSegment);

                    if (existingChild == null)
                    {
                        existingChild = new Node(currentSegment);
                        currentList.Add(existingChild);
                    }

                    // A leaf that already exists has its Tag overwritten, while nodes that only
                    // serve as intermediate segments keep a null Tag.
                    if (bIsLastSegment)
                    {
                        // this is the last node in the segments so we store the info here
                        existingChild.Tag = info;
                    }
                    else
                    {
                        // keep seeking
                        currentList = existingChild.Children;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Tree node holding a segment name, its child list, and the ChangeInfo for the path that ends
    /// here, if any.
    /// </summary>
    public class Node
    {
        string mName;
        List<Node> mChildren;
        ChangeInfo mTag;

        public Node(string name)
        {
            mName = name;
            mChildren = new List<Node>();
        }

        public string Name
        {
            get
            {
                return mName;
            }
        }

        /// <summary>
        /// Returns the live list created in the constructor; AddNode relies on this to descend into
        /// the tree and append children.
        /// </summary>
        public List<Node> Children
        {
            get
            {
                return mChildren;
            }
        }

        public ChangeInfo Tag
        {
            get
            {
                return mTag;
            }
            set
            {
                mTag = value;
            }
        }
    }
}
