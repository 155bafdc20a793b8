/*
 * Creates an IUPnPInteraction from a type argument and one untyped parameter.
 */
namespace DeviceLibrary.Win.UPnP
{
    public interface IUPnPInteractionFactory
    {
        IUPnPInteraction GetUPnPInteractor<T>(object parameter);
    }
}
