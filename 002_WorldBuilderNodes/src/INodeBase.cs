namespace WorldBuilder.Nodes
{
    /// <summary>
    /// Marker of the node types; scripts bind to it through the generated proxy.
    /// </summary>
    public interface INodeBase
    {
    }
}
