namespace API.Interfaces
{
    /// <summary>
    /// Payload of a web socket event
    /// </summary>
    public interface IMessagePayload
    {
        string Event { get; }
    }
}
