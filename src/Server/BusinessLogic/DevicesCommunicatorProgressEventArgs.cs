using System;

namespace Server.BusinessLogic
{
    /// <summary>
    /// The type of EventArgs type used in devices progress update
    /// </summary>
    public class DevicesCommunicatorProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the number of processed devices
        /// </summary>
        public int ProcessedDeviceCount
        {
            // Set only in the constructor, so each instance is a fixed snapshot of the count at
            // the moment it was raised.
            get;
            private set;
        }

        /// <summary>
        /// Initialize a new instance of <see cref="DevicesCommunicatorProgressEventArgs"/>
        /// </summary>
        /// <param name="processedDeviceCount">The number of processed devices</param>
        public DevicesCommunicatorProgressEventArgs(int processedDeviceCount)
        {
            ProcessedDeviceCount = processedDeviceCount;
        }
    }
}
