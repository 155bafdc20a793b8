using System.Collections.Generic;

namespace DeviceLibrary.Core
{
    public interface IDeviceIdentifier
    {
        /// <summary>
        /// Obtain dictionary of Device Identifier data
        /// </summary>
        IDictionary<string, string> DeviceIdentifierData { get; }

        /// <summary>
        /// Determine if a string equals device identifier data
        /// </summary>
        bool IsEqual(string val);

        /// <summary>
        /// This overload compares against another identifier instead of a single string value.
        /// </summary>
        bool IsEqual(IDeviceIdentifier val);
    }
}
