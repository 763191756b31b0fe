/*
 * Holds a settable cancellation flag, initially false; a shared static instance represents the
 * not-canceled group.
 */
namespace Amib.Threading.Internal
{
    internal class CanceledWorkItemsGroup
    {
        public static readonly CanceledWorkItemsGroup NotCanceledWorkItemsGroup = new CanceledWorkItemsGroup();

        public CanceledWorkItemsGroup()
        {
            IsCanceled = false;
        }

        public bool IsCanceled { get; set; }
    }
}
