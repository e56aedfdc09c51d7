/*
 * Describes a node: the storage it lives on, its paths and its kind.
 */
using IBusinessLogic.Entities.Storage;

namespace IBusinessLogic.Entities.Nodes
{
    public interface INode
    {
        IStorage Storage { get; }

        string[] Paths { get; }
        NodeType NodeType { get; }
    }
}
