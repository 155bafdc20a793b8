namespace DeviceLibrary.Win.DeviceInterfaces
{
    /// <summary>
    /// Namespace and command ids of the RPC request frames; a reply echoes both.
    /// </summary>
    internal static class RpcEnums
    {
        internal enum EMRPCNamespace : byte
        {
            EMRPCNamespaceGeneral = 0x01,
            EMRPCNamespaceHardware = 0x02,
            EMRPCNamespaceBT = 0x03
        }

        internal enum EMRPCGeneralCommand : byte
        {
            EMRPCGeneralCommandGetSoftwareVersion = 0x01
        }

        internal enum EMRPCHardwareCommand : byte
        {
            EMRPCHardwareCommandGetSerialNo = 0x01,
            EMRPCHardwareCommandGetMacAddress = 0x02,
            EMRPCHardwareCommandGetBatteryPercentage = 0x03
        }

        internal enum EMRPCBTCommand : byte
        {
            EMRPCBTCommandGetLocalName = 0x01
        }
    }
}
