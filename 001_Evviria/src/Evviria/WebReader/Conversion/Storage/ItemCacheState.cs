/*
 * Outcomes of a cache lookup, with fixed values 0 to 6: cached data, missing output, pending work,
 * a busy service, and communication errors.
 */
namespace Evviria.WebReader.Conversion.Storage
{

    /// <summary>
    /// ItemCacheState
    /// </summary>
    public enum ItemCacheState
    {
        Cached = 0,

        DocumentOutputNotFound = 1,

        ItemNotGenerated = 2,

        InProgress = 3,

        ServiceBusy = 4,

        CommunicationErrorStreamClean = 5,

        CommunicationErrorStreamDirty = 6
    }
}
