namespace WorldBuilder.Plugins
{
    /// <summary>
    /// The object that runs a node tree; a NodeTree keeps the runner it belongs to.
    /// </summary>
    public interface ILogicRunner
    {
    }
}
