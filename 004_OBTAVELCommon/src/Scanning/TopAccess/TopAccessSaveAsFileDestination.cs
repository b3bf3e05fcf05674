/*
 * Save destinations: local storage or one of two remote locations.
 */
namespace OBTAVEL.Common.Scanning.TopAccess
{
    public enum TopAccessSaveAsFileDestination
    {
        LocalStorage = 0,
        RemoteLocation1 = 1,
        RemoteLocation2 = 2
    }
}
