// Replacement of the client's CommonUtils library type eIxneviaTracking: the events the client
// reports to its tracking service (the client's own library, not in this repository).
namespace IxneVia.Client.CommonUtils.IxneviaAPI.Enums
{
    public enum eIxneviaTracking
    {
        IxneviaNativeCrash
    }
}
