using System;

namespace LomoType
{
    internal static class LomoTypeBluetoothUuid
    {
        /// <summary>The RFCOMM service the Bluetooth transport listens on; the phone connects to it.</summary>
        public static readonly Guid ServiceUuid = new Guid("6f1c2a4e-8b3d-4d7a-9e52-4c6f6d6f5479");
    }
}
