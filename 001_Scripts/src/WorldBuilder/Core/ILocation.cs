namespace WorldBuilder.Core
{
    /// <summary>
    /// A location as LocationManager announces it when it becomes current.
    /// </summary>
    public interface ILocation
    {
    }
}
