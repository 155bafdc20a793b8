/*
 * Wraps a dictionary of identifying values and decides whether two devices are the same by shared
 * values. One identifier matches another when a key of the other also exists here and that key's
 * value equals any value here, not necessarily under the same key. DeviceManager relies on this
 * loose match to find the stored key for each incoming discovery, loss, reset or retain event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Logger.Core;

namespace DeviceLibrary.Core
{
    public class DeviceIdentifier : IDeviceIdentifier
    {
        private readonly Dictionary<string, string> _deviceIdentifierData;
        private static readonly ILog Log = LogManager.GetLogger<DeviceIdentifier>();

        public DeviceIdentifier(Dictionary<string, string> val)
        {
            _deviceIdentifierData = val;
        }

        IDictionary<string, string> IDeviceIdentifier.DeviceIdentifierData
        {
            get
            {
                return _deviceIdentifierData;
            }
        }

        /// <summary>
        /// Checks if any of the dictionary items are equal to the Identifier
        /// </summary>
        /// <param name="val">String to test</param>
        /// <returns>[BOOL]</returns>
        bool IDeviceIdentifier.IsEqual(string val)
        {
            if (string.IsNullOrEmpty(val) || _deviceIdentifierData == null)
            {
                return false;
            }

            // Compares values only, ordinal and case-sensitive; keys play no part in this
            // overload.
            return _deviceIdentifierData.Any(item => item.Value.Equals(val));
        }

        /// <summary>
        /// Checks if any of the dictionary items are equal to any of the Identifier's
        /// </summary>
        /// <param name="val">IDeviceIdentifier to test</param>
        /// <returns>[BOOL]</returns>
        bool IDeviceIdentifier.IsEqual(IDeviceIdentifier val)
        {
            // A null argument or a null own dictionary gives false rather than throwing.
            if (val == null || _deviceIdentifierData == null)
            {
                return false;
            }
            var baseIdentifier = (IDeviceIdentifier) this;
            var isEqual = false;
            foreach (var item in val.DeviceIdentifierData)
            {
                Log.DebugFormat("Evaluating [{0}] - [{1}]", item.Key, item.Value);
                // Example: this holds {mac: A1, serial: S9} and val holds {serial: A1}; serial
                // exists here and A1 equals the mac value, so the result is true on the first
                // pair.
                if (!_deviceIdentifierData.ContainsKey(item.Key) || !baseIdentifier.IsEqual(item.Value))
                {
                    continue;
                }
                Log.DebugFormat("Found a match at [{0}] - [{1}]", item.Key, item.Value);
                isEqual = true;
                break;
            }
            return isEqual;
        }

        /// <summary>
        /// Output starts and ends with a space, e.g. " [mac - A1] [serial - S9] ".
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(" ");
            foreach (var item in _deviceIdentifierData)
            {
                sb.AppendFormat("[{0} - {1}] ", item.Key, item.Value);
            }
            return sb.ToString();
        }
    }
}
