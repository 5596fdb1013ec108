using System;

namespace Tortabex.Data.Kernel
{
    /// <summary>
    /// Type de noeud
    /// </summary>
    public enum NodeType
    {
        /// <summary>
        /// Zero is the ordinary node so a zeroed value reads as a normal node.
        /// </summary>
        NormalNode = 0,
        AlternativeRoot = 1,
        IndexedNode = 2,
    }
}
