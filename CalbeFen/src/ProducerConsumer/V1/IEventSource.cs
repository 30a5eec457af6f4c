namespace CalbeFen.ProducerConsumer.V1
{
    /// <summary>
    /// An item queued on the event producer.
    /// </summary>
    public interface IEventSource
    {
    }
}
